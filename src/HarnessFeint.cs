/*
 * Equips each weapon in the database on the first party member in turn and reads the displayed
 * charge of Attack and of Feint for it. It then checks the weapon with the longest Attack charge
 * against the one with the shortest, and against Feint. Afterwards the slowest weapon goes back in
 * hand, the six_goblins fight starts, and the log entries added by the Feint are searched for its
 * display name.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Feint with a slow weapon in hand: the weapon that makes an Attack wait longest doesn't hold
/// Feint back the same way - Feint charges faster than that Attack - and in a fight Feint lands on
/// its target.
/// </summary>
public static class HarnessFeint
{
    const string Seed = "harness-seed-1";
    const string Id = "feint";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var db = GameDatabase.Instance;
        // Stops unless the action exists and carries a script table.
        if (!ctx.Check(db.GetAction(Id)?.Table != null, "Feint loads with its script")) yield break;

        var state = ExpeditionState.Instance;
        // A fresh party of four built through floor four; the fencer is its first member.
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        PartyMember fencer = state.party.PartyMembers[0];
        fencer.LearnActive(Id);

        // Every weapon in the fencer's hand, by how long an Attack with it charges.
        var weapons = db.GetAll<EquipmentJson>().Where(e => e.scope == "weapon").ToList();
        if (!ctx.Check(weapons.Count > 1, "there are weapons to compare", weapons.Count.ToString())) yield break;
        var charges = new Dictionary<string, (int attack, int feint)>();
        foreach (var weapon in weapons)
        {
            // Derived stats are recalculated after each swap, so both charges are read for this
            // weapon. Weapons that share an id overwrite each other's entry.
            fencer.Mainhand = weapon.GetScopedId();
            fencer.RecalculateDerivedStats();
            charges[weapon.id] = (Charge(fencer, "attack"), Charge(fencer, Id));
        }
        // On a tie for the longest or shortest Attack charge, the weapon the dictionary yields
        // first is taken.
        string slowest = charges.OrderByDescending(c => c.Value.attack).First().Key;
        string fastest = charges.OrderBy(c => c.Value.attack).First().Key;
        ctx.Log("attack/feint charge by weapon: " + string.Join(", ", charges.Select(c => $"{c.Key} {c.Value.attack}/{c.Value.feint}")));
        ctx.Check(charges[slowest].attack > charges[fastest].attack, $"the {slowest} is slower to Attack with than the {fastest}",
            $"{charges[slowest].attack} vs {charges[fastest].attack}");
        ctx.Check(charges[slowest].feint < charges[slowest].attack, $"with the {slowest}, Feint charges faster than an Attack",
            $"Feint {charges[slowest].feint}, Attack {charges[slowest].attack}");

        // The loop left the last weapon in hand, so the slowest one is equipped again before the
        // fight.
        fencer.Mainhand = db.Get<EquipmentJson>(slowest).GetScopedId();
        fencer.RecalculateDerivedStats();
        fencer.CurrMP = fencer.GetFinalStat("maxmp");
        yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        var bc = BattleController.Instance;
        var unit = bc.playerUnits.Cast<BattleUnit>().First(u => u.member == fencer);
        var goblin = bc.enemyUnits.First(e => e.IsAlive() && !e.IsRemovedFromBattle);
        // The log position is taken before acting, so only entries the Feint adds are searched.
        int index = BattleLog.Entries.Count;
        yield return HarnessFlows.Act(ctx, unit, Id, goblin);
        string name = db.GetAction(Id).Json.displayName;
        ctx.Check(BattleLog.Entries.Skip(index).Any(e => e.Kind == BattleLog.Kind.Action && e.Text.Contains(name)),
            $"{unit.UnitName} feints at {goblin.UnitName} with the {slowest}",
            string.Join(" | ", BattleLog.Entries.Skip(index).Select(e => e.Text)));
        yield return ctx.Screenshot("feint_slow_weapon");
    }

    /// <summary>
    /// Builds an action instance for the member from the database entry and asks the combat rules
    /// for the charge the game shows.
    /// </summary>
    static int Charge(PartyMember member, string actionId) =>
        LuaCombatRules.GetChargeDisplay(member, ActionInstance.FromAbility(GameDatabase.Instance.GetAction(actionId), member));
}
