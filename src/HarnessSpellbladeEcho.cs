/*
 * Sets every party member up with Spellblade, Doublecast and Mind Blast, then enters the first
 * battle and makes each foe hard to kill and stunned. The caster aims the spell at a living
 * teammate, and the test waits until two more of that spell are stored on him. Player turns that
 * come up while waiting are passed with DEF. The test then checks the stored count, the teammate's
 * HP, the matching combat-log lines and that Doublecast is gone, and finally dumps the whole log.
 */
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Mind Blast with Doublecast, cast on a teammate through Spellblade: both the spell and its echo
/// are stored in the teammate's weapon, neither hurts him, the combat log says so twice, and
/// Doublecast is used up.
/// </summary>
public static class HarnessSpellbladeEcho
{
    private const string Seed = "harness-seed-1";
    private const string Spell = "mind_blast";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        var state = ExpeditionState.Instance;
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        foreach (var m in state.party.PartyMembers)
        {
            m.LearnPassive("spellblade");
            m.LearnPassive("doublecast");
            m.LearnActive(Spell);
            m.SetBaseStat("heart", 20f);
            // HP and MP are refilled after the stat change, so each member starts full by the
            // final stats.
            m.CurrHP = m.GetFinalStat("maxhp");
            m.CurrMP = m.GetFinalStat("maxmp");
        }

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        var db = GameDatabase.Instance;
        var creatures = bc.enemyUnits.Where(e => e.IsAlive()).ToList();
        foreach (var e in creatures)
        {
            // Every foe is made hard to kill and held stunned, so the fight lasts and their turns
            // stay out of the way.
            e.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            e.CurrHP = e.MaxHP;
            var stun = new StatusInstance(db.GetStatus("stun_nondiminishing"))
            { RemainingTurns = 99 };
            // Run drives the status routine on the battle controller and fails the check if it
            // takes more than 10 seconds.
            yield return Run(ctx, bc, e.member.BattleApplyStatus(stun, e, bc.currentUnit), e.UnitName + " is stunned");
            if (!ctx.Passed) yield break;
        }

        var caster = bc.currentUnit;
        // The teammate is the first living player unit that isn't the caster.
        var ally = bc.playerUnits.Cast<BattleUnit>().FirstOrDefault(u => u != caster && u.IsAlive());
        if (!ctx.Check(ally != null, "the caster has a teammate")) yield break;
        if (!ctx.Check(caster.member.HasStatus("doublecast"), "Doublecast is up on the caster")) yield break;

        string spellName = db.GetAction(Spell).Json.displayName;
        // Names are stripped of markup so this line can be compared with the stripped log text.
        string storeLine = $"{Plain(BattleLog.Name(caster))} stores {spellName} in {Plain(BattleLog.Name(ally))}'s weapon";

        int before = StoredCount(ally);
        float hp0 = ally.CurrHP;
        // Log entries written before the cast are skipped, so only lines from this cast are
        // counted.
        int skip = BattleLog.Entries.Count;

        bc.BeginActionSelection(Spell);
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, "Mind Blast asks for a target");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.2f);
        bc.targetSelectorUI.ConfirmSelection(ally);
        // The current unit changing away from the caster shows the cast was accepted and the turn
        // moved on.
        yield return ctx.WaitUntil(() => bc.currentUnit != caster, 10f, "Mind Blast starts charging");
        if (!ctx.Passed) yield break;

        // Wait on the stored count rather than on a turn going by; player turns in between are
        // passed with DEF.
        float deadline = Time.realtimeSinceStartup + 90f;
        // The loop stops on two new stored spells, the battle ending, or 90 seconds of real time,
        // whichever comes first.
        while (StoredCount(ally) < before + 2 && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup < deadline)
        {
            if (HarnessFlows.IsPlayerTurn())
            {
                yield return Def(ctx, bc);
                if (!ctx.Passed) yield break;
            }
            else yield return null;
        }
        yield return ctx.Wait(1.5f);
        yield return ctx.Screenshot("after_stored_echo");

        var lines = BattleLog.Entries.Skip(skip).Select(e => Plain(e.Text)).ToList();
        string said = string.Join(" | ", lines);
        ctx.Check(StoredCount(ally) == before + 2, "Mind Blast and its Doublecast echo are both stored",
            $"{StoredCount(ally) - before} stored; {said}");
        ctx.Check(Mathf.Approximately(ally.CurrHP, hp0), "the echo doesn't hit the teammate",
            $"{hp0} -> {ally.CurrHP}");
        // Only exact matches count, so a third store line or a reworded one fails the check.
        int lines2 = lines.Count(t => t == storeLine);
        ctx.Check(lines2 == 2, $"the combat log says \"{storeLine}\" twice", said);
        ctx.Check(!caster.member.HasStatus("doublecast"), "the echo used Doublecast up");

        {
            var log = string.Join("\n", BattleLog.Entries.Select(e =>
                $"{BattleLog.Seconds(e.Time),6} {e.Kind,-9} {new string(' ', 2 * e.Depth)}{Plain(e.Text)}"));
            ctx.Log("combat log:\n" + log);
        }
    }

    /// <summary>
    /// Only infusions with this spell's id are counted, so anything else stored in the weapon is
    /// ignored.
    /// </summary>
    private static int StoredCount(BattleUnit unit)
        => unit.Infusions.Count(i => i.Id == Spell);

    private static System.Collections.IEnumerator Run(HarnessContext ctx, BattleController bc,
        System.Collections.IEnumerator routine, string name)
    {
        bool done = false;
        // Yielding the routine runs it as a nested coroutine; done flips only once it has
        // finished.
        IEnumerator Wrap() { yield return routine; done = true; }
        bc.StartCoroutine(Wrap());
        yield return ctx.WaitUntil(() => done, 10f, name);
    }

    private static IEnumerator Def(HarnessContext ctx, BattleController bc)
    {
        yield return ctx.Wait(0.3f);
        yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
        if (!ctx.Passed) yield break;
        // DEF either ends the turn or opens target selection; in the second case Confirm is
        // pressed to finish it.
        yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting,
            5f, "DEF takes the turn");
        if (bc.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
    }

    /// <summary>
    /// The lazy pattern removes each tag on its own, e.g. "&lt;b&gt;Ana&lt;/b&gt; hits" becomes
    /// "Ana hits".
    /// </summary>
    private static string Plain(string text)
        => Regex.Replace(text, "<.*?>", string.Empty);
}
