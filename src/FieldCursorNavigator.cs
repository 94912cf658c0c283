using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Central navigation system for all field menu cursors (character selection, shop, etc.)
/// Supports dynamic hover target finding with directional navigation.
/// </summary>
public class FieldCursorNavigator : MonoBehaviour
{
    private static FieldCursorNavigator instance;

    // A navigation focus owns its own hover set, stepping cursor, and locked stack.
    // Widget-local owner loops may push nested frames without disturbing the frames below.
    private readonly List<FocusFrame> focusStack = new List<FocusFrame>();
    private class FocusFrame
    {
        public object owner;
        public IHoverTarget currentHover;
        // The hover target last stepped to via directional navigation. Kept
        // separate from `currentHover` so it can be restored after pointer
        // mode has displaced the live hover.
        public IHoverTarget lastKeyHover;
        public List<MonoBehaviour> hoverObjects = new List<MonoBehaviour>();
        public List<TargetInfo> targets = new List<TargetInfo>();
        public int currentIndex = -1;
        public int targetsFrame = -1;
    }

    private static bool creatingSanctionedInstance;

    private BaseInputModule inputModule;
    private bool confirmConsumed;
    private bool cancelConsumed;
    private bool navigationConsumed;
    private Vector2? lastNavigationDir;
    private float nextNavigationRepeatTime;

    public static bool HasInstance => instance != null;

    /// <summary>True while hover targets are being swapped/cleared, so consumers
    /// know the resulting OnUnhovered is a rebuild, not a real cursor move.</summary>
    public static bool IsUnhovering { get; private set; }

    public static FieldCursorNavigator Instance
    {
        get
        {
            if (instance == null)
            {
                GameObject go = new("FieldCursorNavigator");
                // Awake only accepts a component created through this getter. Any other copy
                // removes itself.
                creatingSanctionedInstance = true;
                instance = go.AddComponent<FieldCursorNavigator>();
                creatingSanctionedInstance = false;
            }
            return instance;
        }
    }

    private FocusFrame Current => focusStack[focusStack.Count - 1];

    // Public surface for the top navigation focus. Structural callers (layout,
    // access checks, cursors) keep the whole target set...
    public IReadOnlyList<MonoBehaviour> HoverTargets => Current.hoverObjects;
    public IHoverTarget CurrentHover => Current.currentHover;

    // ...while the visible highlight falls back to the pointer's hover when
    // the stepping cursor holds nothing. See HoverSelectable.PointerHover.
    public IHoverTarget CurrentHighlight => Current.currentHover ?? HoverSelectable.PointerHover;

    /// <summary>True while `target` holds the navigator's hover cursor, or, when
    /// no cursor is held, while it is the pointer target that a confirm
    /// press would pick up.</summary>
    public static bool IsHovering(object target)
    {
        if (instance == null || target == null) return false;
        FocusFrame frame = instance.Current;
        if (ReferenceEquals(frame.currentHover, target)) return true;
        // A rebuild that resets the navigator's hover target leaves
        // currentHover null; report the pick-up target under the pointer
        // so the selection cursor does not blink off in the gap.
        return frame.currentHover == null
            && (object)instance.ConfirmPickupTarget(frame) == target;
    }

    // Swallows scene-level Confirm presses that the navigator will handle this
    // same frame, so listeners ordered before the navigator don't see them.
    public static bool WillHandleConfirm
    {
        get
        {
            return instance != null
                && instance.Current.hoverObjects.Count > 0
                && (instance.Current.currentHover != null
                    || instance.ConfirmPickupTarget(instance.Current) != null);
        }
    }

    private IHoverTarget ConfirmPickupTarget(FocusFrame frame)
    {
        // A pointer that has not moved since the frame's targets were stamped is not a pick-up
        // target. Without this, a hover left over from before a rebuild or pop would let Confirm
        // act on an item the player never pointed at.
        if (CursorModeService.LastPointerMoveFrame <= frame.targetsFrame)
            return null;
        return PointerTarget(frame);
    }

    private IHoverTarget PointerTarget(FocusFrame frame)
    {
        IHoverTarget pointer = HoverSelectable.PointerHover;
        MonoBehaviour pointerTarget = pointer as MonoBehaviour;
        if (pointerTarget == null || pointerTarget == null
            || !pointerTarget.isActiveAndEnabled
            || !frame.hoverObjects.Contains(pointerTarget))
            return null;
        return pointer;
    }

    private static bool IsLive(FocusFrame frame, IHoverTarget target)
    {
        MonoBehaviour behaviour = target as MonoBehaviour;
        return behaviour != null && behaviour != null
            && behaviour.isActiveAndEnabled
            && frame.hoverObjects.Contains(behaviour);
    }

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
        confirmConsumed = KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm);
        cancelConsumed = KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel);
        navigationConsumed = NavigationInputHelper.AnyNavigationHeld();
        lastNavigationDir = null;
        nextNavigationRepeatTime = 0f;
    }

    public static bool UsingKeyboard { get; private set; }

    public static void NotifyPointerUsed()
    {
        // In keyboard mode, a pointer report does not switch the cursor back to the mouse.
        if (CursorModeService.IsKeyboardMode) return;
        CursorModeService.RequestMouseMode();

        if (instance == null)
            UsingKeyboard = false;
    }

    public void PushFocus(object owner)
    {
        // The new frame is stamped with the current frame count, so a pointer that is standing
        // still cannot confirm a pick-up in it straight away.
        focusStack.Add(new FocusFrame { owner = owner, targetsFrame = Time.frameCount });
        // Any Confirm or Cancel press still down when the frame opens is treated as already used.
        // It does not fire again inside the new frame until it is released.
        SyncInputState();
    }

    public bool HasFocus(object owner)
    {
        return Equals(Current.owner, owner);
    }

    public void PopFocus(object owner)
    {
        // The root frame pushed in Awake is never popped, so Current always has a frame to return.
        if (focusStack.Count <= 1)
        {
            Debug.LogWarning($"[FieldCursorNavigator] PopFocus({owner}) called with no pushed frame to pop.");
            return;
        }
        FocusFrame frame = focusStack[focusStack.Count - 1];
        if (!Equals(frame.owner, owner))
        {
            Debug.LogWarning($"[FieldCursorNavigator] PopFocus owner mismatch: expected {frame.owner}, got {owner}.");
        }
        focusStack.RemoveAt(focusStack.Count - 1);
        // The frame that is revealed gets a new stamp, so a pointer that has not moved cannot
        // confirm a pick-up in it.
        Current.targetsFrame = Time.frameCount;
        // Keys still held from the nested dialog are marked consumed. The press that closed the
        // dialog therefore does not also act on the frame below.
        SyncInputState();
        MonoBehaviour hover = Current.currentHover as MonoBehaviour;
        EventSystem.current?.SetSelectedGameObject(hover != null ? hover.gameObject : null);
    }

    /// <summary>Removes every nested focus frame owned by `owner`, even if the
    /// owner is buried below later widgets. A widget that deactivates its
    /// visuals out from under such a frame calls this directly.</summary>
    public void ReleaseFocusOwnedBy(object owner)
    {
        bool ownsVisibleFrame = false;
        // This walks from the top down and stops above index 0, so the root frame is never
        // released. Walking backward keeps RemoveAt from shifting frames that have not been
        // visited yet.
        for (int i = focusStack.Count - 1; i >= 1; i--)
        {
            if (!Equals(focusStack[i].owner, owner)) continue;
            // Only removing the top frame changes what is visible. Removing a buried frame leaves
            // the current frame's input and selection alone.
            ownsVisibleFrame |= i == focusStack.Count - 1;
            MonoBehaviour visibleHover = focusStack[i].currentHover as MonoBehaviour;
            if (visibleHover != null && visibleHover != null)
            {
                IsUnhovering = true;
                try { focusStack[i].currentHover.OnUnhovered(); }
                finally { IsUnhovering = false; }
            }
            focusStack.RemoveAt(i);
        }
        if (!ownsVisibleFrame) return;
        Current.targetsFrame = Time.frameCount;
        SyncInputState();
        MonoBehaviour hover = Current.currentHover as MonoBehaviour;
        EventSystem.current?.SetSelectedGameObject(hover != null ? hover.gameObject : null);
    }

    void Awake()
    {
        // A navigator found in a scene or prefab disables and destroys itself. The only live
        // instance is the one this class creates.
        if (!creatingSanctionedInstance)
        {
            Debug.LogWarning(
                "[FieldCursorNavigator] Removing stale navigator component baked onto '" + name +
                "'. Re-save that scene/prefab to clean it up permanently.");
            enabled = false;
            Destroy(this);
            return;
        }
        instance = this;
        DontDestroyOnLoad(gameObject);
        // The root frame is added here, so Current never indexes into an empty stack.
        focusStack.Add(new FocusFrame());

        if (EventSystem.current != null)
        {
            inputModule = EventSystem.current.GetComponent<BaseInputModule>();
        }
        mainCamera = Camera.main;
    }

    void OnEnable()
    {
        CursorModeService.MouseModeActivated += HandlePointerUsed;
    }

    void OnDisable()
    {
        CursorModeService.MouseModeActivated -= HandlePointerUsed;
    }

    void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            UsingKeyboard = false;
        }
    }

    private void HandlePointerUsed()
    {
        UsingKeyboard = false;
        if (inputModule != null) inputModule.enabled = true;
        FocusFrame frame = Current;
        if (frame.currentHover != null)
        {
            // The stepped-to target is remembered before the hover is cleared. The next
            // directional press can then return to it instead of stepping away from the pointer.
            frame.lastKeyHover = frame.currentHover;
            Unhover(frame.currentHover);
            frame.currentHover = null;
        }
        EventSystem.current?.SetSelectedGameObject(null);
        // This re-sends pointer-enter to whatever is under the cursor, so the mouse hover shows
        // again without the pointer having to move.
        TriggerPointerEnterUnderCursor();
    }

    private static void Unhover(IHoverTarget target)
    {
        if (target == null) return;
        MonoBehaviour behaviour = target as MonoBehaviour;
        // The cast object exists but Unity reports it as null, so the component has been
        // destroyed. OnUnhovered is skipped instead of being called on a dead object.
        if ((object)behaviour != null && behaviour == null) return;
        IsUnhovering = true;
        try { target.OnUnhovered(); } finally { IsUnhovering = false; }
    }

    public void SetHoverTargets(IEnumerable<MonoBehaviour> objects)
    {
        // Default callers (panel swaps, scene rebuilds) are HARD resets.
        SetHoverTargets(objects, preserveCurrentHover: false);
    }

    public void SetHoverTargets(IEnumerable<MonoBehaviour> objects, bool preserveCurrentHover)
    {
        FocusFrame frame = Current;
        // Null entries are dropped, and a null sequence becomes an empty target set.
        var incoming = objects?.Where(o => o != null).ToList() ?? new List<MonoBehaviour>();

        // A hard reset restamps the frame, so a pointer that has not moved
        // since cannot confirm a pick-up on the new targets.
        if (!preserveCurrentHover)
            frame.targetsFrame = Time.frameCount;

        // Preserve the hover selection only when the caller explicitly
        // asks for it AND the held target is still in the incoming set.
        MonoBehaviour current = frame.currentHover as MonoBehaviour;
        // The hover is kept only when the caller asks for it and the held target is live and is in
        // the new set.
        bool preserve = preserveCurrentHover
                        && current != null && current != null
                        && incoming.Contains(current);

        if (!preserve)
        {
            Unhover(frame.currentHover);
            frame.currentHover = null;
            frame.currentIndex = -1;
        }

        frame.hoverObjects = incoming;
        CacheTargets(frame);

        if (preserve)
        {
            // The index is looked up again because the held target's position may differ in the
            // new list.
            frame.currentIndex = frame.hoverObjects.IndexOf(current);
        }
    }

    public void AddHoverTarget(MonoBehaviour obj)
    {
        if (obj == null) return;
        FocusFrame frame = Current;
        // Adding a duplicate is ignored, so a target cannot appear twice as a candidate.
        if (frame.hoverObjects.Contains(obj)) return;
        frame.hoverObjects.Add(obj);
        // Unlike CacheTargets, this only registers obj if obj itself implements IHoverTarget.
        AddTargetInternal(frame, obj as IHoverTarget, obj);
    }

    public void RemoveHoverTarget(MonoBehaviour obj)
    {
        if (obj == null) return;
        FocusFrame frame = Current;
        frame.hoverObjects.Remove(obj);
        if ((object)frame.currentHover == obj)
        {
            Unhover(frame.currentHover);
            frame.currentHover = null;
            frame.currentIndex = -1;
        }
        // Cached targets are matched by reference to the removed object.
        frame.targets.RemoveAll(t => (object)t.target == (object)(obj as IHoverTarget));
    }

    /// <summary>
    /// Switches to keyboard mode and highlights `obj` as the current hover target,
    /// as if the user had just navigated to it.
    ///
    /// Callers that drive hover from a *mouse* event (PointerEnter/PointerDown)
    /// must pass `allowFromMouseMode: true` — the default refuses while neither
    /// keyboard mode nor keyboard navigation is active, so a residual
    /// mouse-enter event cannot steal the highlight back from the mouse.
    /// </summary>
    public void ForceHover(MonoBehaviour obj, bool allowFromMouseMode = false)
    {
        if (obj == null) return;
        FocusFrame frame = Current;
        int index = frame.hoverObjects.IndexOf(obj);
        if (index < 0) return;
        // A residual mouse event cannot take over the highlight unless keyboard navigation is
        // already active.
        if (!allowFromMouseMode && !(CursorModeService.IsKeyboardMode || UsingKeyboard))
            return;

        SyncInputState();
        CursorModeService.RequestKeyboardMode(true);
        if (inputModule != null) inputModule.enabled = false;
        ClearMouseHover();
        UsingKeyboard = true;
        IHoverTarget target = obj as IHoverTarget ?? obj.GetComponent<IHoverTarget>();
        Hover(frame, target);
    }

    public void ClearHover()
    {
        FocusFrame frame = Current;
        Unhover(frame.currentHover);
        frame.currentHover = null;
        frame.currentIndex = -1;
        EventSystem.current?.SetSelectedGameObject(null);
        UsingKeyboard = false;
        if (inputModule != null)
            inputModule.enabled = true;
        SyncInputState();
    }

    private void Hover(FocusFrame frame, IHoverTarget ht)
    {
        MonoBehaviour go = ht as MonoBehaviour;
        if (go == null) return;

        if (inputModule != null)
            inputModule.enabled = false;

        ClearMouseHover();

        int index = frame.hoverObjects.IndexOf(go);
        if (index < 0) return;
        // Hovering the target that is already current returns before Unhover and OnHovered, so the
        // target is not flashed off and on. The input module is still disabled and the mouse hover
        // still cleared.
        if ((object)ht == (object)frame.currentHover) return;
        if (index >= frame.hoverObjects.Count) return;

        Unhover(frame.currentHover);

        frame.currentHover = ht;
        frame.currentIndex = index;

        MonoBehaviour hovered = ht as MonoBehaviour;
        // Only objects with a Selectable become the EventSystem selection. Other targets clear it,
        // so a stale selection does not linger.
        if ((hovered != null ? hovered.GetComponent<Selectable>() : null) != null)
        {
            EventSystem.current?.SetSelectedGameObject(hovered.gameObject);
        }
        else
        {
            EventSystem.current?.SetSelectedGameObject(null);
        }

        ht.OnHovered();

        UsingKeyboard = true;
        // The mode is requested after OnHovered runs, with the same false argument used for
        // directional navigation.
        CursorModeService.RequestKeyboardMode(false);
        if (inputModule != null)
            inputModule.enabled = false;
    }

    private static void ClearMouseHover()
    {
        if (EventSystem.current == null) return;

        PointerEventData eventData = new PointerEventData(EventSystem.current)
        {
            position = CursorModeService.PointerPosition
        };

        List<RaycastResult> results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(eventData, results);

        // Guarded: every result may receive a synthetic pointer-exit, which
        // a host panel could read as genuine intent — see
        // CursorModeService.SendClearingExits.
        CursorModeService.SendClearingExits(() =>
        {
            foreach (var result in results)
            {
                ExecuteEvents.ExecuteHierarchy(result.gameObject, eventData, ExecuteEvents.pointerExitHandler);
            }
        });
    }

    private void TriggerPointerEnterUnderCursor()
    {
        if (EventSystem.current == null) return;

        PointerEventData eventData = new PointerEventData(EventSystem.current)
        {
            position = CursorModeService.PointerPosition
        };

        List<RaycastResult> results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(eventData, results);

        foreach (var result in results)
        {
            var handled = ExecuteEvents.ExecuteHierarchy(result.gameObject, eventData, ExecuteEvents.pointerEnterHandler);
            // Pointer-enter is sent only to the first hit that handles it, the topmost raycast
            // result.
            if (handled != null) break;
        }
    }

    void Update()
    {
        // While the key-binding chooser is capturing, it owns input — leave
        // hover and confirm/cancel state completely untouched.
        if (KeyBindingManager.IsCapturing) return;

        // Tip and name-entry focus owners read their keys as modal while
        // they hold the top frame.
        bool ownsModalKeys = TutorialTips.IsTipFocusOwner(Current.owner)
            || NameEntryWindow.IsFocusOwner(Current.owner);
        // Keys are read as modal only for the length of this frame's drive.
        using (KeyBindingManager.ReadAsModal(ownsModalKeys))
        {
            DriveCurrentFrame();
        }
    }

    private void DriveCurrentFrame()
    {
        FocusFrame frame = Current;
        CleanTargets(frame);

        if (frame.hoverObjects.Count == 0) // If there are no hover objects, do nothing.
        {
            return;
        }

        // While a menu is mid-tween (popup closing, sweep settling), its cursor
        // positions are about to be superseded by the layout restore. Navigating
        // the stale snapshot is what visibly teleports rows to their old spots.
        // Input is discarded for the window.
        FieldMenu menuForAnimCheck = frame.owner as FieldMenu ?? (frame.currentHover as MonoBehaviour)?.GetComponentInParent<FieldMenu>();
        if (menuForAnimCheck != null && menuForAnimCheck.IsAnimating)
        {
            // Presses made during the animation are marked consumed, so they do not fire once the
            // animation ends.
            if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm)) confirmConsumed = true;
            if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel))  cancelConsumed  = true;
            // The result is discarded, but the call still advances the held and repeat state, so a
            // held direction does not step as soon as the animation ends.
            GetNavigationDirection();
            ReleaseConsumedKeys();
            return;
        }

        // Keyboard mode is on but currentHover is null: if the event system
        // still has one of this frame's targets selected, restore focus to it.
        if (frame.currentHover == null && UsingKeyboard && EventSystem.current != null)
        {
            GameObject selected = EventSystem.current.currentSelectedGameObject;
            if (selected != null)
            {
                IHoverTarget selectedHt = selected.GetComponent<IHoverTarget>();
                MonoBehaviour selectedGo = selectedHt as MonoBehaviour;
                if (selectedHt != null && selectedGo != null && frame.hoverObjects.Contains(selectedGo))
                {
                    Hover(frame, selectedHt);
                }
            }
        }

        Vector2? navigationDir = GetNavigationDirection();
        bool enterPressed = !confirmConsumed && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm);

        // On first input with no hover yet, prefer the target under the
        // pointer over the snapshot fallback so toggling between mouse and
        // keyboard doesn't visibly teleport the cursor between rows.
        if (frame.currentHover == null && (navigationDir.HasValue || enterPressed))
        {
            // A directional press picks up whatever is under the pointer. Confirm only picks it up
            // if the pointer has moved since the targets were stamped.
            IHoverTarget under = navigationDir.HasValue ? PointerTarget(frame)
                                                          : ConfirmPickupTarget(frame);
            if (under != null)
            {
                Hover(frame, under);
            }
            else if (navigationDir.HasValue && IsLive(frame, frame.lastKeyHover))
            {
                Hover(frame, frame.lastKeyHover);
                UiSounds.Cursor();
                UiWobble.Hover(frame.lastKeyHover as MonoBehaviour);
                // The first press after switching from the mouse only restores the last key hover.
                // It does not also step away from it.
                navigationDir = null;
            }
        }

        if (navigationDir.HasValue)
        {
            // Explicit navigation always claims the selection cursor.
            if (inputModule != null) inputModule.enabled = false;
            UsingKeyboard = true;
            CursorModeService.RequestKeyboardMode(false);
            ClearMouseHover();

            IHoverTarget next;
            bool adjusted = false;
            // A horizontally dominant press on an adjustable target changes its value instead of
            // moving the cursor.
            if (Mathf.Abs(navigationDir.Value.x) > Mathf.Abs(navigationDir.Value.y))
            {
                if (frame.currentHover is IHorizontalAdjustable adjustable)
                {
                    adjustable.Adjust(navigationDir.Value.x > 0 ? 1 : -1);
                    adjusted = true;
                }
            }
            if (!adjusted)
            {
                INavigationRouter router = frame.owner as INavigationRouter;
                if (router != null && router.TryRoute(frame.currentHover, navigationDir.Value, out next))
                {
                    // Router overrides may return non-member targets erroneously; this test
                    // stops the cursor from escaping into visually-irrelevant hover spots.
                    MonoBehaviour nextBehaviour = next as MonoBehaviour;
                    // A routed target that belongs to the frame's set is kept. A target that is
                    // not a MonoBehaviour is ignored later by Hover.
                    if (nextBehaviour != null && !frame.hoverObjects.Contains(nextBehaviour)) next = null;
                }
                else
                {
                    next = FindTarget(frame, navigationDir.Value);
                }
                if (next != null)
                {
                    // Whether the cursor moved is worked out before Hover replaces currentHover.
                    // The sound and wobble play only on a real move.
                    bool moved = !((object)next == (object)frame.currentHover);
                    Hover(frame, next);
                    if (moved) { UiSounds.Cursor(); UiWobble.Hover(next as MonoBehaviour); }
                }
            }
        }

        if (frame.currentHover != null)
        {
            MonoBehaviour currentGo = frame.currentHover as MonoBehaviour;

            if (currentGo != null)
            {
                if (enterPressed)
                {
                    RecruitSlayMenu recruitSlay = currentGo.GetComponentInParent<RecruitSlayMenu>();
                    if (recruitSlay != null)
                    {
                        recruitSlay.SelectRecruit();
                        UiSounds.Confirm();
                    }
                    else
                    {
                        PointerEventData clickEvent = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
                        // A click handler takes priority. Submit is used only when there is no
                        // click handler.
                        bool isClick = currentGo.GetComponent<IPointerClickHandler>() != null;
                        bool isSubmit = !isClick && currentGo.GetComponent<ISubmitHandler>() != null;

                        if (isClick)
                        {
                            ExecuteEvents.Execute(currentGo.gameObject, clickEvent, ExecuteEvents.pointerClickHandler);
                        }
                        else if (isSubmit)
                        {
                            ExecuteEvents.Execute(currentGo.gameObject, clickEvent, ExecuteEvents.submitHandler);
                        }

                        if (isClick || isSubmit)
                        {
                            UiSounds.Confirm();
                            UiWobble.Press(currentGo);
                        }
                    }
                    // Confirm is consumed even when the target handles neither click nor submit,
                    // so holding it does not repeat.
                    confirmConsumed = true;
                }
                else if (!cancelConsumed && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Cancel))
                {
                    // Cancel reaches the target as a right-button click.
                    PointerEventData cancelEvent = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right };
                    ExecuteEvents.Execute(currentGo.gameObject, cancelEvent, ExecuteEvents.pointerClickHandler);
                    cancelConsumed = true;
                }
            }
        }

        ReleaseConsumedKeys();
    }

    private void ReleaseConsumedKeys()
    {
        // Once a key that was already down when this UI gained focus is released,
        // hand it back to normal input processing for the next presses.
        if (confirmConsumed && NavigationInputHelper.KeysReleased(KeyBindingManager.GameAction.Confirm))
            confirmConsumed = false;
        if (cancelConsumed && NavigationInputHelper.KeysReleased(KeyBindingManager.GameAction.Cancel))
            cancelConsumed = false;
    }

    private Vector2? GetNavigationDirection() => NavigationInputHelper.GetNavigationDirection(ref navigationConsumed, ref lastNavigationDir, ref nextNavigationRepeatTime);

    private void CleanTargets(FocusFrame frame)
    {
        // The Unity null check removes destroyed components as well as real nulls.
        frame.hoverObjects.RemoveAll(mb => mb == null);
        // Cached targets are pruned separately because the two lists do not share entries.
        frame.targets.RemoveAll(t => (t.target as MonoBehaviour) == null);
        
        // Check if current hover was destroyed
        if ((frame.currentHover as MonoBehaviour) == null)
        {
            frame.currentHover = null;
        }
    }

    private void CacheTargets(FocusFrame frame)
    {
        frame.targets.Clear();
        foreach (var mb in frame.hoverObjects)
        {
            // The object itself is used if it implements the interface. Otherwise the component on
            // the same object is used.
            AddTargetInternal(frame, mb as IHoverTarget ?? (mb != null ? mb.GetComponent<IHoverTarget>() : null), mb);
        }
    }

    private void AddTargetInternal(FocusFrame frame, IHoverTarget t, MonoBehaviour mb)
    {
        // Objects with no IHoverTarget stay in hoverObjects but are never navigation candidates.
        if (t == null || mb == null) return;
        frame.targets.Add(new TargetInfo
        {
            target = t
        });
    }

    private Camera mainCamera;

    private Vector2 GetScreenPosition(MonoBehaviour mb)
    {
        RectTransform rt = mb.GetComponent<RectTransform>();
        if (rt != null)
        {
            // A null camera gives screen-overlay canvas coordinates.
            return RectTransformUtility.WorldToScreenPoint(null, rt.position);
        }
        if (mainCamera != null)
        {
            return mainCamera.WorldToScreenPoint(mb.transform.position);
        }
        // An object with no RectTransform and no main camera reports the screen origin.
        return Vector2.zero;
    }

    /// <summary>Screen position of a hover target, whatever its backing object.
    /// Targets that are not a live MonoBehaviour report zero instead of
    /// throwing inside the navigator tick.</summary>
    private Vector2 GetScreenPosition(IHoverTarget t)
    {
        MonoBehaviour mb = t as MonoBehaviour;
        return mb != null ? GetScreenPosition(mb) : Vector2.zero;
    }

    private IHoverTarget FindTarget(FocusFrame frame, Vector2 dir)
    {
        // With no hover held, the search starts from the pointer position, so the first step goes
        // in the pressed direction from where the mouse is.
        Vector2 origin = frame.currentHover != null 
            ? GetScreenPosition(frame.currentHover) 
            : (Vector2)CursorModeService.PointerPosition;
        Vector2 dirNorm = dir.normalized;
        Vector2 perp = new Vector2(-dirNorm.y, dirNorm.x);

        NavigationDebugLogger.LogNavigationStart(dirNorm, origin, frame.currentHover);

        float bestScore = float.PositiveInfinity;
        IHoverTarget best = null;
        float weight = 10f;

        bool secondPass = false;
        bool restrictOffAxis = true;

        void Consider(IHoverTarget target)
        {
            Vector2 targetPos = GetScreenPosition(target);
            Vector2 delta = targetPos - origin;
            float along = Vector2.Dot(dirNorm, delta);
            // Targets behind the origin, or exactly level with it along the direction (along of
            // 0), never qualify in either pass.
            if (along <= 0f) 
            {
                NavigationDebugLogger.LogRejected(target, targetPos, $"not in direction (along={along:F2})");
                return;
            }
            
            float offAxis = Mathf.Abs(Vector2.Dot(perp, delta));
            
            // Keeps only targets inside a 45 degree cone on each side of the pressed direction.
            // For example, along=100 with offAxis=101 is rejected in the first pass.
            if (restrictOffAxis && offAxis > along)
            {
                NavigationDebugLogger.LogRejected(target, targetPos, $"off-axis too large (offAxis={offAxis:F2}, along={along:F2})");
                return;
            }

            // Sideways distance costs ten times as much as forward distance. With weight 10, a
            // target at along=100 and offAxis=20 scores 300, while one at along=250 and offAxis=0
            // scores 250. The farther target in a straight line wins.
            float score = offAxis * weight + along;
            NavigationDebugLogger.LogCandidate(target, targetPos, along, offAxis, score);
            if (score < bestScore)
            {
                bestScore = score;
                best = target;
            }
        }

        while (true)
        {
            for (int i = 0; i < frame.targets.Count; i++)
            {
                var target = frame.targets[i];
                // The current hover is never a candidate, so a single-target frame finds nothing
                // and then wraps to nothing.
                if ((object)target.target == (object)frame.currentHover) continue;
                Consider(target.target);
            }

            if (best != null || secondPass)
                break;

            // Fall back to a second pass that allows targets exactly perpendicular
            // or slightly beyond the 45 degree beam, but only if nothing found in first pass.
            secondPass = true;
            restrictOffAxis = false;
            // The second pass drops the cone and cuts the sideways cost. A target at along=50 and
            // offAxis=200 now scores 350 instead of being rejected.
            weight = 1.5f;
            bestScore = float.PositiveInfinity;
        }

        if (best == null)
        {
            best = GetWrapAroundTarget(frame, dirNorm);
            if (best != null)
            {
                NavigationDebugLogger.LogWrapAround(dirNorm, best);
            }
            else
            {
                NavigationDebugLogger.LogNoSelection(dirNorm);
            }
        }

        if (best != null)
        {
            NavigationDebugLogger.LogSelection(best);
        }

        return best;
    }

    private IHoverTarget GetWrapAroundTarget(FocusFrame frame, Vector2 dir)
    {
        if (frame.targets.Count == 0)
            return null;

        IHoverTarget fallback = null;
        // Wrap-around only happens for exact unit axis directions. A diagonal or any other vector
        // falls through every branch and returns null, so nothing is selected.
        if (dir == Vector2.left)
        {
            float farthest = float.NegativeInfinity;
            foreach (var t in frame.targets)
            {
                if ((object)t.target == (object)frame.currentHover) continue;
                float x = GetScreenPosition(t.target).x;
                if (x > farthest)
                {
                    farthest = x;
                    fallback = t.target;
                }
            }
        }
        else if (dir == Vector2.right)
        {
            float farthest = float.PositiveInfinity;
            foreach (var t in frame.targets)
            {
                if ((object)t.target == (object)frame.currentHover) continue;
                float x = GetScreenPosition(t.target).x;
                if (x < farthest)
                {
                    farthest = x;
                    fallback = t.target;
                }
            }
        }
        else if (dir == Vector2.up)
        {
            float farthest = float.PositiveInfinity;
            foreach (var t in frame.targets)
            {
                if ((object)t.target == (object)frame.currentHover) continue;
                float y = GetScreenPosition(t.target).y;
                if (y < farthest)
                {
                    farthest = y;
                    fallback = t.target;
                }
            }
        }
        else if (dir == Vector2.down)
        {
            float farthest = float.NegativeInfinity;
            foreach (var t in frame.targets)
            {
                if ((object)t.target == (object)frame.currentHover) continue;
                float y = GetScreenPosition(t.target).y;
                if (y > farthest)
                {
                    farthest = y;
                    fallback = t.target;
                }
            }
        }

        return fallback;
    }

    private struct TargetInfo
    {
        public IHoverTarget target;
    }
}
