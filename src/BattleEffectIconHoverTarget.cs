/*
 * Shows a status effect's description and a pointing finger while an effect icon is hovered during
 * the player's turn. Hover can start from an EventSystem pointer enter, from a per-frame poll in
 * Update that hit-tests the pointer against the icon's collider, or from the IHoverTarget
 * OnHovered call. Every path goes through ShowHover and EndHover, which share one static
 * hoveredTarget, so only one icon at a time holds the info box, the inspect tooltip and the
 * finger. A static set of enabled icons lets the static helpers hit-test every icon without the
 * event system. SetOwner and SetStatus must be called before hovering can show anything.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Collider2D))]
public class BattleEffectIconHoverTarget : MonoBehaviour, IHoverTarget, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// The one icon that currently holds the shared info box, tooltip and finger. ShowHover ends
    /// the previous holder before it takes over.
    /// </summary>
    private static BattleEffectIconHoverTarget hoveredTarget;
    // All live instances, hit-tested directly against the pointer position.
    private static readonly HashSet<BattleEffectIconHoverTarget> ActiveTargets = new HashSet<BattleEffectIconHoverTarget>();
    /// <summary>
    /// EnsureCollider writes this size in world units on every Reset and Awake, so a size set in
    /// the editor is overwritten.
    /// </summary>
    private static readonly Vector2 ColliderSize = new Vector2(0.24f, 0.24f);
    /// <summary>
    /// Local offset of the finger anchor, which puts the finger 0.2 units to the icon's right.
    /// </summary>
    private static readonly Vector3 FingerOffset = new Vector3(0.2f, 0f, 0f);
    private IBattleUnitView owner;
    private StatusInstance status;
    private bool isHovered;
    private Transform fingerAnchor;
    private Collider2D iconCollider;

    /// <summary>
    /// Unity's null check makes a destroyed icon count as not hovered.
    /// </summary>
    public static bool IsAnyIconHovered => hoveredTarget != null && hoveredTarget.isHovered;
    /// <summary>
    /// True only when status, its Header and Header.Json are all non-null, which is the same
    /// condition ShowHover needs.
    /// </summary>
    public bool HasStatus => status?.Header?.Json != null;
    public bool IsHovered => isHovered;

    /// <summary>
    /// Looks up the collider on first use and caches it. Returns false when the object has no
    /// Collider2D.
    /// </summary>
    public bool ContainsWorldPoint(Vector2 point)
    {
        if (iconCollider == null)
        {
            iconCollider = GetComponent<Collider2D>();
        }
        return iconCollider != null && iconCollider.OverlapPoint(point);
    }

    public StatusInstance Status => status;

    public void SetOwner(IBattleUnitView view)
    {
        owner = view;
    }

    public void SetStatus(StatusInstance statusInstance)
    {
        status = statusInstance;
    }

    /// <summary>
    /// Reset runs when the component is added or reset in the editor, so the trigger box is set up
    /// before play mode as well.
    /// </summary>
    private void Reset()
    {
        EnsureCollider();
    }

    private void Awake()
    {
        EnsureCollider();
    }

    private void OnEnable()
    {
        ActiveTargets.Add(this);
    }

    // Hit-tests the pointer (real or simulated) against the icon's own bounds each frame, as
    // HoverSelectable polls its rect: over it enters, off it exits.
    private void Update()
    {
        // Polling stops in keyboard mode or when no pointer is present, which leaves hovering to
        // OnHovered and OnUnhovered.
        if (CursorModeService.IsKeyboardModeActive || !CursorModeService.PointerPresent) return;
        // Uses the stage camera first and falls back to Camera.main. With no camera, the icon
        // counts as not under the pointer.
        Camera cam = BattleStage.Current?.StageCamera ?? Camera.main;
        bool over = cam != null && ContainsWorldPoint(cam.ScreenToWorldPoint(CursorModeService.PointerPosition));
        // Acts only when the state changes, so ShowHover and EndHover run once per entry or exit
        // instead of every frame.
        if (over && !isHovered) ShowHover(null);
        else if (!over && isHovered) EndHover();
    }

    private void OnDisable()
    {
        ActiveTargets.Remove(this);
        // Ending hover here keeps a disabled icon from holding on to the shared hover UI.
        EndHover();
    }

    private void EnsureCollider()
    {
        // An existing Collider2D that is not a box casts to null here, so a BoxCollider2D is added
        // next to it.
        BoxCollider2D collider = GetComponent<Collider2D>() as BoxCollider2D;
        if (collider == null)
        {
            collider = gameObject.AddComponent<BoxCollider2D>();
        }

        // A trigger detects the pointer by overlap and has no physical collisions.
        collider.isTrigger = true;
        collider.size = ColliderSize;
    }

    /// <summary>
    /// Creates the FingerAnchor child once and reuses it on every later hover.
    /// </summary>
    private Transform GetOrCreateFingerAnchor()
    {
        if (fingerAnchor != null)
        {
            return fingerAnchor;
        }

        GameObject anchorObject = new GameObject("FingerAnchor");
        anchorObject.transform.SetParent(transform, false);
        anchorObject.transform.localPosition = FingerOffset;
        fingerAnchor = anchorObject.transform;
        return fingerAnchor;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        ShowHover(eventData);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        EndHover();
    }

    /// <summary>
    /// Unconditionally drops any active icon hover.
    /// </summary>
    public static void ClearActiveHover()
    {
        if (hoveredTarget == null)
        {
            // A destroyed target compares equal to null; drop the stale reference.
            hoveredTarget = null;
            return;
        }
        hoveredTarget.EndHover();
    }

    /// <summary>
    /// Re-checks the pointer's current world position against every live icon
    /// and shows hover for whichever (if any) it overlaps.
    /// </summary>
    public static bool TryForceHoverAtPointer(PointerEventData eventData)
    {
        if (eventData == null)
        {
            return false;
        }

        // With overlapping icons, the first match in set order wins.
        BattleEffectIconHoverTarget target = GetHoveredTarget(eventData);
        if (target == null)
        {
            return false;
        }

        target.ShowHover(eventData);
        return true;
    }

    /// <summary>
    /// True if the pointer is over any live effect icon's collider.
    /// </summary>
    public static bool IsPointerOverAnyIcon(PointerEventData eventData)
    {
        return GetHoveredTarget(eventData) != null;
    }

    /// <summary>
    /// Converts the pointer's screen position to world space and returns the first enabled icon
    /// whose collider contains it. The order of HashSet iteration is unspecified.
    /// </summary>
    private static BattleEffectIconHoverTarget GetHoveredTarget(PointerEventData eventData)
    {
        if (eventData == null || ActiveTargets.Count == 0)
        {
            return null;
        }

        // Uses the event's enter camera, then its press camera, then Camera.main.
        Camera cam = eventData.enterEventCamera ?? eventData.pressEventCamera ?? Camera.main;
        if (cam == null)
        {
            return null;
        }

        Vector3 world = cam.ScreenToWorldPoint(eventData.position);
        // Keeps only x and y, because OverlapPoint works in the 2D plane.
        Vector2 point2D = new Vector2(world.x, world.y);
        foreach (BattleEffectIconHoverTarget target in ActiveTargets)
        {
            // Skips destroyed or disabled entries that are still in the set.
            if (target == null || !target.isActiveAndEnabled)
            {
                continue;
            }

            Collider2D collider = target.GetComponent<Collider2D>();
            if (collider != null && collider.OverlapPoint(point2D))
            {
                return target;
            }
        }

        return null;
    }

    /// <summary>
    /// Plain IHoverTarget path; also allowed while keyboard navigation is active.
    /// </summary>
    public void OnHovered()
    {
        ShowHover(null, allowKeyboardNavigation: true);
    }

    public void OnUnhovered()
    {
        EndHover();
    }

    private void EndHover()
    {
        // An icon that does not own the shared UI only clears its own flag. It leaves the UI to
        // the icon that does own it.
        bool wasActiveOwner = hoveredTarget == this;
        // When the icon is neither hovered nor the owner, repeated EndHover calls do nothing.
        if (!isHovered && !wasActiveOwner)
        {
            return;
        }

        isHovered = false;
        if (!wasActiveOwner)
        {
            return;
        }

        hoveredTarget = null;
        // The owner clears the hover message, sets the inspect menu back to metadata and removes
        // every finger.
        InfoBoxController.Instance?.ClearHoverMessage();
        BattleInspectMenu.Instance?.ShowMetaData();
        BattleFingersManager.Instance?.ClearAllFingers();
    }

    // allowKeyboardNavigation: true only from the IHoverTarget.OnHovered()
    // path; pointer-driven hovers are ignored while keyboard mode is active.
    private void ShowHover(PointerEventData eventData, bool allowKeyboardNavigation = false)
    {
        if (!allowKeyboardNavigation && CursorModeService.IsKeyboardModeActive)
        {
            return;
        }

        // Hover is shown only during a turn that belongs to a non-enemy unit.
        if (!IsPlayerTurn())
        {
            return;
        }

        if (owner == null || owner.Unit == null)
        {
            return;
        }

        StatusJson statusJson = status?.Header?.Json;
        if (statusJson == null)
        {
            return;
        }

        // Hands over ownership. The old icon's EndHover clears its UI before this icon fills it
        // in.
        if (hoveredTarget != null && hoveredTarget != this)
        {
            hoveredTarget.EndHover();
        }

        hoveredTarget = this;
        isHovered = true;
        // Mark pointer-driven events consumed.
        eventData?.Use();

        // Uses the Lua override description first and falls back to the JSON description. If both
        // are empty, no message is set, but the icon still takes ownership and shows the finger.
        string hoverText = LuaJsonOverrides.GetDescription(status.Header, new StatusLua(status));
        if (string.IsNullOrEmpty(hoverText))
        {
            hoverText = statusJson.description;
        }

        if (!string.IsNullOrEmpty(hoverText))
        {
            InfoBoxController.Instance?.SetHoverMessage(hoverText);
            BattleInspectMenu.Instance?.ShowTooltip(hoverText);
        }

        // Point a finger at the hovered icon; it clears on exit.
        BattleFingersManager fingers = BattleFingersManager.Instance;
        if (fingers != null)
        {
            // Clears every finger first, so this icon's finger is the only one showing.
            fingers.ClearAllFingers();
            fingers.ShowFinger(GetOrCreateFingerAnchor(), null, true, false);
        }
    }

    /// <summary>
    /// True only while the controller is in the middle of a turn and the current unit is not an
    /// enemy.
    /// </summary>
    private static bool IsPlayerTurn()
    {
        BattleController controller = BattleController.Instance;
        return controller != null
            && controller.isTakingTurn
            && controller.currentUnit != null
            && !controller.currentUnit.IsEnemy;
    }
}
