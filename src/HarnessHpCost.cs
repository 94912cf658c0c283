/*
 * Runs a seeded battle scenario as a coroutine. It gives every party member Vengeance and
 * Darkness, enters the first battle, stuns every living enemy, and snapshots the acting unit's HP,
 * Arms and Vengeance stacks. It then casts Darkness, passing other player turns with DEF until the
 * battle records Darkness as that unit's last action, and compares the after-values with the cost.
 * Each awaited step checks ctx.Passed and stops the scenario once a check has failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Regression harness for Darkness: a player who has learned it casts it for
/// ModifiedCost(), that cost is what the caster really loses, the caster gains
/// one Arms, and paying the HP adds one Vengeance stack.
/// </summary>
public static class HarnessHpCost
{
    const string Seed = "harness-seed-1";

    /// <summary>
    /// Joined with a unit ID, this forms the battle-variable key that holds that unit's last action
    /// name.
    /// </summary>
    const string LastActionPrefix = "unit_last_action_";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        // Vengeance and Darkness on the whole party, so whoever acts first can cast it
        var state = ExpeditionState.Instance;
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        foreach (var member in state.party.PartyMembers)
        {
            member.LearnPassive("vengeance");
            member.LearnActive("darkness");
            member.SetBaseStat("heart", 20);
            // HP is set from the final maxhp after the heart change, so each member starts full.
            member.CurrHP = member.GetFinalStat("maxhp");
        }

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;

        // Stun every enemy
        var enemies = bc.enemyUnits.Where(e => e.IsAlive()).ToList();
        foreach (var enemy in enemies)
        {
            // A 100000 flat maxhp buffer plus a refill keeps enemies alive, so BattleOver is
            // unlikely to end the wait loop before Darkness resolves.
            enemy.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            enemy.CurrHP = enemy.MaxHP;

            bool done = false;
            // Each stun runs as its own coroutine on the controller, and the callback flips done
            // so the harness can wait up to 10 seconds per enemy.
            bc.StartCoroutine(ApplyStun(bc, enemy, () => done = true));
            yield return ctx.WaitUntil(() => done, 10f, enemy.UnitName + " is stunned", true);
            if (!ctx.Passed) yield break;
        }

        // The caster is whoever holds the turn after the stuns, and its values are captured before
        // the cast.
        var caster = bc.currentUnit;
        var hpBefore = caster.CurrHP;
        var armsBefore = caster.GetFinalStat("arms");
        var vengeanceBefore = VengeanceStacks(caster);

        bc.BeginActionSelection("darkness");
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, "Darkness asks for a target", true);
        if (!ctx.Passed) yield break;

        // The cost is read only once the target selector is open, when currentAction is Darkness.
        var cost = bc.currentAction.ModifiedCost();
        ctx.Check(bc.currentAction.CostType() == ResourceType.HP && cost > 0f,
            "Darkness costs HP",
            cost + " " + bc.currentAction.CostType());

        yield return ctx.Wait(0.2f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);

        ctx.Log(caster.UnitName + " casts Darkness for " + cost + " HP at " + hpBefore + " HP, "
              + armsBefore + " arms, " + vengeanceBefore + " Vengeance stacks");

        var lastResult = LastActionPrefix + caster.UnitID;
        var endAt = Time.realtimeSinceStartup + 90f;
        // The loop polls until the caster's last action reads darkness, the battle ends, or 90
        // real seconds pass. Other player turns are spent on DEF, confirming if DEF asks for a
        // target.
        while (bc.GetBattleVar(lastResult).CastToString() != "darkness" && !HarnessFlows.BattleOver())
        {
            if (Time.realtimeSinceStartup > endAt) break;
            if (HarnessFlows.IsPlayerTurn())
            {
                yield return ctx.Wait(0.3f);
                yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF", true);
                if (!ctx.Passed) yield break;
                yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting,
                    5f, "DEF takes the turn", true);
                if (bc.IsTargetSelecting)
                {
                    yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
                }
                continue;
            }
            yield return null;
        }

        // If Darkness never registered, the HP, Arms and Vengeance checks are skipped.
        if (!ctx.Check(bc.GetBattleVar(lastResult).CastToString() == "darkness",
            "Darkness goes off",
            "battle over " + HarnessFlows.BattleOver()))
        {
            yield break;
        }

        var hpAfter = caster.CurrHP;
        var armsAfter = caster.GetFinalStat("arms");
        var vengeanceAfter = VengeanceStacks(caster);

        // For example, with 120 HP before, 108 after and a cost of 12, lost is 12 and the check
        // passes.
        var lost = hpBefore - hpAfter;
        ctx.Check(Mathf.Approximately(lost, cost), "the caster loses exactly Darkness's cost",
            "lost " + lost + " of " + cost);
        ctx.Check(vengeanceAfter == vengeanceBefore + 1, "paying the HP adds one Vengeance stack",
            vengeanceBefore + " -> " + vengeanceAfter);
        ctx.Check(Mathf.Approximately(armsAfter, armsBefore + 1f), "the caster gains 1 Arms",
            armsBefore + " -> " + armsAfter);

        ctx.Log("combat log:\n" + string.Join("\n", BattleLog.Entries.Select(e =>
            $"{BattleLog.Seconds(e.Time),6} {e.Kind,-9} {new string(' ', 2 * e.Depth)}{StripTags(e.Text)}")));
        yield return ctx.Screenshot("after_darkness");
    }

    static IEnumerator ApplyStun(BattleController bc, BattleEnemy enemy, Action onApplied)
    {
        var applied = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
        yield return enemy.member.BattleApplyStatus(applied, enemy, bc.currentUnit, true);
        // The callback runs only after BattleApplyStatus has finished.
        onApplied();
    }

    static int VengeanceStacks(BattleUnit unit)
    {
        // Each modifier whose Source is vengeance counts as one stack.
        return unit.GetBattleModifierSnapshot().Count(m => m.Source == "vengeance");
    }

    static string StripTags(string text)
    {
        // The lazy match removes each tag separately, so "<b>Hit</b>" becomes "Hit".
        return Regex.Replace(text, "<.*?>", string.Empty);
    }
}
