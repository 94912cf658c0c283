/*
 * Runs an automated battle check of the Status Swap active. It starts a seeded run, gives every
 * party member the skill at full HP and MP, and enters the first battle. There, every living enemy
 * gets huge HP and a long Stun. One foe is loaded with Insight, Reborn, Rebirth and Quills Out,
 * and the acting unit casts Status Swap on it. The checks then confirm that those statuses moved
 * to the caster, and they exercise them directly through cost hooks, a stat read and Lua hits.
 * Most steps stop once the context no longer reports a pass.
 */
using System;
using System.Collections;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;

public static class HarnessStatusSwap {
    const string Seed = "harness-seed-1";
    const string LastActionPrefix = "unit_last_action_";
    /// <summary>
    /// Turns of Insight put on the foe; the caster must arrive with exactly this many, and the
    /// spend check expects it lowered by the integer part of the cost.
    /// </summary>
    const int InsightStolen = 20;

    /// <summary>
    /// Returns the first matching status that isn't expiring, or null, so a status on its way off
    /// already counts as gone in the checks below.
    /// </summary>
    static StatusInstance Find(BattleUnit unit, string id) {
        return unit.member.AllStatuses.Values.FirstOrDefault(s => s.Header.Id == id && !s.IsExpiring);
    }

    /// <summary>
    /// Applies the status in its own coroutine on the battle controller, so the harness can fail
    /// the step if done hasn't flipped within 10 seconds. RemainingTurns is set with ExactTurns.
    /// </summary>
    static IEnumerator Apply(HarnessContext ctx, BattleUnit target, BattleUnit applier, string id, int turns) {
        bool done = false;
        BattleController.Instance.StartCoroutine(Run());
        IEnumerator Run() {
            StatusInstance status = new StatusInstance(GameDatabase.Instance.GetStatus(id)) { RemainingTurns = turns, ExactTurns = true };
            yield return target.member.BattleApplyStatus(status, target, applier);
            done = true;
        }
        yield return ctx.WaitUntil(() => done, 10f, id + " lands on " + target.UnitName, true);
    }

    /// <summary>
    /// Compiles a small Lua function in the given status's own script that yields one hitAttempt
    /// from src on tgt, never critical or missable. It runs the function with the status wrapped as
    /// ctx, so the hit is attributed to that status.
    /// </summary>
    static IEnumerator Hit(StatusInstance context, BattleUnit src, BattleUnit tgt, string type, float power) {
        Script script = context.Header.Script;
        DynValue fn = script.DoString("return function(ctx, src, tgt, kind, power) coroutine.yield(ctx:hitAttempt(power, { type = kind, critical = false, missable = false }, src, { tgt }, true)) end");
        yield return LuaExecutor.Instance.RunLua(fn, script, null, null, DynValue.FromObject(script, new StatusLua(context)), DynValue.FromObject(script, new BattleUnitLua(src)), DynValue.FromObject(script, new BattleUnitLua(tgt)), DynValue.NewString(type), DynValue.NewNumber(power));
    }

    public static IEnumerator Scenario(HarnessContext ctx) {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // Enemy turns resolve instantly, which keeps the 90-second wait below short.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        ExpeditionState state = ExpeditionState.Instance;
        // Replaces the run's party with a simulated one; HP and MP are then topped up because new
        // members may not start full.
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        foreach (PartyMember member in state.party.PartyMembers) {
            member.LearnActive("status_swap");
            member.CurrHP = member.GetFinalStat("maxhp");
            member.CurrMP = member.GetFinalStat("maxmp");
        }
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        BattleController bc = BattleController.Instance;

        // Enemies get huge HP so the battle doesn't end, and unlimited Stun so they can't spend their turns.
        foreach (BattleEnemy enemy in bc.enemyUnits.Where(e => e.IsAlive()).ToList()) {
            enemy.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            enemy.CurrHP = enemy.MaxHP;
            // The acting unit applies the Stun; 99 turns outlasts the whole scenario.
            yield return Apply(ctx, enemy, bc.currentUnit, "stun_nondiminishing", 99);
            if (!ctx.Passed) yield break;
        }

        BattleUnit unit = bc.currentUnit;
        BattleEnemy foe = bc.enemyUnits.First(e => e.IsAlive());
        // The foe applies each status to itself, so the swap is the only way they reach the
        // caster.
        yield return Apply(ctx, foe, foe, "insight", InsightStolen);
        if (!ctx.Passed) yield break;
        yield return Apply(ctx, foe, foe, "reborn", 0);
        if (!ctx.Passed) yield break;
        yield return Apply(ctx, foe, foe, "rebirth", 0);
        if (!ctx.Passed) yield break;
        yield return Apply(ctx, foe, foe, "porcupine_thorns", 5);
        if (!ctx.Passed) yield break;

        // Magic attack before the swap, used as the baseline for Reborn's boost.
        float prevBonus = unit.GetFinalStat("magicattack");
        bc.BeginActionSelection("status_swap");
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, "Status Swap asks for a target");
        if (!ctx.Passed) yield break;
        // Kept so the cost checks can reuse this exact action after the turn has passed.
        ActionInstance chosenAction = bc.currentAction;
        yield return ctx.Wait(0.2f);
        bc.targetSelectorUI.ConfirmSelection(foe);
        string key = LastActionPrefix + unit.UnitID;

        // Resolves everyone else's turns along the way.
        float deadline = Time.realtimeSinceStartup + 90f;
        // Stops when the battle var shows the caster's last action was Status Swap, the battle
        // ends, or 90 real seconds pass. Any other player turn is spent on DEF, with a target
        // prompt confirmed if one appears.
        while (bc.GetBattleVar(key).CastToString() != "status_swap" && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup <= deadline) {
            if (HarnessFlows.IsPlayerTurn()) {
                yield return ctx.Wait(0.3f);
                yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF", true);
                if (!ctx.Passed) yield break;
                yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f, "DEF takes the turn");
                if (bc.IsTargetSelecting) {
                    yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                }
                continue;
            }
            yield return null;
        }
        if (!ctx.Check(bc.GetBattleVar(key).CastToString() == "status_swap", "Status Swap goes off", string.Format("battle over {0}", HarnessFlows.BattleOver()))) yield break;
        yield return ctx.Wait(0.5f);

        StatusInstance insight = Find(unit, "insight");
        // Insight must have moved whole: the same turn count on the caster and none left on the
        // foe.
        ctx.Check(insight != null && insight.RemainingTurns == InsightStolen && Find(foe, "insight") == null, "the caster takes the enemy's Insight", string.Format("caster {0}, foe {1}", insight == null ? (int?)null : insight.RemainingTurns, Find(foe, "insight")?.RemainingTurns));
        ctx.Check(Find(unit, "reborn") != null && Find(unit, "rebirth") != null && Find(unit, "porcupine_thorns") != null,
            "the caster takes Reborn, Rebirth and Quills Out");
        if (!ctx.Passed) yield break;

        string tooltip = insight.Header.GetDescription(new StatusLua(insight));
        ctx.Check(tooltip.Contains("MP costs"), "a party member's Insight tooltip explains what it does for them", tooltip);

        float boosted = unit.GetFinalStat("magicattack");
        // A 1.45 factor leaves slack under +50%: a baseline of 40 needs at least 58.
        ctx.Check(boosted >= prevBonus * 1.45f, "Reborn gives the caster +50% magic", string.Format("{0} -> {1}", prevBonus, boosted));
        ctx.Check(!unit.IsDefending, "the caster isn't defending");

        float prevHP = foe.CurrHP;
        // A 30-power physical hit from the foe, attributed to Reborn; the foe must lose exactly 25
        // HP.
        yield return Hit(Find(unit, "reborn"), foe, unit, "physical", 30f);
        yield return ctx.Wait(0.5f);
        ctx.Check(Mathf.Approximately(prevHP - foe.CurrHP, 25f), "a physical hit on the caster costs the attacker 25 HP", string.Format("{0} -> {1}", prevHP, foe.CurrHP));

        // The cost is taken separately and needs Insight to be able to cover it.
        float cost = chosenAction.ModifiedCost();
        ctx.Check(chosenAction.CostType() == ActionCostType.MP && cost > 0f, "Status Swap costs MP", string.Format("{0} {1}", cost, chosenAction.CostType()));
        // With MP at zero, only Insight can cover the cost.
        unit.CurrMP = 0f;
        ctx.Check(LuaPassiveHooks.CanPayCost(unit, chosenAction, ResourceType.MP, cost), "with 0 MP, Insight still pays for an MP Spell");
        float left = LuaPassiveHooks.SpendResource(unit, chosenAction, ResourceType.MP, cost);
        // For a cost of 8, nothing is left to pay and Insight drops from 20 to 12.
        ctx.Check(left == 0f && Find(unit, "insight")?.RemainingTurns == InsightStolen - (int)cost, "the cost comes out of Insight", string.Format("left to pay {0}, Insight {1}", left, Find(unit, "insight")?.RemainingTurns));

        yield return Apply(ctx, unit, unit, "insight", 2);
        if (!ctx.Passed) yield break;
        // The check expects the caster to now hold only 2 Insight.
        ctx.Check(!LuaPassiveHooks.CanPayCost(unit, chosenAction, ResourceType.MP, cost), "2 Insight and 0 MP can't cover a bigger cost");
        unit.CurrMP = 10f;
        // For a cost of 8, Insight covers 2 and 6 is left to pay from MP. Insight must then be
        // gone once the half-second wait lets expiry settle.
        left = LuaPassiveHooks.SpendResource(unit, chosenAction, ResourceType.MP, cost);
        yield return ctx.Wait(0.5f);
        ctx.Check(Mathf.Approximately(left, cost - 2f) && Find(unit, "insight") == null, "Insight covers what it can, MP the rest, and spent Insight comes off", string.Format("left to pay {0}, Insight {1}", left, Find(unit, "insight")?.RemainingTurns));

        // A lethal magic hit. The caster must survive at about 1 HP with at least 360 barrier, and
        // Rebirth must be used up with no Ashes status.
        yield return Hit(Find(unit, "reborn"), foe, unit, "magic", 99999f);
        yield return ctx.Wait(0.5f);
        ctx.Check(unit.IsAlive() && unit.CurrHP <= 1.5f && unit.barrier >= 360f, "a lethal hit leaves the caster at 1 HP behind the Ember Shell", string.Format("alive {0}, HP {1}, barrier {2}", unit.IsAlive(), unit.CurrHP, unit.barrier));
        ctx.Check(Find(unit, "rebirth") == null && Find(unit, "ashes") == null, "Rebirth is spent and the caster isn't left as Ashes");
        yield return ctx.Screenshot("after_swap");
    }
}
