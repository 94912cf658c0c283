/*
 * Builds a settings row entirely in code and keeps it in step with a volume setting that it
 * reaches only through the get and set delegates. Create puts together the hit area, label, bar,
 * percent text and button on an inactive object, and shows it once Refresh has drawn the current
 * level. Adjust writes a stepped level, redraws the row and plays the preview. Hovering lights the
 * label and moves the menu pointer, with a flag keeping each hover and unhover paired.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A volume row: its name, a bar and the level in percent. Left and Right move the level a
/// tenth at a time, between silent and full, and play the row's preview at the new level.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class VolumeBarEntry : MonoBehaviour, IHoverTarget, IHorizontalAdjustable
{
    /// <summary>The width every settings row is laid out to.</summary>
    public static float RowWidth => 1000f;

    private const float FontSize = 36f;
    /// <summary>
    /// One press moves the level by a tenth, so going from silent to full takes ten presses.
    /// </summary>
    private const float Step = 0.1f;
    private static readonly Color BarBack = new Color(0.18f, 0.18f, 0.24f, 1f);
    private static readonly Color BarFill = new Color(1f, 0.92f, 0.25f, 1f);

    private TextMeshProUGUI label;
    private TextMeshProUGUI percent;
    private Image fill;
    /// <summary>
    /// Reads the setting. A value outside 0..1 is clamped for display and stepping, but it is only
    /// replaced once Adjust sets a new level.
    /// </summary>
    private Func<float> get;
    private Action<float> set;
    /// <summary>
    /// Played only after a press that actually changes the level.
    /// </summary>
    private Action preview;
    private bool hovered;

    private RectTransform Rect => (RectTransform)transform;

    public static VolumeBarEntry Create(Transform parent, string id, string label, Func<float> get,
        Action<float> set, Action preview)
    {
        var root = new GameObject(id, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        // The row stays inactive while it is built, so the components added below do not start
        // running half set up.
        root.SetActive(false);
        root.layer = 5;
        root.transform.SetParent(parent, false);
        var hit = root.GetComponent<Image>();
        // The image is fully transparent, but as a raycast target it still catches the pointer
        // across the whole row.
        hit.color = new Color(0f, 0f, 0f, 0f);
        hit.raycastTarget = true;

        var entry = root.AddComponent<VolumeBarEntry>();
        entry.get = get;
        entry.set = set;
        entry.preview = preview;

        entry.label = CodeUIBuilder.CreateText(root.transform, "Label", label, FontSize, Color.white,
            TextAlignmentOptions.Left);
        entry.label.textWrappingMode = TextWrappingModes.NoWrap;
        var labelRect = entry.label.rectTransform;
        labelRect.anchorMin = Vector2.zero;
        // The label fills the left 40% of the row, inset 24 units from the left edge.
        labelRect.anchorMax = new Vector2(0.4f, 1f);
        labelRect.offsetMin = new Vector2(24f, 0f);
        labelRect.offsetMax = Vector2.zero;

        var bar = CodeUIBuilder.CreateBar(root.transform, "Bar", Vector2.zero, BarBack, BarFill, out entry.fill);
        // The bar spans 42% to 82% of the width and is 20 units tall, centred vertically.
        bar.anchorMin = new Vector2(0.42f, 0.5f);
        bar.anchorMax = new Vector2(0.82f, 0.5f);
        bar.pivot = new Vector2(0.5f, 0.5f);
        bar.offsetMin = new Vector2(0f, -10f);
        bar.offsetMax = new Vector2(0f, 10f);

        entry.percent = CodeUIBuilder.CreateText(root.transform, "Percent", string.Empty, FontSize, Color.white,
            TextAlignmentOptions.Right);
        entry.percent.textWrappingMode = TextWrappingModes.NoWrap;
        var percentRect = entry.percent.rectTransform;
        // The percent text runs from 84% of the width to the right edge, less 24 units.
        percentRect.anchorMin = new Vector2(0.84f, 0f);
        percentRect.anchorMax = Vector2.one;
        percentRect.offsetMin = Vector2.zero;
        percentRect.offsetMax = new Vector2(-24f, 0f);

        var button = root.AddComponent<HoverButton>();
        // The button draws no state colours and takes no part in automatic navigation.
        button.transition = Selectable.Transition.None;
        Navigation navigation = button.navigation;
        navigation.mode = Navigation.Mode.None;
        button.navigation = navigation;

        entry.Refresh();
        root.SetActive(true);
        return entry;
    }

    /// <summary>Shows the level the setting holds now.</summary>
    public void Refresh()
    {
        // A missing getter reads as 0, and a stored 1.3 shows as a full bar and 100%.
        float level = Mathf.Clamp01(get?.Invoke() ?? 0f);
        CodeUIBuilder.SetBarFill(fill, level);
        // Rounded to whole percent: 0.35 shows 35% and 0.004 shows 0%.
        if (percent != null) percent.text = Mathf.RoundToInt(level * 100f) + "%";
    }

    public void Adjust(int direction)
    {
        // Only the sign of direction matters, so 3 and 1 both step up one tenth.
        if (direction == 0 || set == null) return;
        float before = Mathf.Clamp01(get?.Invoke() ?? 0f);
        // Rounded to whole tenths, so repeated steps never drift off the tenths.
        float after = Mathf.Clamp01(Mathf.Round((before + Mathf.Sign(direction) * Step) * 10f) / 10f);
        // A level between tenths snaps to one: 0.37 stepped up gives 0.47, which rounds to 0.5. At
        // full, a step up gives 1.1, clamped to 1.0, equal to before, so nothing is set or played;
        // silent works the same way going down.
        if (Mathf.Approximately(before, after)) return;
        set(after);
        // Refresh reads the level back through get, so the row shows what the setting actually
        // stored.
        Refresh();
        // Runs after set, so the preview plays at the new level.
        preview?.Invoke();
    }

    public void OnHovered()
    {
        if (hovered) return;
        hovered = true;
        NesWindow.Light(label, true);
        FieldMenuPointerManager.Instance?.ShowPointer(Rect);
    }

    public void OnUnhovered()
    {
        if (!hovered) return;
        hovered = false;
        NesWindow.Light(label, false);
        FieldMenuPointerManager.Instance?.ClearPointer(Rect);
    }

    private void OnDisable()
    {
        // A row disabled under the cursor would otherwise keep its light and the menu pointer.
        if (hovered) OnUnhovered();
    }
}
