/*
 * Runs a test coroutine that starts a seeded run and waits for the field menu to settle on its
 * Jobs page. It then switches to mouse mode and places a simulated pointer on each job row at
 * three horizontal spots. After each placement it samples the hover target, the menu finger's
 * owner and the panel's sigil job once per frame for SampleFrames frames. A check fails unless the
 * first sample names that row and nothing changes afterwards. Describe turns the private menu
 * state, read through reflection, into the one-line text that the checks compare.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// In mouse mode, the hover, the menu finger and the shown sigils must stay on the
/// Jobs row under the cursor while the cursor rests there.
/// </summary>
public static class HarnessJobsMouseHover
{
    const string Seed = "harness-seed-1";
    const int SampleFrames = 60;

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // These are private fields looked up by name, so if one is renamed GetField returns null
        // and Describe throws on its first call.
        var pointerField = typeof(FieldMenuPointerManager).GetField("currentPointer",
            BindingFlags.NonPublic | BindingFlags.Static);
        var ownerField = typeof(FieldMenuPointerManager).GetField("currentPointerOwner",
            BindingFlags.NonPublic | BindingFlags.Static);
        var sigilJobField = typeof(JobsPanel).GetField("currentSigilJob",
            BindingFlags.NonPublic | BindingFlags.Instance);

        yield return ctx.WaitUntil(() => Object.FindAnyObjectByType<StartScreen>() != null, 60f, "title screen loads");
        // Later steps need the title screen and the map, so the scenario stops as soon as a wait
        // has failed.
        if (!ctx.Passed) yield break;
        RunLauncher.BeginRun(true, Seed);
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 60f, "new run reaches the map");
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(
            () => HarnessFlows.FieldMenuOpen() && FieldMenu.Instance.currentState == FieldMenu.FieldMenuState.Jobs,
            10f, "the run opens on the party menu's Jobs page");
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => !FieldMenu.Instance.IsAnimating, 5f, "the page stops sliding");
        yield return ctx.Wait(0.5f);

        var fieldMenu = FieldMenu.Instance;
        var panel = fieldMenu.GetPanel<JobsPanel>(FieldMenu.FieldMenuState.Jobs);
        var party = fieldMenu.selectedEntry.partyMember;

        // Make sure the party has Witch and Wizard so their rows are listed too.
        foreach (var id in new[] { "witch", "wizard" })
        {
            // A job is added only when no entry has that id, so an existing Witch or Wizard is
            // neither duplicated nor reset. Added jobs start at level 1 with zero points.
            if (!party.AvailableJobs.Any(j => j.jobId == id))
                party.AvailableJobs.Add(new JobInstance { jobId = id, jobLevel = 1, jobPoints = 0 });
        }

        // Showing the jobs again rebuilds the rows so that the added jobs are listed.
        panel.ShowJobs(party);
        yield return ctx.Frames(3);

        // Into mouse mode.
        CursorModeService.InternalRequestMouseMode(true);
        yield return ctx.Frames(2);
        ctx.Check(!CursorModeService.IsKeyboardModeActive, "in mouse mode");

        // Rows are visited in sibling order, which is the order they sit under the panel.
        var rows = panel.GetComponentsInChildren<JobEntry>()
            .OrderBy(e => e.transform.GetSiblingIndex())
            .ToList();
        ctx.Log("jobs: " + string.Join(", ", rows.Select(j => j.Job?.jobId)));
        ctx.Check(rows.Any(j => j.Job?.jobId == "witch"), "Witch is on the list");

        foreach (var entry in rows)
        {
            var id = entry.Job?.jobId;

            // Park the pointer in the corner, then put it on the row at several points
            // across its width and watch hover, finger and sigils for a run of frames.
            var fractions = new[] { 0.15f, 0.50f, 0.85f };
            foreach (var fraction in fractions)
            {
                var hoverX = fraction;
                // Moving the pointer to a corner first takes it off the row, so every placement
                // starts a new hover.
                CursorModeService.SimulatePointer(new Vector2(4f, 4f));
                yield return ctx.Frames(3);
                // The point is at the given fraction of the row's width and halfway up its height.
                CursorModeService.SimulatePointer(HarnessJobsMouseHover.ScreenPoint(entry.transform as RectTransform, hoverX, 0.5f));
                yield return ctx.Frames(3);

                // The state after three settling frames is the baseline. Each later frame records
                // only changes, tagged with the frame index.
                var start = Describe(ref pointerField, ref ownerField, sigilJobField, panel);
                var history = new System.Collections.Generic.List<string>();
                var previous = start;
                for (int i = 0; i < SampleFrames; i++)
                {
                    yield return null;
                    var now = Describe(ref pointerField, ref ownerField, sigilJobField, panel);
                    if (now != previous) history.Add($"f{i}: {now}");
                    previous = now;
                }

                // the hover belongs to this row and everything stays put while it sits there
                var label = "job:" + id;
                // For the Witch row the text must read like "hover job:witch, finger #<id> on
                // job:witch, sigils witch", with no "(hidden)" part.
                var ok = start.StartsWith("hover " + label + ", finger #")
                      && start.Contains(" on " + label) && !start.Contains("(hidden)")
                      && start.EndsWith("sigils " + id)
                      && history.Count == 0;
                // The detail lists at most 12 changes and then gives their total.
                ctx.Check(ok, $"{id} at x={hoverX:0.00}: hover, finger and sigils hold still",
                    history.Count == 0 ? start
                        : start + " | " + string.Join(" | ", history.Take(12)) + (history.Count > 12 ? $" | ... {history.Count} changes" : ""));

                if (id == "witch" && hoverX == 0.50f)
                    yield return ctx.Screenshot("witch_hovered");
            }
        }

        // Passing null hands the pointer back once every row has been checked.
        CursorModeService.SimulatePointer(null);
    }

    static Vector2 ScreenPoint(RectTransform rect, float x, float y)
    {
        var canvas = rect.GetComponentInParent<Canvas>();
        // Overlay canvases map to the screen without a camera, so null is passed for them.
        Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        var c = new Vector3[4];
        // GetWorldCorners fills the corners as bottom-left, top-left, top-right, bottom-right.
        // Index 0 to 3 is therefore the bottom edge and 1 to 2 the top edge, and x=0.15, y=0.5
        // lands 15% across the row and halfway up.
        rect.GetWorldCorners(c);
        var bottom = Vector3.Lerp(c[0], c[3], x);
        var top = Vector3.Lerp(c[1], c[2], x);
        return RectTransformUtility.WorldToScreenPoint(cam, Vector3.Lerp(bottom, top, y));
    }

    static string Describe(ref FieldInfo pointerField, ref FieldInfo ownerField, FieldInfo sigilJobField, JobsPanel panel)
    {
        var pointer = pointerField.GetValue(null) as FieldMenuPointer;
        var owner = ownerField.GetValue(null) as RectTransform;
        var group = pointer != null ? pointer.GetComponent<CanvasGroup>() : null;

        var hover = HoverSelectable.PointerHover as Object;
        var pointerTarget = pointer == null ? "none"
            : $"#{pointer.GetInstanceID()} on {Name((owner != null ? owner.GetComponent<IHoverTarget>() as Object : null))}"
              + (group != null && group.alpha < 0.5f ? " (hidden)" : "");
        var sigils = sigilJobField.GetValue(panel) as JobInstance;
        return $"hover {Name(hover)}, finger {pointerTarget}, sigils {sigils?.jobId ?? "none"}";
    }

    /// <summary>
    /// Uses Unity's null check, so destroyed objects also read "nothing". Job rows are named "job:"
    /// plus their id so they match the labels the scenario builds.
    /// </summary>
    internal static string Name(Object o) => o == null ? "nothing"
        : o is JobEntry entry ? "job:" + entry.Job?.jobId
        : o.GetType().Name + ":" + o.name;
}
