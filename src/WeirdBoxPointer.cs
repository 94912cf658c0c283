using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Mouse hover and click for a battle unit's box: hovering shows the unit, a right click
/// toggles its status display and a left click confirms it as the target.
/// </summary>
public sealed class WeirdBoxPointer : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    public BattleUnit Unit { get; set; }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // In keyboard mode the pointer events are ignored so the mouse can't move the
        // keyboard-driven selection.
        if (CursorModeService.IsKeyboardModeActive) return;
        if (BattleUnitHover.CanHover(Unit)) BattleUnitHover.Hover(Unit);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (CursorModeService.IsKeyboardModeActive) return;
        BattleUnitHover.Unhover(Unit);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (Unit == null) return;

        if (eventData.button == PointerEventData.InputButton.Right)
        {
            BattleUnitHover.ToggleStatusDisplay(Unit, false);
            return;
        }
        // An event already used by another handler does not confirm a second time.
        if (eventData.button != PointerEventData.InputButton.Left || eventData.used) return;
        // Units with less than 1 HP, or ones the targeting logic rejects, are never confirmed.
        if (Unit.CurrHP < 1f || !BattleTargeting.IsSelectable(Unit)) return;
        // The event is marked as used before confirming, so other handlers skip this click.
        eventData.Use();
        BattleUnitHover.ConfirmTarget(Unit);
    }
}
