using System.Collections;
using Map;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// An event's MAP plate brings the expedition map up over the event — the same pan, the same
/// close; the event waits under it, its choice where it was — and BACK or the event moving on puts the
/// map away without taking a choice.
/// </summary>
public static class HarnessEventMap
{
    const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        // Each wait ends the scenario once ctx has failed, so later steps never run against a
        // screen that didn't reach the state they expect.
        if (!ctx.Passed)
        {
            yield break;
        }
        // A large party gives the run a long road, so the map has somewhere to pan to.
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);

        var tracker = MapPlayerTracker.Instance;
        var view = MapView.Instance;
        tracker.Locked = true;
        // The tracker is locked while the event is up, and the close callback unlocks it.
        EventScreenController.Show("parting_ways", () => tracker.Locked = false);
        var screen = EventScreenController.Instance;
        yield return ctx.WaitUntil(() => screen != null && screen.IsTakingInput, 5f, "Parting Ways opens");
        if (!ctx.Passed)
        {
            yield break;
        }
        // It eases in a second or so later; the plate shouldn't be tested mid-ease (its fade), nor the
        // map opened over the ease (which would snap it).
        yield return ctx.Wait(0.6f);

        // --- The event shows a MAP plate. ---
        var plate = screen.GetComponentInChildren<EventMapButton>(true);
        var prompt = plate != null ? plate.transform.Find("Prompt")?.GetComponent<Image>() : null;
        ctx.Check(plate != null && plate.gameObject.activeInHierarchy && prompt != null && prompt.enabled && prompt.sprite != null,
            "the event has a MAP plate with the View Map prompt", prompt?.sprite?.name ?? "no prompt");
        yield return ctx.Screenshot("event_with_map_plate");

        // --- View Map: the map shows, the event does not move. ---
        Transform root = view.MapRoot.transform;
        Vector3 rootAt = root.position;
        Vector3 scrollAt = view.Scroll.transform.localPosition;
        // Selected row, layout, root and scroll positions are taken before the first open, so
        // every later check compares against the event as it stood.
        int selected = screen.SelectedIndex;
        bool listBefore = screen.IsListLayout;
        yield return ctx.Press(KeyBindingManager.GameAction.ViewMap);
        yield return ctx.WaitUntil(() => screen.IsMapOpen, 2f, "View Map shows the map over the event");
        if (!ctx.Passed)
        {
            yield break;
        }
        var stage = screen.transform.Find("MapPage");
        var mapImage = stage != null ? stage.GetComponentInChildren<RawImage>() : null;
        // The page must be the last child of the screen, so it draws over every part of the event.
        ctx.Check(mapImage != null && mapImage.texture != null && stage.GetSiblingIndex() == screen.transform.childCount - 1,
            "the map fills the screen, over the event");
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("event_map");

        // --- And pans: the page is on top, and nothing on the event answers a direction. ---
        float before = view.Scroll.transform.localPosition.x;
        yield return ctx.Hold(KeyBindingManager.GameAction.NavigateRight, 0.5f);
        // A Down press after the hold; if anything on the event answered directions under the map,
        // SelectedIndex would move and the next check would catch it.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        // Only the x of the scroll is compared, and a shift over half a unit counts as a pan, so a
        // tiny jitter doesn't pass for one.
        ctx.Check(Mathf.Abs(view.Scroll.transform.localPosition.x - before) > 0.5f,
            "holding Right pans the map", $"{before:F2} -> {view.Scroll.transform.localPosition.x:F2}");
        ctx.Check(screen.SelectedIndex == selected && screen.IsMapOpen,
            "the event's choice doesn't move under the map", $"row {screen.SelectedIndex}, was {selected}");
        yield return ctx.Screenshot("event_map_panned");

        // --- Cancel for BACK: the event is back, exactly as it was, and still on its feet. ---
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !screen.IsMapOpen, 2f, "Cancel puts the event back");
        if (!ctx.Passed)
        {
            yield break;
        }
        ctx.Check(screen.IsTakingInput && screen.SelectedIndex == selected && screen.IsListLayout == listBefore,
            "the event is as it was", $"input {screen.IsTakingInput}, row {screen.SelectedIndex}");
        // Squared distances under 0.0001 allow for float drift of about 0.01 units, so "back where
        // it belongs" means the root and the scroll returned to the positions taken before the
        // first open.
        ctx.Check((root.position - rootAt).sqrMagnitude < 0.0001f && root.gameObject.activeSelf
                && (view.Scroll.transform.localPosition - scrollAt).sqrMagnitude < 0.0001f,
            "and the map is back where it belongs", $"{root.position} (was {rootAt})");

        // --- And View Map again, then Confirm on BACK: the map goes, the choice isn't made. ---
        yield return ctx.Press(KeyBindingManager.GameAction.ViewMap);
        yield return ctx.WaitUntil(() => screen.IsMapOpen, 2f, "View Map again");
        if (!ctx.Passed)
        {
            yield break;
        }
        yield return ctx.Wait(0.3f);
        // Confirm here lands on BACK, not on the event's highlighted option; the check that
        // follows fails if the press reaches the event and picks a choice.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => !screen.IsMapOpen, 2f, "Confirm on BACK closes the map");
        if (!ctx.Passed)
        {
            yield break;
        }
        // A fixed pause after the map reports closed: the later checks read IsTakingInput and the
        // layout, which may only settle once the close has run its course.
        yield return ctx.Wait(0.4f); // let the close finish
        ctx.Check(screen.IsTakingInput && screen.IsListLayout == listBefore && screen.SelectedIndex == selected,
            "and doesn't choose the highlighted option",
            $"list layout {screen.IsListLayout}, row {screen.SelectedIndex}");

        // --- Clicking MAP itself does the same. ---
        if (plate != null && EventSystem.current != null)
        {
            // Sends the click straight to the plate through the event system, skipping raycasts,
            // so only the plate's own click handler is under test.
            var pointer = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            ExecuteEvents.Execute(plate.gameObject, pointer, ExecuteEvents.pointerClickHandler);
            yield return ctx.Frames(2);
            ctx.Check(screen.IsMapOpen, "clicking MAP shows the map");
            yield return ctx.Press(KeyBindingManager.GameAction.ViewMap);
            yield return ctx.WaitUntil(() => !screen.IsMapOpen, 2f, "View Map closes it");
        }
    }
}
