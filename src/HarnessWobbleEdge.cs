using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Map;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>End-to-end check for edge flicker on the field menu's main buttons and on the
/// equipment screen's party strip. The pointer is parked just inside and just outside each edge
/// of a control, and the hover owner is watched while the pointer holds still. A control must
/// keep exactly one hover owner. A buzz between the control and whatever it hands the hit to is
/// the bug. A control sweep with hit-area pinning off must show the buzz, which proves the
/// scenario can see it.</summary>
public static class HarnessWobbleEdge
{
    private const string Seed = "harness-seed-1";

    /// <summary>Seconds to hold at each edge position. Any hover change within this window counts
    /// as a flip.</summary>
    private const float Park = 0.7f;

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // The body runs inside try so the finally below restores pinning and the real pointer even
        // when a check fails or the coroutine is stopped early.
        try { yield return Body(ctx); }
        finally
        {
            // Restore ambient state the scenario changes, so a failure cannot leak into a later run.
            UiWobble.PinHitAreas = true;
            CursorModeService.SimulatePointer(null);
        }
    }

    private static IEnumerator Body(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        // Each wait or press records failure on ctx rather than throwing, so the body has to stop
        // by hand after every step that later steps depend on.
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => !MapPlayerTracker.Instance.Locked, 10f, "map is selectable");
        if (!ctx.Passed) yield break;
        // Build a party by floor progression, so the strip has members to show.
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4);

        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu, 3);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "the menu key opens the field menu");
        if (!ctx.Passed) yield break;
        // Gives the menu's open animation time to finish before edges are measured, since a button
        // still scaling in would move its corners.
        yield return ctx.Wait(0.6f);
        FieldMenu menu = FieldMenu.Instance;

        // Switch to mouse mode, as a real mouse would, and let it settle.
        CursorModeService.InternalRequestMouseMode(true);
        // Two frames let the event system pick up mouse mode before the first pointer position is
        // simulated.
        yield return ctx.Frames(2);

        // ---- Main buttons: the edges of the first three buttons. ----
        List<RectTransform> mainButtons = menu.GetComponentsInChildren<HoverButton>(false)
            .Where(b => b.transform.parent.name == "FieldMenuMainButtons")
            .Select(b => (RectTransform)b.transform).Take(3).ToList();
        // Only three buttons are swept to keep the run short; with none showing the sweep loop
        // does nothing, so this check is what fails the scenario.
        ctx.Check(mainButtons.Count > 0, "the main buttons are showing", mainButtons.Count.ToString());

        var mainFlips = new List<string>();
        foreach (RectTransform target in mainButtons) yield return Sweep(ctx, target, mainFlips);
        // Each entry names a control, a spot and its flip count, so an empty list means every
        // parked point kept one hover owner for the whole park window.
        ctx.Check(mainFlips.Count == 0, "a pointer on a main button's edge settles",
            string.Join("; ", mainFlips));

        // ---- Party strip: park the pointer away, open EQUIP, then sweep the strip's ends and
        // the slots of its first two members. ----
        CursorModeService.SimulatePointer(new Vector2(4f, 4f));
        // The pointer is moved to the corner first so the click on EQUIP does not leave a hover
        // resting on a main button when the strip opens.
        HarnessFlows.Click(HarnessFlows.MainButton(menu, "Equip"));
        yield return ctx.WaitUntil(
            () => menu.currentState == FieldMenu.FieldMenuState.Equipment && menu.MemberSwitcher != null,
            3f, "EQUIP opens with the party strip");
        if (!ctx.Passed) yield break;
        // Waits for the strip to finish laying out, otherwise the corners read during the sweep
        // would belong to a moving rect.
        yield return ctx.Wait(0.8f);
        FieldMenuMemberSwitcher strip = menu.MemberSwitcher;

        // The ends, and the slots of the first two members.
        var stripTargets = new List<RectTransform>
        {
            (RectTransform)strip.PreviousEnd.transform,
            (RectTransform)strip.NextEnd.transform,
        };
        // Take(2) keeps the list short; with fewer members only the two ends are swept.
        stripTargets.AddRange(strip.Members.Take(2).Select(m => (RectTransform)strip.SlotFor(m).transform));

        yield return ctx.Screenshot("strip");
        var stripFlips = new List<string>();
        foreach (RectTransform target in stripTargets) yield return Sweep(ctx, target, stripFlips);
        ctx.Check(stripFlips.Count == 0, "a pointer on the strip's edges (against the card) settles",
            string.Join("; ", stripFlips));

        // ---- Control: the same sweep with pinning off must show the buzz. This proves that the
        // scenario measures something. ----
        UiWobble.PinHitAreas = false;
        var control = new List<string>();
        // NextEnd is swept twice in the control to give the unpinned buzz a second chance to show,
        // since a single park can miss it.
        foreach (RectTransform target in stripTargets.Append(strip.NextEnd.transform)) yield return Sweep(ctx, target, control);
        // Pinning is restored straight away so later steps run in the normal state; the finally in
        // Scenario only covers an early exit.
        UiWobble.PinHitAreas = true;
        ctx.Log($"control (pinning off): {control.Count} buzzing spots; {string.Join("; ", control.Take(6))}");
        // If this fails, the strip and button checks above prove nothing, because the sweep could
        // not see a buzz even when one is expected.
        ctx.Check(control.Count > 0, "control: with pinning off, some edge buzzes (the scenario sees the bug)", $"{control.Count}");
    }

    /// <summary>
    /// Hover owners that are not Components, and null, both print as "nothing".
    /// </summary>
    private static string Name(object hover) => (hover as Component)?.name ?? "nothing";

    /// <summary>The event system's raycast at a screen point, so that a verdict can name what won
    /// it. Each hit is listed with its hover owner's scale and wobble state, the graphic's raycast
    /// padding, its sorting order and its depth.</summary>
    private static string Snapshot(Vector2 point)
    {
        var results = new List<RaycastResult>();
        var eventData = new PointerEventData(EventSystem.current) { position = point };
        // RaycastAll returns hits already sorted, so Take(4) and Take(3) below keep the hits that
        // decide hover.
        EventSystem.current.RaycastAll(eventData, results);
        return string.Join(", ", results.Take(4).Select(r =>
        {
            var g = r.gameObject.GetComponent<Graphic>();
            var hs = r.gameObject.GetComponentInParent<HoverSelectable>();
            var w = hs != null ? hs.GetComponent<UiWobble>() : null;
            return $"{r.gameObject.name}[hs {hs?.name} s{(hs != null ? $"{hs.transform.localScale.x:F3}/{hs.transform.localScale.y:F3}" : "-")} wob {w != null && w.IsWobbling} pad {(g != null ? g.raycastPadding.ToString("F1") : "-")} ord {r.sortingOrder} d {r.depth}]";
        }));
    }

    private static string TopHit(Vector2 point)
    {
        var results = new List<RaycastResult>();
        var eventData = new PointerEventData(EventSystem.current) { position = point };
        EventSystem.current.RaycastAll(eventData, results);
        return string.Join(",", results.Take(3).Select(r => r.gameObject.name +
            (r.gameObject.transform.parent != null ? "<" + r.gameObject.transform.parent.name : "")));
    }

    /// <summary>Park the pointer at points just inside and just outside each of a control's four
    /// edges, through the middle of the edge. Hover changes are counted while the pointer holds
    /// each point for the park window.</summary>
    private static IEnumerator Sweep(HarnessContext ctx, RectTransform target, List<string> flips)
    {
        var canvas = target.GetComponentInParent<Canvas>();
        // Overlay canvases map world corners straight to screen pixels and need a null camera;
        // other render modes need the canvas camera.
        Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        var corners = new Vector3[4];
        target.GetWorldCorners(corners);
        Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
        Vector2 tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
        // Sampling through the middle of each edge keeps every spot away from corners, where two
        // edges would overlap.
        Vector2 mid = (bl + tr) * 0.5f;
        // Offsets of one and three pixels on either side of each edge.
        var spots = new List<(string label, Vector2 point)>();
        // Offsets of plus and minus one and three pixels give two points inside and two outside
        // each edge, so 16 spots per control.
        foreach (float d in new[] { -3f, -1f, 1f, 3f })
        {
            spots.Add(($"bottom{d:+0;-0}", new Vector2(mid.x,      bl.y + d)));
            spots.Add(($"top{d:+0;-0}",    new Vector2(mid.x,      tr.y + d)));
            spots.Add(($"left{d:+0;-0}",   new Vector2(bl.x + d, mid.y)));
            spots.Add(($"right{d:+0;-0}",  new Vector2(tr.x + d, mid.y)));
        }
        foreach (var (label, point) in spots)
        {
            CursorModeService.SimulatePointer(new Vector2(4f, 4f));     // away, so each sweep re-enters
            // Two frames let hover leave the control, so that each spot starts from a fresh enter
            // rather than a hover carried over.
            yield return null;                                          // let hover settle on nothing
            yield return null;

            CursorModeService.SimulatePointer(point);
            // Four frames of settling are ignored, so the enter itself and any short entry
            // animation are not counted as flips.
            for (int i = 0; i < 4; i++) yield return null;

            int changes = 0;
            var last = HoverSelectable.PointerHover;
            var trace = new List<string>();
            var frames = new List<string>();
            var flipIndex = new List<int>();
            float t0 = Time.unscaledTime;
            // Unscaled time keeps the park window at 0.7 real seconds even when timeScale has been
            // changed.
            while (Time.unscaledTime - t0 < Park)
            {
                yield return null;
                var hover = HoverSelectable.PointerHover;
                frames.Add($"f{Time.frameCount} {Name(hover)} :: {Snapshot(point)}");
                if (hover != last) flipIndex.Add(frames.Count - 1);
                // The trace stops at eight flips so that a steady buzz does not flood the log;
                // changes keeps counting past that.
                if (hover != last && changes++ < 8)
                    trace.Add($"{Name(last)}->{Name(hover)} @{Time.frameCount} {TopHit(point)}");
                last = hover;
            }

            if (changes > 0)
            {
                flips.Add($"{target.name} {label}: {changes}");
                ctx.Log($"{target.name} {label} at {point}: {string.Join(" | ", trace)}");
                // The frames around the first three flips, so that a buzz can be read off the log.
                var shown = new SortedSet<int>();
                foreach (int i in flipIndex.Take(3))
                    for (int k = i - 3; k <= i + 1; k++) if (k >= 0 && k < frames.Count) shown.Add(k);
                ctx.Log("frames:\n  " + string.Join("\n  ", shown.Select(k => frames[k])));
            }
        }
    }
}
