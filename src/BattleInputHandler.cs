using UnityEngine;

/// <summary>
/// Handles battle-specific keyboard/controller input:
/// - Speed toggle (cycle through speed levels)
/// - Auto-battle toggle
/// - Multi-target toggle (during target selection)
/// 
/// Attach to the battle scene's UI Canvas or controller GameObject.
/// </summary>
public class BattleInputHandler : MonoBehaviour {
    // --- Speed levels ---
    public const int SpeedLevelCount = 3; // 0=Normal, 1=Fast(2x), 2=Full(bar skip)
    /// <summary>
    /// Static, so the chosen speed carries across battles and scenes; only the gameplay options are
    /// re-applied on each battle start.
    /// </summary>
    private static int speedLevel = 0;
    public static int SpeedLevel => speedLevel;
    public static bool FastMode => speedLevel > 0;
    public static event System.Action<int> SpeedLevelChanged;

    public static void CycleSpeedLevel() {
        // Wraps 2 back to 0, so repeated presses cycle Normal, Fast, Full, Normal.
        SetSpeedLevel((speedLevel + 1) % SpeedLevelCount);
    }

    public static void SetSpeedLevel(int level) {
        // Out-of-range levels are clamped rather than rejected: SetSpeedLevel(5) gives 2,
        // SetSpeedLevel(-1) gives 0.
        speedLevel = Mathf.Clamp(level, 0, SpeedLevelCount - 1);
        ApplySpeedLevel();
        // Listeners are told even when the options could not be applied because no settings exist.
        SpeedLevelChanged?.Invoke(speedLevel);
    }

    private static void ApplySpeedLevel() {
        GameplayOptions opts = MasterSettings.Instance?.gameplayOptions;
        // With no settings the level is still stored, and it takes effect at the next Start of
        // this component.
        if (opts == null) return;

        switch (speedLevel) {
            case 0: // Normal
                opts.barSpeed = originalBarSpeed;
                opts.animationSpeed = originalAnimSpeed;
                break;

            case 1: // Fast (2x)
                // Scales from the stored originals, not the current value, so switching levels
                // never compounds: 1.5 becomes 3, never 6.
                opts.barSpeed = originalBarSpeed * 2f;
                opts.animationSpeed = originalAnimSpeed * 2f;
                break;

            case 2: // Full (bar skip)
                opts.barSpeed = 0f; // Zero bar speed = instant CTB fills
                opts.animationSpeed = originalAnimSpeed * 3f;
                break;
        }
    }

    // --- Store initial values ---
    private static float originalBarSpeed;
    private static float originalAnimSpeed;
    private static bool initialized;

    /// <summary>
    /// The originals are captured once per process, so later scenes scale from the first value seen
    /// rather than from an already scaled one.
    /// </summary>
    void Start() {
        if (MasterSettings.Instance != null && !initialized) {
            originalBarSpeed = MasterSettings.Instance.gameplayOptions.barSpeed;
            originalAnimSpeed = MasterSettings.Instance.gameplayOptions.animationSpeed;
            initialized = true;
        }

        // Re-apply speed level on scene load (static fields survive but gameplayOptions resets)
        ApplySpeedLevel();
        // Fires even if nothing changed so newly loaded indicators show the carried-over level.
        SpeedLevelChanged?.Invoke(speedLevel);
    }

    /// <summary>
    /// Restoring on both disable and destroy means speeds outside battle never keep the battle
    /// multiplier, whichever of the two runs.
    /// </summary>
    void OnDisable() {
        RestoreNonBattleSpeeds();
    }

    void OnDestroy() {
        RestoreNonBattleSpeeds();
    }

    // --- Input ---
    void Update() {
        // While the pause menu blocks input, no toggle fires and auto-battle does not advance
        // either.
        if (BattlePauseMenu.BlocksBattleInput)
            return;

        HandleSpeedToggleInput();
        HandleAutoBattleToggleInput();
        HandleTickDisplayToggleInput();
        HandleMultiTargetInput();
        HandleStatusLockInput();
        // Runs after the toggles, so an auto-battle switched off this frame does not act this
        // frame.
        AutoBattle.Tick();
    }

    private void HandleSpeedToggleInput() {
        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.ToggleBattleSpeed)) {
            CycleSpeedLevel();
        }
    }

    private void HandleAutoBattleToggleInput() {
        if (!AutoBattle.AvailableThisRun)
            return;

        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.ToggleAutoBattle)) {
            AutoBattle.Toggle();
        }
    }

    private void HandleTickDisplayToggleInput() {
        if (!KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.ToggleTickDisplay))
            return;

        GameplayOptions opts = MasterSettings.Instance?.gameplayOptions;
        if (opts == null)
            return;

        opts.showTickValues = !opts.showTickValues;
        // The ability list is redrawn straight away so tick values appear or vanish without
        // waiting for the next turn.
        BattleView.Instance?.CommandListMenuRoot?.GetComponent<CommandListMenu>()?.RefreshAbilityDisplays();
    }

    public static bool MultiTargetToggleAvailable {
        get {
            BattleController controller = BattleController.Instance;
            if (controller == null || !controller.IsTargetSelecting || controller.currentAction == null)
                return false;

            TargetingRule rule = controller.currentAction.Targeting;
            // Only these four targeting rules offer the toggle; every other rule keeps its fixed
            // target set.
            if (rule == TargetingRule.OptionalAlly || rule == TargetingRule.RandomMulti ||
                rule == TargetingRule.ChooseSpread || rule == TargetingRule.AttackerMulti)
                return true;

            return false;
        }
    }

    private void HandleMultiTargetInput() {
        if (!MultiTargetToggleAvailable)
            return;

        // Reported on every frame the toggle is offered, before the blocking check, so the tip can
        // show even when input is then blocked.
        TutorialTips.OnMultiTargetAvailable();

        if (TutorialTips.BlocksInput)
            return;

        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.ToggleMultiTarget)) {
            ActionInstance action = BattleController.Instance.currentAction;
            action.IsMultiTargetToggled = !action.IsMultiTargetToggled;
            // The forecast and hover are refreshed at once so the preview matches the new target
            // set.
            BattleController.Instance.PreviewForecastWithAction(action);
            BattleController.Instance.targetSelectorUI.RefreshCurrentHover();
        }
    }

    private void HandleStatusLockInput() {
        KeyBindingManager bindings = KeyBindingManager.Instance;
        BattleController controller = BattleController.Instance;
        UnitStatusDisplay display = UnitStatusDisplay.GetOrFindInstance();
        if (bindings == null || controller == null || display == null)
            return;

        if (!bindings.IsPressed(KeyBindingManager.GameAction.ToggleStatusLock))
            return;

        // Pressing again releases the lock.
        if (display.IsLocked) {
            // Unlocking needs no unit or turn checks, so a lock can always be released.
            display.Unlock();
            return;
        }

        // Only lock while a player unit is taking its turn in a running battle.
        if (!controller.battleInProgress || controller.isEndingTurn || !controller.isTakingTurn || controller.currentUnit == null || controller.currentUnit.IsEnemy)
            return;

        // Prefer the unit under the navigator's cursor, then the one under the mouse.
        BattleUnit hovered = (BattleCursorNavigator.Instance?.CurrentHover as IBattleUnitView)?.Unit;
        if (hovered == null)
            hovered = BattleUnitHover.Current;
        // Units at zero HP cannot be pinned.
        if (hovered == null || hovered.CurrHP < 1)
            return;

        // The displays this unit is presented through. SetHoverTargets makes them
        // the navigable set.
        System.Collections.Generic.List<MonoBehaviour> targets = UnitStatusDisplay.LockTargets(hovered);
        if (targets.Count == 0)
            return;

        // Lock first, then move the cursor onto the first target.
        BattleCursorNavigator navigator = BattleCursorNavigator.Instance;
        if (navigator == null)
            return;
        // Locks before moving the cursor, which is placed explicitly here.
        display.Lock(hovered);
        navigator.SetHoverTargets(targets);
        // Targets are not empty, so index 0 exists.
        navigator.ForceHover(targets[0] as IHoverTarget);
    }

    // --- Scene Cleanup ---
    private static void RestoreNonBattleSpeeds() {
        // Without captured originals there is nothing to restore, and writing zeros would stop the
        // bars.
        if (!initialized)
            return;

        GameplayOptions opts = MasterSettings.Instance?.gameplayOptions;
        if (opts == null) return;

        opts.barSpeed = originalBarSpeed;
        opts.animationSpeed = originalAnimSpeed;
    }
}
