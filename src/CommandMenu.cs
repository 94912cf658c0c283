/*
 * Drives the battle command menu: its seven command buttons, which of them are usable, and where
 * the cursor rests when the menu opens. A button press goes through OnCommandPressed, which either
 * opens the item or ability list or hands the command id to the battle controller for target
 * selection. Show and Hide set isOpen and register or unregister the buttons as cursor hover
 * targets; focus is applied at once and again by a delayed hover coroutine after the open
 * animation. Static helpers pick the remembered default command, read the click-to-attack and
 * remember-cursor options, and let a click on an enemy act as Attack plus that target.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class CommandMenu : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private BattleController battleController;
    [SerializeField] private BattleFingersManager fingerManager;

    [Header("Buttons")]
    [SerializeField] private Button attackButton;
    [SerializeField] private Button defendButton;
    [SerializeField] private Button stallButton;
    [SerializeField] private Button rowButton;
    [SerializeField] private Button passTurnButton;
    [SerializeField] private Button abilityButton;
    [SerializeField] private Button itemButton;

    private BattleFinger currentFinger;
    /// <summary>
    /// The pending ForceHoverWhenReady coroutine, if any. OnCommandPressed, Show, Hide and
    /// mouse-mode FocusButton all stop it, so an earlier delayed hover cannot move the cursor after
    /// the menu has changed.
    /// </summary>
    private Coroutine hoverRoutine;

    /// <summary>
    /// Set only by Show and Hide. TryAttackUnit refuses to act while it is false, and
    /// ReturnToStateless re-registers navigation only while it is true.
    /// </summary>
    private bool isOpen;
    public bool IsOpen => isOpen;

    // In-battle overrides; null = fall back to the profile, then the
    // GameplayOptions inspector default.
    private static bool? sessionClickToAttack;
    /// <summary>
    /// Static, so an override set in one battle still applies to later menus for as long as the
    /// process runs.
    /// </summary>
    private static bool? sessionRememberCursor;


    private void Start()
    {
        attackButton.onClick.AddListener(() => OnCommandPressed("attack"));
        defendButton.onClick.AddListener(() => OnCommandPressed("defend"));
        stallButton.onClick.AddListener(() => OnCommandPressed("stall"));
        rowButton.onClick.AddListener(() => OnCommandPressed("row"));
        passTurnButton.onClick.AddListener(() => OnCommandPressed("pass_turn"));
        itemButton.onClick.AddListener(() => OnCommandPressed("item"));
        abilityButton.onClick.AddListener(() => OnCommandPressed("ability"));

        // Each button must carry a CommandButton component, or GetComponent returns null and the
        // assignment throws. The ids match the strings the click listeners pass to
        // OnCommandPressed.
        AssignCommandIds();
    }

    private void AssignCommandIds()
    {
        attackButton.GetComponent<CommandButton>().commandId = "attack";
        defendButton.GetComponent<CommandButton>().commandId = "defend";
        stallButton.GetComponent<CommandButton>().commandId = "stall";
        rowButton.GetComponent<CommandButton>().commandId = "row";
        passTurnButton.GetComponent<CommandButton>().commandId = "pass_turn";
        abilityButton.GetComponent<CommandButton>().commandId = "ability";
        itemButton.GetComponent<CommandButton>().commandId = "item";
    }

    void Update()
    {
        if (BattlePauseMenu.BlocksBattleInput)
            return;

        // right click returns to stateless
        if (CursorModeService.GetMouseButtonDown(1))
        {
            // The return runs as a coroutine so that it waits for the right button to be released
            // (see ReturnToStatelessDelayed) instead of acting on the press frame.
            StartCoroutine(ReturnToStatelessDelayed());
            return;
        }

        if (KeyBindingManager.Instance != null)
            KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel);
    }

    private IEnumerator ReturnToStatelessDelayed()
    {
        // After the right button is released, one more frame passes before the menu returns to
        // stateless, so the return only happens once the whole click has finished.
        yield return new WaitUntil(() => !CursorModeService.GetMouseButton(1));
        yield return null;
        ReturnToStateless();
    }

    public void OnCommandPressed(string commandId)
    {
        // Tutorial: commands outside the lesson's focus are dead -- but keep
        // the menu open, so the highlighted one stays pressable
        if (!InterruptLesson.AllowsCommand(commandId))
        {
            UiSounds.Error();
            return;
        }

        // Fingers and any pending delayed hover from the previous command are cleared before a new
        // menu or selection starts, so they cannot linger on top of it.
        ClearFingers();

        if (hoverRoutine != null)
        {
            StopCoroutine(hoverRoutine);
            hoverRoutine = null;
        }

        switch (commandId)
        {
            // Item and Ability leave the command list on screen and refill it through OpenItemMenu
            // or OpenAbilityMenu. Every other id hides the list and starts target selection for
            // that command.
            case "item":
                battleController.ExitTargetSelection();
                OpenItemMenu();
                break;

            case "ability":
                battleController.ExitTargetSelection();
                OpenAbilityMenu();
                break;

            default:
                BattleView.Instance.HideCommandListMenu();
                battleController.ExitTargetSelection();
                battleController.BeginActionSelection(commandId);
                break;
        }
    }

    // The in-battle override wins over the profile setting; the profile wins
    // before any battle has been opened.
    public static bool ClickToAttackEnabled =>
        sessionClickToAttack
        ?? ProfileService.ClickToAttackEnabled
        ?? MasterSettings.Instance?.gameplayOptions?.clickToAttack
        ?? true;

    /// <summary>
    /// Writes both the session override and the profile, so the getter returns the new value now
    /// and in later sessions.
    /// </summary>
    public static void SetClickToAttackEnabled(bool enabled)
    {
        sessionClickToAttack = enabled;
        ProfileService.SetClickToAttackEnabled(enabled);
    }

    /// <summary>
    /// Same resolution order as ClickToAttackEnabled, but the final default is false. Example: no
    /// session value, no profile value and no MasterSettings instance gives false.
    /// </summary>
    public static bool RememberCursorEnabled =>
        sessionRememberCursor
        ?? ProfileService.RememberCursor
        ?? MasterSettings.Instance?.gameplayOptions?.rememberCursor
        ?? false;

    public static void SetRememberCursorEnabled(bool enabled)
    {
        sessionRememberCursor = enabled;
        ProfileService.SetRememberCursor(enabled);
    }

    // Click shortcut: hovering a valid attack target on the *player's* turn picks
    // Attack and presses that target for them. Returns true iff it acted.
    public static bool TryAttackUnit(BattleUnit unit)
    {
        // The guards run in order and the method returns false at the first one that fails. It
        // only returns true once the Attack command has actually been pressed.
        if (!ClickToAttackEnabled)
            return false;

        var controller = BattleController.Instance;
        var view = BattleView.Instance;
        if (controller == null || view == null || unit == null)
            return false;

        // only enemies, only when alive + selectable, never during pause
        if (!unit.IsEnemy || unit.CurrHP < 1)
            return false;
        if (!BattleTargeting.IsSelectable(unit))
            return false;
        if (BattlePauseMenu.BlocksBattleInput || !view.IsCommandMenuShowing)
            return false;

        // only on the player's turn, while nothing else is already resolving
        if (!controller.battleInProgress || !controller.isTakingTurn || controller.isEndingTurn
            || controller.isActionInProgress || controller.IsTargetSelecting)
            return false;
        if (!(controller.currentUnit is BattlePlayer))
            return false;

        // tutorial: the lesson gates what the player may even choose from this shortcut
        if (!InterruptLesson.AllowsCommand("attack"))
            return false;

        // The method is static, so it reaches the live menu instance through the view's command
        // menu root rather than through this.
        var menu = view.CommandMenuRoot
            ? view.CommandMenuRoot.GetComponent<CommandMenu>()
            : null;
        if (menu == null || !menu.isOpen || !menu.attackButton.interactable)
            return false;

        // Pressing Attack runs the normal command path, which sets controller.currentAction if
        // target selection starts.
        menu.OnCommandPressed("attack");

        var action = controller.currentAction;
        // Attack was already pressed, so a missing action still counts as having acted. The
        // hovered unit is then simply not aimed at.
        if (action == null)
            return true;

        // The coroutine runs on the menu instance because a static method has no MonoBehaviour of
        // its own to run it on.
        menu.StartCoroutine(menu.AimWhenReady(action, unit));
        return true;
    }

    // Waits out Attack's selector setup, then targets the hovered unit (not the
    // cursor's default pick) if it's still valid. ConfirmTarget gives the same
    // feedback as cursor+Enter and commits through TargetUnit.
    private IEnumerator AimWhenReady(ActionInstance action, BattleUnit unit)
    {
        var controller = BattleController.Instance;

        // Waits frame by frame while the same action is still selecting but its selector UI has
        // not started yet. The loop ends as soon as the selector is live, or when selection ends
        // or the action changes.
        while (controller != null && controller.IsTargetSelecting
               && controller.currentAction == action && !controller.targetSelectorUI.IsSelecting)
            yield return null;

        // If selection was cancelled or a different action took over during the wait, the click is
        // dropped instead of targeting with a stale action.
        if (controller == null || !controller.IsTargetSelecting
            || controller.currentAction != action)
            yield break;

        // CanTarget is checked again because the hovered unit can stop being a valid target while
        // the selector is being set up.
        if (controller.targetSelectorUI.CanTarget(unit))
            BattleUnitHover.ConfirmTarget(unit);
    }

    public void ReturnToStateless()
    {
        // Hides the list and leaves target selection before touching fingers, so nothing stays
        // mid-selection.
        BattleView.Instance.HideCommandListMenu();
        battleController.ExitTargetSelection();

        // Keep the highlighter while the status display is locked on a unit
        if ((UnitStatusDisplay.Instance == null || !UnitStatusDisplay.Instance.IsLocked))
        {
            ClearFingers();
            // Navigation is registered again only while the menu is open, because a hidden menu's
            // buttons must not become hover targets.
            if (isOpen)
                EnableNavigation();
        }
    }

    private void OpenItemMenu()
    {
        var player = BattleController.Instance.currentUnit as BattlePlayer;

        string rememberedItem = null;
        if (player != null && RememberCursorEnabled)
        {
            string last = player.partyMember.LastActionId;
            // Three checks must pass: there is a last action id, that id is a consumable, and the
            // inventory still holds it. With no ExpeditionState, the ?. gives null, the == true
            // comparison is false, and nothing is remembered.
            if (!string.IsNullOrEmpty(last)
                && GameDatabase.Instance.GetHeader<ConsumableJson, ConsumableHeader>(last) != null
                && (ExpeditionState.Instance?.Inventory.GetBattleItems().Exists(s => s.itemId == last) == true))
            {
                rememberedItem = last;
            }
        }

        // The second argument is true for the item list and false for the ability list in
        // OpenAbilityMenu. A null remembered id opens the list with no remembered entry.
        BattleView.Instance.ShowCommandListMenu(player, true, rememberedItem);
    }

    private void OpenAbilityMenu()
    {
        var player = BattleController.Instance.currentUnit as BattlePlayer;

        string rememberedAbility = null;
        if (player != null)
        {
            // While the lesson locks, the interrupt id is used even when cursor memory is off.
            if (InterruptLesson.Locks)
            {
                // tutorial: wherever the player last was, the cursor opens on the interrupt
                rememberedAbility = InterruptLesson.InterruptId;
            }
            else if (RememberCursorEnabled)
            {
                string last = player.partyMember.LastActionId;
                if (!string.IsNullOrEmpty(last))
                {
                    var header = GameDatabase.Instance.GetAction(last);
                    // An action instance is created only when the database knows the id, so an
                    // unknown last action id never creates one.
                    var inst = header != null ? player.GetOrCreateActionInstance(last) : null;

                    // A remembered ability must still be usable now (see IsActionUsable) and must
                    // not be hidden from the action screen; otherwise the list opens without one.
                    if (inst != null && IsActionUsable(player, inst) && !header.Json.hideFromActionScreen)
                    {
                        rememberedAbility = last;
                    }
                }
            }
        }

        BattleView.Instance.ShowCommandListMenu(player, false, rememberedAbility);
    }

    public void EnableNavigation()
    {
        // With no view or navigator this does nothing. DisableNavigation below removes the same
        // seven buttons.
        var navigator = BattleView.Instance?.CursorNavigator;
        if (navigator == null) return;

        navigator.AddHoverTarget(attackButton.GetComponent<CommandButton>());
        navigator.AddHoverTarget(defendButton.GetComponent<CommandButton>());
        navigator.AddHoverTarget(stallButton.GetComponent<CommandButton>());
        navigator.AddHoverTarget(rowButton.GetComponent<CommandButton>());
        navigator.AddHoverTarget(passTurnButton.GetComponent<CommandButton>());
        navigator.AddHoverTarget(abilityButton.GetComponent<CommandButton>());
        navigator.AddHoverTarget(itemButton.GetComponent<CommandButton>());
    }

    public void DisableNavigation()
    {
        var navigator = BattleView.Instance?.CursorNavigator;
        if (navigator == null) return;

        navigator.RemoveHoverTarget(attackButton.GetComponent<CommandButton>());
        navigator.RemoveHoverTarget(defendButton.GetComponent<CommandButton>());
        navigator.RemoveHoverTarget(stallButton.GetComponent<CommandButton>());
        navigator.RemoveHoverTarget(rowButton.GetComponent<CommandButton>());
        navigator.RemoveHoverTarget(passTurnButton.GetComponent<CommandButton>());
        navigator.RemoveHoverTarget(abilityButton.GetComponent<CommandButton>());
        navigator.RemoveHoverTarget(itemButton.GetComponent<CommandButton>());
    }

    private void ClearFingers()
    {
        fingerManager.ClearAllFingers();
        currentFinger = null;
    }

    // Dims disabled command buttons (stall after its once-per-battle cast, and
    // Ability when no listed ability exists).
    private readonly Dictionary<Button, Color> labelColors = new();

    public void Show(BattlePlayer player, bool forceFocus = false)
    {
        // Show expects SmoothScaler on this object and calls it without a null check; CanvasGroup
        // is optional here, though Hide needs it.
        var scaler = GetComponent<SmoothScaler>();

        bool wasInteractable = false;

        const bool enableInput = true;

        var canvasGroup = GetComponent<CanvasGroup>();
        // The interactable state is read before it is set below. It tells a fresh open (false)
        // apart from a re-show of a menu that is already live (true).
        if (canvasGroup != null)
            wasInteractable = canvasGroup.interactable;

        scaler.SetSpring(0.55f, 0.025f);
        scaler.Show();

        if (canvasGroup != null)
            canvasGroup.interactable = enableInput;

        isOpen = true;

        EnableNavigation();

        Button defaultButton = attackButton;
        bool insertCursor = false;

        if (player != null)
        {
            // The default button comes from DefaultCommandOf. insertCursor is true when the player
            // has no remembered command, and it later lets FocusButton show the cursor even in
            // mouse mode.
            defaultButton = DetermineDefaultButton(player);
            insertCursor = !HasCursorMemory(player);

            var stallInst = player.GetOrCreateActionInstance("stall");
            // A missing Stall instance counts as usable. Example: OncePerBattle true and
            // usedThisBattle true gives false, so the button is greyed.
            bool stallUsable = stallInst == null || !stallInst.OncePerBattle || !stallInst.usedThisBattle;
            SetUsable(stallButton, stallUsable && InterruptLesson.AllowsCommand("stall"));
            // Ability is usable when the command list has at least one listed ability for this
            // player.
            SetUsable(abilityButton, CommandListMenu.ListedAbilities(player).Any());

            // Tutorial: while the lesson locks, the cursor opens on Ability;
            // commands the lesson hasn't taught yet are dark until their beat arrives
            if (InterruptLesson.Locks)
                defaultButton = abilityButton;
        }
        else
        {
            // Without a player, Stall and Ability are enabled outright; the remaining buttons are
            // still gated by the lesson below.
            SetUsable(stallButton, true);
            SetUsable(abilityButton, true);
        }

        SetUsable(attackButton, InterruptLesson.AllowsCommand("attack"));
        SetUsable(defendButton, InterruptLesson.AllowsCommand("defend"));
        SetUsable(rowButton, InterruptLesson.AllowsCommand("row"));
        SetUsable(passTurnButton, InterruptLesson.AllowsCommand("pass_turn"));
        SetUsable(itemButton, InterruptLesson.AllowsCommand("item"));

        // Focus moves only on a fresh open or when forced, so re-showing a menu that is already
        // live does not pull the cursor off the button the player is on.
        bool shouldFocus = forceFocus || !wasInteractable;

        if (hoverRoutine != null)
            StopCoroutine(hoverRoutine);

        if (shouldFocus)
        {
            // insertCursor is passed as allowMouseModeFocus, so a player with nothing remembered
            // still gets the cursor placed in mouse mode.
            FocusButton(defaultButton, insertCursor);
        }
    }


    private void SetUsable(Button button, bool usable)
    {
        button.interactable = usable;

        // the colors block has its own disabled state; it must not repaint it
        var colors = button.colors;
        // The disabled tint is set to the normal tint, so a disabled button looks the same as an
        // enabled one; only the label colour below shows the difference.
        colors.disabledColor = colors.normalColor;
        button.colors = colors;

        var label = button.GetComponentInChildren<TMPro.TMP_Text>(true);
        if (label == null)
            return;

        // The label's colour is cached the first time each button is seen, so a later re-enable
        // restores the original colour instead of the grey.
        if (!labelColors.TryGetValue(button, out var normal))
            labelColors[button] = normal = label.color;

        label.color = usable ? normal : BattleAbilityListMenuEntry.GreyedOut;
    }

    public void Hide()
    {
        GetComponent<SmoothScaler>().Hide();
        // Unlike Show, Hide requires a CanvasGroup; GetComponent returning null here would throw.
        GetComponent<CanvasGroup>().interactable = false;
        isOpen = false;

        if (hoverRoutine != null)
        {
            StopCoroutine(hoverRoutine);
            hoverRoutine = null;
        }

        DisableNavigation();

        // The hover is kept while the status display is locked on a unit, as in ReturnToStateless.
        if (UnitStatusDisplay.Instance == null || !UnitStatusDisplay.Instance.IsLocked)
        {
            BattleView.Instance?.CursorNavigator?.ClearHover();
        }
    }

    private void FocusButton(Button button, bool allowMouseModeFocus = false)
    {
        if (button == null)
            return;

        // In mouse mode, unless the caller allows it, no focus is applied: the pending hover is
        // stopped and the button is deselected if it holds the EventSystem selection.
        if (!ShouldAllowKeyboardFocus() && !allowMouseModeFocus)
        {
            if (hoverRoutine != null)
            {
                StopCoroutine(hoverRoutine);
                hoverRoutine = null;
            }

            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == button.gameObject)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }

            return;
        }

        EventSystem.current?.SetSelectedGameObject(button.gameObject);

        var navigator = BattleView.Instance?.CursorNavigator;
        var target = button.GetComponent<IHoverTarget>();

        if (navigator != null && target != null)
        {
            navigator.SyncInputState();
            // The navigator's input state is synced before the forced hover, so the hover uses the
            // current device mode.
            navigator.ForceHover(target, allowMouseModeFocus);
        }

        if (hoverRoutine != null)
            StopCoroutine(hoverRoutine);

        // The hover is applied again after the open animation. The coroutine is started only while
        // the object is active, because Unity will not start a coroutine on an inactive
        // GameObject.
        if (gameObject.activeInHierarchy)
            hoverRoutine = StartCoroutine(ForceHoverWhenReady(button.gameObject));
    }

    public void FocusAbilityButton()
    {
        FocusButton(abilityButton);
    }

    public void FocusItemButton()
    {
        FocusButton(itemButton);
    }

    public void FocusAttackButton()
    {
        FocusButton(attackButton);
    }

    // Focus the command button that an action/item/lesson wants the cursor on
    public void FocusCommandButton(string commandId)
    {
        // An unknown id maps to null, and FocusButton returns at once on null, so nothing changes.
        Button button = commandId switch
        {
            "attack" => attackButton,
            "defend" => defendButton,
            "stall" => stallButton,
            "row" => rowButton,
            "pass_turn" => passTurnButton,
            "ability" => abilityButton,
            "item" => itemButton,
            _ => null
        };

        FocusButton(button);
    }

    // The battle command that opens this action's menu: the action itself for
    // the typed commands, Ability/Item respectively for stand-ins and consumables.
    public void FocusCommandFor(ActionInstance action)
    {
        if (action == null)
            return;

        // `is "attack" or ...` binds tighter than &&. Example: a consumable source gives "item";
        // Id "defend" with no StandInFor gives "defend"; Id "defend" with a StandInFor set gives
        // "ability".
        FocusCommandButton(
            action.Source is ConsumableHeader ? "item"
            : action.StandInFor == null && action.Id is "attack" or "defend" or "stall" or "row" or "pass_turn"
                ? action.Id
                : "ability");
    }

    private bool HasCursorMemory(BattlePlayer player)
    {
        if (player == null || !RememberCursorEnabled)
            return false;

        // This only checks that a last action id exists, not that it is still valid. So
        // insertCursor can be false even when DefaultCommandOf falls back to Attack.
        return !string.IsNullOrEmpty(player.partyMember?.LastActionId);
    }

    private Button DetermineDefaultButton(BattlePlayer player)
    {
        string id = DefaultCommandOf(player);

        return id switch
        {
            "defend" => defendButton,
            "row" => rowButton,
            "pass_turn" => passTurnButton,
            "stall" => stallButton,
            "item" => itemButton,
            "ability" => abilityButton,
            _ => attackButton
        };
    }

    /// <summary>
    /// Where the in-battle command cursor rests when the player's turn opens:
    /// the last command they used. The typed commands, a still usable Stall,
    /// still held items and usable listed abilities return as that command;
    /// everything else falls back to Attack.
    /// </summary>
    public static string DefaultCommandOf(BattlePlayer player)
    {
        if (player == null || !RememberCursorEnabled)
            return "attack";

        string last = player.partyMember.LastActionId;

        if (string.IsNullOrEmpty(last))
            return "attack";

        // The five typed commands return directly. Stall also has to pass IsActionUsable, so Stall
        // already spent this battle under OncePerBattle gives "attack".
        switch (last)
        {
            case "attack":
            case "defend":
            case "row":
            case "pass_turn":
                return last;
            case "stall":
            {
                // Remembered Stall: reopen only if it is still usable;
                // otherwise fall through to Attack.
                var stall = player.GetOrCreateActionInstance("stall");
                return IsActionUsable(player, stall) ? "stall" : "attack";
            }
        }

        // Consumables are checked before abilities. Example: a consumable id whose last copy was
        // used gives "attack", not "item".
        if (GameDatabase.Instance.GetHeader<ConsumableJson, ConsumableHeader>(last) != null)
        {
            bool stillHeld = ExpeditionState.Instance?.Inventory.GetBattleItems()
                .Exists(slot => slot.itemId == last) == true;
            return stillHeld ? "item" : "attack";
        }

        // An id found in neither database, or an action that is not usable, ends at the "attack"
        // return below.
        if (GameDatabase.Instance.GetAction(last) is ActionHeader header)
        {
            var inst = player.GetOrCreateActionInstance(last);

            if (inst != null && IsActionUsable(player, inst))
            {
                if (!header.Json.hideFromActionScreen)
                    return "ability";

                // abilities hidden from the action screen fall back to Attack
                return "attack";
            }
        }

        return "attack";
    }

    /// <summary>
    /// Resolves the remembered command and creates the Stall instance the
    /// instant the player's turn opens, before the HUD builds.
    /// </summary>
    public static void PrepareFor(BattlePlayer player)
    {
        if (player == null)
            return;

        DefaultCommandOf(player);
        player.GetOrCreateActionInstance("stall");
    }

    // Usable means castable, affordable, off cooldown and not already spent
    // for this battle (stand-ins are resolved first).
    private static bool IsActionUsable(BattlePlayer player, ActionInstance inst)
    {
        if (player == null || inst == null)
            return false;

        inst = BattleController.Instance.ResolveStandIn(player, inst) ?? inst;

        bool canCast = LuaCombatRules.EvaluateCanCast(player, inst);

        float cost = inst.ModifiedCost();
        ResourceType costType = inst.CostType();
        // &= on bools does not short-circuit, so CanPayCost is still called when EvaluateCanCast
        // already returned false.
        canCast &= LuaPassiveHooks.CanPayCost(player, inst, costType, cost);

        if (inst.currentCooldown > 0)
            canCast = false;

        if (inst.OncePerBattle && inst.usedThisBattle)
            canCast = false;

        return canCast;
    }

    private IEnumerator ForceHoverWhenReady(GameObject obj)
    {
        // Let the UI finish scaling / layout
        yield return null;

        // Before the wait, the coroutine stops if the button was destroyed during the skipped
        // frame, or if the player has switched to mouse mode.
        if (obj == null)
            yield break;

        if (!ShouldAllowKeyboardFocus())
        {
            hoverRoutine = null;
            yield break;
        }

        var scaler = GetComponent<SmoothScaler>();
        // Waits while the menu's open animation runs. Destruction is checked each frame so the
        // coroutine never touches a destroyed button.
        while (scaler != null && scaler.IsAnimating)
        {
            if (obj == null)
                yield break;

            yield return null;
        }

        if (obj == null)
            yield break;

        var target = obj.GetComponent<IHoverTarget>();
        var navigator = BattleView.Instance?.CursorNavigator;

        if (target != null && navigator != null)
        {
            EventSystem.current?.SetSelectedGameObject(obj);
            // The hover passes false for mouse-mode focus, because keyboard mode was confirmed
            // above.
            navigator.ForceHover(target, false);
        }

        // Cleared on every exit after this point so that stop calls elsewhere do not target a
        // finished coroutine.
        hoverRoutine = null;
    }

    private static bool ShouldAllowKeyboardFocus()
    {
        // True when either the cursor mode service or the battle cursor navigator reports keyboard
        // use.
        return CursorModeService.IsKeyboardMode ||
               BattleCursorNavigator.UsingKeyboard;
    }
}
