/*
 * Helpers for a battle test scenario: they drive player input to pick actions and targets, run
 * actions and status changes directly through the game's executors, and read the battle log back
 * as plain text to check results. Coroutine helpers yield HarnessContext waits and record outcomes
 * with Check, and Broke lets a caller stop after a failed step. Log readers take a start index
 * into BattleLog.Entries so that only entries from that point on count. Scenario itself yields
 * once and does nothing else.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public static class HarnessSigilBatchC
{
    const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx) { yield return null; }

    static bool Broke(HarnessContext ctx)
    {
        // True only when the most recent recorded step failed; an empty step list counts as not
        // broken.
        return ctx.Steps.Count > 0 && !ctx.Steps[ctx.Steps.Count - 1].passed;
    }

    static IEnumerator Choose(HarnessContext ctx, BattleController bc, string actionId)
    {
        bc.BeginActionSelection(actionId);
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting, 5f, actionId + " asks for a target", true);
        // Ends early if the latest recorded step failed, so the routine does not press Confirm
        // when no target prompt is up.
        if (Broke(ctx)) yield break;
        yield return ctx.WaitUntil(() => bc.targetSelectorUI.CurrentHoveredUnit != null, 3f, actionId + "'s cursor rests on a unit", false);
        yield return ctx.Wait(0.3f);
        // Captured before any Confirm press, so the log names the unit the cursor rested on.
        string aim = actionId + " at " + (bc.targetSelectorUI.CurrentHoveredUnit?.UnitName ?? "nobody");
        // Confirm is tried at most three times and stops as soon as the selector closes; the Check
        // below records whether it closed.
        for (int i = 0; i < 3 && bc.targetSelectorUI.IsSelecting; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            yield return ctx.WaitUntil(() => !bc.targetSelectorUI.IsSelecting, 2f, actionId + "'s target is confirmed", false);
        }
        ctx.Log($"picked {aim}; cursor up {bc.targetSelectorUI.IsSelecting}, current action {bc.currentAction?.Source?.Id ?? "none"}");
        ctx.Check(!bc.targetSelectorUI.IsSelecting, actionId + "'s target is confirmed", aim);
    }

    static string Plain(string text)
    {
        // The non-greedy pattern strips each tag separately, so "<b>Ann</b> uses X" becomes "Ann
        // uses X"; null gives an empty string.
        return Regex.Replace(text ?? string.Empty, "<.*?>", string.Empty);
    }

    static string Name(BattleUnit unit)
    {
        return Plain(BattleLog.Name(unit));
    }

    static string Id(StatusInstance s)
    {
        return s.Header.Json.id;
    }

    static List<StatusInstance> Statuses(BattleUnit unit)
    {
        // Expiring statuses are left out, so Find treats a status on its way off as absent.
        return unit.member.GetAllActiveStatuses().Where(s => !s.IsExpiring).ToList();
    }

    static StatusInstance Find(BattleUnit unit, string id)
    {
        return Statuses(unit).FirstOrDefault(s => Id(s) == id);
    }

    static string Describe(StatusInstance s)
    {
        if (s == null) return "(none)";
        // A null RemainingTurns prints as "battle", for example "id by Ann (battle)".
        return Id(s) + " by " + s.Applier?.UnitName + " (" + (s.RemainingTurns?.ToString() ?? "battle") + ")";
    }

    static int Uses(string actionName)
    {
        // Counts across the whole log for any actor, matching the phrase anywhere in the line.
        return BattleLog.Entries.Count(e => e.Kind == BattleLog.Kind.Action &&
            (Plain(e.Text).Contains(" uses " + actionName) || Plain(e.Text).Contains(" unleashes " + actionName)));
    }

    static bool UsedBy(BattleUnit unit, string actionName, int index)
    {
        // Unlike Uses, the line must start with this unit's name and only entries from index
        // onward are searched.
        string uses = Name(unit) + " uses " + (actionName ?? string.Empty);
        string unleashes = Name(unit) + " unleashes " + (actionName ?? string.Empty);
        return BattleLog.Entries.Skip(index).Any(e => e.Kind == BattleLog.Kind.Action &&
            (Plain(e.Text).StartsWith(uses) || Plain(e.Text).StartsWith(unleashes)));
    }

    static string LogSince(int index)
    {
        return string.Join("\n", BattleLog.Entries.Skip(index).Select(e => Plain(e.Text)));
    }

    static int Amount(string text)
    {
        // "42 magic damage" gives 42, "7 damage" gives 7, and text with no match gives -1.
        Match m = Regex.Match(text, @"(\d+)(?: magic| true)? damage");
        if (!m.Success) return -1;
        return int.Parse(m.Groups[1].Value);
    }

    static (int bolt, int echo) BoltAndEcho(int index, BattleUnit unit)
    {
        string name = Name(unit);
        List<(BattleLog.Kind kind, string text)> lines = BattleLog.Entries.Skip(index).Select(e => (e.Kind, Plain(e.Text))).ToList();
        // Finds the caster's Chaos Bolt line, then the first Damage entry at or after it (the
        // bolt). After that hit it looks for the caster's Gemini Proc and takes the next Damage
        // entry as the echo. Any missing link yields -1 for that value.
        int cast = lines.FindIndex(l => l.kind == BattleLog.Kind.Action && l.text.StartsWith(name + " uses Chaos Bolt"));
        if (cast < 0) return (-1, -1);
        int hit = lines.FindIndex(cast, l => l.kind == BattleLog.Kind.Damage);
        if (hit < 0) return (-1, -1);
        int proc = lines.FindIndex(hit, l => l.kind == BattleLog.Kind.Proc && l.text.StartsWith(name + "'s Gemini"));
        int echo = proc < 0 ? -1 : lines.FindIndex(proc, l => l.kind == BattleLog.Kind.Damage);
        return (Amount(lines[hit].text), echo < 0 ? -1 : Amount(lines[echo].text));
    }

    static IEnumerator Cast(HarnessContext ctx, BattleController bc, string actionId, BattleUnit caster, BattleUnit target)
    {
        // Builds a one-off action bound to the caster and runs it through the executor, bypassing
        // menu and target selection.
        ActionInstance inst = ActionInstance.FromTemporaryAbility(GameDatabase.Instance.GetAction(actionId), caster);
        inst.SetTargets(new List<BattleUnit> { target });
        yield return Run(ctx, bc, LuaActionExecutor.Instance.ExecuteActionCoroutine(inst, null), actionId + " from " + caster.UnitName + " at " + target.UnitName);
    }

    static IEnumerator Apply(HarnessContext ctx, BattleController bc, BattleUnit target, string statusId, int turns, BattleUnit applier)
    {
        // The status starts with the given turn count before it is applied.
        StatusInstance status = new StatusInstance(GameDatabase.Instance.GetStatus(statusId)) { RemainingTurns = turns };
        yield return Run(ctx, bc, target.member.BattleApplyStatus(status, target, applier, true), statusId + " lands on " + target.UnitName);
    }

    static IEnumerator Remove(HarnessContext ctx, BattleController bc, BattleUnit target, string statusId)
    {
        yield return Run(ctx, bc, target.member.BattleRemoveStatus(statusId, target, false, true, StatusEndReason.Removed), statusId + " comes off " + target.UnitName);
    }

    static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name)
    {
        bool done = false;
        // Body sets done only after the wrapped routine finishes, so the wait below can time out
        // after 10 seconds if it stalls.
        IEnumerator Body()
        {
            yield return routine;
            done = true;
        }
        bc.StartCoroutine(Body());
        yield return ctx.WaitUntil(() => done, 10f, name, true);
    }

    static IEnumerator Def(HarnessContext ctx, BattleController bc)
    {
        yield return ctx.Wait(0.3f);
        // Snapshot of the turn state, logged only if DEF fails.
        string before = $"{bc.currentUnit?.UnitName}'s turn, target cursor {bc.IsTargetSelecting}, hover {HarnessFlows.HoverName()}";
        yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF", true);
        if (Broke(ctx))
        {
            ctx.Log("DEF failed from: " + before);
            yield return ctx.Screenshot("def_failed");
            yield break;
        }
        // DEF either ends the player turn or opens a target cursor, which is then confirmed.
        yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f, "DEF takes the turn", true);
        if (bc.IsTargetSelecting)
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
    }

    static IEnumerator DefUntil(HarnessContext ctx, BattleController bc, Func<bool> done, float seconds, string name, bool required = true)
    {
        // Real time is used, so the deadline does not depend on the game's time scale.
        float deadline = Time.realtimeSinceStartup + seconds;
        while (!done() && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup < deadline)
        {
            if (HarnessFlows.IsPlayerTurn())
            {
                yield return ctx.Wait(0.2f);
                // Rechecks after the short pause so a condition met in the meantime does not cost
                // another DEF.
                if (done()) break;
                yield return Def(ctx, bc);
                if (Broke(ctx)) yield break;
            }
            else
            {
                yield return null;
            }
        }
        // When the condition is optional and unmet, the result is only logged and no failing check
        // is recorded.
        if (required || done())
            ctx.Check(done(), name, $"battle over {HarnessFlows.BattleOver()}");
        else
            ctx.Log($"not reached in {seconds}s: {name}");
    }

    internal static int LowerEntryIndex(BattleUnit u)
    {
        // Returns -1 when there is no view or no entry for the unit.
        return BattleView.Instance?.GetLowerEntry(u)?.transform.GetSiblingIndex() ?? -1;
    }
}
