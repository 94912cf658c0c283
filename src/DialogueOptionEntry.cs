/*
 * One dialogue option's highlight: hovering recolours its label and background and shows a pointer
 * finger at it, and unhovering restores the label colour and clears the background. Pointer entry
 * is routed through DialogueBox.HoverIndex, so the box's selected index and its mouse-hover gating
 * decide whether this option highlights. Pointer exit unhovers the option directly without
 * changing the box's selected index.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public class DialogueOptionEntry : MonoBehaviour,
    IHoverTarget,
    IPointerEnterHandler,
    IPointerExitHandler
{
    [SerializeField] private TextMeshProUGUI label;
    [SerializeField] private Image background;
    [SerializeField] private Color hoverColor = new Color(0.8f, 1f, 0.8f);

    private RectTransform rectTransform;
    /// <summary>
    /// Captured in Awake before any hover, so unhovering restores the label's starting colour.
    /// </summary>
    private Color baseLabelColor;

    private BattleFinger currentFinger;

    public int Index { get; set; }

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();

        if (label == null)
            label = GetComponentInChildren<TextMeshProUGUI>();
        if (background == null)
            background = GetComponent<Image>();

        if (label != null)
            baseLabelColor = label.color;
    }

    public void OnHovered()
    {
        if (BattleFingersManager.Instance != null)
        {
            // All fingers are cleared first, so only one finger is shown at a time across options.
            BattleFingersManager.Instance.ClearAllFingers();
            currentFinger = BattleFingersManager.Instance.ShowFinger(
                transform,
                rectTransform
            );
        }

        if (label != null)
            label.color = hoverColor;

        if (background != null)
            background.color = hoverColor;
    }

    public void OnUnhovered()
    {
        // Clears every finger, not just the one this option created.
        if (BattleFingersManager.Instance != null)
            BattleFingersManager.Instance.ClearAllFingers();

        if (label != null)
            label.color = baseLabelColor;

        // Clear background highlight when this option is no longer aimed at.
        if (background != null)
            background.color = Color.clear;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (CursorModeService.IsKeyboardModeActive) return;
        // Routed through the box instead of calling OnHovered, so the box keeps its current index
        // in sync and can reject hovers before the mouse has moved.
        DialogueBox.Instance?.HoverIndex(Index);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (CursorModeService.IsKeyboardModeActive) return;
        OnUnhovered();
    }
}
