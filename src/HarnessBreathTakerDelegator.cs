using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>
/// In battle, the Delegator gives every ally Breath Taker. When an enemy is charging a Spell,
/// the Delegator uses Breath Taker to interrupt and steal that Spell.
/// </summary>
public static class HarnessBreathTakerDelegator
{
    private const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        // The party is replaced after the run starts, so the seeded run does not decide the
        // members.
        ExpeditionState.Instance.party =
            PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        var members = ExpeditionState.Instance.party.PartyMembers.Take(4).ToList();
        var delegatorMember = members[0];

        // The Delegator gets its own Passive; the rest get another.
        foreach (var member in members)
        {
            member.Personality = new PassiveInstance
            {
                passiveId = member == delegatorMember ? "delegator" : "quick_tempered",
                Owner = member,
                isActive = true,
            };
            member.OnPassiveEquip(member.Personality);
            member.SetBaseStat("heart", 20);
            member.CurrHP = member.GetFinalStat("maxhp");
        }

        delegatorMember.LearnActive("breath_taker");

        yield return HarnessFlows.EnterFormation(ctx, "soldier_butterfly_bunny");
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        var delegator = bc.playerUnits.First(p => p.member == delegatorMember);
        var allies = bc.playerUnits.Where(p => p != delegator).ToList();

        // Make the enemies durable, so taking a turn is not fatal and the wave stays playable.
        foreach (var enemy in bc.enemyUnits.Where(e => e.IsAlive()).ToList())
        {
            // An extra 100000 max HP keeps the casters alive across many rounds of passing.
            enemy.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            enemy.CurrHP = enemy.MaxHP;
        }

        ctx.Check(delegator.MaxMP == 0,
            "the Delegator has 0 MP", $"{delegator.MaxMP}");

        // --- the passive teaches the allies at battle start ---------------------------------
        ctx.Check(allies.All(a => Knows(a, "breath_taker")),
            "Delegator gave every ally Breath Taker at battle start");

        // --- interrupt a Spell. Breath Taker needs an enemy charging one ------------------
        var breathTaker = delegator.ActiveActions.TryGetValue("breath_taker", out var direct) ? direct : null;
        if (!ctx.Check(breathTaker != null, "the Delegator has Breath Taker in battle")) yield break;

        // Wait for an enemy to be charging a Spell on one of the Delegator's turns.
        BattleUnit caster = null;
        // The 180-second cap is real time, so it still holds if the game's time scale is changed;
        // the loop also stops when the battle ends.
        float deadline = Time.realtimeSinceStartup + 180f;
        while (caster == null && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup < deadline)
        {
            // Enemy turns are only waited out frame by frame; passing is done only while it is a
            // player's turn.
            if (!HarnessFlows.IsPlayerTurn()) { yield return null; continue; }
            // Half a second lets the turn settle before currentUnit and the enemies' charges are
            // read.
            yield return ctx.Wait(0.5f);

            var unit = bc.currentUnit;
            if (unit == delegator)
            {
                // Only a caster seen on the Delegator's own turn counts, because Breath Taker has
                // to be used on that turn.
                caster = bc.enemyUnits.FirstOrDefault(InterruptLesson.IsCastingSpell);
            }
            if (caster != null) break;

            // No caster yet: spend the turn doing nothing, and wait for the round to come
            // around again.
            bc.BeginActionSelection("pass_turn");
            // The wait ends once the turn has left this unit; if it times out, ctx.Passed is false
            // and the scenario stops.
            yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.currentUnit != unit, 10f,
                               $"{unit.UnitName} passes");
            if (!ctx.Passed) yield break;
        }
        if (!ctx.Check(caster != null,
                "the Delegator gets a turn while an enemy charges a Spell")) yield break;

        // The charge is read before Breath Taker resolves; the later check compares ids, because
        // PendingCharge may be cleared to null.
        var spell = caster.PendingCharge;
        string spellId = spell.Id;
        string spellName = spell.GetDisplayName();
        ctx.Log($"{caster.UnitName} is charging {spellName} ({spellId})");
        ctx.Check(!allies.Any(a => Knows(a, spellId)), "no ally knows the spell yet");

        // Use Breath Taker on the caster.
        bc.BeginActionSelection("breath_taker");
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f,
                           "Breath Taker asks for a target");
        if (!ctx.Passed) yield break;

        yield return ctx.Wait(0.2f);
        bc.ConfirmSelectedTarget(caster);

        // Battle end also ends this wait, so a wave won during the action is not reported as a
        // timeout.
        yield return ctx.WaitUntil(() => Knows(delegator, spellId) || HarnessFlows.BattleOver(), 15f,
                           "Breath Taker steals the spell");
        if (!ctx.Passed) yield break;
        // Allies are checked only after the turn has passed, so the teaching has finished when
        // they are checked.
        yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.currentUnit != delegator, 15f,
                           "Breath Taker ends the turn");
        if (!ctx.Passed) yield break;

        yield return ctx.Screenshot("breath_taker_delegator");

        ctx.Check(caster.PendingCharge?.Id != spellId,
            $"{caster.UnitName}'s {spellName} is interrupted");
        foreach (var ally in allies)
        {
            ctx.Check(Knows(ally, spellId), $"{ally.UnitName} can cast the stolen {spellName}");
        }

        yield return ctx.Wait(1.5f);
    }

    internal static bool Knows(BattleUnit u, string id) => new BattleUnitLua(u).hasAction(id);
}
