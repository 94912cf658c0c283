/*
 * Sets up a battle where a party member with the guardian_bond passive protects a Rotted ally, has
 * one stunned enemy attack that ally, and checks the result against the battle log. Scenario goes
 * in order: start a run, strip the party to bare stats, enter the formation, turn off evasion,
 * crits and enemy turns, apply Rot, then run a single attack. Every game action goes through Run,
 * which starts the routine on the BattleController and waits on a completion flag with a timeout.
 * A routine that never finishes therefore fails its step instead of hanging. The log checks read
 * only entries added after a recorded index, with rich-text tags removed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Guardian Bond against a Rotted ally. When the ally is hit, the Bond heals the
/// ally and the Guardian takes a hit; Rot turns that heal into damage. The
/// scenario checks that the hit resolves once, without looping, and that both
/// units are still standing afterwards.
/// </summary>
public static class HarnessGuardianBondRot
{
    const string Seed = "harness-seed-1", Formation = "six_goblins";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var db = GameDatabase.Instance;

        // Six members through floor 4, the first learns the Bond. Everyone's
        // equipment and passives are stripped so the only effect in play is the
        // Rot stack's.
        var expedition = ExpeditionState.Instance;
        expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        List<PartyMember> members = expedition.party.PartyMembers.ToList();
        foreach (var m in members)
        {
            m.Mainhand = null; m.Offhand = null; m.Chest = null;
            m.Helmet = null; m.RelicA = null; m.RelicB = null;
            m.AllKnownPassives.Clear();
            if (m.Personality != null) m.Personality.isActive = false;
            m.SetBaseStat("heart", 30);
        }
        PartyMember guardian = members[0];
        guardian.LearnPassive("guardian_bond");
        // HP is filled only after the stat changes and the passive, so CurrHP matches the final
        // maxhp.
        foreach (var m in members) m.CurrHP = m.GetFinalStat("maxhp");

        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        // Player evasion is removed so the attack lands, enemy crits are off, and
        // Stun keeps the enemies from acting.
        var bc = BattleController.Instance;
        // First throws if no unit matches, so the party needs at least two members who are both on
        // the field.
        BattleUnit guardianUnit = bc.playerUnits.Cast<BattleUnit>().First(u => u.member == guardian);
        BattleUnit ally = bc.playerUnits.Cast<BattleUnit>().First(u => u.member == members[1]);
        foreach (var u in bc.playerUnits.Cast<BattleUnit>())
            u.AddBattleModifier("physicalevade", -1000, StatModifierType.Flat, "harness");
        List<BattleUnit> enemies = bc.enemyUnits.Cast<BattleUnit>().Where(e => e.IsAlive()).ToList();
        foreach (BattleUnit enemy in enemies)
        {
            enemy.AddBattleModifier("critchance", -1000, StatModifierType.Flat, "harness");
            // Enemies are stunned one at a time, and each stun is waited on before the next.
            yield return Stun(ctx, bc, enemy);
        }
        // The attacker is also stunned, but Exec uses its attack directly rather than waiting for
        // its turn.
        BattleUnit attacker = enemies.First();

        StatusInstance rot = new StatusInstance(db.GetStatus("rot")) { RemainingTurns = 5 };
        yield return Run(ctx, bc, ally.member.BattleApplyStatus(rot, ally, attacker, true), "Rot lands on the ally");
        if (!ctx.Check(ally.member.HasStatus("rot"), "the ally is Rotted", null)) yield break;

        float allyBefore = ally.CurrHP;
        float guardianBefore = guardianUnit.CurrHP;
        // Recorded before the attack, so LogSince and Skip(mark) see only the entries this attack
        // produced.
        int mark = BattleLog.Entries.Count;
        string guardianName = Plain(BattleLog.Name(guardianUnit));
        string allyName = Plain(BattleLog.Name(ally));
        // The 15-second limit replaces Run's default of 10; an attack that loops fails its step
        // when this wait times out.
        yield return Exec(ctx, bc, attacker, "attack", ally, 15f);

        // The trace FIRST, so a failed resolution still shows what happened.
        string combat = LogSince(mark);
        ctx.Log("combat log:\n" + combat);
        // Broke reads the most recent step, which here is the wait on the attack.
        if (!ctx.Check(!Broke(ctx), "a hit on a Rotted ally with Guardian Bond resolves (no loop)", null))
            yield break;
        yield return ctx.Wait(0.5f);

        // The Bond fired once: at most one heal line and one Guardian hit line.
        List<BattleLog.Entry> bond = BattleLog.Entries.Skip(mark).ToList();
        // Heal lines may name the ally anywhere, but damage lines must start with the Guardian's
        // name. Both counts accept zero, so the HP checks below are what prove the Bond fired.
        int heals = bond.Count(e => e.Kind == BattleLog.Kind.Heal && Plain(e.Text).Contains(allyName));
        int hits = bond.Count(e => e.Kind == BattleLog.Kind.Damage && Plain(e.Text).StartsWith(guardianName));
        ctx.Check(heals <= 1, "Guardian Bond heals the ally once", heals + " heal line(s)");
        ctx.Check(guardianUnit.CurrHP < guardianBefore && hits <= 1, "the Guardian takes the Bond's hit once",
                  guardianBefore + " -> " + guardianUnit.CurrHP + ", " + hits + " hit line(s)");
        ctx.Check(ally.CurrHP < allyBefore, "Rot turns the Bond's heal into damage: the ally ends lower",
                  allyBefore + " -> " + ally.CurrHP);
        ctx.Check(ally.IsAlive() && guardianUnit.IsAlive(), "both are still standing", null);

        yield return ctx.Screenshot("guardian_bond_rot");
    }

    #region Harness actions

    static IEnumerator Stun(HarnessContext ctx, BattleController bc, BattleUnit unit)
    {
        StatusInstance stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing"))
        { RemainingTurns = 99 };
        // The stun is credited to whichever unit is acting at the moment.
        yield return Run(ctx, bc, unit.member.BattleApplyStatus(stun, unit, bc.currentUnit, true),
                         unit.UnitName + " is stunned");
    }

    static IEnumerator Exec(HarnessContext ctx, BattleController bc, BattleUnit caster, string actionId,
                            BattleUnit target, float seconds)
    {
        ActionInstance action = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction(actionId), caster);
        action.IsImmediate = true;
        action.SetTargets(new List<BattleUnit> { target });
        yield return Run(ctx, bc, Exec(bc, action),
                         caster.UnitName + " uses " + actionId + " on " + target.UnitName, seconds);
    }

    /// <summary>
    /// Runs the steps in sequence: precharge, the onPreExecute hook, execution, then the
    /// onActionExecuted hook. Each nested enumerator finishes before the next one starts.
    /// </summary>
    static IEnumerator Exec(BattleController bc, ActionInstance action)
    {
        yield return bc.PrechargeAction(action);
        yield return LuaHookDispatcher.Run("onPreExecute", action);
        yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action);
        yield return LuaHookDispatcher.Run("onActionExecuted", action);
    }

    static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name,
                           float seconds = 10f)
    {
        bool done = false;
        // Track runs on the BattleController, and the flag flips only after the routine completes.
        // If the routine throws, done stays false and the wait times out.
        bc.StartCoroutine(Track(routine, () => done = true));
        yield return ctx.WaitUntil(() => done, seconds, name, passOnTimeout: false);
    }

    static IEnumerator Track(IEnumerator routine, System.Action onDone)
    {
        yield return routine;
        onDone();
    }

    /// Whether the most recent step failed.
    static bool Broke(HarnessContext ctx)
    {
        // With no steps recorded yet, nothing counts as broken.
        return ctx.Steps.Count > 0 && !ctx.Steps[ctx.Steps.Count - 1].passed;
    }

    static string Plain(string text)
    {
        // The non-greedy pattern removes each tag separately, and null becomes "". For example,
        // "<b>Ann</b> hits" becomes "Ann hits".
        return Regex.Replace(text ?? "", "<.*?>", "");
    }

    static string LogSince(int index)
    {
        // One line per entry in the form "[Kind] text", in log order from the given index.
        return string.Join("\n", BattleLog.Entries.Skip(index)
                                             .Select(e => "[" + e.Kind + "] " + Plain(e.Text)).ToArray());
    }

    #endregion
}
