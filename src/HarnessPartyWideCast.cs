/*
 * Checks that a Cure aimed at the whole party heals every living member from one cast and costs
 * the caster MP. The scenario teaches everyone Cure, enters a battle and halves the living units'
 * HP. The current unit then casts Cure with the multi-target toggle on. Other members' turns are
 * spent on DEF until every member is healed, the battle ends or 60 seconds pass. The heal and the
 * MP drop are checked at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class HarnessPartyWideCast
{
    private const string Seed = "harness-seed-1";

    /// <summary>
    /// A Cure toggled onto the whole party is one cast that lands on every member: each hurt
    /// member is healed, and the caster pays for it once.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        // Every flow step below is followed by a ctx.Passed check that ends the scenario on
        // failure.
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        ExpeditionState expedition = ExpeditionState.Instance;
        expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        foreach (PartyMember member in expedition.party.PartyMembers)
        {
            // Every member gets Cure and full MP, so whichever unit takes the first turn can cast
            // it.
            member.LearnActive("cure");
            member.CurrMP = member.GetFinalStat("maxmp");
        }

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        BattleController bc = BattleController.Instance;
        List<BattleUnit> party = bc.playerUnits.Cast<BattleUnit>().Where(u => u.IsAlive()).ToList();
        // Everyone at half HP, so a heal shows on each.
        foreach (BattleUnit unit in party) unit.CurrHP = Mathf.Max(1f, Mathf.Floor(unit.MaxHP * 0.5f));
        // HP snapshot taken before the cast; a heal means rising above it.
        Dictionary<BattleUnit, float> hurt = party.ToDictionary(u => u, u => u.CurrHP);
        BattleUnit caster = bc.currentUnit;
        float mp = caster.CurrMP;

        bc.BeginActionSelection("cure");
        yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f, "Cure asks for a target");
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.ToggleMultiTarget);
        yield return ctx.Frames(2);
        // A null action gives an empty list, so the check below fails instead of throwing.
        List<BattleUnit> aimed = (bc.currentAction?.targets ?? new List<BattleUnit>()).ToList();
        ctx.Check(party.All(aimed.Contains), "toggled, Cure aims at the whole party", string.Join(", ", aimed.Select(u => u.UnitName)));
        yield return ctx.Screenshot("party_wide_aimed");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        // A charging Cure lands later: other party turns are spent on DEF until it has.
        float deadline = Time.realtimeSinceStartup + 60f;
        // Dead members count as done, so a member who dies cannot stall the loop.
        while (!party.All(u => u.CurrHP > hurt[u] || !u.IsAlive()) && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup < deadline)
        {
            if (HarnessFlows.IsPlayerTurn() && bc.currentUnit != caster)
            {
                yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
                if (!ctx.Passed) yield break;
                yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f, "DEF takes the turn");
                // If DEF asks for a target, confirming it ends the turn.
                if (bc.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            }
            else yield return null;
        }
        ctx.Check(party.All(u => u.CurrHP > hurt[u] || !u.IsAlive()), "the one cast heals every member",
            string.Join(", ", party.Select(u => $"{u.UnitName} {hurt[u]} -> {u.CurrHP}")));
        // Only checks that MP dropped, not by how much.
        ctx.Check(caster.CurrMP < mp, $"{caster.UnitName} pays for the cast", $"{mp} -> {caster.CurrMP}");
        yield return ctx.Screenshot("party_wide_healed");
    }
}
