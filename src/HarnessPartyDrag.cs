using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Dragging a party card below the card under it swaps the two in the party (committing when
/// released), with a placeholder keeping the rest of the line in place through the drag. The form
/// at the door should come out in its new order in the next fight.
///
/// The drag goes through a fake <see cref="BaseInput"/> the cards' own event system reads. Driving
/// the real mouse would mean either moving the harness into the OS cursor (which an unfocused game
/// window ignores) or writing through the new Input System's per-frame state. The fake is the far
/// smaller surface, and the cards don't care.
/// </summary>
public static class HarnessPartyDrag
{
    private const string Seed = "PARTYDRAG1";

    /// <summary>
    /// Runs the drag scenario with a fake mouse that outlives scene loads. Whatever happens in the
    /// run, the finally block destroys the mouse and clears the simulated pointer, so later
    /// scenarios get the real input back.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        var mouse = new GameObject("Harness Drag Mouse").AddComponent<DragMouse>();
        Object.DontDestroyOnLoad(mouse.gameObject);
        try
        {
            yield return Run(ctx, mouse);
        }
        finally
        {
            Object.Destroy(mouse.gameObject);
            CursorModeService.SimulatePointer(null);
        }
    }

    private static IEnumerator Run(HarnessContext ctx, DragMouse mouse)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        var state = ExpeditionState.Instance;
        // Takes the second and third members of a generated party, so the party has exactly three
        // cards. The checks below index [0] to [2] on that count.
        foreach (var member in PartyProgressionSimulator.CreatePartyThroughFloor(4, 4).PartyMembers.Skip(1).Take(2))
            state.AddPartyMember(member);
        var before = state.party.PartyMembers.ToList();
        ctx.Log("before: " + string.Join(", ", before.Select(m => m.Name)));

        CursorModeService.RequestKeyboardMode(true);
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu, frames: 3);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "the menu key opens the party menu");
        if (!ctx.Passed) yield break;

        var menu = FieldMenu.Instance;
        // The menu's own animation has to finish and all three cards must exist before the card
        // positions mean anything.
        yield return ctx.WaitUntil(() => !menu.IsAnimating && menu.partyList.GetEntries().Count == 3,
            5f, "three cards on the main screen");
        if (!ctx.Passed) yield break;
        // The stagger's last card arrives a beat after the rest; let it settle before measuring.
        yield return ctx.Wait(0.8f);

        var entries = menu.partyList.GetEntries();
        var dragged = entries[0];
        var contentParent = dragged.transform.parent;
        // The drop target is the centre of the second card. Releasing there should swap the first
        // two members.
        var from = ScreenCentre((RectTransform) dragged.transform);
        var to = ScreenCentre((RectTransform) entries[1].transform);
        ctx.Log($"drag {from:F0} -> {to:F0} (second card at {to:F0})");
        yield return ctx.Screenshot("before_drag");

        yield return mouse.Drag(from, to, midway: () =>
        {
            ctx.Log("mid-drag: " + DescribeDragged(dragged));
            // The dragged card has to draw on the open menu's canvas to show above the rest.
            var draggedCanvas = dragged.GetComponentInParent<Canvas>();
            var menuCanvas = menu.partyList.GetComponentInParent<Canvas>();
            ctx.Check(draggedCanvas != null && draggedCanvas == menuCanvas,
                "mid-drag the card draws on the open menu's canvas, not behind it",
                $"card on {draggedCanvas?.name} ({draggedCanvas?.sortingOrder}), menu on {menuCanvas?.name} ({menuCanvas?.sortingOrder})");
            return ctx.Screenshot("mid_drag");
        });
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("after_drag");

        // One swap, in the party the next fight draws from.
        var after = state.party.PartyMembers.ToList();
        ctx.Log("after: " + string.Join(", ", after.Select(m => m.Name)));
        // With a starting order A, B, C, the expected result is B, A, C. The comparison is by
        // reference, so it checks the same member objects, not equal names.
        ctx.Check(after.Count == 3 && after[0] == before[1] && after[1] == before[0] && after[2] == before[2],
            "dragging the first card below the second swaps them in the party",
            string.Join(", ", after.Select(m => m.Name)));

        ctx.Check(dragged.transform.parent == contentParent, "the dropped card goes back into the list",
            dragged.transform.parent != null ? dragged.transform.parent.name : "no parent");
        // A placeholder left in the list would shift the cards below it and would count as an
        // extra child.
        ctx.Check(contentParent.Cast<Transform>().All(t => t.name != "Placeholder"),
            "no drag placeholder is left behind", null);
        ctx.Check(menu.partyList.GetEntries().Select(e => e.partyMember).SequenceEqual(after),
            "the cards show the new order", null);
        // A drag ends with a press and a release on the card, so it must not be read as a click
        // that opens the card's pages.
        ctx.Check(menu.currentState == FieldMenu.FieldMenuState.Main,
            "a drag doesn't open the card's pages", menu.currentState.ToString());

        // And back up again: the last dragged up to the top.
        yield return ctx.Wait(0.5f);
        // Entries are fetched again because the first drag reordered them.
        entries = menu.partyList.GetEntries();
        dragged = entries[2];
        from = ScreenCentre((RectTransform) dragged.transform);
        to = ScreenCentre((RectTransform) entries[0].transform);
        yield return mouse.Drag(from, to, midway: null);
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("after_drag_up");

        var third = state.party.PartyMembers.ToList();
        ctx.Log("after the upward drag: " + string.Join(", ", third.Select(m => m.Name)));
        // From B, A, C, dragging C onto B is expected to give C, B, A. That is an insert at the
        // top, not a swap.
        ctx.Check(third.Count == 3 && third[0] == after[2] && third[1] == after[0] && third[2] == after[1],
            "dragging the last card onto the first puts it at the top",
            string.Join(", ", third.Select(m => m.Name)));
    }

    /// <summary>
    /// Builds a diagnostic string only: the card's parent chain, its canvas, its visibility, and
    /// every root or override-sorting canvas with its order. It is used when the mid-drag canvas
    /// check needs explaining.
    /// </summary>
    private static string DescribeDragged(FieldMenuPartyEntry entry)
    {
        var rect = (RectTransform) entry.transform;
        var canvas = rect.GetComponentInParent<Canvas>();
        var root = canvas != null ? canvas.rootCanvas : null;
        var group = entry.GetComponent<CanvasGroup>();
        var chain = "";
        for (var t = rect.parent; t != null; t = t.parent) chain = t.name + "/" + chain;
        var canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
            .Where(c => (c.isRootCanvas && c.isActiveAndEnabled) || c.overrideSorting)
            .Select(c => $"{c.name} order {c.sortingOrder} {(c.overrideSorting ? "override" : "")} {c.renderMode}");
        return $"parent {chain}; canvas {canvas?.name} (order {canvas?.sortingOrder}, root {root?.name} {root?.renderMode}); "
            + $"active {entry.gameObject.activeInHierarchy}, alpha {group?.alpha}, scale {rect.lossyScale}, "
            + $"centre on screen {ScreenCentre(rect):F0}, sibling {rect.GetSiblingIndex()} of {rect.parent?.childCount}; canvases: {string.Join(" | ", canvases)}";
    }

    /// <summary>
    /// Returns the card's centre in screen pixels. An overlay root canvas needs a null camera. Any
    /// other render mode uses the canvas's world camera, or the point would land in the wrong
    /// place.
    /// </summary>
    private static Vector2 ScreenCentre(RectTransform rect)
    {
        var canvas = rect.GetComponentInParent<Canvas>()?.rootCanvas;
        var eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera : null;
        return RectTransformUtility.WorldToScreenPoint(eventCamera, rect.TransformPoint(rect.rect.center));
    }

    /// <summary>A mouse that isn't the OS cursor's: the press, drag and release a card's own
    /// event system reads, and nothing the rest of the game asks of <see cref="UnityEngine.Input"/>.</summary>
    private sealed class DragMouse : BaseInput
    {
        /// <summary>
        /// The mouse starts near a corner, away from the cards, so nothing is hovered before the
        /// drag.
        /// </summary>
        private Vector2 position = new Vector2(4, 4);
        private bool down, held, up;

        public override bool mousePresent => true;
        public override Vector2 mousePosition => position;
        public override Vector2 mouseScrollDelta => Vector2.zero;
        public override bool touchSupported => false;
        public override int touchCount => 0;
        /// <summary>
        /// Only the left button is simulated. The down and up flags each stay true for exactly one
        /// frame, matching how Input reports edges.
        /// </summary>
        public override bool GetMouseButtonDown(int button) => button == 0 && down;
        public override bool GetMouseButtonUp(int button) => button == 0 && up;
        public override bool GetMouseButton(int button) => button == 0 && held;

        /// <summary>
        /// The override is reassigned every frame. An input module created later, for example by
        /// the menu, would otherwise read the real mouse.
        /// </summary>
        private void Update()
        {
            // Every input module in the scene reads this mouse.
            foreach (var other in Object.FindObjectsByType<StandaloneInputModule>(FindObjectsSortMode.None))
                if (other.inputOverride != this) other.inputOverride = this;
        }

        public IEnumerator Drag(Vector2 from, Vector2 to, System.Func<IEnumerator> midway)
        {
            position = from;
            down = held = up = false;
            // Put the game in mouse mode with the simulated pointer where the drag starts.
            CursorModeService.SimulatePointer(from);
            // Mouse mode has to be requested before the press, so the cards take pointer events
            // rather than keyboard focus.
            CursorModeService.InternalRequestMouseMode(true);

            // Let the screen's event system and drag threshold settle before the press is read.
            for (var i = 0; i < 3; i++) yield return null;

            down = held = true;
            yield return null;
            down = false;

            // Twenty equal steps, one per frame, give the event system several small moves. That
            // passes the drag threshold and then updates the placeholder as the card moves.
            const int steps = 20;
            for (var i = 1; i <= steps; i++)
            {
                position = Vector2.Lerp(from, to, i / (float) steps);
                CursorModeService.SimulatePointer(position);
                yield return null;
                // Halfway: the placeholder should already be holding its spot and the card ahead of its place.
                if (i == steps / 2 && midway != null) yield return midway();
            }

            // One more frame at the target before letting go, so the last move is registered as one.
            yield return null;
            held = false;
            up = true;
            yield return null;
            up = false;
            // The last frame lets the drop's end-drag handling run before the caller reads the
            // party.
            yield return null;
        }
    }
}
