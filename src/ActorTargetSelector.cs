/*
 * Runs one target-selection pass in battle. Begin stores the candidate list and two callbacks,
 * highlights the candidates and aims at whatever unit is already under the pointer. Update then
 * polls each frame for cancel, pointer hover and left-click confirm until End clears the state.
 * OnHovered handles a hovered unit: it writes the affected units into the current action, draws a
 * wiggling finger on each one and previews the forecast. SelectIndex lets keyboard navigation
 * drive the same path by list position. Every target check reads
 * BattleController.Instance.currentAction, so picking only works while that action is set.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class ActorTargetSelector : MonoBehaviour, ITargetSelector
{
    private List<BattleUnit> targets = new List<BattleUnit>();
    private System.Action<BattleUnit> hoverCallback;
    private System.Action<BattleUnit> confirmCallback;
    private BattleUnit currentHover;
    private bool isSelecting;
    /// <summary>
    /// Set to -1 by Begin until a unit is hovered through OnHovered or chosen through SelectIndex.
    /// </summary>
    private int currentIndex;

    public BattleUnit CurrentHoveredUnit => currentHover;
    public IReadOnlyList<BattleUnit> Candidates => targets;
    public bool IsSelecting => isSelecting;

    /// <summary>
    /// True when <paramref name="unit"/> is highlighted for the selection in progress.
    /// </summary>
    public bool CanTarget(BattleUnit unit)
    {
        var controller = BattleController.Instance;
        var action = controller != null ? controller.currentAction : null;
        // All four conditions must hold: a selection is active, the unit is in the Begin list, an
        // action is current, and the controller accepts the unit under that action's targeting
        // rule. A null unit or a missing controller gives false.
        return isSelecting && unit != null && action != null && targets.Contains(unit) &&
               controller.IsValidHoverTarget(unit, action.Targeting);
    }

    public void Begin(
        List<BattleUnit> availableTargets,
        System.Action<BattleUnit> onHoverChanged,
        System.Action<BattleUnit> onTargetConfirmed)
    {
        // The caller's list is kept by reference, not copied, so later changes to it show up in
        // Contains checks and highlights.
        targets                   = availableTargets;
        isSelecting               = true;
        currentIndex              = -1;
        hoverCallback             = onHoverChanged;
        confirmCallback           = onTargetConfirmed;

        // This runs after targets is assigned because EnableTargetHighlights walks that list.
        EnableTargetHighlights(true);
        // Aim at the unit already under the pointer before the first move.
        AimAtPointerHover();
        // A second attempt one frame later, aimed at keyboard mode, where AimAtPointerHover does
        // nothing.
        StartCoroutine(ForceInitialHover());
    }

    /// <summary>
    /// Hands the aim to the unit already hovered under the pointer, when it is a valid
    /// target for the selection in progress.
    /// </summary>
    private void AimAtPointerHover()
    {
        // In keyboard mode the mouse hover is ignored, so the cursor navigator keeps the aim.
        if (CursorModeService.IsKeyboardModeActive) return;

        var unit = BattleUnitHover.Current;
        if (CanTarget(unit)) BattleUnitHover.Hover(unit);
    }

    private System.Collections.IEnumerator ForceInitialHover()
    {
        // Wait one frame, then check if mouse is over a target
        yield return null;

        // A hover that already landed during the waited frame is kept as it is.
        if (currentHover != null) yield break;
        
        // Only force hover in keyboard mode
        if (!CursorModeService.IsKeyboardMode && !BattleCursorNavigator.UsingKeyboard) yield break;
        
        // Don't override mouse hover if pointer is over UI
        if (UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject()) yield break;
        
        var unit = GetHoveredUnitAtMousePosition();
        if (unit != null)
        {
            // Only the hover callback is told; currentHover is set by OnHovered, not here.
            hoverCallback?.Invoke(unit);
        }
    }

    public void End()
    {
        isSelecting                   = false;
        // Highlights are turned off while targets still holds the list; the list itself is kept,
        // so Candidates still returns it.
        EnableTargetHighlights(false);
        currentHover                  = null;
        hoverCallback                 = null;
        confirmCallback               = null;
    }

    /// <summary>
    /// Ends the swallowed aim cancel once the right mouse button has been released and
    /// one more frame has passed.
    /// </summary>
    private System.Collections.IEnumerator EndAimCancelSwallowAfterRelease()
    {
        // WaitUntil re-checks every frame; the extra frame after release lets the release frame
        // itself pass while the swallow is still active.
        yield return new WaitUntil(() => !CursorModeService.GetMouseButton(1));
        yield return null;
        BattleUnitHover.EndAimCancelSwallow();
    }

    /// <summary>
    /// Drops the hover and confirm callbacks without ending the selection.
    /// </summary>
    public void ClearCallbacks()
    {
        // isSelecting stays true, so Update keeps reading input, but hover and confirm then reach
        // no listener.
        hoverCallback = null;
        confirmCallback = null;
    }

    private void Update()
    {
        // No selection input is read while nothing is being selected or while the pause menu
        // blocks battle input.
        if (!isSelecting || BattlePauseMenu.BlocksBattleInput) return;

        // Cancel through the Cancel action or a right-click.
        bool cancel = KeyBindingManager.Instance != null &&
                      KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel);
        // A right-click counts only when the Cancel action was not pressed, so the release-swallow
        // path below runs only for a mouse cancel.
        bool mouseCancel = !cancel && CursorModeService.GetMouseButtonDown(1);
        if (mouseCancel) cancel = true;

        if (cancel)
        {
            // A right-click cancel also swallows the matching button release.
            if (mouseCancel)
            {
                BattleUnitHover.SwallowAimCancelRelease();
                StartCoroutine(EndAimCancelSwallowAfterRelease());
            }
            UiSounds.Cancel();
            // Selection state is cleared before the controller leaves target selection and the
            // fingers, forecast and info box are reset.
            End();
            BattleController.Instance.ExitTargetSelection();
            BattleFingersManager.Instance.ClearAllFingers();
            BattleController.Instance.RestoreNormalForecast();
            InfoBoxController.Instance.ClearLockedMessage();
            UnitStatusDisplay.Instance?.Unlock();

            var c = BattleController.Instance;
            // The command menu returns only for a player unit that has a stage view. The button of
            // the action being aimed is refocused, so the cursor lands back on it.
            if (c.currentUnit is BattlePlayer player && BattleStage.ViewFor(player) != null)
            {
                BattleView.Instance.ShowCommandMenu(player, forceFocus: true);
                if (c.currentAction != null)
                    BattleView.Instance.CommandMenuRoot.GetComponent<CommandMenu>()
                        .FocusCommandButton(c.currentAction.Id);
            }
            return;
        }

        // Block unit highlighting when pointer is over UI (e.g., command menu).
        if (EventSystem.current.IsPointerOverGameObject()) return;

        // Check for click confirmation.
        bool clicked = CursorModeService.GetMouseButtonDown(0);
        // Without a click this frame, keyboard mode ignores where the pointer sits.
        if (!clicked && CursorModeService.IsKeyboardModeActive) return;

        var hoveredUnit = GetHoveredUnitAtMousePosition();
        if (hoveredUnit == null) return;

        // Report a changed hover.
        if (hoveredUnit != currentHover)
            hoverCallback?.Invoke(hoveredUnit);

        if (clicked)
        {
            // The confirm callback runs before End, which nulls it.
            confirmCallback?.Invoke(hoveredUnit);
            End();
        }
    }

    private BattleUnit GetHoveredUnitAtMousePosition()
    {
        var controller = BattleController.Instance;
        var action = controller?.currentAction;
        var stage = BattleStage.Current;
        if (action == null || stage == null) return null;

        var rule = action.Targeting;
        // Uses the same filter as CanTarget, minus the isSelecting check, which Update has already
        // passed.
        return stage.PickUnit(CursorModeService.PointerPosition,
            unit => targets.Contains(unit) && controller.IsValidHoverTarget(unit, rule));
    }

    public void OnHovered(BattleUnit unit)
    {
        var controller = BattleController.Instance;
        // Both the controller and this selector must be in selection, and the unit must pass the
        // same checks as CanTarget.
        if (!controller.IsTargetSelecting) return;
        if (!isSelecting || !targets.Contains(unit)
            || !controller.IsValidHoverTarget(unit, controller.currentAction.Targeting)) return;

        var action = controller.currentAction;
        var rule   = action.Targeting;
        var internalSettings = MasterSettings.Instance?.internalSettings;
        // When no settings asset exists, the fallbacks are amplitude 0.05 and speed 10.
        float amp  = internalSettings?.intentWiggleAmplitude ?? 0.05f;
        float spd  = internalSettings?.intentWiggleSpeed ?? 10f;

        currentHover = unit;
        currentIndex = targets.IndexOf(unit);

        // The hovered unit may affect several units, for example an area rule; the action's
        // targets are replaced with that set.
        var affectedTargets = BattleTargeting.HoverTargets(controller, action, unit);
        action.SetTargets(affectedTargets);
        hoverCallback?.Invoke(unit);
        var fingers    = BattleFingersManager.Instance;
        // Old fingers are cleared so that only this hover's fingers are shown.
        fingers.ClearAllFingers();

        foreach (var aim in affectedTargets)
        {
            // Rules whose enum name contains "Random" label each finger "???".
            bool rand = rule.ToString().Contains("Random");
            var viewAnchor = BattleStage.HudAnchor(aim, BattleAnchor.Finger);
            if (viewAnchor == null) continue; // nothing to point at
            var finger = fingers.ShowFinger(viewAnchor, null, true, false, action, false, rand ? "???" : "");
            if (finger != null) finger.StartWiggle(amp, spd, 0f);
        }

        controller.PreviewForecastWithAction(action);
    }

    public void RefreshCurrentHover()
    {
        // Re-runs OnHovered on the same unit to redraw fingers and forecast after something has
        // changed.
        if (currentHover != null) OnHovered(currentHover);
    }

    public void SelectIndex(int index)
    {
        // An out-of-range index is ignored and leaves the current aim unchanged.
        if (index < 0 || index >= targets.Count) return;
        currentIndex = index;
        var unit = targets[index];
        // The callback runs here and again inside OnHovered when the unit passes its checks.
        hoverCallback?.Invoke(unit);
        OnHovered(unit);
        var lowerEntry = BattleView.Instance?.GetLowerEntry(unit);
        if (lowerEntry != null)
        {
            var go = lowerEntry.gameObject;
            // Select the matching HUD entry in the EventSystem.
            var es = UnityEngine.EventSystems.EventSystem.current;
            // Selecting the unit's HUD entry makes EventSystem navigation continue from it.
            if (es != null) es.SetSelectedGameObject(go);
        }
    }

    public void ConfirmSelection(BattleUnit unit)
    {
        // Unlike a click in Update, this does not call End.
        confirmCallback?.Invoke(unit);
    }

    private void EnableTargetHighlights(bool enabled)
    {
        foreach (var target in targets)
        {
            // Uses the view or the remains of each unit, so a target without a living view can
            // still be highlighted.
            var unitView = BattleStage.ViewOrRemainsFor(target);
            if (unitView != null)
                unitView.SetTargetHighlight(enabled);
        }
    }
}
