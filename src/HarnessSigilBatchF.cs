/*
 * Test-harness helpers for a battle scenario. Exec casts an immediate temporary action through
 * Run, which starts a routine on the battle controller and waits for it under a timeout. Fell
 * leaves the victim at 1 HP with no barrier, refills the killer's MP, casts, then waits for the
 * death unless Broke reports a failed step. Scenario yields nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>Harness scenario for the Sigil Batch F passives.</summary>
public static class HarnessSigilBatchF
{
    private const string Seed = "harness-seed-1";

    /// <summary>
    /// Matches "Damage: 12-18" or "Damage: 12"; the second group is optional.
    /// </summary>
    private static readonly Regex DamageText = new Regex("Damage: (\\d+)(?:-(\\d+))?");
    /// <summary>
    /// Strips rich-text tags so the damage pattern sees plain text.
    /// </summary>
    private static readonly Regex Tags = new Regex("<[^>]*>");

    public static IEnumerator Scenario(HarnessContext ctx) { yield break; }

    private static (int min, int max) Estimate(ActionInstance action, BattleUnit target)
    {
        // A null tooltip becomes empty, so the match fails and (-1, -1) is returned.
        string text = Tags.Replace(action.GetTargetTooltip(target) ?? string.Empty, string.Empty);
        Match match = DamageText.Match(text);
        if (!match.Success)
            return (-1, -1);
        int min = int.Parse(match.Groups[1].Value);
        // For "Damage: 12" there is no second group, so the result is (12, 12).
        int max = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : min;
        return (min, max);
    }

    private static IEnumerator Fell(HarnessContext ctx, BattleController bc, BattleUnit killer, BattleUnit victim, string actionId = "hundred_needles")
    {
        // No barrier and 1 HP, so any damaging hit should kill.
        victim.barrier = 0f;
        victim.CurrHP = 1f;
        killer.CurrMP = killer.MaxMP;
        yield return Exec(ctx, bc, killer, actionId, victim);
        // Skips the death wait when the step recorded by Exec's wait failed.
        if (Broke(ctx))
            yield break;
        yield return ctx.WaitUntil(() => !victim.IsAlive(), 5f, victim.UnitName + " falls to " + killer.UnitName, true);
        yield return ctx.Wait(0.2f);
    }

    private static IEnumerator Stun(HarnessContext ctx, BattleController bc, BattleUnit unit)
    {
        StatusInstance stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
        yield return Run(ctx, bc, unit.member.BattleApplyStatus(stun, unit, bc.currentUnit, true), unit.UnitName + " is stunned", 10f);
    }

    private static IEnumerator Exec(HarnessContext ctx, BattleController bc, BattleUnit caster, string actionId, BattleUnit target)
    {
        ActionInstance action = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction(actionId), caster);
        action.IsImmediate = true;
        action.SetTargets(new List<BattleUnit> { target });

        IEnumerator Perform()
        {
            // Precharge, pre-execute hook, execution and post-execute hook run strictly in this
            // order.
            yield return bc.PrechargeAction(action);
            yield return LuaHookDispatcher.Run("onPreExecute", new object[] { action });
            yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action, null);
            yield return LuaHookDispatcher.Run("onActionExecuted", new object[] { action });
        }

        yield return Run(ctx, bc, Perform(), caster.UnitName + " uses " + actionId + " on " + target.UnitName, 15f);
    }

    private static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name, float seconds = 10f)
    {
        bool done = false;

        IEnumerator Track()
        {
            yield return routine;
            // Set only once the routine completes; otherwise WaitUntil gives up after the timeout.
            done = true;
        }

        bc.StartCoroutine(Track());
        yield return ctx.WaitUntil(() => done, seconds, name, true);
    }

    private static bool Broke(HarnessContext ctx)
    {
        // False when no steps have been recorded yet.
        return ctx.Steps.Count > 0 && !ctx.Steps[ctx.Steps.Count - 1].passed;
    }

    internal static int SacrificeShare(BattleUnit fallen)
    {
        // With maxhp 157, 157 × 0.2 = 31.4 floors to 31.
        return Mathf.FloorToInt(fallen.GetFinalStat("maxhp") * 0.2f);
    }
}
