/*
 * Moves a keyboard or gamepad highlight among registered battle hover targets and turns confirm
 * and cancel presses into left and right pointer clicks on the highlighted object. Targets come in
 * through AddHoverTarget, RemoveHoverTarget and SetHoverTargets: hoverObjects holds the
 * components, and targets mirrors the ones that implement IHoverTarget. Each Update first decides
 * whether battle input is active, then repairs or promotes the current hover and moves it with
 * FindTarget's scored screen-space search, which ends in a wrap-around pick. Keyboard hover
 * disables the EventSystem input module so pointer enters and exits stop fighting the highlight.
 * Pointer use, ClearHover and OnDestroy enable it again, and CursorModeService's
 * MouseModeActivated event drives the switch back to pointer mode.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class BattleCursorNavigator : MonoBehaviour
{
    /// <summary>
    /// Source list of registered components. IsLive and the locked-icon sync test membership here,
    /// so an object missing from this list is never hoverable, even if targets still holds it.
    /// </summary>
    [SerializeField] private List<MonoBehaviour> hoverObjects = new List<MonoBehaviour>();
    public IReadOnlyList<MonoBehaviour> HoverTargets => hoverObjects;
    /// <summary>
    /// Shared flag meaning keyboard or gamepad currently owns the highlight. Hover and ForceHover
    /// set it; pointer use, ClearHover, a visible status display and destruction of the instance
    /// clear it.
    /// </summary>
    public static bool UsingKeyboard { get; private set; }
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only by the same instance, so a stale navigator being
    /// destroyed cannot clear a newer one.
    /// </summary>
    public static BattleCursorNavigator Instance { get; private set; }
    /// <summary>
    /// Entry point for pointer activity from other code. It does nothing while CursorModeService is
    /// in keyboard mode, so pointer noise cannot cancel an active keyboard session.
    /// </summary>
    public static void NotifyPointerUsed()
    {
        if (CursorModeService.IsKeyboardMode)
            return;

        CursorModeService.RequestMouseMode();
        // With no live navigator nothing else would reset the static flag, so it is cleared here
        // directly.
        if (Instance == null)
            UsingKeyboard = false;
    }

    /// <summary>
    /// Wrapper kept per target; its only field is the target reference.
    /// </summary>
    private struct TargetInfo
    {
        public IHoverTarget target;
    }

    /// <summary>
    /// Mirror of hoverObjects limited to entries that implement IHoverTarget. CacheTargets rebuilds
    /// it, and AddTargetInternal and RemoveHoverTarget keep it in step.
    /// </summary>
    private readonly List<TargetInfo> targets = new List<TargetInfo>();
    /// <summary>
    /// Scratch list that FindTarget refills on every call. FindOrderedActorTarget and
    /// GetWrapAroundTarget read it afterwards, so they are only valid within that call.
    /// </summary>
    private readonly List<TargetInfo> navigable = new List<TargetInfo>();
    private IHoverTarget currentHover;
    /// <summary>
    /// Highlight that was active when the pointer took over. A later direction press restores it
    /// instead of moving past it.
    /// </summary>
    private IHoverTarget lastKeyHover;
    public IHoverTarget CurrentHover => currentHover;
    /// <summary>
    /// Frame of the last target registration, starting at -1. Update compares pointer-move frames
    /// against it to decide whether the pointer has really moved since the targets changed.
    /// </summary>
    private int targetsFrame = -1;
    private BaseInputModule inputModule;
    private Camera mainCamera;

    /// <summary>
    /// Edge-detection latches. A held key counts once, and the latch clears only after
    /// NavigationInputHelper reports the key released.
    /// </summary>
    private bool confirmConsumed;
    private bool cancelConsumed;
    private bool navigationConsumed;
    /// <summary>
    /// Repeat state owned by NavigationInputHelper and passed to it by ref: the held direction and
    /// the time of its next auto-repeat.
    /// </summary>
    private Vector2? lastNavigationDir;
    private float nextNavigationRepeatTime;

    /// <summary>
    /// Unity-destroyed components compare equal to null through the MonoBehaviour cast, so both
    /// lists and the current hover are purged of them before any navigation uses them.
    /// </summary>
    private void CleanTargets()
    {
        hoverObjects.RemoveAll(mb => mb == null);
        targets.RemoveAll(t => (t.target as MonoBehaviour) == null);

        if ((currentHover as MonoBehaviour) == null)
            currentHover = null;
    }

    /// <summary>
    /// Targets serialized in the inspector are cached here. The input module is taken from whatever
    /// EventSystem exists at this point, and stays null if there is none, which makes every enable
    /// or disable call below a no-op.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        mainCamera = Camera.main;
        CacheTargets();
        if (EventSystem.current != null)
            inputModule = EventSystem.current.GetComponent<BaseInputModule>();
    }

    private void OnEnable()
    {
        // The subscription lives only while the component is enabled, so a disabled navigator
        // ignores mouse-mode switches.
        CursorModeService.MouseModeActivated += HandlePointerUsed;
    }

    private void OnDisable()
    {
        CursorModeService.MouseModeActivated -= HandlePointerUsed;
    }

    /// <summary>
    /// Unsubscribes again because OnDestroy can follow without a matching OnDisable having run on
    /// this subscription.
    /// </summary>
    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
            UsingKeyboard = false;
        }
        // Leaves the EventSystem pointer-driven even when this object is destroyed while keyboard
        // mode had disabled it.
        if (inputModule != null)
            inputModule.enabled = true;
        CursorModeService.MouseModeActivated -= HandlePointerUsed;
    }

    // Locked UnitStatusDisplay icons need keyboard hover registered before
    // IsVisible revokes ownership, otherwise their pointer highlight remains.
    private bool IsNavigatingLockedEffectIcons()
    {
        var display = UnitStatusDisplay.Instance;
        if (display == null || !display.IsLocked) return false;
        return UnitStatusDisplay.LockTargets(display.CurrentUnit).Count > 0;
    }

    /// <summary>
    /// Makes hoverObjects exactly match the lock targets for the locked unit. An empty lock list
    /// leaves the registration untouched.
    /// </summary>
    private void SyncLockedEffectIconTargets()
    {
        var display = UnitStatusDisplay.Instance;
        if (display == null || !display.IsLocked) return;

        var targets = UnitStatusDisplay.LockTargets(display.CurrentUnit);
        if (targets.Count == 0) return;
        // SetHoverTargets restamps targetsFrame, so it is called only when the count or membership
        // differs. Calling it every frame would keep pointer moves from ever counting as newer
        // than the targets.
        bool needsRefresh = hoverObjects.Count != targets.Count;
        if (!needsRefresh)
        {
            for (int i = 0; i < targets.Count; i++)
            {
                if (!hoverObjects.Contains(targets[i]))
                {
                    needsRefresh = true;
                    break;
                }
            }
        }
        if (needsRefresh)
            SetHoverTargets(targets);
    }

    /// <summary>
    /// MouseModeActivated handler. Outside the locked case it hands control to the pointer: it
    /// re-enables the input module, drops the highlight and clears the EventSystem selection.
    /// </summary>
    private void HandlePointerUsed()
    {
        // While the status display is locked, pointer events (MouseMove) can
        // fire spuriously.  That incorrectly set UsingKeyboard = false and re-
        // enabled the EventSystem's mouse-driven pointer enters/exits, causing
        // the unit under the static cursor to gain and lose its indicator
        // continuously.  Ignore pointer events entirely during a locked display.
        if (UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked)
        {
            // Reasserts keyboard ownership instead of merely returning, so the input module stays
            // disabled and CursorModeService is pushed back to keyboard mode.
            UsingKeyboard = true;
            if (inputModule != null) inputModule.enabled = false;
            CursorModeService.RequestKeyboardMode(true);
            return;
        }

        UsingKeyboard = false;
        if (inputModule != null) inputModule.enabled = true;
        if (currentHover != null)
        {
            // Remembered so the next direction press resumes from this highlight (see Update's
            // promotion step).
            lastKeyHover = currentHover;
            currentHover.OnUnhovered();
            currentHover = null;
        }
        // Without this the previously selected Selectable would keep its selected visual while the
        // pointer hovers something else.
        EventSystem.current?.SetSelectedGameObject(null);
    }

    // Resolves the target under the pointer: a hovered selectable first, then a
    // command button, then the view of the unit the pointer is over.
    private IHoverTarget PointerTarget()
    {
        var pointer = HoverSelectable.PointerHover as MonoBehaviour;
        if (pointer != null && pointer != null && IsLive(pointer as IHoverTarget))
            return (IHoverTarget)pointer;

        var button = CommandButton.PointerOver;
        if (button != null && IsLive(button))
            return button;

        // The unit itself is not a target; only its registered view, or remains, from BattleStage
        // can be returned.
        var unit = BattleUnitHover.Current;
        if (unit != null)
        {
            var hudView = BattleStage.ViewOrRemainsFor(unit) as MonoBehaviour;
            if (hudView != null && hudView != null && IsLive(hudView as IHoverTarget))
                return (IHoverTarget)hudView;
        }
        return null;
    }

    /// <summary>
    /// A target is live only when it is an active and enabled component still registered in
    /// hoverObjects, and, for a unit view with a unit, BattleUnitHover allows hovering that unit.
    /// Null input returns false.
    /// </summary>
    private bool IsLive(IHoverTarget target)
    {
        var mb = target as MonoBehaviour;
        if (mb == null || mb == null) return false;
        // The hoverObjects check is what confines pointer and resumed targets to the set this
        // navigator registered.
        if (!mb.isActiveAndEnabled || !hoverObjects.Contains(mb)) return false;
        var view = target as IBattleUnitView;
        return view == null || view.Unit == null || BattleUnitHover.CanHover(view.Unit);
    }

    /// <summary>
    /// Rebuilds targets from hoverObjects and skips entries that do not implement IHoverTarget.
    /// </summary>
    private void CacheTargets()
    {
        targets.Clear();
        foreach (var mb in hoverObjects)
            AddTargetInternal(mb as IHoverTarget, mb);
    }

    /// <summary>
    /// Both arguments refer to the same object; a null interface cast means the component is not a
    /// hover target and is silently dropped.
    /// </summary>
    private void AddTargetInternal(IHoverTarget t, MonoBehaviour mb)
    {
        if (t == null || mb == null) return;
        targets.Add(new TargetInfo
        {
            target = t
        });
    }

    private void EnsureMainCamera()
    {
        if (mainCamera == null)
            mainCamera = Camera.main;
    }

    /// <summary>
    /// Every navigation distance is measured in screen pixels from here, so all target kinds share
    /// one coordinate space.
    /// </summary>
    private Vector2 GetScreenPosition(MonoBehaviour mb)
    {
        if (mb is IBattleUnitView view)
            return BattleStage.ScreenPointOf(view.Root);
        // UI-space controls use their RectTransform; everything else is
        // converted from world space through the main camera.
        var rectTransform = mb.GetComponent<RectTransform>();
        if (rectTransform != null)
        {
            var canvas = mb.GetComponentInParent<Canvas>()?.rootCanvas;
            // Overlay canvases need a null camera for WorldToScreenPoint; camera-space and
            // world-space canvases use their worldCamera.
            Camera eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            // Command buttons are positioned by SmashHud.CommandNavPosition rather than their
            // pivot, so navigation aims at that point.
            Vector3 point = mb.GetComponent<CommandButton>() != null
                ? SmashHud.CommandNavPosition(rectTransform)
                : rectTransform.position;
            return RectTransformUtility.WorldToScreenPoint(eventCamera, point);
        }
        EnsureMainCamera();
        // Returns the origin when no main camera exists, which places such targets at the
        // bottom-left corner for navigation.
        return mainCamera != null ? (Vector2)mainCamera.WorldToScreenPoint(mb.transform.position) : Vector2.zero;
    }

    /// <summary>
    /// Non-component targets map to Vector2.zero.
    /// </summary>
    private Vector2 GetScreenPosition(IHoverTarget t)
    {
        var mb = t as MonoBehaviour;
        return mb != null ? GetScreenPosition(mb) : Vector2.zero;
    }

    /// <summary>
    /// Called when this screen gains control: keys already held then are marked consumed, so a
    /// confirm held from a previous menu does not fire here. With no KeyBindingManager every latch
    /// is simply cleared.
    /// </summary>
    public void SyncInputState()
    {
        if (KeyBindingManager.Instance == null)
        {
            confirmConsumed = false;
            cancelConsumed = false;
            navigationConsumed = false;
            lastNavigationDir = null;
            nextNavigationRepeatTime = 0f;
            return;
        }

        // Keys still held from a previous screen count as consumed until released.
        confirmConsumed = KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm);
        cancelConsumed = KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel);
        navigationConsumed = NavigationInputHelper.AnyNavigationHeld();
        lastNavigationDir = null;
        nextNavigationRepeatTime = 0f;
    }

    /// <summary>
    /// Per-frame driver. The order is: pause gate, locked-display handling, status/menu gate,
    /// cleanup, command-menu gate, hover repair and promotion, directional move, then confirm and
    /// cancel, and finally releasing the latches.
    /// </summary>
    private void Update()
    {
        var bc = BattleController.Instance;
        var bv = BattleView.Instance;
        if (bc == null || bv == null) return;
        if (BattlePauseMenu.BlocksBattleInput)
        {
            // Discard held keys so they are not inherited once the pause menu closes.
            SyncInputState();
            return;
        }

        bool statusDisplayVisible = UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsVisible;

        // A victory screen, an open UiScreen or an active field menu are treated exactly like a
        // visible status display: navigation stands down.
        bool fieldMenuOpen = (FieldMenu.Instance != null && FieldMenu.Instance.gameObject.activeInHierarchy) || UiScreen.AnyOpen;
        fieldMenuOpen |= bv.IsVictoryScreenShowing;

        statusDisplayVisible |= fieldMenuOpen;

        bool statusDisplayLocked = UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked;

        // Register effect-icon hover targets BEFORE the early-return checks so
        // that pressing a direction key the very first frame after the status
        // display is locked finds the icons in hoverObjects instead of
        // navigating to the action menu.
        if (statusDisplayLocked)
            SyncLockedEffectIconTargets();

        // True only when the display is locked and its current unit has at least one lock target
        // to navigate.
        bool canNavigateLockedIcons = statusDisplayLocked && IsNavigatingLockedEffectIcons();

        // Handle cancel key to unlock
        if (statusDisplayLocked && KeyBindingManager.Instance != null)
        {
            if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel) ||
                CursorModeService.GetMouseButtonDown(1))
            {
                UnitStatusDisplay.Instance?.Unlock();
                return;
            }
        }

        // Gives the first registered effect icon the highlight so a locked display always has
        // something focused. ForceHover is allowed from mouse mode here.
        if (canNavigateLockedIcons && currentHover == null)
        {
            if (hoverObjects.Find(mb => mb is BattleEffectIconHoverTarget or HudStatusHover) is IHoverTarget icon)
                ForceHover(icon, true);
        }

        // Any covering UI without navigable locked icons drops the highlight and stops this frame
        // before cleanup or input handling.
        if (statusDisplayVisible && !canNavigateLockedIcons)
        {
            // Unhover current target
            if (currentHover != null)
            {
                currentHover.OnUnhovered();
                currentHover = null;
            }
            UsingKeyboard = false;
            // Restore the mouse only while gamepad/keyboard navigation owns the
            // EventSystem. Field owns that restoration itself; forcing it here made
            // its pointer-mode guard disable hover for the widgets inside this menu.
            if (inputModule != null && !FieldCursorNavigator.UsingKeyboard)
                inputModule.enabled = true;
            return;
        }

        // Runs after the early returns, so destroyed targets are purged only on frames where
        // navigation can act.
        CleanTargets();

        // Without a command menu or locked display there is nothing to navigate,
        // so confirm/cancel and directional input are ignored.
        if (!bv.IsCommandMenuShowing && !bv.IsCommandListMenuShowing && !statusDisplayLocked) return;

        // When keyboard-driven, the EventSystem's currentSelectedGameObject is the
        // authority, and the crosshair follows it.  This only repairs a missing
        // currentHover; it never replaces PointerTarget when the pointer is the
        // intended input device.
        if (currentHover == null && UsingKeyboard
            && EventSystem.current != null)
        {
            // Repair only: adopts the selected object when it carries an IHoverTarget, and
            // otherwise leaves currentHover null.
            var selected = EventSystem.current.currentSelectedGameObject;
            if (selected != null)
            {
                var selTarget = selected.GetComponent<IHoverTarget>();
                if (selTarget != null)
                    currentHover = selTarget;
            }
        }

        // Called every frame that reaches here so the repeat timer and latch in
        // NavigationInputHelper keep advancing.
        var navDir = GetNavigationDirection();

        // Treated as a fresh press only when the latch is clear and a KeyBindingManager exists.
        bool confirmPressed = !confirmConsumed
            && KeyBindingManager.Instance != null
            && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm);

        // Mode promotion is gated to directional press frames so continuously hot
        // keyboards cannot cancel sticky pointer hover.  Ordinary confirm only uses
        // a current pointer or the highlight intentionally left by keyboard mode.
        if (currentHover == null && (navDir.HasValue || confirmPressed))
        {
            // Example: targets registered on frame 50 and the pointer last moved on frame 48 gives
            // no pointer pick for a bare confirm, but any direction press still looks under the
            // pointer.
            bool pointerTurned = navDir.HasValue || CursorModeService.LastPointerMoveFrame > targetsFrame;
            var pointerHit = pointerTurned ? PointerTarget() : null;

            if (pointerHit != null)
            {
                Hover(pointerHit);
            }
            else if (navDir.HasValue && IsLive(lastKeyHover))
            {
                Hover(lastKeyHover);
                UiSounds.Cursor();
                UiWobble.Hover(lastKeyHover as MonoBehaviour);
                // Clearing the direction makes the first press only restore the resumed highlight
                // rather than also stepping away from it.
                navDir = null;
            }
        }

        // Handle directional navigation keys
        if (navDir != null)
        {
            // Directional input claims the EventSystem first, so pointer enter and exit events
            // stop while the keyboard moves.
            if (inputModule != null)
            {
                inputModule.enabled = false;
            }
            UsingKeyboard = true;
            CursorModeService.RequestKeyboardMode(ignoreNextMouseMove: false);
            // Sends exits for whatever lies under the pointer, so widgets highlighted by it do not
            // stay lit next to the keyboard highlight.
            ClearMouseHover();

            // With no current hover the search starts from the pointer position, as FindTarget
            // shows.
            var next = FindTarget(navDir.Value);
            if (next != null)
            {
                // The cursor sound and wobble play only on an actual change, so pressing against
                // an edge with a single candidate stays silent.
                bool changed = next != currentHover;
                Hover(next);
                if (changed)
                {
                    UiSounds.Cursor();
                    UiWobble.Hover(next as MonoBehaviour);
                }
            }

        }

        // Handle confirm/cancel keys on currentHover
        if (currentHover != null)
        {
            var mb = currentHover as MonoBehaviour;
            if (mb != null)
            {
                if (confirmPressed)
                {
                    // The confirm is delivered as a synthetic left click carrying the current
                    // EventSystem.
                    var e = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };

                    // Prefer firing IPointerClickHandler once — the same path a real click uses.
                    // Fall back to submit for anything that only submits.
                    bool fireClick = mb.GetComponent<IPointerClickHandler>() != null;
                    // Exactly one handler path runs: click when any IPointerClickHandler exists,
                    // otherwise submit. An object with neither gets no sound, but the press is
                    // still latched.
                    bool fireSubmit = !fireClick && mb.GetComponent<ISubmitHandler>() != null;
                    if (fireClick)
                        ExecuteEvents.Execute(mb.gameObject, e, ExecuteEvents.pointerClickHandler);
                    else if (fireSubmit)
                        ExecuteEvents.Execute(mb.gameObject, e, ExecuteEvents.submitHandler);

                    if (fireClick || fireSubmit)
                    {
                        // A button that is not interactable plays the disallowed tone
                        // instead of the confirm sound.
                        if (mb.TryGetComponent(out Button svc) && !svc.IsInteractable())
                            UiSounds.Error();
                        else
                        {
                            UiSounds.Confirm();
                            UiWobble.Press(mb);
                        }
                    }
                    // Latched even when nothing handled the press, so holding confirm never
                    // re-fires on the next frame.
                    confirmConsumed = true;
                }
                else if (!cancelConsumed
                    && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel))
                {
                    // Cancel becomes a right click on the same object, so each target decides for
                    // itself what cancel means.
                    var e = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right };
                    ExecuteEvents.Execute(mb.gameObject, e, ExecuteEvents.pointerClickHandler);
                    cancelConsumed = true;
                }
            }
        }

        // Latches are released here at the end of the frame, and only once every bound key for the
        // action is up.
        if (confirmConsumed && NavigationInputHelper.KeysReleased(KeyBindingManager.GameAction.Confirm))
            confirmConsumed = false;
        if (cancelConsumed && NavigationInputHelper.KeysReleased(KeyBindingManager.GameAction.Cancel))
            cancelConsumed = false;
    }

    /// <summary>
    /// Reads a single-step navigation direction, with repeat while the input is held.
    /// </summary>
    private Vector2? GetNavigationDirection()
        => NavigationInputHelper.GetNavigationDirection(
            ref navigationConsumed,
            ref lastNavigationDir,
            ref nextNavigationRepeatTime);

    /// <summary>
    /// Picks the next target from the current hover, or from the pointer when nothing is hovered.
    /// It tries, in order, ordered actor movement, a scored search preferring the same target kind,
    /// a cross-kind search and a wrap-around. Returns null when nothing qualifies.
    /// </summary>
    private IHoverTarget FindTarget(Vector2 dir)
    {
        // Navigable candidates are active in the hierarchy, and unit views whose unit
        // BattleUnitHover rejects are left out.
        navigable.Clear();
        foreach (var t in targets)
        {
            var mb = t.target as MonoBehaviour;
            if (mb != null && mb.gameObject.activeInHierarchy)
            {
                var view = t.target as IBattleUnitView;
                if (view == null || view.Unit == null || BattleUnitHover.CanHover(view.Unit))
                    navigable.Add(t);
            }
        }

        // Origin is in screen pixels, the same space as GetScreenPosition, so delta and distances
        // below are pixel values.
        Vector2 origin = currentHover != null ? GetScreenPosition(currentHover) : CursorModeService.PointerPosition;
        Vector2 dirNorm = dir.normalized;
        // Unit vector perpendicular to the direction; its dot with a delta gives the sideways
        // offset that the score penalises.
        Vector2 perp = new Vector2(-dirNorm.y, dirNorm.x);

        // Used only by the last cross-kind pass. It makes one pixel of sideways offset cost as
        // much as six pixels of forward travel.
        const float perpWeight = 6f;

        float bestScore = float.PositiveInfinity;
        float bestAlong = float.PositiveInfinity;
        float bestX = float.PositiveInfinity;
        IHoverTarget best = null;

        // Exact equality with the axis vectors, so diagonal input never counts as vertical.
        bool dirIsVertical   = dir == Vector2.up   || dir == Vector2.down;

        // Target kind used for the same-kind preference: unit view versus any other target.
        bool isUnitTarget = currentHover is IBattleUnitView;
        bool actorsOnlyTargets = true;
        bool hasCommandButtonsInDirection = false;

        NavigationDebugLogger.LogNavigationStart(dir, origin, currentHover);

        // ---------------------------------------------------------------
        // Ordered player actor navigation. Vertical movement stays on the
        // player side and prefers actors in the same column.
        // ---------------------------------------------------------------
        if (dirIsVertical && currentHover is IBattleUnitView currentActor
            && currentActor.Unit != null && !currentActor.Unit.IsEnemy)
        {
            IHoverTarget orderedActor = FindOrderedActorTarget(dirNorm, origin, currentActor);
            if (orderedActor != null)
            {
                NavigationDebugLogger.LogSelection(orderedActor);
                return orderedActor;
            }
        }

        // Command-menu buttons are a distinct target class even though they are drawn
        // over the enemy battlefield.
        var currentButton = (currentHover as MonoBehaviour)?.GetComponent<CommandButton>();
        // Only the attack, ability and item buttons moving left switch the search to look at
        // battle actors first, and that also turns off the same-kind rule and the final cross-kind
        // pass.
        if (currentButton != null && dir == Vector2.left)
        {
            // Moving left from attack, ability or item prefers battle actors.
            if (currentButton.commandId == "attack" ||
                currentButton.commandId == "ability" ||
                currentButton.commandId == "item")
            {
                actorsOnlyTargets = false;
                hasCommandButtonsInDirection = true;
            }
        }

        // Vertical menu navigation should prefer deliberate target ordering when two buttons
        // overlap or are nearly collinear. Otherwise the perpendicular distance term could choose
        // a lower button only because its y is marginally closer.
        bool preferLeftForCommandButtons = dirIsVertical && currentHover is CommandButton;

        // Scores one candidate into best. Candidates at or behind the origin along the direction
        // are rejected, and a lower score, or a tied score that is nearer or tied in distance,
        // takes over.
        void ConsiderCandidate(IHoverTarget target)
        {
            Vector2 screen = GetScreenPosition(target);
            Vector2 delta = screen - origin;
            float along = Vector2.Dot(dirNorm, delta);
            // A target exactly level with the origin along the direction (along 0) is excluded, so
            // pressing right never selects something directly above.
            if (along <= 0f)
            {
                NavigationDebugLogger.LogRejected(target, screen, $"not in direction (along={along:F2})");
                return;
            }

            const float clusterWeight = 2.5f;
            const float offlineWeight = 6f;

            float perpDist = Mathf.Abs(Vector2.Dot(perp, delta));
            float weight = offlineWeight;
            bool isCmdButton = (target as MonoBehaviour)?.GetComponent<CommandButton>() != null;

            if (preferLeftForCommandButtons && isCmdButton)
                weight = clusterWeight;

            // Example, origin (100,100) moving right: a target at (200,110) has along 100 and perp
            // 10, scoring 10*6+100=160; one at (150,130) has along 50 and perp 30, scoring 230, so
            // the farther but better aligned target wins.
            float score = perpDist * weight + along;

            // Example, moving up from a command button at (300,200) to a button at (250,260):
            // along 60, perp 50, score 2.5*50+60=185, and the side preference min(60,50)=50
            // subtracts 25, giving 160.
            if (preferLeftForCommandButtons && isCmdButton && screen.x < origin.x - 0.01f)
            {
                // Small side preference only; never enough to jump to a different rank.
                float sidePreference = Mathf.Min(60f, origin.x - screen.x);
                score -= sidePreference * 0.5f;
            }

            NavigationDebugLogger.LogCandidate(target, screen, along, perpDist, score);

            // The 0.05 pixel and 0.001 score tolerances keep float noise from making equal layouts
            // pick differently frame to frame.
            bool closer = along < bestAlong - 0.05f;
            bool tied   = Mathf.Abs(along - bestAlong) <= 0.05f;
            bool better = score < bestScore - 0.001f;
            bool sameScore = Mathf.Abs(score - bestScore) <= 0.001f;

            // Tied scores favour the candidate at least as near, so the first one seen keeps the
            // pick only when it is also nearer.
            if (better || (sameScore && (closer || tied)))
            {
                bestScore = score;
                bestAlong = along;
                bestX = screen.x;
                best = target;
            }
            else if (preferLeftForCommandButtons && isCmdButton
                && sameScore && tied)
            {
                bool bestIsCmd = (best as MonoBehaviour)?.GetComponent<CommandButton>() != null;
                if (!bestIsCmd || screen.x < bestX - 0.01f)
                {
                    bestScore = score;
                    bestAlong = along;
                    bestX = screen.x;
                    best = target;
                }
            }
        }

        // Actors are tried first; non-actor targets are considered only if no actor lies in the
        // direction.
        if (hasCommandButtonsInDirection)
        {
            foreach (var t in navigable)
            {
                if (t.target == currentHover) continue;
                if (t.target is IBattleUnitView)
                {
                    ConsiderCandidate(t.target);
                }
            }

            // Reached only when no unit view lies ahead of the button along the direction.
            if (best == null)
            {
                foreach (var t in navigable)
                {
                    if (t.target == currentHover) continue;
                    if (!(t.target is IBattleUnitView))
                    {
                        ConsiderCandidate(t.target);
                    }
                }
            }
        }
        else
        {
            // Preference pass: same target type only (actor↔actor, cmd↔cmd).
            // This keeps keyboard navigation from jumping between unrelated UI
            // groups on directional input.
            foreach (var t in navigable)
            {
                if (t.target == currentHover) continue;
                bool targetIsUnit = t.target is IBattleUnitView;
                if (actorsOnlyTargets && isUnitTarget != targetIsUnit)
                {
                    NavigationDebugLogger.LogRejected(t.target, GetScreenPosition(t.target), "different target type");
                    continue;
                }
                ConsiderCandidate(t.target);
            }

            // Fallback: allow cross-type targets so the player is never stuck.
            if (actorsOnlyTargets && best == null)
            {
                foreach (var t in navigable)
                {
                    if (t.target == currentHover) continue;
                    bool targetIsUnit = t.target is IBattleUnitView;
                    if (isUnitTarget == targetIsUnit) continue;
                    NavigationDebugLogger.LogRejected(t.target, GetScreenPosition(t.target), "opposite target type fallback");
                    ConsiderCandidate(t.target);
                }
            }
        }

        // Cross-kind pass with the fixed perpWeight and no tolerance or tie rules. It can only run
        // when both earlier passes left best null.
        if (actorsOnlyTargets && best == null)
        {
            foreach (var t in navigable)
            {
                if (t.target == currentHover) continue;
                bool targetIsUnit = t.target is IBattleUnitView;
                if (isUnitTarget == targetIsUnit) continue;

                Vector2 screen = GetScreenPosition(t.target);
                Vector2 delta = screen - origin;
                float along = Vector2.Dot(dirNorm, delta);
                if (along <= 0f) continue;

                float perpDist = Mathf.Abs(Vector2.Dot(perp, delta));
                // Unlike ConsiderCandidate, there is no command-button cluster weight or side
                // preference here.
                float score = perpDist * perpWeight + along;
                NavigationDebugLogger.LogCandidate(t.target, screen, along, perpDist, score);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = t.target;
                }
            }
        }

        // Argument order maps actorsOnlyTargets to preferSameType and hasCommandButtonsInDirection
        // to preferActorsFirst.
        if (best == null)
            best = GetWrapAroundTarget(dirNorm, actorsOnlyTargets, hasCommandButtonsInDirection);

        if (best == null)
            NavigationDebugLogger.LogNoSelection(dirNorm);
        else
            NavigationDebugLogger.LogSelection(best);

        return best;
    }

    /// <summary>
    /// Finds the nearest actor on the same side in the requested vertical direction.
    /// Column distance dominates, so actors in the same column are
    /// preferred; vertical position only breaks ties across columns.
    /// </summary>
    private IHoverTarget FindOrderedActorTarget(Vector2 dirNorm, Vector2 origin, IBattleUnitView currentActor)
    {
        // Needs a positioned unit; otherwise the caller falls through to the general search.
        if (currentActor == null || currentActor.Unit?.Position == null)
            return null;

        int currentColumn = currentActor.Unit.Position.Column;
        bool currentSide = currentActor.Unit.IsEnemy;

        IHoverTarget bestTarget = null;
        int bestColumnCost = int.MaxValue;
        float bestAlong = float.PositiveInfinity;

        foreach (var entry in navigable)
        {
            if (entry.target == currentHover)
                continue;

            var candidate = entry.target as IBattleUnitView;
            if (candidate == null || candidate.Unit?.Position == null
                || candidate.Unit.IsEnemy != currentSide)
                continue;

            Vector2 delta = GetScreenPosition(candidate) - origin;
            float along = Vector2.Dot(dirNorm, delta);
            if (along <= 0f)
                continue;

            // Column distance is compared first, so a candidate one column away beats any
            // candidate two columns away whatever their vertical distance; within the best column
            // the nearer target along the direction wins.
            int columnCost = Mathf.Abs(candidate.Unit.Position.Column - currentColumn);
            bool sameColumn = columnCost < bestColumnCost;
            bool sameBestColumn = columnCost == bestColumnCost;
            bool closer = along < bestAlong - 0.05f;
            bool tied = Mathf.Abs(along - bestAlong) <= 0.05f;

            // Equal column cost with an along within 0.05 also replaces the pick, so among
            // near-equal candidates the last one seen wins.
            if (sameColumn || (sameBestColumn && (closer || tied)))
            {
                bestTarget = candidate;
                bestColumnCost = columnCost;
                bestAlong = along;
            }
        }

        return bestTarget;
    }

    /// <summary>
    /// Wrap-around for when nothing lies ahead: it jumps to the extreme target on the far side of
    /// the screen. It matches only the four exact axis vectors, so any other direction leaves best
    /// null.
    /// </summary>
    private IHoverTarget GetWrapAroundTarget(Vector2 dir, bool preferSameType, bool preferActorsFirst)
    {
        if (navigable.Count == 0) return null;

        IHoverTarget best = null;

        // Each call scans only one kind (unit views or other targets) and keeps its own extreme,
        // but writes to the shared best.
        void Consider(bool actors)
        {
            // Moving left wraps to the right-most target, and right wraps to the left-most.
            if (dir == Vector2.left)
            {
                float rightX = float.NegativeInfinity;
                foreach (var t in navigable)
                {
                    bool match = (t.target is IBattleUnitView) == actors;
                    if (!match) continue;
                    if (t.target == currentHover) continue;
                    float x = GetScreenPosition(t.target).x;
                    if (x > rightX)
                    {
                        rightX = x;
                        best = t.target;
                    }
                }
            }
            else if (dir == Vector2.right)
            {
                float leftX = float.PositiveInfinity;
                foreach (var t in navigable)
                {
                    bool match = (t.target is IBattleUnitView) == actors;
                    if (!match) continue;
                    if (t.target == currentHover) continue;
                    float x = GetScreenPosition(t.target).x;
                    if (x < leftX)
                    {
                        leftX = x;
                        best = t.target;
                    }
                }
            }
            else if (dir == Vector2.up)
            {
                // Screen y grows upward, so moving up wraps to the lowest target and moving down
                // wraps to the highest.
                float bottomY = float.PositiveInfinity;
                foreach (var t in navigable)
                {
                    bool match = (t.target is IBattleUnitView) == actors;
                    if (!match) continue;
                    if (t.target == currentHover) continue;
                    float y = GetScreenPosition(t.target).y;
                    if (y < bottomY)
                    {
                        bottomY = y;
                        best = t.target;
                    }
                }
            }
            else if (dir == Vector2.down)
            {
                float topY = float.NegativeInfinity;
                foreach (var t in navigable)
                {
                    bool match = (t.target is IBattleUnitView) == actors;
                    if (!match) continue;
                    if (t.target == currentHover) continue;
                    float y = GetScreenPosition(t.target).y;
                    if (y > topY)
                    {
                        topY = y;
                        best = t.target;
                    }
                }
            }
        }

        // Pass order comes from FindTarget's flags: actors first after a left move from attack,
        // ability or item, otherwise the current kind before the other kind.
        bool currentIsUnit = currentHover is IBattleUnitView;
        if (preferActorsFirst)
        {
            Consider(true);
            if (best == null)
            {
                Consider(false);
            }
        }
        else if (preferSameType)
        {
            Consider(currentIsUnit);
            if (best == null)
            {
                Consider(!currentIsUnit);
            }
        }
        else
        {
            Consider(true);
            Consider(false);
        }

        if (best != null)
            NavigationDebugLogger.LogWrapAround(dir, best);

        return best;
    }

    /// <summary>
    /// Central hover switch. It keeps the input module disabled, exits pointer hover, unhovers the
    /// old target, syncs EventSystem selection and marks keyboard mode. Null or non-component
    /// targets are ignored.
    /// </summary>
    private void Hover(IHoverTarget t)
    {
        var mb = t as MonoBehaviour;
        if (t == null || mb == null) return;

        if (inputModule != null)
        {
            inputModule.enabled = false;
        }

        // Re-hovering the current target only re-disables the input module; no events or selection
        // changes fire.
        if (t == currentHover) return;

        ClearMouseHover();
        currentHover?.OnUnhovered();

        // Selectables receive EventSystem selection, which drives their highlight. Other targets
        // clear the selection so no stale Selectable stays selected.
        var selectable = mb.GetComponent<Selectable>();
        bool wasSelected = EventSystem.current != null
            && EventSystem.current.currentSelectedGameObject == mb.gameObject;
        if (selectable != null)
            EventSystem.current?.SetSelectedGameObject(mb.gameObject);
        else
            EventSystem.current?.SetSelectedGameObject(null);
        currentHover = t;
        CursorModeService.RequestKeyboardMode(ignoreNextMouseMove: false);
        // A UI Button that is already selected will not fire OnSelect again,
        // and a non-selectable target never does. Call OnHovered manually in
        // those cases so the highlight updates.
        if (selectable == null || wasSelected)
            currentHover.OnHovered();

        UsingKeyboard = true;

        if (inputModule != null)
        {
            inputModule.enabled = false;
        }
    }

    /// <summary>
    /// Raycasts at the pointer position and sends pointer exits up the hierarchy of every hit, so
    /// pointer-driven highlights end even though the input module will not send them.
    /// </summary>
    private static void ClearMouseHover()
    {
        if (EventSystem.current == null) return;

        var data = new PointerEventData(EventSystem.current)
        {
            position = CursorModeService.PointerPosition
        };

        var results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(data, results);

        // The exits run inside SendClearingExits so CursorModeService can treat them as part of
        // clearing rather than as real pointer activity.
        CursorModeService.SendClearingExits(() =>
        {
            foreach (var result in results)
                ExecuteEvents.ExecuteHierarchy(result.gameObject, data, ExecuteEvents.pointerExitHandler);
        });
    }

    /// <summary>
    /// Public way to put the highlight on a given target. It is refused in pointer mode unless
    /// allowFromMouseMode is set, and it resets the key latches so held keys do not act on the new
    /// target at once.
    /// </summary>
    public void ForceHover(IHoverTarget t, bool allowFromMouseMode = false)
    {
        if (t == null) return;
        // While the mouse pointer is deliberately driving battle-menu hover,
        // ignore forced keyboard hover unless the caller explicitly allows it
        // from mouse mode.
        if (!(CursorModeService.IsKeyboardMode || UsingKeyboard || allowFromMouseMode)) return;
        SyncInputState();

        if (inputModule != null) inputModule.enabled = false;
        // Passes ignoreNextMouseMove true, unlike Hover, so the next pointer move is not taken as
        // a switch back to the mouse.
        CursorModeService.RequestKeyboardMode(ignoreNextMouseMove: true);
        // Keep keyboard-hover transitions mouse-neutral.
        if (t != currentHover) ClearMouseHover();
        UsingKeyboard = true;
        Hover(t);
    }

    /// <summary>
    /// Full hand-back to the pointer: drops the highlight and selection, re-enables the input
    /// module and resets the key latches.
    /// </summary>
    public void ClearHover()
    {
        if (currentHover != null)
        {
            currentHover.OnUnhovered();
            currentHover = null;
        }
        EventSystem.current?.SetSelectedGameObject(null);
        UsingKeyboard = false;
        if (inputModule != null)
        {
            inputModule.enabled = true;
        }
        SyncInputState();
    }

    /// <summary>
    /// Duplicates and null are rejected. A new target is usable at once, and targetsFrame is
    /// stamped so older pointer moves do not promote a pointer pick.
    /// </summary>
    public void AddHoverTarget(MonoBehaviour obj)
    {
        if (obj == null) return;
        if (hoverObjects.Contains(obj)) return;
        hoverObjects.Add(obj);
        AddTargetInternal(obj as IHoverTarget, obj);
        targetsFrame = Time.frameCount;
    }

    /// <summary>
    /// Removes from both lists; unlike the add methods it leaves targetsFrame unchanged and does
    /// not clear currentHover.
    /// </summary>
    public void RemoveHoverTarget(MonoBehaviour obj)
    {
        if (obj == null) return;
        hoverObjects.Remove(obj);
        targets.RemoveAll(t => t.target == obj as IHoverTarget);
    }

    /// <summary>
    /// Replaces the whole registration with a fresh copy of the sequence and rebuilds targets from
    /// it.
    /// </summary>
    public void SetHoverTargets(IEnumerable<MonoBehaviour> objects)
    {
        hoverObjects = new List<MonoBehaviour>(objects);
        CacheTargets();
        targetsFrame = Time.frameCount;
    }
}
