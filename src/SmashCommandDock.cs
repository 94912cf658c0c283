using UnityEngine;

/// <summary>
/// Under the SMASH HUD the command menu stands in the screen's lower-right corner, beside the
/// party's card row, rather than beside the acting member.
/// </summary>
public class SmashCommandDock : MonoBehaviour
{
    private const float Margin = 24f;

    private void LateUpdate()
    {
        if (!SmashHud.On || !(transform is RectTransform rect)) return;
        rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
        rect.pivot = new Vector2(1f, 0f);
        rect.anchoredPosition = new Vector2(-Margin, Margin);
    }
}
