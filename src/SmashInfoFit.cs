using TMPro;
using UnityEngine;

/// <summary>
/// Under the SMASH HUD the info box hangs from its top edge: it keeps its full height (or more,
/// for a longer line) and shrinks to fit its line while a target is being aimed at.
/// </summary>
public class SmashInfoFit : MonoBehaviour
{
    private const float FullHeight = 132f;
    private const float Padding = 12f;

    private void LateUpdate()
    {
        if (!SmashHud.On || !(transform is RectTransform box)) return;
        TMP_Text text = box.Find("Text")?.GetComponent<TMP_Text>();
        float fit = text != null ? text.preferredHeight + 2f * Padding : FullHeight;
        bool aiming = BattleController.Instance != null && BattleController.Instance.IsTargetSelecting;
        box.sizeDelta = new Vector2(box.sizeDelta.x, aiming ? fit : Mathf.Max(fit, FullHeight));
    }
}
