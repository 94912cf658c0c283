/*
 * Lets one selectable at a time own hover across all instances, through the static
 * activeHoverOwner. Claiming ownership unhovers the previous owner's IHoverTarget components and
 * hovers this object's own. The pointer path (enter, exit, and Update's per-frame raycast check,
 * where only the topmost HoverSelectable under the cursor counts) and the keyboard path (select,
 * deselect, keyboard-mode activation) both lead into ClaimHoverOwnership and
 * ReleaseHoverOwnership. isPointerInside and isSelected record which path backs ownership, so an
 * exit or deselect can leave it in place while the other path still holds it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class HoverSelectable : Selectable
{
    /// <summary>
    /// Every IHoverTarget MonoBehaviour on this GameObject, filled by RefreshHoverTargets; each
    /// active one receives the hover and unhover calls.
    /// </summary>
    private readonly List<IHoverTarget> hoverTargets = new();
    /// <summary>
    /// Buffer reused by every hit test for EventSystem.RaycastAll instead of creating a new list
    /// each time.
    /// </summary>
    private readonly List<RaycastResult> raycastResults = new();
    /// <summary>
    /// Shared by every instance: the one selectable whose targets are currently shown as hovered,
    /// or null.
    /// </summary>
    private static HoverSelectable activeHoverOwner;
    /// <summary>
    /// Representative target exposed through PointerHover and notified first in InvokeHoverTargets.
    /// </summary>
    private IHoverTarget target;

    // True while the cursor is physically over this selectable.
    private bool isPointerInside;
    /// <summary>
    /// Whether this object is the EventSystem's current selection, as last seen by the select,
    /// deselect, exit and keyboard-mode handlers.
    /// </summary>
    private bool isSelected;

    // An active hover target on a child object that the pointer is currently over.
    private IHoverTarget pointerDescendant;

    /// <summary>
    /// Null unless the current owner holds hover by pointer; an owner kept by keyboard selection
    /// has isPointerInside false and reports nothing here.
    /// </summary>
    public static IHoverTarget PointerHover =>
        activeHoverOwner != null && activeHoverOwner.isPointerInside
            ? activeHoverOwner.target
            : null;

    // True when component is a visual target managed by a HoverSelectable on the same
    // GameObject. IHoverTarget components outside this path keep their OnPointer* callbacks.
    public static bool Manages(Component component) =>
        component != null && component.TryGetComponent(out HoverSelectable hoverSelectable) &&
        hoverSelectable.enabled;

    /// <summary>
    /// Returns the existing HoverSelectable or adds one; on an active object the added component's
    /// Awake collects the targets already present.
    /// </summary>
    public static HoverSelectable EnsureFor(Component component)
    {
        if (component == null)
            return null;
        return component.TryGetComponent(out HoverSelectable hoverSelectable)
            ? hoverSelectable
            : component.gameObject.AddComponent<HoverSelectable>();
    }

    /// <summary>
    /// Sets navigation to None on every other Selectable on the same object, so arrow-key
    /// navigation does not stop on a sibling of this one; does nothing outside play mode.
    /// </summary>
    private void DisableSiblingNavigation()
    {
        if (!Application.isPlaying)
            return;

        foreach (var selectable in GetComponents<Selectable>())
        {
            if (selectable == this)
                continue;
            if (selectable.navigation.mode != Navigation.Mode.None)
            {
                // Navigation is a struct, so a copy is edited and assigned back; changing the
                // returned value alone would not reach the component.
                var navigation = selectable.navigation;
                navigation.mode = Navigation.Mode.None;
                selectable.navigation = navigation;
            }
        }
    }

    protected override void Awake()
    {
        base.Awake();
        DisableSiblingNavigation();
        // Targets are collected once here; call RefreshHoverTargets again if IHoverTarget
        // components are added or removed later.
        RefreshHoverTargets();
    }

    public void RefreshHoverTargets()
    {
        hoverTargets.Clear();

        foreach (var component in GetComponents<MonoBehaviour>())
            if (component is IHoverTarget hoverTarget)
                hoverTargets.Add(hoverTarget);

        // With no targets, target is null, so PointerHover reports nothing for this object and
        // InvokeHoverTargets returns early.
        if (hoverTargets.Count == 0)
        {
            target = null;
            Debug.LogWarning($"{name} has HoverSelectable but no IHoverTarget attached.");
            return;
        }

        // Pick a non-tooltip target as the representative for this GameObject;
        // tooltip-specific components (FieldMenuTooltipTarget) are skipped.
        target = hoverTargets[0];
        // Example: components [FieldMenuTooltipTarget, X] make X the target; if every target is a
        // FieldMenuTooltipTarget, the first one stays.
        foreach (var t in hoverTargets)
        {
            if (t is FieldMenuTooltipTarget)
                continue;
            target = t;
            break;
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        DisableSiblingNavigation();
        // Subscribed only while enabled; OnDisable removes the handler so the static event does
        // not keep calling disabled instances.
        CursorModeService.KeyboardModeActivated += HandleKeyboardModeActivated;
    }

    private void Update()
    {
        SyncPointerHover();
    }

    protected override void OnDisable()
    {
        CursorModeService.KeyboardModeActivated -= HandleKeyboardModeActivated;
        // Clears both flags and gives up ownership so the static owner does not keep pointing at
        // this disabled object.
        isPointerInside = false;
        isSelected = false;
        ReleaseHoverOwnership();
        base.OnDisable();
    }

    private void HandleKeyboardModeActivated()
    {
        // Only a selectable that holds the pointer reacts; the others keep their state.
        if (!isPointerInside)
            return;

        isPointerInside = false;
        // Drop the pointer tint right away, in the frame keyboard mode activates.
        DropPointerTint();
        // Ownership then follows keyboard selection: kept if this object is selected, released
        // otherwise.
        isSelected = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
        if (isSelected)
            ClaimHoverOwnership();
        else
            ReleaseHoverOwnership();
    }

    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);
        isSelected = true;
        ClaimHoverOwnership();
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);
        isSelected = false;
        // In mouse mode, with the cursor still over it, the pointer keeps ownership after
        // selection is lost.
        if (isPointerInside && !CursorModeService.IsKeyboardModeActive)
            return;
        ReleaseHoverOwnership();
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);
        // Pointer entries are ignored in keyboard mode; SyncPointerHover stops calling this there
        // as well.
        if (CursorModeService.IsKeyboardModeActive)
            return;

        CursorModeService.InternalRequestMouseMode(true);
        FieldCursorNavigator.NotifyPointerUsed();
        BattleCursorNavigator.NotifyPointerUsed();

        // An enter event can arrive for an object covered by another graphic or by a child with
        // its own hover target; the topmost test drops those.
        var hoverRect = transform as RectTransform;
        if (hoverRect != null)
        {
            var canvas = GetComponentInParent<Canvas>();
            // Screen Space Overlay canvases need a null camera for screen-point tests; other
            // render modes use the canvas's world camera.
            var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            var sp = eventData != null ? eventData.position : CursorModeService.PointerPosition;
            if (!IsTopmostPointerTarget(hoverRect, camera, sp))
                return;
        }

        // Computed before claiming, so the sound and wobble play only when this clickable object
        // newly takes ownership.
        bool hoverPending = activeHoverOwner != this &&
            GetComponent<IPointerClickHandler>() != null;

        bool enteredPointerBeforeClaim;
        // For an object that already owns hover, targets re-fire only if isPointerInside was
        // false, e.g. ownership kept by keyboard selection; a repeated enter while inside does
        // nothing.
        enteredPointerBeforeClaim = !isPointerInside;
        isPointerInside = true;
        if (activeHoverOwner == this)
        {
            // Re-entry while we already own hover: re-fire targets only on a genuine enter.
            if (enteredPointerBeforeClaim)
                InvokeHoverTargets(true);
        }
        else
        {
            ClaimHoverOwnership();
        }

        if (hoverPending)
        {
            UiSounds.Cursor();
            UiWobble.Hover(this);
        }
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        base.OnPointerExit(eventData);
        isPointerInside = false;
        // Selection is read again from the EventSystem; in keyboard mode, a selected object keeps
        // ownership after the cursor leaves.
        isSelected = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
        if (isSelected && CursorModeService.IsKeyboardModeActive)
            return;
        ReleaseHoverOwnership();
    }

    /// <summary>
    /// Claims pointer hover directly, skipping OnPointerEnter's hit test, sound and wobble.
    /// </summary>
    public void ClaimPointerHover()
    {
        if (CursorModeService.IsKeyboardModeActive)
            return;
        isPointerInside = true;
        ClaimHoverOwnership();
    }

    private void SyncPointerHover()
    {
        if (EventSystem.current == null)
            return;

        // A non-interactable selectable gives up pointer ownership even in keyboard mode;
        // ownership held only by selection is left as is.
        if (!IsInteractable())
        {
            if (isPointerInside)
            {
                isPointerInside = false;
                ReleaseHoverOwnership();
            }
            return;
        }
        // Keyboard mode drives selection through the arrow keys / controller stick,
        // so the mouse-driven recompute below is skipped there.
        if (CursorModeService.IsKeyboardModeActive || !CursorModeService.PointerPresent)
            return;

        var rectTransform = transform as RectTransform;
        if (rectTransform == null)
            return;

        var canvas = GetComponentInParent<Canvas>();
        Camera camera = null;
        if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            camera = canvas.worldCamera;

        var screenPosition = CursorModeService.PointerPosition;
        bool pointerStillInside = IsTopmostPointerTarget(rectTransform, camera, screenPosition);
        // A synthetic enter or exit is sent only when inside/outside changes, so the handlers run
        // once per transition, not every frame.
        if (pointerStillInside == isPointerInside)
            return;

        var pd = new PointerEventData(EventSystem.current) { position = screenPosition };
        if (pointerStillInside)
        {
            OnPointerEnter(pd);
        }
        else
        {
            // The pointer moved onto a child that has its own hover target: after this
            // selectable lets go, light that child up.
            var handoffTarget = pointerDescendant;
            OnPointerExit(pd);
            // The child's nearest HoverSelectable is this one, so it cannot claim ownership itself
            // and gets OnHovered directly once this object has let go.
            if (handoffTarget != null && activeHoverOwner != this && IsHoverTargetActive(handoffTarget))
                handoffTarget.OnHovered();
        }
    }

    private void ClaimHoverOwnership()
    {
        if (activeHoverOwner == this)
            return;

        // The static owner is switched before the old owner's targets are unhovered, so a callback
        // reading PointerHover already sees the new owner.
        var previousOwner = activeHoverOwner;
        activeHoverOwner = this;
        if (previousOwner != null)
        {
            previousOwner.isPointerInside = false;
            // Drop the outgoing owner's pointer tint too, or its highlight stays drawn.
            previousOwner.DropPointerTint();
            previousOwner.InvokeHoverTargets(false);
        }
        InvokeHoverTargets(true);
    }

    // Releases the sprite/colour tint an OnPointerEnter applied, without the
    // ownership/target plumbing an exit event normally drives.
    private void DropPointerTint()
    {
        // Calls only Selectable's base exit handler, which clears its pointer state and redraws
        // the transition; this class's override is bypassed, so ownership is untouched.
        base.OnPointerExit(new PointerEventData(EventSystem.current));
    }

    private void ReleaseHoverOwnership()
    {
        // Only the current owner can release, so a late exit from a former owner does not clear
        // another object's hover.
        if (activeHoverOwner != this)
            return;

        activeHoverOwner = null;
        InvokeHoverTargets(false);
    }

    private void InvokeHoverTargets(bool hovered)
    {
        if (hoverTargets.Count == 0) return;

        // The representative target is notified first, then the rest in component order; the
        // equality check keeps it from being called twice.
        if (target != null && IsHoverTargetActive(target))
        {
            if (hovered) target.OnHovered();
            else target.OnUnhovered();
        }

        foreach (var t in hoverTargets)
        {
            if (t == null || t == target || !IsHoverTargetActive(t))
                continue;

            if (hovered) t.OnHovered();
            else t.OnUnhovered();
        }
    }

    private static bool IsHoverTargetActive(IHoverTarget hoverTarget)
    {
        // Targets that are not Behaviours count as active; Behaviours must be active and enabled.
        return hoverTarget is not Behaviour behaviour || behaviour.isActiveAndEnabled;
    }

    private bool IsTopmostPointerTarget(RectTransform rectTransform, Camera camera, Vector2 screenPosition)
    {
        pointerDescendant = null;
        // A rectangle test padded by UiWobble.RestPadding comes first, and the raycast runs only
        // if it passes.
        if (!RectTransformUtility.RectangleContainsScreenPoint(rectTransform, screenPosition, camera, UiWobble.RestPadding(rectTransform)))
            return false;

        raycastResults.Clear();
        var pd = new PointerEventData(EventSystem.current)
        {
            position = screenPosition
        };
        EventSystem.current.RaycastAll(pd, raycastResults);
        if (raycastResults.Count == 0)
            return false;

        // RaycastAll sorts hits topmost first, so the first hit under any HoverSelectable decides;
        // hits with no HoverSelectable above them are passed over.
        for (int resultIndex = 0; resultIndex < raycastResults.Count; resultIndex++)
        {
            var hitObject = raycastResults[resultIndex].gameObject;
            Transform hitTransform = hitObject != null ? hitObject.transform : null;
            if (hitTransform == null)
                continue;

            var hitHoverSelectable = hitTransform.GetComponentInParent<HoverSelectable>();
            if (hitHoverSelectable == null)
                continue;

            // A child with its own active hover target takes the pointer from us.
            if (hitHoverSelectable == this && HasActiveDescendantHoverTarget(hitTransform, out pointerDescendant))
                return false;

            // Example: if button A is drawn over part of button B, a hit there finds A's
            // HoverSelectable first, so B returns false.
            return hitHoverSelectable == this;
        }

        return false;
    }

    // Walks from the hit transform up to (but not including) this transform, looking
    // for an active hover target on the way.
    private bool HasActiveDescendantHoverTarget(Transform hitTransform, out IHoverTarget descendant)
    {
        // Stops at this transform, so this object's own targets never count; the active
        // IHoverTarget nearest the hit is returned.
        for (var current = hitTransform; current != null && current != transform; current = current.parent)
        {
            foreach (var component in current.GetComponents<MonoBehaviour>())
            {
                if (component != null && component.isActiveAndEnabled && component is IHoverTarget hoverTarget)
                {
                    descendant = hoverTarget;
                    return true;
                }
            }
        }

        descendant = null;
        return false;
    }
    
    public override void OnMove(AxisEventData eventData)
    {
        // Consumes the move event and skips Selectable's own navigation, so selection does not
        // move from here.
        eventData.Use();
    }
}
