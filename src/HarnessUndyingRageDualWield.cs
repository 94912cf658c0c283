/*
 * Tests Undying Rage's extra swing by counting, after each temporary Attack, the battle-log damage
 * lines that begin with the strengthened member's name. It builds a party with every passive,
 * personality and offhand stripped, teaches the first member undying_rage and dual_wield, then
 * makes each goblin tough, easy to hit and stunned. The local runSwing leaves its slice of the log
 * in lastLog, which landings and describe read, so they are only meaningful after a swing. Every
 * battle coroutine goes through Run, which waits with a timeout, and each step ends the scenario
 * once ctx.Passed turns false.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Undying Rage's bonus swing at half HP: with Dual Wield an Attack lands four hits (main, offhand,
/// Undying Strike, offhand), above half HP just the two Dual Wield swings, and with one weapon an
/// Attack and an Undying Strike.
/// </summary>
public static class HarnessUndyingRageDualWield
{
    private const string Seed = "harness-seed-1";
    private const string Formation = "six_goblins";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) { yield break; }

        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var xs = ExpeditionState.Instance;
        xs.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        var members = xs.party.PartyMembers.ToList();
        foreach (var member in members)
        {
            // Clearing passives, disabling personality and removing the offhand leaves only the
            // two passives learned below to shape the hit count.
            member.AllKnownPassives.Clear();
            if (member.Personality != null) { member.Personality.isActive = false; }
            member.Offhand = null;
            // HP is refilled after the changes so each member starts at its final max.
            member.CurrHP = member.GetFinalStat("maxhp");
        }
        var bgMember = members[0];
        bgMember.LearnPassive("undying_rage");
        bgMember.LearnPassive("dual_wield");

        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) { yield break; }
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) { yield break; }

        var bc = BattleController.Instance;
        var bg = bc.playerUnits.Cast<BattleUnit>().First(u => u.member == bgMember);
        // Crit chance far below zero and accuracy far above make every swing land as a plain hit,
        // keeping the counted lines predictable.
        bg.AddBattleModifier("critchance", -1000f, StatModifierType.Flat, "harness");
        bg.AddBattleModifier("physicalaccuracy", 1000f, StatModifierType.Flat, "harness");

        // Make every goblin hard to kill, easy to hit and stunned.
        var enemies = bc.enemyUnits.Cast<BattleUnit>().Where(e => e.IsAlive()).ToList();
        foreach (var unit in enemies)
        {
            // The max HP boost comes first so the next line fills the raised maximum, and the
            // evade penalty keeps swings from missing.
            unit.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            unit.AddBattleModifier("physicalevade", -1000f, StatModifierType.Flat, "harness");
            unit.CurrHP = unit.MaxHP;
            // Ninety-nine turns outlasts every swing here; applying it through Run waits until
            // each stun is done.
            var stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
            yield return Run(ctx, bc, unit.member.BattleApplyStatus(stun, unit, bc.currentUnit), unit.UnitName + " is stunned");
        }
        // Every swing goes at this one goblin.
        var target = enemies.First();

        // Tags are stripped so the name matches the plain text built in runSwing.
        var bgName = Plain(BattleLog.Name(bg));
        List<string> lastLog = null;
        IEnumerator runSwing(string label)
        {
            // The log count before the swing lets Skip(mark) keep only this swing's entries.
            var mark = BattleLog.Entries.Count;
            // A fresh action is built for each swing, so the immediate flag and instant_offhand
            // variable are set every time.
            var action = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction("attack"), bg);
            action.IsImmediate = true;
            action.battleVariables["instant_offhand"] = MoonSharp.Interpreter.DynValue.True;
            action.SetTargets(new List<BattleUnit> { target });
            // The 20 second limit is double Run's default, leaving room for up to four hits.
            yield return Run(ctx, bc, ExecuteTemporaryAction(bc, action), label, 20f);
            // The half second lets trailing entries reach the log before it is sliced.
            yield return ctx.Wait(0.5f);
            lastLog = BattleLog.Entries.Skip(mark).Select(e => $"[{e.Kind}] {Plain(e.Text)}").ToList();
        }
        // Counts lines such as "[Damage] <name> hits ..."; four of them give 4.
        int landings() => lastLog.Count(l => l.StartsWith("[Damage] " + bgName + " hits"));
        string describe() => string.Join(" | ", lastLog);

        // At half HP, dual wielding: main, offhand, Undying Strike, offhand.
        bg.CurrHP = UnityEngine.Mathf.Floor(bg.MaxHP * 0.4f);
        yield return runSwing("an Attack at half HP, dual wielding");
        if (!ctx.Passed) { yield break; }
        ctx.Check(landings() == 4 && lastLog.Count(l => l.Contains("Undying Strike")) >= 1,
            "at half HP, dual wielding: main, offhand, Undying Strike, offhand (4 hits)",
            $"{landings()} hits; {describe()}");
        // The marker passes if it is absent or holds zero.
        ctx.Check(!bg.member.battleVariables.TryGetValue("undying_rage_repeat_offhand", out var left) || left.Number == 0,
            "the repeat marker is cleared after the last offhand swing");

        // A second Attack repeats it.
        yield return runSwing("a second Attack at half HP, dual wielding");
        if (!ctx.Passed) { yield break; }
        ctx.Check(landings() == 4, "a second Attack repeats the same way (4 hits)", $"{landings()} hits; {describe()}");

        // At full HP there is no Undying Strike.
        bg.CurrHP = bg.MaxHP;
        yield return runSwing("an Attack at full HP, dual wielding");
        if (!ctx.Passed) { yield break; }
        ctx.Check(landings() == 2 && !lastLog.Any(l => l.Contains("Undying Strike")),
            "above half HP: just the two Dual Wield swings", $"{landings()} hits; {describe()}");

        // With one weapon at half HP: the Attack and the Undying Strike.
        bgMember.AllKnownPassives.Remove("dual_wield");
        bg.CurrHP = UnityEngine.Mathf.Floor(bg.MaxHP * 0.4f);
        yield return runSwing("an Attack at half HP, one weapon");
        if (!ctx.Passed) { yield break; }
        ctx.Check(landings() == 2 && lastLog.Any(l => l.Contains("Undying Strike")),
            "at half HP without Dual Wield: Attack and Undying Strike (2 hits)", $"{landings()} hits; {describe()}");
    }

    /// <summary>
    /// One Attack: precharge, the pre-execute hook, the execution, then the executed hook.
    /// </summary>
    private static IEnumerator ExecuteTemporaryAction(BattleController bc, ActionInstance action)
    {
        // Precharge, the pre-execute hook, execution and the executed hook run in this order, each
        // finishing before the next.
        yield return bc.PrechargeAction(action);
        yield return LuaHookDispatcher.Run("onPreExecute", action);
        yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(action);
        yield return LuaHookDispatcher.Run("onActionExecuted", action);
    }

    /// <summary>
    /// Starts the routine on the battle controller inside a wrapper that sets done when it ends,
    /// then waits on done with the given timeout and name.
    /// </summary>
    private static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name, float seconds = 10f)
    {
        var done = false;
        bc.StartCoroutine(Inner());
        yield return ctx.WaitUntil(() => done, seconds, name);

        IEnumerator Inner()
        {
            yield return routine;
            done = true;
        }
    }

    /// <summary>
    /// Removes anything between angle brackets, non-greedy, and treats null as empty:
    /// "&lt;b&gt;Gob&lt;/b&gt;" becomes "Gob".
    /// </summary>
    private static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", "<.*?>", "");
}
