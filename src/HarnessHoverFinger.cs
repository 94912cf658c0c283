/*
 * Runs a battle scenario that checks the hover finger against a unit's skill finger. It starts a
 * seeded run, strengthens the party and enters a formation. It makes every living enemy very tanky
 * and stuns each one but the Lop Rabbit, then passes party turns until the rabbit is charging
 * Snuggle. It then forces the cursor onto the rabbit, another enemy and an ally, checking the
 * fingers manager's inspect finger and active fingers after each move. Finally it walks the
 * command menu to ATTACK and its targeting, checking that no plain finger appears. Any failed flow
 * or wait ends the coroutine through ctx.Passed.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

// Hovering a unit puts a plain finger on it. The plain finger keeps the unit's
// usual finger spot; a skill finger already on that unit (the Lop Rabbit's
// charging Snuggle) is pushed up so its label sits just above the plain hand.
// On the command menu and while targeting there is no plain finger.
public static class HarnessHoverFinger
{
    /// <summary>
    /// Fixed seed handed to StartNewRun, so each run of this scenario starts from the same seed.
    /// </summary>
    private const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        BattleController bc;
        BattleFingersManager fingers;

        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        BattleFingersManager.SetIntentLinesEnabled(false);
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var es = ExpeditionState.Instance;
        // A party generated through floor 4 replaces the run's party before the formation is
        // entered.
        es.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        foreach (var member in es.party.PartyMembers)
        {
            member.SetBaseStat("heart", 20);
            // Runs after SetBaseStat so the refill reads the max HP that includes the raised heart
            // stat.
            member.CurrHP = member.GetFinalStat("maxhp");
        }

        yield return HarnessFlows.EnterFormation(ctx, "porcupines_bunny");
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        bc = BattleController.Instance;
        // FirstOrDefault yields null when no rabbit is present; the check then fails, logs the
        // enemy names and ends the scenario.
        var bunny = bc.enemyUnits.FirstOrDefault(e => e.enemyMember?.EnemyID == "bunny");
        if (!ctx.Check(bunny != null, "the formation has a Lop Rabbit",
                string.Join(", ", bc.enemyUnits.Select(e => e.UnitName)))) yield break;

        // Taken once before the loop and includes the rabbit, so it gets the HP buff but skips the
        // stun.
        var others = bc.enemyUnits.Where(e => e.IsAlive()).ToList();
        foreach (var foe in others)
        {
            // Tanky: a lucky ATTACK never takes the rabbit down before its turn and
            // the Snuggle it's charging.
            foe.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            // Set after the modifier so the unit is filled to the raised MaxHP, not its old one.
            foe.CurrHP = foe.MaxHP;
            if (foe != bunny)
            {
                var stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing"))
                    { RemainingTurns = 99 };
                // Run starts the status routine on the battle controller and waits up to 10
                // seconds for it to finish; bc.currentUnit is passed as the status source.
                yield return Run(ctx, bc, foe.member.BattleApplyStatus(stun, foe, bc.currentUnit, true),
                    foe.UnitName + " is stunned");
                if (!ctx.Passed) yield break;
            }
        }
        // A flat +30 speed on the rabbit alone, the only enemy not stunned.
        bunny.AddBattleModifier("speed", 30f, StatModifierType.Flat, "harness");

        // The loop stops on a party turn with Snuggle charging, on battle end, or after 60 real
        // seconds; the check after it decides which case it was.
        var deadline = Time.realtimeSinceStartup + 60f;
        while ((!HarnessFlows.IsPlayerTurn() || !bunny.IsCharging || bunny.PendingCharge?.Id != "snuggle")
            && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup < deadline)
        {
            if (!HarnessFlows.IsPlayerTurn())
            {
                // Enemy turns are waited out one frame at a time.
                yield return null;
                continue;
            }
            var phase = bc;
            var unit = phase.currentUnit;
            yield return ctx.Wait(0.3f);
            // The current party unit passes; the wait below ends once the turn leaves the party or
            // moves to another unit, giving each pass up to 10 seconds.
            phase.BeginActionSelection("pass_turn");
            yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || phase.currentUnit != unit,
                10f, unit.UnitName + " passes", true);
            if (!ctx.Passed) yield break;
        }
        if (!ctx.Check(HarnessFlows.IsPlayerTurn() && bunny.IsCharging && bunny.PendingCharge?.Id == "snuggle",
                "a party turn while the Lop Rabbit charges Snuggle",
                "turn of " + bc.currentUnit?.UnitName + ", bunny charging " + (bunny.PendingCharge?.Id ?? "nothing"))) yield break;
        // A failed check here is logged but does not stop the scenario.
        ctx.Check(bunny.PendingCharge.targets.Contains(bunny), "Snuggle's targets include the Lop Rabbit itself",
            string.Join(", ", bunny.PendingCharge.targets.Select(t => t.UnitName)));
        yield return ctx.Wait(0.6f);

        ctx.Check(!bc.IsTargetSelecting, "nothing is being targeted");

        fingers = BattleFingersManager.Instance;
        var nav = BattleView.Instance.CursorNavigator;
        nav.ForceHover(BattleStage.ViewFor(bunny), false);
        // Two frames give the fingers manager time to react to the forced hover.
        yield return ctx.Frames(2);

        ctx.Log("on the Lop Rabbit: " + DescribeFingers(fingers));
        var inspect = fingers.InspectFinger;
        // Matched by action id and by the rabbit's finger anchor, so Snuggle fingers on other
        // targets are ignored.
        var snuggle = fingers.ActiveFingers.FirstOrDefault(f => f != null && f.Action?.Id == "snuggle" && f.Anchor == Anchor(bunny));
        ctx.Check(inspect != null && inspect.Action == null && inspect.Anchor == Anchor(bunny),
            "the cursor on the Lop Rabbit puts a plain finger on it", DescribeFingers(fingers));
        ctx.Check(snuggle != null, "Snuggle's intent finger is on the Lop Rabbit too", DescribeFingers(fingers));
        ctx.Check(CountPlain(fingers) == 1, "one plain finger", DescribeFingers(fingers));
        if (inspect != null && snuggle != null)
        {
            ctx.Check(inspect.StackOffset == Vector3.zero, "the plain finger keeps the Lop Rabbit's usual finger spot",
                $"{inspect.StackOffset}");
            // Item1 of VerticalExtent is the bottom offset and Item2 the top. Example: a plain
            // finger at y 1.0 with extent (-0.2, 0.3) has top 1.3 and height 0.5, so Snuggle's
            // bottom must fall in [1.299, 1.8).
            var snuggleBottom = snuggle.transform.position.y + snuggle.VerticalExtent().Item1;
            var plainTop = inspect.transform.position.y + inspect.VerticalExtent().Item2;
            var plainHeight = inspect.VerticalExtent().Item2 - inspect.VerticalExtent().Item1;
            ctx.Check(snuggle.StackOffset.y > 0 && snuggleBottom >= plainTop - 0.001f && snuggleBottom < plainTop + plainHeight,
                "Snuggle's finger is pushed up, its label just above the plain hand",
                $"offset {snuggle.StackOffset.y:0.000}, Snuggle bottom {snuggleBottom:0.000}, plain top {plainTop:0.000}, hand {plainHeight:0.000}");
            ctx.Check(Mathf.Abs(inspect.transform.position.x - snuggle.transform.position.x) < 0.2f,
                "in the same column", $"x {inspect.transform.position.x:0.000} vs {snuggle.transform.position.x:0.000}");
            // The HUD camera is used when it exists, otherwise the main camera, so the
            // screen-height comparison matches where the fingers are drawn.
            var cam = BattleStage.HudCamera != null ? BattleStage.HudCamera : Camera.main;
            var fromBottom = (Vector2)cam.WorldToScreenPoint(inspect.transform.position);
            var fromTop = (Vector2)cam.WorldToScreenPoint(snuggle.transform.position);
            ctx.Check(fromTop.y > fromBottom.y, "and higher on screen", $"plain at {fromBottom:0}, Snuggle at {fromTop:0}");
            // Every other Snuggle finger must keep a zero offset; only the one sharing the
            // rabbit's anchor is stacked.
            ctx.Check(fingers.ActiveFingers.Where(f => f != null && f != snuggle
                && f.Action?.Id == "snuggle").All(f => f.StackOffset == Vector3.zero),
                "Snuggle's fingers on the other units stay put", DescribeFingers(fingers));
        }
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("hover_finger_bunny");

        // Picks the first living enemy other than the rabbit that is not charging.
        var other = bc.enemyUnits.First(e => e != bunny && e.IsAlive() && !e.IsCharging);
        nav.ForceHover(BattleStage.ViewFor(other), false);
        yield return ctx.Frames(2);
        ctx.Check(fingers.InspectFinger != null && fingers.InspectFinger.Anchor == Anchor(other)
            && CountPlain(fingers) == 1,
            $"moving to {other.UnitName} moves the plain finger there", DescribeFingers(fingers));
        ctx.Check(fingers.InspectFinger != null && fingers.InspectFinger.StackOffset == Vector3.zero,
            "with no intent finger it sits on the unit's usual finger spot",
            $"{fingers.InspectFinger?.StackOffset}");
        // Once the hover leaves the rabbit, no Snuggle finger may remain on any unit.
        ctx.Check(!fingers.ActiveFingers.Any(f => f != null && f.Action?.Id == "snuggle"),
            "and Snuggle's fingers went with the Lop Rabbit's hover", DescribeFingers(fingers));

        var ally = bc.playerUnits.First(p => p.IsAlive() && !p.IsCharging);
        nav.ForceHover(BattleStage.ViewFor(ally), false);
        yield return ctx.Frames(2);
        ctx.Check(fingers.InspectFinger != null && fingers.InspectFinger.Anchor == Anchor(ally)
            && CountPlain(fingers) == 1,
            $"a party member ({ally.UnitName}) gets it too", DescribeFingers(fingers));
        yield return ctx.Screenshot("hover_finger_ally");

        // The command cursor walks down to ATTACK; neither the command menu nor
        // ATTACK's targeting shows a plain finger.
        for (var step = 0; step < 8 && Label() != "ATTACK"; step++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
        }
        if (!ctx.Check(Label() == "ATTACK", "the cursor reaches ATTACK", HarnessFlows.HoverName())) yield break;
        // On the menu there must be no inspect finger and no finger of any kind on the ally's
        // anchor.
        ctx.Check(fingers.InspectFinger == null && !fingers.ActiveFingers.Any(f => f != null && f.Anchor == Anchor(ally)),
            "on the command menu the unit's finger is gone", DescribeFingers(fingers));
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(() => bc.IsTargetSelecting && BattleUnitHover.Current != null, 5f,
            "ATTACK's target cursor lands on a unit", true);
        if (!ctx.Passed) yield break;
        yield return ctx.Frames(2);
        ctx.Check(fingers.InspectFinger == null && CountPlain(fingers) == 0
            && fingers.ActiveFingers.Any(f => f != null && f.Action != null),
            "targeting shows ATTACK's fingers and no plain one", DescribeFingers(fingers));
        // The result only gates the next step: with no other selectable enemy, the cursor-move
        // check is skipped.
        var aim = bc.enemyUnits.FirstOrDefault(e => e.IsAlive() && e != BattleUnitHover.Current && BattleTargeting.IsSelectable(e));
        if (aim != null)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight, 3);
            yield return ctx.Frames(2);
            ctx.Check(fingers.InspectFinger == null && CountPlain(fingers) == 0,
                "nor after moving the target cursor (now on " + BattleUnitHover.Current?.UnitName + ")",
                DescribeFingers(fingers));
        }
        // Cancel leaves targeting at the end of the scenario.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
    }

    private static string Label()
    {
        // A null or non-MonoBehaviour hover gives null, and null never equals "ATTACK", so the
        // menu walk keeps going.
        var hover = BattleCursorNavigator.Instance?.CurrentHover as MonoBehaviour;
        var text = hover != null ? hover.GetComponentInChildren<TMPro.TMP_Text>() : null;
        // Trimmed and upper-cased so the label matches "ATTACK" whatever its spacing or case on
        // screen.
        return text != null ? text.text.Trim().ToUpperInvariant() : null;
    }

    private static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name)
    {
        var done = false;
        // The routine runs on the battle controller's coroutine host, and Then raises the flag
        // once it has finished.
        bc.StartCoroutine(Then(routine, () => done = true));
        // If the routine never finishes, this wait fails after 10 seconds under the given name.
        yield return ctx.WaitUntil(() => done, 10f, name, true);
    }

    private static IEnumerator Then(IEnumerator routine, System.Action done)
    {
        // A nested yield runs the routine to its end before done is called.
        yield return routine;
        done();
    }

    private static string DescribeFingers(BattleFingersManager fingers)
    {
        // Each entry reads "<action name or plain> on <anchor name or ?> #<sibling index>", with "
        // (inspect)" added on the inspect finger.
        return string.Join(", ", fingers.ActiveFingers.Where(f => f != null).Select(f =>
            (f.Action != null ? f.Action.GetDisplayName() : "plain") + " on "
            + (f.Anchor != null ? f.Anchor.name : "?") + " "
            + $"#{f.transform.GetSiblingIndex()}{(f == fingers.InspectFinger ? " (inspect)" : "")}"));
    }

    private static int CountPlain(BattleFingersManager fingers)
    {
        // Counts every finger without an action, the inspect finger included, so a correct hover
        // gives exactly 1.
        return fingers.ActiveFingers.Count(f => f != null && f.Action == null);
    }

    /// <summary>
    /// Finger positions are compared by Transform reference with this anchor, not by world
    /// position.
    /// </summary>
    internal static Transform Anchor(BattleUnit u) => BattleStage.HudAnchor(u, BattleAnchor.Finger);
}
