using System.Collections;
using System.Linq;
using UnityEngine;

// The Intent Lines flow: build a formation in which a charge already has secondary targets
// (the Lop Rabbit's Snuggle, aimed at itself and others), and check the preview draws lines
// to those targets, and that switching the option off brings plain fingers back.

public static class HarnessIntentLines
{
    private const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;

        // Shortening enemy waits keeps the foe's single snuggle turn a few seconds.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        // a sturdy party, so the fight lasts until the Lop Rabbit charges
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        foreach (PartyMember member in ExpeditionState.Instance.party.PartyMembers)
        {
            // A base heart of 20 with full healing after it keeps the party standing through the
            // many enemy turns spent waiting.
            member.SetBaseStat("heart", 20f);
            member.CurrHP = member.GetFinalStat("maxhp");
        }

        // the feature is on out of the box
        ctx.Check(BattleFingersManager.IntentLinesEnabled, "Intent Lines is on by default");

        yield return HarnessFlows.EnterFormation(ctx, "porcupines_bunny");
        if (!ctx.Passed) yield break;
        var fingers = BattleFingersManager.Instance;

        // catch a telegraph line whichever moment it appears, because a charge effect may run
        // and clear within a single frame
        bool telegraphLine = false;
        bool watching = true;
        // The watcher runs on the battle controller, not through the flow, so it samples every
        // frame even while the flow itself is waiting.
        BattleController.Instance.StartCoroutine(Watch());
        IEnumerator Watch()   // an iterator must BE a method, not a lambda
        {
            while (watching)
            {
                telegraphLine |= fingers.ActiveFingers.Any(f =>
                    f != null && f.IsTelegraph && f.IsLine && f.Action?.Id == "snuggle");
                yield return null;
            }
        }

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        var bunny = bc.enemyUnits.FirstOrDefault(e => e.enemyMember?.EnemyID == "bunny");
        if (!ctx.Check(bunny != null, "the formation has a Lop Rabbit",
                string.Join(", ", bc.enemyUnits.Select(e => e.UnitName))))
            yield break;

        // keep every enemy standing: pad their max HP so they stay on the turn order and stand
        // where the charge finds them
        foreach (var e in bc.enemyUnits.Where(e => e.IsAlive()).ToList())
        {
            // A flat 100000 on max HP, with CurrHP then set to MaxHP, keeps passed turns and the
            // Snuggle itself from knocking any enemy down and out of the turn order.
            e.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            e.CurrHP = e.MaxHP;
            // Stunned, not pacified: a surrendered enemy is removed from the turn order as if
            // defeated, so the party would then never wait, because there are no enemy turns.
            if (!ReferenceEquals(e, bunny))
            {
                var stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing"))
                    { RemainingTurns = 99 };
                // The stun is applied through the battle's own status routine and awaited to the
                // end, so it is in place before the turns start being passed.
                yield return Run(ctx, bc, e.member.BattleApplyStatus(stun, e, bc.currentUnit, true),
                    e.UnitName + " is stunned");
                if (!ctx.Passed) yield break;
            }
        }
        // enough speed that the Lop Rabbit's turn comes round quickly
        bunny.AddBattleModifier("speed", 30f, StatModifierType.Flat, "harness");

        // pass party turns until a party turn comes while the Lop Rabbit charges Snuggle
        var deadline = Time.realtimeSinceStartup + 60f;
        // Loop until a party turn arrives while the Lop Rabbit is charging Snuggle, the battle
        // ends, or 60 real seconds pass; each of the three ends is told apart by the check after
        // the loop.
        while ((!HarnessFlows.IsPlayerTurn() || !bunny.IsCharging || bunny.PendingCharge?.Id != "snuggle")
            && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup < deadline)
        {
            if (HarnessFlows.IsPlayerTurn())
            {
                // Remember the acting unit so the wait below can see that the turn has moved on,
                // even when the next turn belongs to another party member.
                var unit = bc.currentUnit;
                yield return ctx.Wait(0.3f);
                bc.BeginActionSelection("pass_turn");
                yield return ctx.WaitUntil(
                    () => !HarnessFlows.IsPlayerTurn() || bc.currentUnit != unit, 10f, $"{unit.UnitName} passes", log: true);
                if (!ctx.Passed) yield break;
            }
            else
            {
                yield return null;
            }
        }
        // Stop the watcher before any hovering, so only the charge-start telegraph sets
        // telegraphLine and not the lines drawn by the inspect below.
        watching = false;
        if (!ctx.Check(HarnessFlows.IsPlayerTurn() && bunny.IsCharging && bunny.PendingCharge?.Id == "snuggle",
                "a party turn while the Lop Rabbit charges Snuggle",
                $"turn of {bc.currentUnit?.UnitName}, bunny charging {bunny.PendingCharge?.Id ?? "nothing"}"))
            yield break;

        ctx.Check(telegraphLine, "Snuggle's charge-start telegraph drew lines");

        // a primary plus splash
        var targets = bunny.PendingCharge.targets;
        // The splash is every target except the caster; with none, there would be no lines to
        // check, so the flow stops.
        var splash = targets.Where(t => !ReferenceEquals(t, bunny)).ToList();
        if (!ctx.Check(targets.Contains(bunny) && splash.Count > 0,
                "Snuggle aims at the Lop Rabbit and others",
                string.Join(", ", targets.Select(t => t.UnitName))))
            yield break;

        yield return ctx.Wait(0.6f);  // let inspect settle over the charging stage
        var nav = BattleView.Instance.CursorNavigator;
        nav.ForceHover(BattleStage.ViewFor(bunny));
        yield return ctx.Wait(0.4f);
        ctx.Log("lines on, on the Lop Rabbit: " + Describe(fingers));

        // the outcome: Snuggle runs from the Lop Rabbit to each target's body, while the
        // primary's loop still anchors on the Lop Rabbit itself
        foreach (var member in splash)
        {
            var finger = FingerOn(fingers, member);
            if (ctx.Check(finger != null && finger.IsLine, $"Snuggle on {member.UnitName} is a line",
                    Describe(fingers)))
            {
                var (at, to) = finger.LineEnds;
                // The 0.2 lower bound rejects a line that has collapsed onto one point, and
                // LineBlocks must be above zero so something is actually drawn.
                ctx.Check(Vector3.Distance(at, to) > 0.2f && finger.LineBlocks > 0,
                    $"the line to {member.UnitName} has length", $"{Vector3.Distance(at, to):0.000}, {finger.LineBlocks} blocks");
                // Each end must sit nearer its own unit's body middle than the other's: the start
                // nearer the Lop Rabbit, the end nearer the target. A line lying over a single
                // unit fails one of the two.
                ctx.Check(Vector3.Distance(at, MidBody(bunny)) < Vector3.Distance(at, MidBody(member))
                    && Vector3.Distance(to, MidBody(member)) < Vector3.Distance(to, MidBody(bunny)),
                    $"it runs from the Lop Rabbit to {member.UnitName}", $"{at:0.00} -> {to:0.00}");
                // a line KEEPS the action's name, which says which charge the trace carries
                ctx.Check(finger.transform.Find("Action")?.gameObject.activeSelf ?? false,
                    "the action's name still shows over the target");
            }
        }
        var primary = FingerOn(fingers, bunny);
        ctx.Check(primary != null && primary.IsLoop && primary.LineBlocks > 0,
            "on the Lop Rabbit itself Snuggle is a loop", Describe(fingers));
        yield return ctx.Screenshot("intent_lines_on");

        // Switch off AND inspect somebody else, then come back to the Lop Rabbit.
        BattleFingersManager.SetIntentLinesEnabled(false);
        // Hovering someone who is not charging makes the inspect leave the Lop Rabbit, so coming
        // back rebuilds its fingers under the new setting rather than keeping the lines.
        nav.ForceHover(BattleStage.ViewFor(bc.playerUnits.First(p => p.IsAlive() && !p.IsCharging)));
        // Waiting two frames goes past the frame in which the finger is built, so the hover back
        // does not land inside that build.
        yield return ctx.Frames(2);  // one frame is where the finger is built — settle past it
        nav.ForceHover(BattleStage.ViewFor(bunny));
        yield return ctx.Wait(0.3f);
        ctx.Check(splash.All(t => FingerOn(fingers, t) != null) && !fingers.ActiveFingers.Any(f => f != null && f.IsLine),
            "with the switch off every Snuggle intent is a finger", Describe(fingers));
        yield return ctx.Screenshot("intent_lines_off");
    }

    // The anchor a finger rests on for a unit.
    internal static Transform IntentPoint(BattleUnit u) { return BattleStage.HudAnchor(u, BattleAnchor.Finger); }

    // The midpoint of a unit's body — a test can prove a line runs between two units rather
    // than over one.
    internal static Vector3 MidBody(BattleUnit u)
    {
        // Halfway between the root and overhead anchors gives the body middle, for example a root
        // at y 0 and overhead at y 2 give y 1.
        return Vector3.Lerp(BattleStage.HudAnchor(u, BattleAnchor.Root).position,
            BattleStage.HudAnchor(u, BattleAnchor.Overhead).position, 0.5f);
    }

    // Runs a routine to completion on the battle controller.
    private static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name)
    {
        // The flag is only set once the routine has completed, so the wait finishes after the
        // whole routine and fails after 10 seconds if it never ends.
        bool done = false;
        bc.StartCoroutine(Finish());
        yield return ctx.WaitUntil(() => done, 10f, name, log: true);
        IEnumerator Finish() { yield return routine; done = true; }
    }

    // The Snuggle finger (not the inspect finger) anchored on the given unit.
    private static BattleFinger FingerOn(BattleFingersManager fingers, BattleUnit u)
    {
        // The inspect finger is left out because it may rest on the same anchor and would hide
        // whether a Snuggle intent finger is there.
        return fingers.ActiveFingers.FirstOrDefault(f =>
            f != null && f != fingers.InspectFinger && f.Action?.Id == "snuggle" && f.Anchor == IntentPoint(u));
    }

    private static string Describe(BattleFingersManager fingers)
    {
        return string.Join(", ", fingers.ActiveFingers.Where(f => f != null).Select(f =>
            (f.Action != null ? f.Action.GetDisplayName() : "plain")
            + " on " + (f.Anchor != null ? f.Anchor.name : "?")
            + (f.IsLine ? $" line {f.LineEnds.Item1:0.00}->{f.LineEnds.Item2:0.00}" : " hand")));
    }
}
