using System;
using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>
/// The info box shows a party member's charging intent while that member is hovered.
///
///   - a member charges Fireball, and on another member's turn hovering the caster shows
///     the Fireball; the box stays up and keeps showing it
///   - moving to another ally who isn't charging takes that text down
///   - hovering an enemy shows its own text (its charge, or its description, if any)
/// Seeded run with a fixed party, all six goblins stunned so only the party acts.
/// </summary>
public static class HarnessAllyIntentInfoBox
{
    const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;

        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var expedition = ExpeditionState.Instance;
        expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        var members = expedition.party.PartyMembers.Take(4).ToList();
        var casterMember = members[0];
        foreach (var member in members)
        {
            member.SetBaseStat("heart", 20f);
            member.CurrHP = member.GetFinalStat("maxhp");
        }
        casterMember.LearnActive("fireball");

        yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        var caster = bc.playerUnits.First(p => p.member == casterMember);

        // the enemies survive anything and never act
        foreach (var enemy in bc.enemyUnits.Where(e => e.IsAlive()).ToList())
        {
            // A flat 100000 max HP keeps every goblin alive through the Fireball and any other
            // hit, so the target taken below is still alive when hovered.
            enemy.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            enemy.CurrHP = enemy.MaxHP;
            var stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
            // Each stun runs to completion on the controller before the next, so all six are
            // stunned before any turn is passed.
            yield return Run(ctx, bc, enemy.member.BattleApplyStatus(stun, enemy, bc.currentUnit, true), enemy.UnitName + " is stunned");
            if (!ctx.Passed) yield break;
        }
        var target = bc.enemyUnits.First(e => e.IsAlive());

        caster.AddBattleModifier("maxmp", 100f, StatModifierType.Flat, "harness");
        caster.CurrMP = caster.MaxMP;
        float chargeSpeed = casterMember.GetFinalStat("spellchargespeed");
        // Adds 1 minus the current charge speed, so the final stat comes to 1, assuming the stat
        // stacks flat; e.g. a speed of 0.35 gets +0.65.
        caster.AddBattleModifier("spellchargespeed", 1f - chargeSpeed, StatModifierType.Flat, "harness");

        yield return PassUntil(() => HarnessFlows.IsPlayerTurn() && bc.currentUnit == caster, "the caster gets a turn");
        if (!ctx.Passed) yield break;

        // the caster charges it, so the charge is still waiting
        yield return Act("fireball", target);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(
            () => caster.IsCharging && caster.PendingCharge != null,
            5f, "the caster charges Fireball", true);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(
            () => HarnessFlows.IsPlayerTurn() || !caster.IsCharging,
            20f, "another member's turn comes up", true);
        if (!ctx.Passed) yield break;
        // The wait above also ends if the charge resolves, so this separates "another member's
        // turn with the charge still pending" from "the charge already fired".
        if (!ctx.Check(HarnessFlows.IsPlayerTurn() && bc.currentUnit != caster && caster.IsCharging,
            "another member's turn while the caster still charges",
            $"turn of {bc.currentUnit?.UnitName}, caster charging {caster.IsCharging}"))
            yield break;
        yield return ctx.Wait(0.6f);

        // hover the caster, then another ally, then an enemy — the box shows the
        // Fireball only on the caster (and reads visible while it does)
        var boxController = InfoBoxController.Instance;
        var nav = BattleView.Instance.CursorNavigator;
        // Read before any hover so the expected text doesn't depend on the box; falls back to the
        // display name when the charge has no description.
        var chargeDescription = caster.PendingCharge.GetDescription(caster.PendingCharge.targets);
        if (string.IsNullOrEmpty(chargeDescription)) chargeDescription = caster.PendingCharge.GetDisplayName();
        ctx.Check(!bc.IsTargetSelecting, "nothing is being targeted", null);
        nav.ForceHover(BattleStage.ViewFor(caster), false);
        // Two frames give the hover time to reach the info box before it is read.
        yield return ctx.Frames(2);
        ctx.Check(boxController.CurrentMessage == chargeDescription,
            $"hovering {caster.UnitName} shows its Fireball", boxController.CurrentMessage ?? "<none>");
        yield return ctx.Wait(0.6f);
        // A message alone isn't enough: the box must also be active with a scale above 0.5, so a
        // box that is collapsing or hidden fails.
        ctx.Check(boxController.CurrentMessage == chargeDescription
                  && boxController.gameObject.activeInHierarchy
                  && boxController.transform.localScale.x > 0.5f,
            "and it stays up",
            $"message \"{boxController.CurrentMessage ?? "<none>"}\" scale {boxController.transform.localScale.x:0.00}");
        yield return ctx.Screenshot("ally_intent_infobox");

        // Excludes the current unit and anyone charging, so the text it shows can't be a charge;
        // when no such ally exists the step is skipped rather than failed.
        var ally = bc.playerUnits.FirstOrDefault(p => p != caster && p != bc.currentUnit && p.IsAlive() && !p.IsCharging);
        if (ally != null)
        {
            nav.ForceHover(BattleStage.ViewFor(ally), false);
            yield return ctx.Frames(2);
            ctx.Check(boxController.CurrentMessage != chargeDescription,
                $"moving to {ally.UnitName}, who isn't charging, takes it down", boxController.CurrentMessage ?? "<none>");
        }
        nav.ForceHover(BattleStage.ViewFor(target), false);
        yield return ctx.Frames(2);

        // An enemy shows its own charge first, then its header description; the null-conditionals
        // let an enemy without a header yield null.
        string targetRole = target.IsCharging && target.PendingCharge != null
            ? target.PendingCharge.GetDescription(target.PendingCharge.targets)
            : target?.enemyMember?.enemyHeader?.Json.description;
        // With no text for the enemy, the check only requires that the Fireball is gone rather
        // than any exact message.
        ctx.Check(string.IsNullOrEmpty(targetRole) ? boxController.CurrentMessage != chargeDescription
                                                  : boxController.CurrentMessage == targetRole,
            $"{target.UnitName} still shows its own text (if any)", boxController.CurrentMessage ?? "<none>");

        // picks an action for the current unit (and its target, if any) and waits for the turn to pass
        IEnumerator Act(string id, BattleUnit actTarget)
        {
            BattleUnit unit = bc.currentUnit;
            yield return ctx.Wait(0.5f);
            bc.BeginActionSelection(id);
            if (actTarget != null)
            {
                yield return ctx.WaitUntil(() => bc.targetSelectorUI.IsSelecting,
                    5f, unit.UnitName + "'s " + id + " asks for a target", true);
                if (!ctx.Passed) yield break;
                yield return ctx.Wait(0.2f);
                bc.ConfirmSelectedTarget(actTarget);
            }
            // The turn counts as taken once it stops being a player turn or another unit is up, so
            // both a handed-off turn and enemy turns in between end the wait.
            yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.currentUnit != unit,
                10f, unit.UnitName + "'s " + id + " takes the turn", true);
        }

        // passes player turns until the condition holds, the battle ends or a minute goes by
        IEnumerator PassUntil(Func<bool> done, string what)
        {
            float deadline = Time.realtimeSinceStartup + 60f;
            // Stops on the condition, on battle end, or after 60 real seconds; the check below
            // then fails unless the condition holds.
            while (!done() && !HarnessFlows.BattleOver() && Time.realtimeSinceStartup < deadline)
            {
                if (HarnessFlows.IsPlayerTurn())
                {
                    yield return Act("pass_turn", null);
                    if (!ctx.Passed) yield break;
                }
                else
                {
                    yield return null;
                }
            }
            ctx.Check(done(), what, $"battle over {HarnessFlows.BattleOver()}");
        }
    }

    /// Runs a routine on the battle controller and waits for it to finish.
    static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name)
    {
        bool done = false;
        // Started on the controller so the routine keeps running on its own object, with this wait
        // only watching the flag for up to 10 seconds.
        bc.StartCoroutine(RunToEnd());
        yield return ctx.WaitUntil(() => done, 10f, name, true);

        IEnumerator RunToEnd()
        {
            yield return routine;
            done = true;
        }
    }
}
