using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;
using static KeyBindingManager.GameAction;

/// <summary>
/// Coverage for the saurian formation: Saurian's "grudge" turns its charged Rake onto whoever
/// next hits it and names the change in the combat log. Rake also poisons whoever it gets.
///
/// The scene pins the party before the formation is entered. It leaves Saurian alone on the
/// field, forces a Rake charged at one party member, and has another member attack. It then
/// checks three things: the charge turns onto the striker, the log announces it, and the Poison
/// lands on the striker rather than the original target.
/// </summary>
public static class HarnessSaurianHunt {
    const string Seed = "harness-saurian-hunt";
    const string Grudge = "saurian_grudge";

    public static IEnumerator Scenario(HarnessContext ctx) {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // Enemy turns resolve at once, so the scene only has to drive party turns.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        // Pinned before the formation is entered.
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        foreach (PartyMember m in ExpeditionState.Instance.party.PartyMembers) {
            m.SetBaseStat("heart", 40f);
            m.CurrHP = m.GetFinalStat("maxhp");
        }

        yield return HarnessFlows.EnterFormation(ctx, "saurian_pack");
        if (!ctx.Passed) yield break;

        // Party and Saurian get a large HP buffer so the run outlives the charge. The party's
        // accuracy is raised so the striker's hit lands.
        var bc = BattleController.Instance;
        var party = bc.playerUnits.Cast<BattleUnit>().ToList();
        var enemies = bc.enemyUnits.Cast<BattleUnit>().ToList();
        var saurian = enemies[0];
        // The buffer covers Saurian too, so the attacker's hit cannot kill it before the charge
        // lands.
        foreach (var u in party.Append(saurian)) {
            u.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            u.CurrHP = u.MaxHP;
        }
        foreach (var p in party) p.AddBattleModifier("physicalaccuracy", 1000f, StatModifierType.Flat, "harness");
        // The rest of the pack goes through the real death handling, leaving Saurian alone.
        foreach (var e in enemies.Skip(1)) {
            e.CurrHP = 0f;
            bc.KillUnit(e);
            // KillUnit alone skips the death follow-up, so the coroutine runs the real handling
            // for each unit.
            bc.StartCoroutine(bc.HandleDeathAndContinue(e));
        }

        // Wait for a party member's turn with no target selection open.
        yield return ctx.WaitUntil(
            () => HarnessFlows.BattleOver() || (HarnessFlows.IsPlayerTurn() && !bc.IsTargetSelecting),
            30f, "a member's turn comes up");
        if (!ctx.Passed) yield break;
        // Let the queue settle before acting.
        yield return ctx.Wait(0.5f);

        var attacker = bc.currentUnit;
        // prey is never the acting member, so the first alive other member gives the charge a
        // target the hit can pull it away from.
        var prey = party.First(p => p.IsAlive() && p != attacker);

        // Clear poison so only Rake's can show up afterwards, then charge Rake at the grudge target.
        foreach (var p in party) p.member.RemoveStatus("poison");
        // The grudge variable holds a unit ID as a Lua number; the wait further down casts it back
        // to int and compares it with the attacker's UnitID.
        saurian.member.battleVariables[Grudge] = DynValue.NewNumber(prey.UnitID);
        var rake = ActionInstance.FromAbility(GameDatabase.Instance.GetAction("rake"), saurian);
        rake.SetTargets(new List<BattleUnit> { prey });
        saurian.ForceStartAction(rake);
        bc.RefreshPendingTargets();
        // The charge must point at prey before the hit, or a later check on the attacker cannot
        // tell a turned charge from one that was aimed there from the start.
        if (!ctx.Check(rake.targets.Count == 1 && rake.targets[0] == prey,
            "Rake charges at " + DescribeUnit(prey) + ", the grudge target", "aimed at " + DescribeUnits(rake.targets)))
            yield break;

        // The battle log is where the change of target is announced.
        int logStart = BattleLog.Entries.Count;

        // The current member attacks Saurian.
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
        yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f,
            "Attack asks for a target");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.2f);
        yield return ctx.Press(Confirm);
        // Stop at the first frame in which the grudge points at the striker.
        yield return ctx.WaitUntil(() => saurian.member.battleVariables.TryGetValue(Grudge, out var v)
            && (int)v.Number == attacker.UnitID, 10f,
            attacker.UnitName + "'s hit turns the grudge");
        if (!ctx.Passed) yield break;
        // Read in the same frame the grudge turns, so the check sees the charge as it was the
        // moment the hit landed, not after later turns.
        var atGrudgeBuzzer = rake.targets.Count == 1 && rake.targets[0] == attacker;
        var resolving = bc.isActionInProgress;
        ctx.Check(saurian.PendingCharge == rake && atGrudgeBuzzer,
            "the charging Rake turns on " + DescribeUnit(attacker) + " the moment the hit lands" +
            (resolving ? " (attack still resolving)" : ""),
            "aimed at " + DescribeUnits(rake.targets));
        // This snapshot is separate from changed further down; it covers only what the log holds
        // when the grudge turns.
        var curChanged = BattleLog.Entries.Skip(logStart).Select(e => e.Text).ToList();
        ctx.Check(curChanged.Any(t => t.Contains("now targets") && t.Contains(attacker.UnitName)),
            "the combat log says Rake now targets the attacker",
            string.Join(" | ", curChanged));
        yield return ctx.Screenshot("saurian_hunt_reaim");

        // The run plays out from here: whoever's turn comes up goes DEF until the charge lands.
        // The short pause lets the queue settle before each DEF is chosen.
        var deadline = Time.realtimeSinceStartup + 60f;
        // The loop ends once the charge is spent, the deadline passes, or the battle ends; the
        // checks after it tell these apart.
        while (saurian.PendingCharge == rake && Time.realtimeSinceStartup < deadline
            && !HarnessFlows.BattleOver()) {
            if (!HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting) {
                yield return null;
                continue;
            }
            yield return ctx.Wait(0.3f);
            // The pause can hand the turn away or let the charge land, so both are checked again
            // before DEF is chosen.
            if (!HarnessFlows.IsPlayerTurn() || saurian.PendingCharge != rake) continue;
            yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
            yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting,
                5f, "DEF takes the turn");
            // If DEF opens target selection, Confirm accepts the default so the turn is not left
            // waiting.
            if (bc.IsTargetSelecting) yield return ctx.Press(Confirm);
        }
        // Wait for the action in progress to finish before reading what it said.
        yield return ctx.WaitUntil(() => !bc.isActionInProgress, 10f, "Rake finishes");

        var changed = BattleLog.Entries.Skip(logStart).Select(e => e.Text).ToList();
        ctx.Check(saurian.PendingCharge != rake, "the Rake lands", string.Join(" | ", changed));
        // Poison was cleared from every member before the charge, so any poison here can only have
        // come from Rake.
        ctx.Check(attacker.member.HasStatus("poison") && !prey.member.HasStatus("poison"),
            "Rake's claws Poison " + DescribeUnit(attacker) + ", not " + DescribeUnit(prey),
            attacker.UnitName + " poisoned " + attacker.member.HasStatus("poison")
            + ", " + prey.UnitName + " poisoned " + prey.member.HasStatus("poison") + " | "
            + string.Join(" | ", changed));
    }

    /// <summary>
    /// Adding the unit ID tells apart members that share a name in check messages.
    /// </summary>
    internal static string DescribeUnit(BattleUnit u) { return u.UnitName + " (#" + u.UnitID + ")"; }
    internal static string DescribeUnits(IEnumerable<BattleUnit> units) {
        return string.Join(", ", units.Select(DescribeUnit));
    }
}
