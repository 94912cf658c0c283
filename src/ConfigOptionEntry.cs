using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One settings row: its name on the left and its current value on the right. Confirm (or a
/// click) steps it forward; a row made adjustable also steps with Left and Right. Rows that only open something (a category, a reset) are not
/// adjustable.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class ConfigOptionEntry : MonoBehaviour, IHoverTarget, IHorizontalAdjustable
{
    private const float FontSize = 36f;
    private const float ValueWidth = 420f;

    private TextMeshProUGUI label;
    private TextMeshProUGUI valueText;
    private Func<string> value;
    private Action<int> step;
    private bool adjustable;
    private bool hovered;

    private RectTransform Rect => (RectTransform)transform;

    public static ConfigOptionEntry Create(Transform parent, string id, string label, Func<string> value,
        Action<int> step, bool adjustable)
    {
        // Built inactive, so every part is in place before any component wakes.
        var root = new GameObject(id, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        root.SetActive(false);
        root.layer = 5;
        root.transform.SetParent(parent, false);
        var hit = root.GetComponent<Image>();
        // Clear but raycast, so the whole row takes the pointer.
        hit.color = new Color(0f, 0f, 0f, 0f);
        hit.raycastTarget = true;

        var entry = root.AddComponent<ConfigOptionEntry>();
        entry.value = value;
        entry.step = step;
        entry.adjustable = adjustable;

        entry.label = CodeUIBuilder.CreateText(root.transform, "Label", label, FontSize, Color.white,
            TextAlignmentOptions.Left);
        entry.label.textWrappingMode = TextWrappingModes.NoWrap;
        var labelRect = entry.label.rectTransform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(24f, 0f);
        labelRect.offsetMax = new Vector2(-ValueWidth, 0f);

        entry.valueText = CodeUIBuilder.CreateText(root.transform, "Value", string.Empty, FontSize, Color.white,
            TextAlignmentOptions.Right);
        entry.valueText.textWrappingMode = TextWrappingModes.NoWrap;
        entry.valueText.overflowMode = TextOverflowModes.Ellipsis;
        var valueRect = entry.valueText.rectTransform;
        valueRect.anchorMin = new Vector2(1f, 0f);
        valueRect.anchorMax = Vector2.one;
        valueRect.pivot = new Vector2(1f, 0.5f);
        valueRect.offsetMin = new Vector2(-ValueWidth, 0f);
        valueRect.offsetMax = new Vector2(-24f, 0f);

        var button = root.AddComponent<HoverButton>();
        button.transition = Selectable.Transition.None;
        Navigation navigation = button.navigation;
        navigation.mode = Navigation.Mode.None;
        button.navigation = navigation;
        // A click or Confirm steps the row forward (direction 0 reads as forward to the owner).
        button.onClick.AddListener(() => entry.Step(0));

        entry.Refresh();
        root.SetActive(true);
        return entry;
    }

    /// <summary>Reads the value again.</summary>
    public void Refresh()
    {
        if (valueText == null) return;
        valueText.text = value?.Invoke() ?? string.Empty;
    }

    public void Adjust(int direction)
    {
        if (!adjustable || direction == 0) return;
        UiSounds.Cursor();
        Step(direction);
    }

    private void Step(int direction)
    {
        step?.Invoke(direction);
        Refresh();
    }

    public void OnHovered()
    {
        if (hovered) return;
        hovered = true;
        NesWindow.Light(label, true);
        NesWindow.Light(valueText, true);
        FieldMenuPointerManager.Instance?.ShowPointer(Rect);
    }

    public void OnUnhovered()
    {
        if (!hovered) return;
        hovered = false;
        NesWindow.Light(label, false);
        NesWindow.Light(valueText, false);
        FieldMenuPointerManager.Instance?.ClearPointer(Rect);
    }

    private void OnDisable()
    {
        // A row hidden while hovered hands back the pointer it showed.
        if (hovered) OnUnhovered();
    }
}
