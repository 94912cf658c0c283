/*
 * Drives one scripted battle as a coroutine under a HarnessContext and checks how the intent line
 * for a charging Berserk is drawn when its caster is hovered. Run starts a run, switches on the
 * handheld layout for that variant, builds a four-member party with Berserk on the first member,
 * then enters a fight against stunned, near-unkillable goblins. For each of three targets it waits
 * for the caster's turn, starts the charge, waits for another member's turn, hovers the caster and
 * checks the matching finger's shape, direction, viewport position and overlap with the keyword
 * boxes. It then drops the charge and passes that turn so the next target starts clean. Almost
 * every wait is followed by a ctx.Passed test, so the scenario stops at the first failure, and the
 * finally block puts the UI layout back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Four-member party with Berserk against six stunned goblins. Berserk is charged at a foe, at an ally
/// and at the caster itself in turn. While it charges, another member's turn comes up and the caster is
/// hovered. The intent line must run from the caster's body to the target's, or loop on the caster,
/// stay on screen and not lie under the keyword boxes.
/// </summary>
public static class HarnessIntentLinesParty
{
    /// <summary>
    /// Both entry points share Run; the flag only changes the run name, the UI layout and the
    /// handheld-layout check.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx) => Run(ctx, handheld: false);
    public static IEnumerator Handheld(HarnessContext ctx) => Run(ctx, handheld: true);

    static IEnumerator Run(HarnessContext ctx, bool handheld)
    {
        // Declared outside the try so the finally block can reach them; if StartNewRun fails,
        // settings stays null and the layout is left alone.
        GameplayOptions settings = null;
        string previousLayout = null;
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, handheld ? "intent-lines-party-handheld" : "intent-lines-party");
            if (!ctx.Passed) yield break;

            settings = MasterSettings.Instance.gameplayOptions;
            previousLayout = settings.uiLayout;
            if (handheld)
            {
                settings.uiLayout = "handheld";
                ctx.Check(HandheldUi.Active, "the handheld layout is on");
            }
            // Enemy turns stay instant from here on; the finally block restores only the layout.
            settings.instantEnemyTurns = true;
            ctx.Check(BattleFingersManager.IntentLinesEnabled, "Intent Lines is on");

            // Four members, each sturdy enough to sit out the whole scenario.
            var expedition = ExpeditionState.Instance;
            // Only the first four members are used, and members[0] is the one that learns Berserk.
            expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
            var members = expedition.party.PartyMembers.Take(4).ToList();
            var casterMember = members[0];
            foreach (var member in members)
            {
                member.SetBaseStat("heart", 20f);
                // Set after the heart change so each member starts at the full maximum that the
                // new stat gives.
                member.CurrHP = member.GetFinalStat("maxhp");
            }
            casterMember.LearnActive("berserk");

            yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;
            var bc = BattleController.Instance;
            var caster = bc.playerUnits.First(p => p.member == casterMember);

            // The goblins get a huge health pool and a lasting stun, so the battle stays up and they
            // never act.
            foreach (var e in bc.enemyUnits.Where(e => e.IsAlive()).ToList())
            {
                e.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
                // Set after the flat modifier so current health fills the raised maximum.
                e.CurrHP = e.MaxHP;
                var stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
                // BattleApplyStatus is itself a coroutine, so RunOn runs it on the controller with
                // bc.currentUnit as the source and waits until it ends.
                yield return RunOn(ctx, bc, e.member.BattleApplyStatus(stun, e, bc.currentUnit, true), $"{e.UnitName} is stunned");
                if (!ctx.Passed) yield break;
            }
            caster.AddBattleModifier("maxmp", 100f, StatModifierType.Flat, "harness");
            caster.CurrMP = caster.MaxMP;
            // The spell charge speed is pinned at 1 through a battle modifier.
            var spellCharge = casterMember.GetFinalStat("spellchargespeed");
            // The flat modifier is 1 minus the current value: a speed of 1.4 gets -0.4 and a speed
            // of 0.6 gets +0.4, so the sum is 1 either way.
            caster.AddBattleModifier("spellchargespeed", 1f - spellCharge, StatModifierType.Flat, "harness");

            var fingers = BattleFingersManager.Instance;
            var cursor = BattleView.Instance.CursorNavigator;
            var foe = bc.enemyUnits.First(e => e.IsAlive());

            // The order of the bodies and how far each is from the caster, so a failure shows whether
            // the line ever pointed the wrong way.
            var casterBody = BodyCenter(caster, out _);
            foreach (var p in bc.playerUnits.Where(p => p != caster))
            {
                var b = BodyCenter(p, out var h);
                ctx.Log($"{p.UnitName} body {b:0.00} height {h:0.00}, {Vector3.Distance(casterBody, b):0.00} from {caster.UnitName}");
            }
            // The ally target is the living member whose body centre lies nearest the caster's.
            var allyP = bc.playerUnits.Where(p => p != caster && p.IsAlive()).OrderBy(p => Vector3.Distance(BodyCenter(p, out _), casterBody)).First();
            // The loop follows this order: foe first, then ally, then the caster itself.
            var flavors = new List<(string, BattleUnit)> { ("a foe", foe), ("an ally", allyP), ("itself", caster) };

            // Picks an action for the current unit, aims it at the target if there is one, and waits
            // until the turn has moved on.
            IEnumerator Act(string id, BattleUnit target)
            {
                // The acting unit is stored before the action so the final wait can tell when the
                // turn has left it.
                var unit = bc.currentUnit;
                yield return ctx.Wait(0.5f);
                bc.BeginActionSelection(id);
                if (target != null)
                {
                    yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, unit.UnitName + "'s " + id + " asks for a target", log: true);
                    if (!ctx.Passed) yield break;
                    yield return ctx.Wait(0.2f);
                    bc.ConfirmSelectedTarget(target);
                }
                // Ends when the player phase is over or the current unit has changed, whichever
                // comes first, with a ten-second limit.
                yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.currentUnit != unit, 10f, unit.UnitName + "'s " + id + " takes the turn", log: true);
            }

            // Passes every player turn until the condition holds, the battle ends or a minute goes by.
            IEnumerator PassTurnsUntil(Func<bool> done, string what)
            {
                // Real time is used so the one-minute limit is not affected by the game's time
                // scale.
                var deadline = Time.realtimeSinceStartup + 60f;
                while (!done() && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup < deadline)
                {
                    if (HarnessFlows.IsPlayerTurn())
                    {
                        yield return Act("pass_turn", null);
                        if (!ctx.Passed) yield break;
                    }
                    else
                    {
                        // During non-player turns it only waits a frame and lets the battle go on.
                        yield return null;
                    }
                }
                // Checked once the loop stops, so a timeout or a finished battle is reported as a
                // failure together with the battle state.
                ctx.Check(done(), what, $"battle over {HarnessFlows.BattleOver()}");
            }

            // Sums up every active finger as its action (or "plain"), its anchor name, and either
            // its line ends and block count or "hand".
            string IntentLog() => string.Join(", ", fingers.ActiveFingers.Where(f => f != null).Select(f =>
                (f.Action != null ? f.Action.GetDisplayName() : "plain") + " on " + (f.Anchor != null ? f.Anchor.name : "?") +
                (f.IsLine ? $" line {f.LineEnds.Item1:0.00}->{f.LineEnds.Item2:0.00} blocks {f.LineBlocks}" : " hand")));

            foreach (var (flavor, target) in flavors)
            {
                yield return PassTurnsUntil(() => HarnessFlows.IsPlayerTurn() && bc.currentUnit == caster, $"{caster.UnitName} gets a turn");
                if (!ctx.Passed) yield break;

                yield return Act("berserk", target);
                if (!ctx.Passed) yield break;
                yield return ctx.WaitUntil(() => caster.IsCharging && caster.PendingCharge?.Id == "berserk", 5f, $"{caster.UnitName} charges Berserk at {flavor}", log: true);
                if (!ctx.Passed) yield break;
                // Stops when any player turn comes up or the charge ends; the check below then
                // tells these cases apart.
                yield return ctx.WaitUntil(() => HarnessFlows.IsPlayerTurn() || !caster.IsCharging, 20f, "another member's turn comes up", log: true);
                // Check returns its result, so the scenario stops unless a different member holds
                // the turn while the caster is still charging.
                if (!ctx.Check(HarnessFlows.IsPlayerTurn() && bc.currentUnit != caster && caster.IsCharging, $"another member's turn while Berserk at {flavor} charges",
                               $"turn of {bc.currentUnit?.UnitName}, caster charging {caster.IsCharging}"))
                    yield break;
                yield return ctx.Wait(0.6f);
                // The waits around the hover let the turn change settle and the fingers redraw
                // before they are read.
                cursor.ForceHover(BattleStage.ViewFor(caster));
                yield return ctx.Wait(0.4f);

                var from = BodyCenter(caster, out var fromUp);
                var to = BodyCenter(target, out var toUp);
                ctx.Log($"Berserk at {flavor} ({target.UnitName}): {IntentLog()}; bodies {Vector3.Distance(from, to):0.00} apart, " +
                        $"heights {fromUp:0.00}/{toUp:0.00}");

                // The line starts at the caster's body and ends on the target's.
                var anchor = BattleStage.HudAnchor(target, BattleAnchor.Finger);
                // The Berserk finger is the one anchored at the target's finger anchor, with the
                // inspect finger left out.
                var line = fingers.ActiveFingers.FirstOrDefault(f => f != null && f != fingers.InspectFinger && f.Action?.Id == "berserk" && f.Anchor == anchor);
                if (ctx.Check(line != null, $"hovering {caster.UnitName} shows Berserk at {flavor}", IntentLog()))
                {
                    var graphic = line.GetComponentInChildren<IntentLineGraphic>(true);
                    // Counts as drawn only if the finger is a line with at least one block and an
                    // enabled IntentLineGraphic.
                    var rendered = line.IsLine && line.LineBlocks > 0 && graphic != null && graphic.enabled;
                    // A loop is expected exactly when the target is the caster; for any other
                    // target the finger must not be a loop.
                    ctx.Check(rendered && (target == caster) == line.IsLoop, target == caster ? "as a loop on the caster" : $"as a line to {target.UnitName}",
                              $"line {line.IsLine} loop {line.IsLoop} blocks {line.LineBlocks} enabled {graphic?.enabled}");
                    if (rendered && target != caster)
                    {
                        var ends = line.LineEnds;
                        // Direction check: the first end must lie nearer the caster's body than
                        // the target's, and the second end nearer the target's.
                        ctx.Check(Vector3.Distance(ends.Item1, from) < Vector3.Distance(ends.Item1, to)
                                  && Vector3.Distance(ends.Item2, to) < Vector3.Distance(ends.Item2, from),
                                  $"it runs from {caster.UnitName} to {target.UnitName}", $"{ends.Item1:0.00} -> {ends.Item2:0.00}");
                    }
                    var camera = Camera.main;
                    if (rendered && camera != null)
                    {
                        var ends = line.LineEnds;
                        var a = camera.WorldToViewportPoint(ends.Item1);
                        var b = camera.WorldToViewportPoint(ends.Item2);
                        // Viewport coordinates run from 0 to 1 across the camera view, so both
                        // ends must lie strictly inside that square.
                        ctx.Check(a.x > 0 && a.x < 1 && a.y > 0 && a.y < 1 && b.x > 0 && b.x < 1 && b.y > 0 && b.y < 1,
                                  "and it is on screen", $"viewport {a:0.00} -> {b:0.00}");
                    }
                }

                // The keyword boxes shown by the hover must not lie over any intent line.
                yield return ctx.Wait(0.6f);
                // The displayer is read through the private textDisplayer field; if it is not an
                // AdvancedTextDisplayer, keywordBoxes is null and the overlap test is skipped.
                var keywordBoxes = InfoBoxDisplayer.GetValue(InfoBoxController.Instance) is AdvancedTextDisplayer displayerInBox ? displayerInBox.KeywordBoxes : null;
                ctx.Log($"Berserk at {flavor}: keyword boxes {keywordBoxes?.DebugInfo ?? "none"}");
                if (keywordBoxes != null && keywordBoxes.IsShowing && line != null)
                {
                    var boxRect = ScreenRect(keywordBoxes.Container);
                    var boxCamera = BattleStage.Current?.StageCamera;
                    string covered = null;
                    // Every line finger is tested, not only Berserk's, because no intent line may
                    // lie under the boxes.
                    foreach (var f in fingers.ActiveFingers.Where(f => f != null && f.IsLine))
                    {
                        var path = f.LinePath;
                        // Each segment of the path is projected to screen space, and the search
                        // stops at the first covered point.
                        for (var i = 0; i + 1 < path.Count && covered == null; i++)
                        {
                            var p0 = (Vector2)boxCamera.WorldToScreenPoint(path[i]);
                            var p1 = (Vector2)boxCamera.WorldToScreenPoint(path[i + 1]);
                            // Nine evenly spaced samples per segment, k = 0 to 8, so k = 4 is the
                            // midpoint and both ends are included.
                            for (var k = 0; k <= 8 && covered == null; k++)
                            {
                                var sample = Vector2.Lerp(p0, p1, k / 8f);
                                if (boxRect.Contains(sample)) covered = $"{f.Action?.GetDisplayName()} line at {sample:0} under boxes {boxRect}";
                            }
                        }
                    }
                    ctx.Check(covered == null, $"the Berserk box doesn't cover the line (Berserk at {flavor})", covered ?? $"boxes {boxRect}");
                }
                if (target == foe)
                {
                    // When aimed at a foe, the boxes must still be showing, not just be kept off
                    // the line.
                    ctx.Check(keywordBoxes != null && keywordBoxes.IsShowing, "and with room beside the info box, the box still shows", keywordBoxes?.DebugInfo ?? "no stack");
                }
                // The screenshot name ends in self, ally or foe depending on the target.
                yield return ctx.Screenshot("intent_lines_berserk_" + (target == caster ? "self" : target == allyP ? "ally" : "foe"));

                // Move the hover off the caster before the charge is dropped.
                cursor.ForceHover(BattleStage.ViewFor(bc.playerUnits.First(membr => membr != caster && membr.IsAlive())));
                yield return ctx.Frames(2);

                // Drop the pending charge and pass the current turn, ready for the next target.
                caster.PendingCharge = null;
                bc.RemoveFromChargeQueue(caster);
                // This passes the other member's turn that came up during the charge.
                yield return Act("pass_turn", null);
                if (!ctx.Passed) yield break;
            }
        }
        finally
        {
            // Restores only the layout saved before the run was changed.
            if (settings != null) settings.uiLayout = previousLayout;
        }
    }

    /// <summary>
    /// Resolved once through reflection and used by Run to reach the info box's private displayer.
    /// </summary>
    static readonly FieldInfo InfoBoxDisplayer = typeof(InfoBoxController).GetField("textDisplayer", BindingFlags.Instance | BindingFlags.NonPublic);

    static Rect ScreenRect(RectTransform rt)
    {
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0 and 2
        // are opposite corners.
        var corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        // A null camera projects as a screen-space overlay canvas would.
        var min = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
        var max = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
        // Min and max are taken per axis, so the rect stays valid even if the projected corners
        // come out swapped.
        return Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
    }

    /// <summary>
    /// Runs a routine on the battle controller and waits up to ten seconds for it to finish.
    /// </summary>
    static IEnumerator RunOn(HarnessContext ctx, BattleController bc, IEnumerator routine, string name)
    {
        var done = false;
        // The wrapper runs on the controller and sets done when the routine ends, so the wait
        // below can watch it with a time limit.
        bc.StartCoroutine(RunOnlyHolder());
        yield return ctx.WaitUntil(() => done, 10f, name, log: true);
        yield break;
        IEnumerator RunOnlyHolder()
        {
            yield return routine;
            done = true;
        }
    }

    // The point halfway between a unit's root and overhead anchors, with the distance between them.
    internal static Vector3 BodyCenter(BattleUnit u, out float height)
    {
        var root = BattleStage.HudAnchor(u, BattleAnchor.Root).position;
        var overhead = BattleStage.HudAnchor(u, BattleAnchor.Overhead).position;
        // Example: root at (0,0,0) and overhead at (0,2,0) give a height of 2 and a centre of
        // (0,1,0).
        height = Vector3.Distance(root, overhead);
        return Vector3.Lerp(root, overhead, 0.5f);
    }
}
