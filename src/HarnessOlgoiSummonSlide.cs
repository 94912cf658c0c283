using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;

/// <summary>
/// Traces the Serpent's Summon in the Olgoi fight. Every Feeder Mouse that comes in
/// is followed frame by frame from the moment it appears until it has settled in its
/// slot, and every combat text that comes up is noted, with its distance from the
/// nearest Feeder Mouse's slot. The checks: the Serpent brings in two Feeder Mice,
/// each gets a MINION popup over its own slot once it has landed, the second comes in
/// only once the first one's popup is gone, and every slide only moves toward its
/// slot. A control Feeder Mouse summoned outside an action is traced the same way.
/// </summary>
public static class HarnessOlgoiSummonSlide
{
    private sealed class Trace
    {
        public string Label;
        public BattleUnit Unit;
        public BattleActor Actor;
        public int StartFrame;
        public float StartTime;
        public int Settled;
        public bool Done;
        public readonly List<float> Offsets = new List<float>();
        public readonly List<float> FrameMs = new List<float>();
        public readonly List<string> Rows = new List<string>();
    }

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, "harness-seed-1");
        if (!ctx.Passed) yield break;

        // Instant enemy turns, so the Serpent gets to its Summon quickly.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        // A party that holds out long enough in the Olgoi fight for the Serpent to summon.
        var expedition = ExpeditionState.Instance;
        // 30 heart together with full HP is set on every member so the party outlasts the turns
        // before the Summon.
        expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(9, 4);
        foreach (var m in expedition.party.PartyMembers)
        {
            m.SetBaseStat("heart", 30f);
            m.CurrHP = m.GetFinalStat("maxhp");
        }
        yield return HarnessFlows.EnterFormation(ctx, "olgoi");
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        var traces = new List<Trace>();
        var phase = "olgoi summon";

        // The combat text groups, to see where each MINION popup comes up.
        Transform container = typeof(CombatNumberManager)
            .GetField("combatNumbersContainer", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(CombatNumberManager.Instance) as Transform;
        ctx.Check(container != null, "the combat text container is found");
        var seenGroups = new Dictionary<int, (string text, int frame, float time, Vector3 pos)>();
        var textNotes = new List<string>();
        var minionTexts = new List<(Trace trace, float distanceFromSlot, int textFrame, int notedFrame, int groupId)>();
        var goneAt = new Dictionary<int, int>();        // group id -> frame its text left the container.
        SpriteBattleStage stage = BattleStage.Current as SpriteBattleStage;

        // Traces every Feeder Mouse that comes in mid-battle and every combat text, each frame.
        void FrameAssert()
        {
            if (bc == null) return;
            foreach (var enemy in bc.enemyUnits)
            {
                // Each worm unit is traced once, from the first frame its view exists, so a unit
                // whose actor is not yet built is picked up on a later frame.
                if (enemy.enemyMember?.EnemyID != "worm" || traces.Any(t => t.Unit == enemy)) continue;
                var actor = BattleStage.ViewFor(enemy) as BattleActor;
                if (actor == null) continue;
                traces.Add(new Trace
                {
                    Label = $"{phase}: {enemy.UnitName} at row {enemy.Position.Row} col {enemy.Position.Column}",
                    Unit = enemy,
                    Actor = actor,
                    StartFrame = Time.frameCount,
                    StartTime = Time.time
                });
            }

            if (container != null)
            {
                var live = new HashSet<int>();
                foreach (Transform group in container)
                {
                    int id = group.GetInstanceID();
                    live.Add(id);
                    // Each group is noted only when it first appears; its text and position are
                    // taken on that frame only.
                    if (seenGroups.ContainsKey(id)) continue;
                    string text = string.Concat(group.GetComponentsInChildren<TMP_Text>().Select(x => x.text));
                    seenGroups[id] = (text, Time.frameCount, Time.time, group.position);
                    // The nearest worm is chosen by horizontal distance alone, and only among
                    // worms already traced, so this must run after the new worms are added above.
                    var nearest = traces.Where(t => t.Actor != null)
                        .OrderBy(t => Mathf.Abs(t.Actor.transform.position.x - group.position.x))
                        .FirstOrDefault();
                    string nearText = "";
                    if (nearest != null && stage != null)
                    {
                        Vector3 home = stage.GetHomePosition(nearest.Unit);
                        nearText = $", nearest {nearest.Label} (worm now at x {nearest.Actor.transform.position.x:0.000}, " +
                                   $"its slot at x {home.x:0.000}): text is {group.position.x - home.x:+0.000;-0.000} from the slot, " +
                                   $"{Time.frameCount - nearest.StartFrame} frames into that worm's slide";
                        if (text == "MINION")
                        {
                            // Only popups whose text is exactly MINION are kept, and only when a
                            // traced worm and the sprite stage both exist.
                            minionTexts.Add((nearest, group.position.x - home.x, Time.frameCount - nearest.StartFrame, Time.frameCount, id));
                        }
                    }
                    textNotes.Add($"text '{text}' up at frame {Time.frameCount} (t {Time.time:0.000}) " +
                                  $"at x {group.position.x:0.000} y {group.position.y:0.000}{nearText}");
                }
                // Groups already marked gone carry frame -1 and are skipped, so each group is
                // noted as gone only once even though its entry stays in seenGroups.
                foreach (var kv in seenGroups.Where(g => !live.Contains(g.Key) && g.Value.frame > 0).ToList())
                {
                    textNotes.Add($"text '{kv.Value.text}' gone at frame {Time.frameCount}, after {Time.time - kv.Value.time:0.00}s");
                    seenGroups[kv.Key] = (kv.Value.text, -1, kv.Value.time, kv.Value.pos);
                    goneAt[kv.Key] = Time.frameCount;
                }
            }

            var look = Hd2dBattleLook.Current;
            foreach (var trace in traces)
            {
                if (trace.Done) continue;
                // A destroyed actor ends the trace so the wait loop does not stall on it.
                if (trace.Actor == null)
                {
                    trace.Done = true;
                    continue;
                }
                Vector2 slot = BattleLayout.GetSlotPosition(trace.Unit);
                Vector3 localPos = trace.Actor.transform.localPosition;
                float xOff = localPos.x - slot.x;
                float yOff = localPos.y - slot.y;
                float ms = Time.unscaledDeltaTime * 1000f;
                trace.Offsets.Add(xOff);
                trace.FrameMs.Add(ms);
                string camera = look != null
                    ? $"  lean {look.Lean,8:0.00000} focus top {look.FocusBand.y:0.0000} zoom {look.Zoom:0.0000}"
                    : "";
                var icons = trace.Actor.GetActiveEffectIconHoverTargets();
                string iconIds = string.Join("/", icons.Where(i => i != null).Select(i => i.gameObject.GetInstanceID()));
                trace.Rows.Add(
                    $"  f+{Time.frameCount - trace.StartFrame,3} dt {ms,5:0.0}ms  x off {xOff,7:0.000}  y off {yOff,6:0.000}  " +
                    $"moves {trace.Actor.MovesStarted}  icons {icons.Count}[{iconIds}]  statuses " +
                    string.Join(",", trace.Unit.member.GetAllActiveStatuses().Select(s => s.Header.Id)) +
                    "  action " + (bc.isActionInProgress ? "running" : "done") + camera);
                // Counts consecutive frames sitting exactly on the slot on both axes; any frame
                // off the slot resets it to zero, so Settled always ends as the length of the
                // final run of on-slot frames.
                trace.Settled = Mathf.Abs(xOff) < 0.0001f && Mathf.Abs(yOff) < 0.0001f ? trace.Settled + 1 : 0;
                // A trace ends once it has held still for 10 frames after at least 120 rows, or
                // after 300 rows regardless, so a slide that never settles still finishes and the
                // wait loop can exit.
                if (trace.Settled >= 10 && trace.Rows.Count >= 120 || trace.Rows.Count >= 300)
                {
                    trace.Done = true;
                }
            }
        }

        var probe = new GameObject("OlgoiSlideProbe");
        HarnessLateProbe.Attach(probe, FrameAssert);

        // Wall-clock time is used so the limit holds even when game time is scaled.
        float deadline = Time.realtimeSinceStartup + 240f;
        int popupShots = 0;
        // The loop runs until at least two worms are traced and every trace has finished, or until
        // the battle ends or the deadline passes.
        while (traces.Count < 2 || !traces.All(t => t.Done))
        {
            if (HarnessFlows.BattleOver()) break;
            // A screenshot for each of the first two MINION popups.
            if (popupShots < 2 && minionTexts.Count > popupShots)
            {
                popupShots++;
                yield return ctx.Screenshot($"minion_popup_{popupShots}");
                continue;
            }
            if (Time.realtimeSinceStartup > deadline)
            {
                ctx.Check(false, "the Serpent summons Feeder Mice",
                    $"{traces.Count} mouse/mice in 240s");
                break;
            }

            // Guarding only until the first worm shows up keeps the party passive so the fight
            // lasts long enough to reach the Summon; after that the loop just waits frame by
            // frame.
            if (traces.Count == 0 && HarnessFlows.IsPlayerTurn())
            {
                yield return ctx.Wait(0.3f);
                yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
                if (!ctx.Passed) yield break;
                yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f,
                    "DEF takes the turn", throwOnFail: true);
                // If DEF asks for a target, confirming takes the default so the turn can end.
                if (bc.IsTargetSelecting)
                {
                    yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                }
            }
            else
            {
                yield return null;
            }
        }

        if (!ctx.Check(traces.Count >= 2, "the Serpent's Summon brings in two Feeder Mice",
                $"{traces.Count} traced"))
        {
            Report(ctx, traces, textNotes);
            yield break;
        }
        ctx.Notes.Add($"second Feeder Mouse came in {traces[1].StartTime - traces[0].StartTime:0.000}s " +
                      $"({traces[1].StartFrame - traces[0].StartFrame} frames) after the first");
        var named = minionTexts.Where(m => m.trace == traces[0] || m.trace == traces[1]).ToList();
        string detail() => string.Join("; ", named.Select(m =>
            $"{m.trace.Label}: {m.distanceFromSlot:+0.000;-0.000} from its slot, " +
            $"{m.textFrame} frames in (slide {PostMiddleFrame(m.trace)}), " +
            $"up at frame {m.notedFrame}, gone at {(goneAt.TryGetValue(m.groupId, out var g) ? g.ToString() : "?")}"));
        // Each Feeder Mouse gets its own MINION popup, over its own slot, up once
        // it has landed.
        ctx.Check(named.Select(m => m.trace).Distinct().Count() == 2,
            "both Feeder Mice get a MINION popup", detail());
        ctx.Check(named.All(m => Mathf.Abs(m.distanceFromSlot) < 0.3f),
            "each MINION popup shows over its Feeder Mouse's slot", detail());
        ctx.Check(named.All(m => m.textFrame >= PostMiddleFrame(m.trace)),
            "each MINION popup comes up once its Feeder Mouse has landed", detail());
        // The second Feeder Mouse does not come in while the first one's MINION popup is still up.
        var firstGone = named.FirstOrDefault(m => m.trace == traces[0]);
        // goneAt records the frame on which the group was first missing, so goneFrame - 1 is the
        // last frame the popup was still up; the second mouse may start on that frame or later.
        // firstGone is a default tuple with a null trace when the first mouse got no MINION popup.
        ctx.Check(firstGone.trace != null && goneAt.TryGetValue(firstGone.groupId, out var goneFrame)
                      && goneFrame - 1 <= traces[1].StartFrame,
            "the second Feeder Mouse comes in once the first's MINION popup is gone",
            $"second Feeder Mouse in at frame {traces[1].StartFrame}; {detail()}");
        yield return ctx.Screenshot("worms_in");

        // Control: a Feeder Mouse summoned outside an action, traced by the same probe.
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (ctx.Passed)
        {
            phase = "control, SummonEnemy outside an action";
            int column = -1;
            int row = -1;
            // Looks through rows 0 and 1 and columns 0 to 2 for the first empty enemy slot; column
            // stays -1 if all are taken.
            for (int r = 0; r <= 1 && column < 0; r++)
            {
                for (int c = 0; c <= 2; c++)
                {
                    if (bc.IsEnemyPositionEmpty(c, r))
                    {
                        column = c;
                        row = r;
                        break;
                    }
                }
            }
            if (ctx.Check(column >= 0, "an empty enemy slot for the control Feeder Mouse"))
            {
                int before = traces.Count;
                bc.SummonEnemy("worm", column, row);
                // Waits until at least one new trace exists and every trace added after the summon
                // is done.
                yield return ctx.WaitUntil(() => traces.Count > before && traces.Skip(before).All(t => t.Done), 10f,
                    "the control Feeder Mouse's slide is traced", throwOnFail: true);
            }
        }

        // The report runs even when the control step is skipped, so every trace gathered so far is
        // still written out.
        Report(ctx, traces, textNotes);
        UnityEngine.Object.Destroy(probe);
    }

    /// <summary>
    /// Writes the floating text notes and each trace's rows to the notes, and checks
    /// that every slide only moves toward its slot.
    /// </summary>
    private static void Report(HarnessContext ctx, List<Trace> traces, List<string> textNotes)
    {
        ctx.Notes.Add("floating text:\n" + string.Join("\n", textNotes));
        foreach (var trace in traces)
        {
            var drift = new List<string>();
            for (int i = 1; i < trace.Offsets.Count; i++)
            {
                float before = Mathf.Abs(trace.Offsets[i - 1]);
                // A step counts as drift only if the distance from the slot grows by more than
                // 0.0001; crossing over the slot to a smaller distance on the other side does not
                // count.
                if (Mathf.Abs(trace.Offsets[i]) > before + 0.0001f)
                {
                    drift.Add($"f+{i} ({trace.Offsets[i - 1]:0.000} -> {trace.Offsets[i]:0.000})");
                }
            }
            // Settled counts the trailing on-slot frames, so the rows before them are the slide
            // itself; e.g. 140 rows ending in 25 still frames give a 115-frame slide.
            int hopFrames = trace.Offsets.Count - trace.Settled;
            // The first frame time is skipped because it covers the frame in which the mouse
            // appeared, which is not part of the slide.
            float worstFrameMs = trace.FrameMs.Count > 1 ? trace.FrameMs.Skip(1).Max() : 0f;
            // Only the frames where something changed, so identical rows do not drown the signal.
            var changes = trace.Rows.Where((r, i) =>
                i == 0 || i == trace.Rows.Count - 1 || i == hopFrames || NoAlpha(r) != NoAlpha(trace.Rows[i - 1])).ToList();
            ctx.Notes.Add(
                $"{trace.Label}: slide took {hopFrames} frames, longest frame {worstFrameMs:0.0} ms, " +
                $"{drift.Count} step(s) away from its slot{(drift.Count > 0 ? ": " + string.Join(", ", drift) : "")}\n" +
                string.Join("\n", changes));
            ctx.Check(drift.Count == 0, $"{trace.Label}: the slide only moves toward its slot", string.Join(", ", drift));
        }
    }

    private static int PostMiddleFrame(Trace t)
    {
        // The first frame on the slot in x, or the trace length if it never got there, so a mouse
        // that never lands has no frame its popup can be at or after.
        int landed = t.Offsets.FindIndex(o => Mathf.Abs(o) < 0.0001f);
        return landed >= 0 ? landed : t.Offsets.Count;
    }

    /// <summary>The probe row with its leading frame, frame time and x offset removed.</summary>
    internal static string NoAlpha(string row) => System.Text.RegularExpressions.Regex.Replace(row, "^\\s*f\\+\\s*\\d+ dt\\s*[\\d.]+ms\\s+x off\\s*\\S+", "");
}
