using UnityEngine;

/// <summary>
/// Battle unit status inspection: hovering shows, right-click locks.
/// LockTargets is public and static, so other screens can collect a unit's
/// status icons without owning a display.
/// </summary>
public class UnitStatusDisplay : MonoBehaviour
{
    private BattleUnit currentUnit;
    private bool locked;

    /// <summary>
    /// Set when the lock is started by a right click: the same held press must not unlock it.
    /// Cleared once the button is seen up.
    /// </summary>
    private bool suppressInitialRightClickUnlock;

    public static UnitStatusDisplay Instance { get; private set; }
    /// <summary>
    /// Passing true lets the search find an inactive display too, and the result is cached in
    /// Instance.
    /// </summary>
    public static UnitStatusDisplay GetOrFindInstance()
    {
        if (Instance != null)
            return Instance;

        var found = FindObjectOfType<UnitStatusDisplay>(true);
        if (found != null)
            Instance = found;
        return Instance;
    }
    public BattleUnit CurrentUnit => currentUnit;

    /// <summary>
    /// Visibility follows the inspect menu or the game's inspect flag, not the lock state.
    /// </summary>
    public bool IsVisible => (BattleInspectMenu.Instance != null && BattleInspectMenu.Instance.gameObject.activeSelf) || UiGame.InspectOpen;

    public bool IsLocked => locked;

    private void Awake()
    {
        // Set Instance early so other code that expects the singleton
        // can find it without relying on the order of execution or a
        // fallback FindObjectOfType.
        Instance = this;
    }

    private void OnEnable()
    {
        CursorModeService.MouseModeActivated += HandleMouseModeActivated;
    }

    private void OnDisable()
    {
        CursorModeService.MouseModeActivated -= HandleMouseModeActivated;
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;

        CursorModeService.MouseModeActivated -= HandleMouseModeActivated;
    }

    /// <summary>
    /// While locked on a unit with no icon focused, snap the
    /// keyboard cursor onto its first icon so E/F and pad navigation start
    /// from one predictable slot. Runs every frame until the lock is released
    /// or an icon is focused.
    /// </summary>
    private void EnsureIconHoverWhileLocked()
    {
        // Once any icon is hovered, the player's choice stands and nothing is forced.
        if (!locked || currentUnit == null || BattleEffectIconHoverTarget.IsAnyIconHovered)
            return;

        var nav = BattleCursorNavigator.Instance;
        // A HUD status icon already under the cursor counts as focused.
        if (nav == null || nav.CurrentHover is HudStatusHover)
            return;

        var targets = LockTargets(currentUnit);
        if (targets.Count == 0)
            return;

        // Targets are set before ForceHover so the forced icon is part of the navigable set.
        nav.SetHoverTargets(targets);
        nav.ForceHover(targets[0] as IHoverTarget, true);
    }

    /// <summary>
    /// Locked-state dismissal: right click (mouse mode), Q (keyboard mode),
    /// or Cancel, so each input family keeps one way out.
    /// </summary>
    private bool IsCancelLikeInputPressed()
    {
        bool mouseCancel = CursorModeService.GetMouseButtonDown(1);
        bool keyboardCancel = Input.GetKeyDown(KeyCode.Q);
        bool cancelAction = KeyBindingManager.Instance != null &&
            KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel);

        return mouseCancel || keyboardCancel || cancelAction;
    }

    private void Update()
    {
        // All lock handling pauses while the pause menu owns input.
        if (!locked || BattlePauseMenu.BlocksBattleInput)
            return;

        // Runs before reading cancel so the cursor is on an icon even on the frame the lock is
        // released.
        EnsureIconHoverWhileLocked();

        bool rightClickDown = CursorModeService.GetMouseButtonDown(1);
        bool cancelLikeInputPressed = IsCancelLikeInputPressed();

        if (suppressInitialRightClickUnlock)
        {
            // Released means the original press is over, so later right clicks unlock normally.
            if (!CursorModeService.GetMouseButton(1))
                suppressInitialRightClickUnlock = false;

            // A right-click down this frame clears the whole cancel, including a Q or Cancel
            // pressed the same frame.
            if (rightClickDown)
                cancelLikeInputPressed = false;
        }

        if (!cancelLikeInputPressed)
            return;

        UiSounds.Cancel();
        Unlock();
    }

    public void ShowForUnit(BattleUnit unit)
    {
        currentUnit = unit;

        // A null unit only hides the menu; the lock is left as it is.
        if (unit == null)
        {
            BattleInspectMenu.Instance?.Hide();
            return;
        }

        BattleInspectMenu.GetOrFindInstance()?.ShowForUnit(unit);
    }

    /// <summary>
    /// Every hoverable status icon on a unit: the effect icons of its battle
    /// view, falling back to the unit's HUD-row icons.
    /// </summary>
    public static System.Collections.Generic.List<MonoBehaviour> LockTargets(BattleUnit unit)
    {
        var targets = new System.Collections.Generic.List<MonoBehaviour>();
        if (unit == null)
            return targets;

        var active = BattleStage.ViewFor(unit)?.GetActiveEffectIconHoverTargets();
        if (active != null)
        {
            foreach (var icon in active)
            {
                if (icon != null)
                    targets.Add(icon);
            }
        }

        // Falls back to the HUD row's list as returned, which may itself be empty.
        return targets.Count > 0 ? targets : HudStatusRow.IconsFor(unit);
    }

    public void Lock(BattleUnit unit, bool suppressInitialRightClick = false)
    {
        if (unit == null)
            return;

        // A unit with nothing to show stays unlocked.
        if (LockTargets(unit).Count == 0)
            return;

        currentUnit = unit;

        // Clears whichever unit is hovered, else the locked unit, so no hover panel stays open
        // over the lock.
        if (BattleUnitHover.Current != null)
            BattleUnitHover.Unhover(BattleUnitHover.Current);
        else
            BattleUnitHover.Unhover(unit);

        BattleInspectMenu.Instance?.Hide();
        locked = true;
        // Stored only after the lock succeeds; early returns leave the flag as it was.
        suppressInitialRightClickUnlock = suppressInitialRightClick;

        BattleView.Instance?.HideCommandListMenu();
        BattleFingersManager.Instance?.ClearScreenFingers();
    }

    public void Unlock()
    {
        // Kept before currentUnit is cleared so keyboard users land back on that unit's view.
        var unit = currentUnit;
        locked = false;
        currentUnit = null;
        suppressInitialRightClickUnlock = false;
        BattleInspectMenu.Instance?.Hide();
        InfoBoxController.Instance?.ClearLockedMessage();

        var nav = BattleCursorNavigator.Instance;
        var view = BattleView.Instance;
        var menu = view?.CommandMenuRoot != null ? view.CommandMenuRoot.GetComponent<CommandMenu>() : null;
        var menuShowing = view != null && view.IsCommandMenuShowing;

        if (nav != null)
        {
            nav.ClearHover();

            // Restores the full stage target set that the lock replaced with icon targets.
            if (view != null)
                nav.SetHoverTargets(BattleStage.AllHoverTargets());

            if (menuShowing)
                menu?.EnableNavigation();

            var unitView = BattleStage.ViewFor(unit);
            // Mouse users keep their pointer; only keyboard modes get a forced hover.
            if ((CursorModeService.IsKeyboardMode || BattleCursorNavigator.UsingKeyboard) && unitView != null)
                nav.ForceHover(unitView, true);
        }

        var controller = BattleController.Instance;
        // Reopens the command menu only mid-turn for a player unit, and only if it is not already
        // showing.
        if (controller != null && controller.isTakingTurn && !controller.isEndingTurn &&
            controller.battleInProgress && controller.currentUnit != null && !controller.currentUnit.IsEnemy)
        {
            var player = controller.currentUnit as BattlePlayer;
            if (player != null && BattleStage.ViewFor(player) != null && view != null && !view.IsCommandMenuShowing)
                view.ShowCommandMenu(player, false);
        }
    }

    private void HandleMouseModeActivated()
    {
        // Switching to mouse mode leaves inspect locked until the player cancels.
    }
}
