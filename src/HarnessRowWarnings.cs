/*
 * Scenario and ScenarioFive share one routine, the second adding a fifth thief and the Round
 * Table. It alternates party rows, enters a wyvern fight, and raises every unit's HP. It then
 * forces enemy charges through Charge, waits a few frames, and reads SpriteBattleStage.WarnedRows
 * through Lit and Warned. The cases run in order: a front-row dive, a back-row dive, a dive at an
 * emptied front row, a charge that is not a dive, and no charge at all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>Charged enemy row dives light up the row they target, even an empty one.</summary>
public static class HarnessRowWarnings
{
    private const string Seed = "harness-row-warnings";

    public static IEnumerator Scenario(HarnessContext ctx) => Run(ctx, false);
    public static IEnumerator ScenarioFive(HarnessContext ctx) => Run(ctx, true);

    private static IEnumerator Run(HarnessContext ctx, bool five)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var state = ExpeditionState.Instance;
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        if (five)
        {
            state.AddPartyMember(PartyMemberGenerator.CreatePartyMemberWithDefaultStats("thief", null, null));
            state.AddKeyItem("round_table");
        }
        var members = state.party.PartyMembers;
        for (int i = 0; i < members.Count; i++)
        {
            members[i].CurrHP = members[i].GetFinalStat("maxhp");
            // i % 2 puts members 0, 2 and 4 in row 0 and members 1 and 3 in row 1, so both rows
            // have occupants with four or five members.
            members[i].Position.Row = i % 2;
        }
        yield return HarnessFlows.EnterFormation(ctx, "wyvern");
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        var stage = BattleStage.Current as SpriteBattleStage;
        if (!ctx.Check(stage != null, "the sprite stage draws the fight")) yield break;
        var party = bc.playerUnits.Cast<BattleUnit>().ToList();
        var enemy = bc.enemyUnits.Cast<BattleUnit>().First();
        foreach (var unit in party.Append(enemy))
        {
            // A flat +100000 maxhp modifier followed by a full heal is applied to every fighter
            // and the enemy.
            unit.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            unit.CurrHP = unit.MaxHP;
        }
        ctx.Check(party.Count == (five ? 5 : 4), $"{party.Count} fighters on the field");

        // Downdraft at the front row: the front row's tiles light up.
        Charge(bc, enemy, "downdraft", Row(party, 0));
        // Three frames give the stage time to update WarnedRows before they are read.
        yield return ctx.Frames(3);
        ctx.Check(Lit(stage, 0), "a charging Downdraft lights the front row's tiles", Warned(stage));
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot(five ? "downdraft_front_row_five" : "downdraft_front_row");

        // And again at the back: the charge targets it instead.
        Charge(bc, enemy, "strafing_stoop", Row(party, 1));
        yield return ctx.Frames(3);
        ctx.Check(Lit(stage, 1), "a charging Strafing Stoop lights the back row's tiles instead", Warned(stage));
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot(five ? "stoop_back_row_five" : "stoop_back_row");

        // Empty the front row: a dive there still lights its tiles.
        foreach (var u in Row(party, 0)) u.ChangeRow(1);
        bc.RefreshPendingTargets();
        // Target refresh and actor snapping run before the next charge, so the stage reflects the
        // new rows first.
        bc.Presenter.SnapAllActorsToPosition();
        Charge(bc, enemy, "downdraft", Row(party, 0));
        yield return ctx.Frames(3);
        ctx.Check(Row(party, 0).Count == 0 && Lit(stage, 0),
            "a dive at the empty front row still lights it", Warned(stage));
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot(five ? "empty_front_row_five" : "empty_front_row");

        // Tail Sting charges, but it isn't a row dive: no tiles.
        Charge(bc, enemy, "tail_sting", new List<BattleUnit> { party[0] });
        yield return ctx.Frames(3);
        // Lit with no rows passes only when WarnedRows is empty.
        ctx.Check(Lit(stage), "a Tail Sting lights no row", Warned(stage));
        enemy.PendingCharge = null;
        yield return ctx.Frames(3);
        ctx.Check(Lit(stage), "no charge, no tiles", Warned(stage));
    }

    /// <summary>
    /// Builds the action from the database, sets its targets and force-starts it on the caster,
    /// then refreshes pending targets so the stage recomputes warnings.
    /// </summary>
    private static void Charge(BattleController bc, BattleUnit caster, string id, List<BattleUnit> targets)
    {
        var action = ActionInstance.FromAbility(GameDatabase.Instance.GetAction(id), caster);
        action.SetTargets(targets);
        caster.ForceStartAction(action);
        bc.RefreshPendingTargets();
    }

    private static string Warned(SpriteBattleStage stage) =>
        stage.WarnedRows.Count == 0 ? "none" : string.Join(",", stage.WarnedRows);

    /// <summary>
    /// Sorting makes the comparison ignore order, but the warned rows must match the given rows
    /// exactly.
    /// </summary>
    private static bool Lit(SpriteBattleStage stage, params int[] rows) =>
        stage.WarnedRows.OrderBy(r => r).SequenceEqual(rows);

    /// <summary>
    /// Returns only the living units in the given row.
    /// </summary>
    private static List<BattleUnit> Row(List<BattleUnit> party, int row) =>
        party.Where(p => p.IsAlive() && p.Position.Row == row).ToList();
}
