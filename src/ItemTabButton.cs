using TMPro;
using UnityEngine;

/// <summary>
/// The cursor's face on one of the Items page's tab headers (Consumables, Equipment, Key
/// Items): its word lights and the finger points at it. The tab itself opens through the
/// header's button.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class ItemTabButton : MonoBehaviour, IHoverTarget
{
    private TMP_Text label;
    private bool hovered;

    private RectTransform Rect => (RectTransform)transform;

    public void OnHovered()
    {
        if (hovered) return;
        hovered = true;
        // The tab's word sits beside the button, under the tab (as FieldMenuStyle.ShowItemTab
        // finds it), not inside the button.
        if (label == null) label = (transform.parent != null ? transform.parent : transform).GetComponentInChildren<TMP_Text>(true);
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
        if (hovered) OnUnhovered();
    }
}
