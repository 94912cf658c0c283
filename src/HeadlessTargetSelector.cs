using System;
using System.Collections.Generic;
using UnityEngine;

// A mouseless ITargetSelector, driven by code one selection per call. It invokes the
// same callbacks a click would, so BattleController previews and confirms with the
// game's own logic.
public sealed class HeadlessTargetSelector : ITargetSelector
{
    /// <summary>
    /// Holds the caller's list itself, not a copy, so later changes to that list change Candidates.
    /// </summary>
    List<BattleUnit> targets = new List<BattleUnit>();
    Action<BattleUnit> hoverCallback;
    Action<BattleUnit> confirmCallback;
    BattleUnit currentHover;

    public bool IsSelecting { get; private set; }

    public IReadOnlyList<BattleUnit> Candidates => targets;
    public BattleUnit CurrentHoveredUnit => currentHover;

    public void Begin(List<BattleUnit> availableTargets, Action<BattleUnit> onHoverChanged, Action<BattleUnit> onTargetConfirmed)
    {
        // Hover is not reset here, so CurrentHoveredUnit can still hold a unit from the previous
        // selection until a new hover.
        targets = availableTargets;
        IsSelecting = true;
        hoverCallback = onHoverChanged;
        confirmCallback = onTargetConfirmed;
    }

    public void End()
    {
        IsSelecting = false;
        currentHover = null;
        hoverCallback = null;
        confirmCallback = null;
    }

    // Drops only the callbacks, leaving IsSelecting (and so CurrentHoveredUnit) alone.
    public void ClearCallbacks()
    {
        hoverCallback = null;
        confirmCallback = null;
    }

    // The simulated cursor: hovers the candidate at the given index.
    public void SelectIndex(int index)
    {
        // Out-of-range indices are ignored silently, including any index on an empty list.
        if (index < 0 || index >= targets.Count) return;
        var unit = targets[index];
        // The callback runs even when Hover below rejects the unit, so it may fire for a target
        // that is never previewed.
        hoverCallback?.Invoke(unit);
        Hover(unit);
    }

    public void RefreshCurrentHover()
    {
        if (currentHover != null) Hover(currentHover);
    }

    public void ConfirmSelection(BattleUnit unit)
    {
        // No candidate check is made here; whatever unit is passed goes straight to the confirm
        // callback.
        confirmCallback?.Invoke(unit);
    }

    void Hover(BattleUnit unit)
    {
        var controller = BattleController.Instance;
        // A unit is only hovered while both the controller and this selector are selecting and the
        // unit is one of the candidates.
        if (controller == null || !controller.IsTargetSelecting || !IsSelecting || !targets.Contains(unit)) return;
        var action = controller.currentAction;
        if (action == null || !controller.IsValidHoverTarget(unit, action.Targeting)) return;
        currentHover = unit;

        // Targets are set before the callback and forecast so both see the action's hover targets.
        action.SetTargets(BattleTargeting.HoverTargets(controller, action, unit));
        hoverCallback?.Invoke(unit);
        controller.PreviewForecastWithAction(action);
    }
}
