/*
 * Starts a seeded run, checks that two of the sigils load with scripts and that each sits on its
 * job, then strips a four-member party down to known sigils and enters a six-goblin battle. Every
 * goblin is padded, made easy to hit and stunned, and most actions are then forced through Exec,
 * which runs precharge, hooks and execution straight away outside the normal turn order. Only
 * Lifeward goes through the real target selector, with DefUntil passing other turns with DEF until
 * the caster's turn comes. After each step, Broke stops the scenario if the last recorded step
 * failed. The fight is then won, and Vespers is checked on the members' HP after victory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Storm Arrows, Rote Casting, Lifeward and Vespers on the Ranger and the Priest.
/// </summary>
public static class HarnessSigilBatchG
{
    /// <summary>
    /// Fixed seed handed to StartNewRun, so each run of this scenario starts from the same seed.
    /// </summary>
    const string Seed = "harness-seed-1";

    /// <summary>
    /// The sections run in order and share state: the same goblins, units and HP values carry from
    /// one check to the next.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // --- Defined, and on their jobs ---
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // Instant enemy turns, for everything from here on.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        var db = GameDatabase.Instance;
        // The null-conditional makes a missing passive count as a failed check instead of
        // throwing.
        foreach (var id in new[] { "storm_arrows", "vespers" })
            ctx.Check(db.GetPassive(id)?.Table != null, $"passive {id} loads with its script");

        var ranger = db.Get<JobJson>("ranger");
        var priest = db.Get<JobJson>("priest");
        ctx.Check(ranger.passives.Contains("storm_arrows") && priest.passives.Contains("vespers"),
            "each sits on its job");
        // Passives and actives are summed per job. For example, 12 passives and 8 actives make 20,
        // which passes. The detail string reports both totals.
        ctx.Check(ranger.passives.Count + ranger.actives.Count >= 20
                  && priest.passives.Count + priest.actives.Count >= 20,
            "the Ranger and the Priest have at least 20 sigils each",
            $"{ranger.passives.Count + ranger.actives.Count}, {priest.passives.Count + priest.actives.Count}");
        if (!ctx.Passed) yield break;

        // --- Reach a formation ---
        var expedition = ExpeditionState.Instance;
        // The party is replaced by a simulated one. The code below indexes members 0 to 3, so it
        // needs at least four.
        expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        var members = expedition.party.PartyMembers.ToList();
        // Gear, known passives and personality are cleared, and base stats are fixed, so only the
        // sigils learned below change the results.
        foreach (var m in members)
        {
            m.Mainhand = null; m.Offhand = null; m.Chest = null; m.Helmet = null;
            m.RelicA = null; m.RelicB = null;
            m.AllKnownPassives.Clear();
            if (m.Personality != null) m.Personality.isActive = false;
            m.SetBaseStat("heart", 30); m.SetBaseStat("lungs", 20);
        }
        var ranger1 = members[0];
        var ranger2 = members[1];
        var priestM = members[2];
        var priestM2 = members[3];

        // Two Rangers: one with the crit and the poison, so the harness can say whether
        // the hook chose the crit.
        ranger1.LearnPassive("storm_arrows");
        ranger1.LearnPassive("poison_tip");
        // Stalwart on the first Ranger is what makes the second Lifeward pair expect a doubled
        // barrier.
        ranger1.LearnPassive("stalwart");
        ranger1.LearnActive("lifeward");
        ranger2.LearnActive("lifeward");
        // Both Rangers get the same brains, so the Chance on Hit comparison below differs only by
        // their sigils.
        ranger1.SetBaseStat("brains", 10);
        ranger2.SetBaseStat("brains", 10);
        ranger2.LearnPassive("poison_tip");
        priestM.LearnPassive("vespers");
        priestM2.LearnPassive("rote_casting");
        priestM2.LearnActive("fireball");
        priestM2.LearnActive("ice_shard");
        // HP and MP are refilled after the stat changes, since the final maxima may have moved.
        foreach (var m in members) { m.CurrHP = m.GetFinalStat("maxhp"); m.CurrMP = m.GetFinalStat("maxmp"); }

        yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        // First throws if the member has no battle unit.
        BattleUnit UnitOf(PartyMember m) => bc.playerUnits.Cast<BattleUnit>().First(u => u.member == m);
        var storm = UnitOf(ranger1);
        var poison = UnitOf(ranger2);
        var goblins = bc.enemyUnits.Where(e => e.IsAlive()).Cast<BattleUnit>().ToList();
        if (!ctx.Check(goblins.Count == 6, "six goblins", goblins.Count.ToString())) yield break;

        // Stun every goblin before anyone strikes, so nothing acts between the checks.
        foreach (var g in goblins)
        {
            // A huge flat max HP keeps each goblin alive through every hit. Evade pushed far below
            // zero makes the attacks land.
            g.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            g.AddBattleModifier("physicalevade", -1000, StatModifierType.Flat, "harness");
            g.AddBattleModifier("magicevade", -1000, StatModifierType.Flat, "harness");
            // HP is filled to the new maximum, and the barrier is zeroed so that damage shows up
            // in CurrHP.
            g.CurrHP = g.MaxHP;
            g.barrier = 0;
            yield return Stun(ctx, bc, g);
            if (Broke(ctx)) yield break;
            // Clear any pending charge, so every hit below starts clean.
            g.PendingCharge = null;
        }

        // --- Storm Arrows: a crit sets off the on-hit effects; a normal hit doesn't ---
        float critChance = storm.GetFinalStat("chanceonhit"), plainChance = poison.GetFinalStat("chanceonhit");
        ctx.Check(Mathf.Approximately(critChance, plainChance),
            "Storm Arrows adds no Chance on Hit of its own",
            $"{critChance} vs Poison Tip alone {plainChance}");
        // With Chance on Hit at its floor, the on-hit effects can only come from the crit path.
        foreach (var u in new[] { storm, poison })
            u.AddBattleModifier("chanceonhit", -1000, StatModifierType.Flat, "harness");
        ctx.Check(storm.GetFinalStat("chanceonhit") <= 1f && poison.GetFinalStat("chanceonhit") <= 1f,
            "with Chance on Hit pushed down to its 1% floor",
            $"{storm.GetFinalStat("chanceonhit")}, {poison.GetFinalStat("chanceonhit")}");
        // The separate tag lets this crit bonus be removed on its own before the non-crit test.
        storm.AddBattleModifier("critchance", 1000, StatModifierType.Flat, "harness_crit");
        var t1 = goblins[0];
        var others = goblins.Where(g => g != t1).ToList();
        // Snapshot of the other goblins' HP. Any drop afterwards means Chain Lightning arced.
        var before = others.ToDictionary(g => g, g => g.CurrHP);
        yield return Exec(ctx, bc, storm, "attack", t1);
        if (Broke(ctx)) yield break;
        yield return ctx.WaitUntil(() => others.Any(g => g.CurrHP < before[g]), 5f,
            "Chain Lightning arcs into other goblins");
        yield return ctx.Wait(0.5f);
        ctx.Check(t1.member.HasStatus("poison"), "a crit sets off Poison Tip's Poison", Statuses(t1));
        var hitBeyond = others.Count(g => g.CurrHP < before[g]);
        ctx.Check(hitBeyond >= 1, "and Chain Lightning, arcing into other goblins",
            $"{hitBeyond} other goblins hit");

        // A hit that doesn't crit sets off neither.
        storm.RemoveBattleModifier("critchance", StatModifierType.Flat, "harness_crit");
        // The same tag is swapped to -1000, so this attack cannot crit.
        storm.AddBattleModifier("critchance", -1000, StatModifierType.Flat, "harness_crit");
        var t2 = goblins[1];
        var others2 = goblins.Where(g => g != t2).ToList();
        var before2 = others2.ToDictionary(g => g, g => g.CurrHP);
        yield return Exec(ctx, bc, storm, "attack", t2);
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(1.0f);
        ctx.Check(!t2.member.HasStatus("poison") && others2.All(g => g.CurrHP >= before2[g]),
            "a hit that doesn't crit sets off neither",
            $"{Statuses(t2)}; {others2.Count(g => g.CurrHP < before2[g])} others hit");

        // Without Storm Arrows a crit doesn't set off Poison Tip.
        poison.AddBattleModifier("critchance", 1000, StatModifierType.Flat, "harness");
        var t3 = goblins[2];
        yield return Exec(ctx, bc, poison, "attack", t3);
        if (Broke(ctx)) yield break;
        yield return ctx.Wait(1.0f);
        ctx.Check(!t3.member.HasStatus("poison"), "without Storm Arrows a crit doesn't set off Poison Tip", Statuses(t3));

        yield return ctx.Screenshot("sigils_g_storm");

        // --- Rote Casting: each Fireball charges 20% faster than the last,
        //     down to a fifth ---
        var fourth = UnitOf(priestM2);
        var fire = fourth.GetOrCreateActionInstance("fireball");
        var ice = fourth.GetOrCreateActionInstance("ice_shard");
        // Base charge times are read before any cast, to serve as the 100% reference.
        float baseFire = LuaCombatRules.GetBaseChargeTime(fire), baseIce = LuaCombatRules.GetBaseChargeTime(ice);
        var fireTimes = new List<int>();
        for (int i = 0; i < 5; i++)
        {
            // MP is refilled so that each of the five casts can be paid for.
            fourth.CurrMP = fourth.MaxMP;
            yield return Exec(ctx, bc, fourth, "fireball", goblins[3]);
            if (Broke(ctx)) yield break;
            // Stored as a whole percent of the base. For example, a base of 10 that drops to 8
            // records 80. The expected list stops at 20 and stays there.
            fireTimes.Add(Mathf.RoundToInt(LuaCombatRules.GetBaseChargeTime(fire) / baseFire * 100f));
        }
        ctx.Check(baseFire > 0 && fireTimes.SequenceEqual(new[] { 80, 60, 40, 20, 20 }),
            "Rote Casting: each Fireball charges 20% faster than the last, down to a fifth",
            $"{baseFire} base; {string.Join("%, ", fireTimes)}%");
        // The Ice Shard keeps its own count.
        ctx.Check(baseIce > 0 && Mathf.Approximately(LuaCombatRules.GetBaseChargeTime(ice), baseIce),
            "Ice Shard keeps its own count", $"{LuaCombatRules.GetBaseChargeTime(ice)} vs {baseIce}");

        // --- Lifeward: an ally's barrier is the caster's HP, and the caster drops to 1 ---
        var priestUnit = UnitOf(priestM);
        // Without Stalwart the ally's barrier is the caster's HP; with it, double.
        var pairs = new[] { (caster: poison, target: priestUnit, doubled: false),
                            (caster: storm,  target: fourth, doubled: true) };
        foreach (var pair in pairs)
        {
            var caster = pair.caster;
            var target = pair.target;
            bool doubled = pair.doubled;
            // Other player turns are passed with DEF until the caster is the current unit.
            yield return DefUntil(ctx, bc, () => HarnessFlows.IsPlayerTurn() && bc.currentUnit == caster, 120f,
                $"{caster.UnitName}'s turn");
            if (Broke(ctx)) yield break;
            yield return ctx.Wait(0.4f);
            // The caster is set to full HP and floored, because the barrier is compared against
            // whole HP. The barrier is zeroed so the wait below sees only the new one.
            caster.CurrHP = caster.MaxHP;
            float casterHP = Mathf.Floor(caster.CurrHP);
            target.barrier = 0;
            bc.BeginActionSelection("lifeward");
            yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, "Lifeward asks for an ally", require: true);
            if (Broke(ctx)) yield break;
            // The targeting rule must reject the caster as a hover target.
            ctx.Check(!bc.IsValidHoverTarget(caster, bc.currentAction.Targeting), "Lifeward can't aim at its caster");
            bc.ConfirmSelectedTarget(target);
            yield return ctx.WaitUntil(() => target.barrier > 0, 5f, "the barrier lands", require: true);
            if (Broke(ctx)) yield break;
            yield return ctx.Wait(0.5f);
            // For example, a caster at 120 HP expects a 120 barrier, or 240 with Stalwart.
            float expect = doubled ? casterHP * 2f : casterHP;
            ctx.Check(Mathf.Approximately(target.barrier, expect) && Mathf.Approximately(caster.CurrHP, 1f),
                doubled ? "Stalwart doubles Lifeward's barrier"
                        : "Lifeward: the ally gets a barrier worth the caster's HP, the caster drops to 1",
                $"barrier {target.barrier} (want {expect}), caster at {caster.CurrHP}");
        }

        // --- Vespers ---
        poison.CurrHP = Mathf.Max(1, Mathf.Floor(poison.MaxHP * 0.1f));
        var priestAtFloor = UnitOf(priestM);
        // Floor of 20% of max HP. Max(1, ...) keeps a unit with small max HP alive.
        priestAtFloor.CurrHP = Mathf.Max(1, Mathf.Floor(priestAtFloor.MaxHP * 0.2f));
        storm.CurrHP = Mathf.Floor(storm.MaxHP * 0.8f);
        // The 80% value is saved, since Vespers should leave this member unchanged.
        float atEighty = storm.CurrHP;
        // At 1 HP with no barrier, the Hundred Needles below is expected to kill this member.
        fourth.CurrHP = 1;   // the ally about to fall
        fourth.barrier = 0;

        yield return Exec(ctx, bc, storm, "hundred_needles", fourth);
        if (Broke(ctx)) yield break;
        yield return ctx.WaitUntil(() => !fourth.IsAlive(), 5f, "the fourth member falls", require: true);
        if (Broke(ctx)) yield break;
        ctx.Log($"going in: {poison.CurrHP}/{poison.MaxHP}, priest {priestAtFloor.CurrHP}/{priestAtFloor.MaxHP}, storm {storm.CurrHP}/{storm.MaxHP}, fallen {fourth.CurrHP}");

        // Vespers is checked on the party members after the victory has been processed.
        yield return HarnessAscension.WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessAscension.FinishVictory(ctx);
        if (!ctx.Passed) yield break;

        // Half is floored. For example, max HP 95 gives 47.
        ctx.Check(Mathf.Approximately(ranger2.CurrHP, HalfMaxHP(ranger2)), "Vespers: an ally at 10% ends the fight at half", $"{ranger2.CurrHP} (want {HalfMaxHP(ranger2)})");
        ctx.Check(Mathf.Approximately(priestM.CurrHP, HalfMaxHP(priestM)), "the Priest at 20% too", $"{priestM.CurrHP} (want {HalfMaxHP(priestM)})");
        ctx.Check(Mathf.Approximately(ranger1.CurrHP, atEighty), "one at 80% keeps its HP", $"{ranger1.CurrHP} (was {atEighty})");
        // The fallen member must be alive again, at half HP rather than 1.
        ctx.Check(priestM2.isAlive && Mathf.Approximately(priestM2.CurrHP, HalfMaxHP(priestM2)), "one who fell is up at half, not 1",
            $"{priestM2.CurrHP} (want {HalfMaxHP(priestM2)})");
    }

    /// <summary>
    /// Joins the active status ids for a check's detail text.
    /// </summary>
    static string Statuses(BattleUnit unit)
        => string.Join(", ", unit.member.GetAllActiveStatuses().Select(s => s.Header.Id));

    static IEnumerator Stun(HarnessContext ctx, BattleController bc, BattleUnit unit)
    {
        // A 99-turn stun, applied with the current battle unit as its source and run to completion
        // through Run.
        var stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing"))
        { RemainingTurns = 99 };
        yield return Run(ctx, bc, unit.member.BattleApplyStatus(stun, unit, bc.currentUnit, true),
            unit.UnitName + " is stunned");
    }

    static IEnumerator Exec(HarnessContext ctx, BattleController bc, BattleUnit caster, string actionId, BattleUnit target)
    {
        // Builds a temporary single-target action that runs immediately, without using the unit's
        // own action instances.
        var action = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction(actionId), caster);
        action.IsImmediate = true;
        action.SetTargets(new List<BattleUnit> { target });
        // Order: precharge, the onPreExecute hook, execution, then the onActionExecuted hook, all
        // inside one tracked routine with a 15-second limit.
        IEnumerator Go()
        {
            yield return bc.PrechargeAction(action);
            yield return LuaHookDispatcher.Run("onPreExecute", action);
            yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action);
            yield return LuaHookDispatcher.Run("onActionExecuted", action);
        }
        yield return Run(ctx, bc, Go(), $"{caster.UnitName} uses {actionId} on {target.UnitName}", 15f);
    }

    /// <summary>
    /// Reads final max HP, so battle modifiers and stats count, and floors the half.
    /// </summary>
    internal static int HalfMaxHP(PartyMember m) => Mathf.FloorToInt(m.GetFinalStat("maxhp") * 0.5f);

    /// <summary>
    /// The routine runs on the controller's coroutine runner, and the harness waits on the done
    /// flag. With require set, a timeout is recorded as a failed step.
    /// </summary>
    static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name, float seconds = 10f)
    {
        bool done = false;
        IEnumerator Track()
        {
            yield return routine;
            done = true;
        }
        bc.StartCoroutine(Track());
        yield return ctx.WaitUntil(() => done, seconds, name, require: true);
    }

    /// <summary>
    /// True only when the last recorded step failed. An empty step list counts as not broken.
    /// </summary>
    static bool Broke(HarnessContext ctx) => ctx.Steps.Count > 0 && !ctx.Steps[ctx.Steps.Count - 1].passed;

    static IEnumerator DefUntil(HarnessContext ctx, BattleController bc, Func<bool> done, float seconds, string name)
    {
        // Real time is used, so the deadline does not depend on the game's time scale.
        float deadline = Time.realtimeSinceStartup + seconds;
        // The loop stops when the condition holds, the battle ends, or the deadline passes.
        while (!done() && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup < deadline)
        {
            if (HarnessFlows.IsPlayerTurn())
            {
                yield return ctx.Wait(0.2f);
                // The condition is checked again after the short wait, so the wanted turn is not
                // spent on DEF.
                if (done()) break;
                yield return ctx.Wait(0.3f);   // let the turn settle before the Action Selector opens
                yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF", true);
                if (Broke(ctx)) yield break;
                // DEF either ends the turn or opens target selection, which Confirm then accepts.
                yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f, "DEF takes the turn", require: true);
                if (bc.IsTargetSelecting)
                    yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            }
            else
            {
                // On enemy turns, the loop waits a frame and checks again.
                yield return null;
            }
        }
        // One final check records whether the condition was met, and the detail says whether the
        // battle ended first.
        ctx.Check(done(), name, $"battle over {HarnessFlows.BattleOver()}");
    }
}
