/*
 * Runs a battle harness scenario that starts a seeded run, gives the party a simulated floor-4
 * roster, enters the wyvern formation and then walks through three status-and-action cases. In
 * each case the enemy is forced into a charged action aimed at one member, and that member is then
 * hidden with the status while the charge is pending. Once the charge resolves, targeting, the
 * battle log since the case began and every member's HP are checked. Player turns that come up
 * while the charge is pending are passed with DEF. The local coroutines Hide and Restore report
 * completion through captured flags that the scenario waits on.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>
/// A Wyvern charge keeps its committed aim through the release. A member who steps out of reach mid-charge, through a
/// status that removes them from targeting (Jump, Spirit Walk), must be missed. The charge lands, misses them, never
/// re-aims and hurts nobody. A poison charge leaves them unpoisoned.
/// </summary>
public static class HarnessHiddenTargetMiss
{
    private const string Seed = "harness-hidden-miss";
    private const string Formation = "wyvern";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        // This case is about WHO gets hit, not whether they survive, so every member and the enemy get a large buffer.
        foreach (var p in ExpeditionState.Instance.party.PartyMembers)
        {
            p.SetBaseStat("heart", 40);
            p.CurrHP = p.GetFinalStat("maxhp");
        }

        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;

        BattleController bc = BattleController.Instance;
        var members = bc.playerUnits.Cast<BattleUnit>().ToList();
        var enemy = bc.enemyUnits.Cast<BattleUnit>().First();
        foreach (var u in members.Append(enemy))
        {
            u.AddBattleModifier("maxhp", 100000, StatModifierType.Flat, "harness");
            // CurrHP is set after the modifier so that the raised MaxHP is actually filled.
            u.CurrHP = u.MaxHP;
        }

        // Every status is one that removes its member from targeting, so the expectation is uniform:
        // hidden → missed, nobody hurt.
        var cases = new[]
        {
            (status: "jump", action: "attack"),
            (status: "spirit_walk", action: "attack"),
            (status: "jump", action: "poison"),
        };
        foreach (var scenario in cases)
        {
            string statusId = scenario.status;
            string label = scenario.action + " at a member in " + statusId;
            yield return WaitForInput(ctx, bc);
            if (!ctx.Passed || HarnessFlows.BattleOver()) yield break;

            // This prefers a living member other than the unit whose turn it is, and falls back to
            // the first living member when no one else is alive.
            BattleUnit hidden = members.FirstOrDefault(p => p.IsAlive() && p != bc.currentUnit) ?? members.First(p => p.IsAlive());

            // The Wyvern's charge is aimed at the member about to hide.
            ActionInstance charge = Force(bc, enemy, scenario.action, new System.Collections.Generic.List<BattleUnit> { hidden });
            yield return ctx.Frames(2);

            // Hide the target mid-charge.
            bool applied = false;
            // BattleApplyStatus is a coroutine, so it runs on the controller, and the applied flag
            // is what WaitUntil watches.
            bc.StartCoroutine(Hide());
            yield return ctx.WaitUntil(() => applied, 10f, label + ": " + hidden.UnitName + " hides");
            if (!ctx.Passed) yield break;
            // Pending targets are refreshed after hiding so that the selectability check sees the
            // new status, and the aim check below then shows the refresh did not retarget the
            // charge.
            bc.RefreshPendingTargets();
            if (!ctx.Check(!BattleTargeting.IsSelectable(hidden), label + ": " + hidden.UnitName + " is out of reach")) yield break;
            ctx.Check(charge.targets.Count == 1 && charge.targets[0] == hidden, label + ": the Wyvern stays aimed at " + hidden.UnitName,
                      "aimed at " + Names(charge.targets));

            // Every ally's health, to prove the charge lands on nobody.
            var hpBefore = members.ToDictionary(p => p, p => p.CurrHP);
            // Marks the log length so that later reads cover only the entries written during this
            // case.
            int firstLine = BattleLog.Entries.Count;
            bool shotTaken = false;
            float deadline = Time.realtimeSinceStartup + 60f;
            // Loops until the enemy's pending charge is no longer this instance, 60 real seconds
            // pass or the battle ends, and takes the screenshot once, on the first "misses" entry.
            while (enemy.PendingCharge == charge && Time.realtimeSinceStartup < deadline && !HarnessFlows.BattleOver())
            {
                if (!shotTaken && BattleLog.Entries.Skip(firstLine).Any(e => e.Text.Contains("misses")))
                {
                    shotTaken = true;
                    yield return ctx.Screenshot("hidden_miss_" + statusId + "_" + scenario.action);
                }
                // Enemy turns and open target selection only yield a frame, because DEF can be
                // issued only on a free player turn.
                if (!HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting)
                {
                    yield return null;
                    continue;
                }
                yield return ctx.Wait(0.3f);
                // The turn and the charge are checked again after the 0.3 s wait, since either may
                // have changed during it.
                if (HarnessFlows.IsPlayerTurn() && enemy.PendingCharge == charge) yield return Def(ctx, bc);
            }
            // Waits for any action still in progress, so that the log and HP read below are final.
            yield return ctx.WaitUntil(() => !bc.isActionInProgress, 10f, label + ": the charge finishes");

            var post = BattleLog.Entries.Skip(firstLine).Select(e => e.Text).ToList();
            string log = string.Join(" | ", post);
            ctx.Check(enemy.PendingCharge != charge, label + ": the charge lands", log);
            ctx.Check(post.Any(t => t.Contains("misses") && t.Contains(hidden.UnitName)), label + ": it misses " + hidden.UnitName, log);
            ctx.Check(!post.Any(t => t.Contains("now targets")), label + ": it never re-aims", log);

            // The 0.5 tolerance means a drop from 150 to 149.6 is not counted as a hit, while a
            // drop from 150 to 149 is.
            var hurt = members.Where(p => p.CurrHP < hpBefore[p] - 0.5f).ToList();
            ctx.Check(hurt.Count == 0, label + ": nobody is hit",
                      "hurt: " + Names(hurt) + " | " + log);
            // Only the poison case checks the status, because the attack cases have no poison to
            // leave behind.
            if (scenario.action == "poison")
            {
                ctx.Check(!hidden.member.HasStatus("poison"), label + ": " + hidden.UnitName + " isn't poisoned", log);
            }

            // Bring the hidden member back before the next case.
            bool removed = false;
            // Removing the status lets the member be targeted again, so the next case starts with
            // the whole party in reach.
            bc.StartCoroutine(Restore());
            yield return ctx.WaitUntil(() => removed, 10f, label + ": " + hidden.UnitName + " comes back");
            if (!ctx.Passed) yield break;

            IEnumerator Hide()
            {
                // The 99-turn duration keeps the status from lapsing before Restore removes it.
                var s = new StatusInstance(GameDatabase.Instance.GetStatus(statusId)) { RemainingTurns = 99 };
                // The member applies the status to itself, acting as both source and target.
                yield return hidden.member.BattleApplyStatus(s, hidden, hidden);
                applied = true;
            }

            IEnumerator Restore()
            {
                yield return hidden.member.BattleRemoveStatus(statusId, hidden, false, false, StatusEndReason.Removed);
                removed = true;
            }
        }
    }

    private static string Names(System.Collections.Generic.IEnumerable<BattleUnit> units)
        => string.Join(", ", units.Select(u => u.UnitName));

    /// <summary>Forces an action, aimed at the given targets, onto a caster.</summary>
    private static ActionInstance Force(BattleController bc, BattleUnit caster, string id, System.Collections.Generic.List<BattleUnit> targets)
    {
        // Builds the action from its id for this caster, fixes its targets and forces the caster
        // into it, and the returned instance is what the scenario compares against
        // enemy.PendingCharge.
        ActionInstance action = ActionInstance.FromAbility(GameDatabase.Instance.GetAction(id), caster);
        action.SetTargets(targets);
        caster.ForceStartAction(action);
        bc.RefreshPendingTargets();
        return action;
    }

    private static IEnumerator WaitForInput(HarnessContext ctx, BattleController bc)
    {
        // Resolves when the battle is over or when a player turn comes up with no target selection
        // open, waiting up to 30 s, then lets 0.3 s settle.
        yield return ctx.WaitUntil(() => HarnessFlows.BattleOver()
                                       || (HarnessFlows.IsPlayerTurn() && !bc.IsTargetSelecting), 30f,
                                   "a member's turn comes up");
        yield return ctx.Wait(0.3f);
    }

    /// <summary>
    /// Presses DEF and waits up to 5 s for the turn to pass or for target selection to open, and if
    /// selection opens, confirms it.
    /// </summary>
    private static IEnumerator Def(HarnessContext ctx, BattleController bc)
    {
        yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
        yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.IsTargetSelecting, 5f, "DEF takes the turn");
        if (bc.IsTargetSelecting) yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
    }
}
