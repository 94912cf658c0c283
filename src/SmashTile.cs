using UnityEngine;

/// <summary>
/// A SMASH command tile: it stands a little larger while the battle cursor is on its command.
/// </summary>
public class SmashTile : MonoBehaviour
{
    private const float LitScale = 1.08f;

    public CommandButton Command { get; set; }

    private void LateUpdate()
    {
        bool lit = Command != null && Command.isActiveAndEnabled
            && BattleCursorNavigator.Instance != null
            && ReferenceEquals(BattleCursorNavigator.Instance.CurrentHover, Command);
        transform.localScale = lit ? new Vector3(LitScale, LitScale, 1f) : Vector3.one;
    }
}
