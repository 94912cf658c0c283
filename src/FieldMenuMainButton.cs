using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

// Enhances a main menu button with:
// - Finger pointer and tooltip on hover.
// - Keyboard / gamepad Confirm activates the button's onClick while it is the selected
//   object and the field cursor is not hovering it.
// - The button for the visible page keeps the pressed look: black text with a white plate
//   behind it.
[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(HoverButton))]
public class FieldMenuMainButton : MonoBehaviour, IHoverTarget
{
    // Falls back to the component on this object when unassigned.
    [SerializeField] internal FieldMenuTooltipTarget tooltipTarget;

    HoverButton button;

    // The page this button opens, looked up by its object name (null if none).
    FieldMenu.FieldMenuState? mappedState;

    TMP_Text label;
    bool isCurrent;
    Color labelColorBeforeCurrent;
    Image plate;

    void Awake()
    {
        // Assigned in the inspector or taken from this object; tooltips are skipped when neither
        // exists.
        if (tooltipTarget == null) tooltipTarget = GetComponent<FieldMenuTooltipTarget>();
        button = GetComponent<HoverButton>();
        label = GetComponentInChildren<TMP_Text>(true);
        // Set in Awake so the tint is in place before the first selection highlight.
        LightLabelForCursor();
        FieldMenu.FieldMenuState state;
        // A button whose name maps to no page never gets the current-page look; LateUpdate returns
        // early.
        if (FieldMenu.TryGetMainButtonState(gameObject.name, out state)) mappedState = state;
    }

    // The label is the button's target graphic with a ColorTint transition: white normally,
    // the cursor text colour when highlighted, selected or pressed.
    void LightLabelForCursor()
    {
        if (button == null || label == null) return;
        button.targetGraphic = label;
        button.transition = Selectable.Transition.ColorTint;
        var colors = button.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = NesWindow.CursorText;
        colors.selectedColor = NesWindow.CursorText;
        colors.pressedColor = NesWindow.CursorText;
        // A multiplier of 1 keeps the tint colours exact instead of brightening them.
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.05f;
        button.colors = colors;
    }

    public void OnHovered()
    {
        FieldMenuPointerManager.Instance?.ShowPointer(transform as RectTransform);
        if (tooltipTarget != null && !string.IsNullOrEmpty(tooltipTarget.tooltipDescription))
            FieldMenu.For(this)?.ShowTooltip(tooltipTarget.tooltipDescription);
    }

    public void OnUnhovered()
    {
        FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);
        FieldMenu.For(this)?.ShowMetaData();
    }

    void TriggerClick()
    {
        if (button != null && button.IsActive() && button.IsInteractable())
            button.onClick.Invoke();
    }

    void Update()
    {
        if (EventSystem.current == null || EventSystem.current.currentSelectedGameObject != gameObject
            || FieldCursorNavigator.IsHovering(this)) return;
        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm)) TriggerClick();
    }

    // Tracks whether this button's page is current and restyles the label when that changes.
    void LateUpdate()
    {
        if (!mappedState.HasValue) return;
        FieldMenu menu = FieldMenu.For(this);
        // Job switch and stat allocation sessions are excluded, so no main button looks current
        // during them even on its own page.
        bool current = menu != null && menu.currentState == mappedState.Value
                       && !menu.IsJobSwitchSession
                       && !menu.IsStatAllocationSession;
        // Restyling only on change, so labelColorBeforeCurrent is captured once per entry into the
        // current state.
        if (current == isCurrent) return;
        isCurrent = current;
        ApplyCurrentTint(isCurrent);
    }

    // Black label on a white NES plate while the button's page is current; restores the color
    // captured on arrival and hides the plate otherwise.
    void ApplyCurrentTint(bool current)
    {
        if (label == null) return;
        if (current)
        {
            // Captured at that moment, so the restore in the else branch returns to whatever tint
            // the label had then.
            labelColorBeforeCurrent = label.color;
            label.color = Color.black;
            ShowPlate(true);
        }
        else
        {
            label.color = labelColorBeforeCurrent;
            ShowPlate(false);
        }
    }

    // White plate spanning from just left of the first glyph to just right of the last.
    // Created on first use behind the label.
    void ShowPlate(bool shown)
    {
        if (!shown)
        {
            if (plate != null) plate.enabled = false;
            return;
        }
        if (plate == null)
        {
            plate = NesWindow.CreatePlate(transform, "CurrentPlate", Color.white);
            plate.raycastTarget = false;
            // Taking the label's sibling index pushes the label one place later, so the plate
            // draws behind it.
            plate.transform.SetSiblingIndex(label.transform.GetSiblingIndex());
        }
        plate.enabled = true;

        RectTransform buttonRect = (RectTransform)transform;
        label.ForceMeshUpdate();
        Bounds b = label.textBounds;
        RectTransform labelRect = label.rectTransform;
        // Text bounds are in the label's local space; converting through world space puts them in
        // the button's space to match the plate's anchors.
        Vector3 min = buttonRect.InverseTransformPoint(labelRect.TransformPoint(b.min));
        Vector3 max = buttonRect.InverseTransformPoint(labelRect.TransformPoint(b.max));

        // The plate spans the glyphs plus 14 on each side, inset 10 from the button's top
        // and bottom.
        RectTransform r = plate.rectTransform;
        r.anchorMin = new Vector2(0f, 0f);
        r.anchorMax = new Vector2(0f, 1f);
        r.pivot = new Vector2(0f, 0.5f);
        // Offsets are measured from the left edge anchor, so the button's rect xMin is subtracted.
        // Glyphs from -40 to 40 in a button spanning -60 to 60 give left = 20 - 14 = 6 and a width
        // of 80 + 28 = 108.
        float left = min.x - buttonRect.rect.xMin - 14f;
        r.offsetMin = new Vector2(left, 10f);
        r.offsetMax = new Vector2(left + (max.x - min.x) + 28f, -10f);
    }
}
