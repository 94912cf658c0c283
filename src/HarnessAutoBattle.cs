/*
 * Drives a harness scenario that checks the AUTO toggle from start to finish in one battle.
 * Scenario fixes the tutorial state and always leaves AUTO off. Body starts a seeded run, builds a
 * four-member party, enters a goblin fight and stuns the enemies so party turns keep coming. A
 * nested Watch coroutine runs on the battle controller next to Body and writes into locals they
 * share: each player action once, plus whether the target cursor or command menu showed while AUTO
 * was active. Body reads those locals after switching AUTO by key, by click and through
 * AutoBattle.Set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The AUTO toggle, watched end to end: the tip, the key that switches it on and off, a party
/// whose turns pick themselves while the target cursor never opens, a turn that falls back to the
/// command menu, and the fight resolving as usual.</summary>
public static class HarnessAutoBattle
{
    const string Seed = "harness-seed-1";
    const string TipId = "autobattle";

    /// <summary>
    /// The try/finally switches AUTO off and resets ForceEnabled to null whenever Body's iteration
    /// ends, including its early yield break exits, so a failed check can't leave AUTO running or
    /// tips forced for the next scenario.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Every other tip counts as seen, so only the autobattle one can come up
        TutorialTips.ForceEnabled = true;
        TutorialTips.MarkSeenForTests(TutorialTips.AllIds.Where(id => id != TipId).ToList());
        // AUTO starts off so that the key press later in Body is what turns it on.
        AutoBattle.Set(false);
        try { yield return Body(ctx); }
        finally { AutoBattle.Set(false); TutorialTips.ForceEnabled = null; }
    }

    static IEnumerator Body(HarnessContext ctx)
    {
        // After each harness flow, ctx.Passed is checked and the scenario stops on the first
        // failure, since every later step depends on the state the earlier one set up.
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var expedition = ExpeditionState.Instance;
        expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        // Only the first four members are used; the role notes below map them in order as caster,
        // defender, row member and fresh member.
        var members = expedition.party.PartyMembers.Take(4).ToList();
        foreach (var m in members)
        {
            m.Personality = new PassiveInstance { passiveId = "quick_tempered", Owner = m, isActive = true };
            m.OnPassiveEquip(m.Personality);
            m.SetBaseStat("heart", 20);
            // HP is filled from the final maxhp, read after the passive is equipped and heart is
            // set, so each member starts the fight at full health.
            m.CurrHP = m.GetFinalStat("maxhp");
        }
        // Only the first member learns fireball, which is the pick the caster is later expected to
        // repeat.
        members[0].LearnActive("fireball");
        // With zero battles completed this fight counts as the run's first, which the tip check
        // below depends on.
        expedition.BattlesCompleted = 0; // a fresh run, first fight

        yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        // Units are matched by member reference, so their order on the field doesn't matter; First
        // throws if a member has no unit.
        var casterUnit = bc.playerUnits.First(p => p.member == members[0]);   // magician
        var defenderUnit = bc.playerUnits.First(p => p.member == members[1]); // fighter
        var rowUnit = bc.playerUnits.First(p => p.member == members[2]);      // summoner
        var freshUnit = bc.playerUnits.First(p => p.member == members[3]);    // healer

        // Stun the enemies, tough enough to outlast the whole watch, so the party's turns keep coming
        foreach (var enemy in bc.enemyUnits.Where(e => e.IsAlive()).ToList())
        {
            // A flat 100000 added to maxhp, with HP refilled to match, keeps each enemy alive
            // through every party turn watched below.
            enemy.AddBattleModifier("maxhp", 100000f, StatModifierType.Flat, "harness");
            enemy.CurrHP = enemy.MaxHP;
            var stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun_nondiminishing")) { RemainingTurns = 99 };
            // BattleApplyStatus is itself a coroutine, so Run starts it on the battle controller
            // and waits up to 10 seconds for it to finish before the next enemy is handled.
            yield return Run(ctx, bc, enemy.member.BattleApplyStatus(stun, enemy, bc.currentUnit, true), $"{enemy.UnitName} is stunned");
            if (!ctx.Passed) yield break;
        }
        // The extra 200 MP lets the caster afford repeated Fireballs until its MP is set to zero
        // on purpose later.
        casterUnit.AddBattleModifier("maxmp", 200f, StatModifierType.Flat, "harness");
        casterUnit.CurrMP = casterUnit.MaxMP;

        var autoButton = Object.FindAnyObjectByType<AutoBattleButton>();
        var fastForward = Object.FindAnyObjectByType<FastForwardButton>();
        ctx.Check(autoButton != null && autoButton.isActiveAndEnabled, "the AUTO plate is in the battle HUD", null);
        if (!ctx.Passed) yield break;
        // The explicit cast assumes the plate is a UI element; it throws if its transform isn't a
        // RectTransform.
        var plateRect = (RectTransform)autoButton.transform;
        ctx.Check(fastForward != null && plateRect.parent == fastForward.transform.parent, "it sits in fast-forward's corner stack", null);
        var logButton = Object.FindAnyObjectByType<BattleLogButton>();
        // Both positions are in world space, so a lower y means the AUTO plate sits below the log
        // plate; the report shows NaN when no log button exists.
        ctx.Check(logButton != null && plateRect.position.y < logButton.transform.position.y, "under the combat log plate",
            $"{plateRect.position.y} vs {(logButton != null ? logButton.transform.position.y : float.NaN)}");
        var plate = autoButton.GetComponent<Image>();
        // The unlit color is kept so the checks below can tell whether the plate is lit or dark.
        var offColor = plate.color;
        yield return ctx.Wait(1.5f);

        // The very first fight brings no tip, but its first player turn arms the watch, and the tip waits for the next one
        ctx.Check(TutorialTips.CurrentTipId != TipId, "the run's first fight brings no autobattle tip", TutorialTips.CurrentTipId ?? "none");
        // Raising the count mid-fight makes the next player turn behave like one in a later fight,
        // and pass_turn ends the current turn so that turn comes up.
        expedition.BattlesCompleted = 1;
        yield return Use(ctx, bc, "pass_turn");
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => TutorialTips.CurrentTipId == TipId, 20f, "from the second fight on, the autobattle tip comes up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        var rects = new List<Rect>();
        // Resolve fills the list for the autobattle_button target; the check needs at least one
        // rect and at least one popup arrow.
        TutorialTargets.Resolve("autobattle_button", rects);
        ctx.Check(rects.Count > 0 && TutorialTipPopup.ArrowCount > 0, "its arrow points at the AUTO plate",
            $"{rects.Count} rects, {TutorialTipPopup.ArrowCount} arrows");
        yield return ctx.Screenshot("autobattle_tip");

        // While the tip is up the key belongs to it: "got it" first, then the toggle works like any other action
        yield return ctx.Press(KeyBindingManager.GameAction.ToggleAutoBattle);
        ctx.Check(!AutoBattle.On, "the autobattle key does nothing while the tip is up", null);
        // Confirm is pressed at most four times, 0.4 seconds apart, stopping as soon as the tip is
        // gone; the check after the loop reports any tip still showing.
        for (int i = 0; i < 4 && TutorialTips.CurrentTipId == TipId; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.4f);
        }
        ctx.Check(TutorialTips.CurrentTipId == null, "the tip closes", TutorialTips.CurrentTipId);
        if (!ctx.Passed) yield break;

        // Give each member a last pick to repeat, so each recording below can only come from the picks made during this watch
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        // The target is the last living back-row enemy, or the last living enemy when none is in
        // the back row.
        var backRow = bc.enemyUnits.Where(e => e.IsAlive() && new BattleUnitLua(e).inBackRow()).ToList();
        var last = backRow.Count > 0 ? backRow.Last() : bc.enemyUnits.Last(e => e.IsAlive());
        // Each member gets a preset last pick: Fireball at that enemy, Defend, Row, and nothing at
        // all; a target id of -1 means no remembered target.
        casterUnit.partyMember.LastActionId = "fireball";
        casterUnit.partyMember.LastTargetId = last.UnitID;
        defenderUnit.partyMember.LastActionId = "defend";
        defenderUnit.partyMember.LastTargetId = -1;
        rowUnit.partyMember.LastActionId = "row";
        rowUnit.partyMember.LastTargetId = -1;
        freshUnit.partyMember.LastActionId = null;
        freshUnit.partyMember.LastTargetId = -1;
        // The row is stored so a later check can confirm AUTO didn't repeat the Row move.
        var rowBack = new BattleUnitLua(rowUnit).inBackRow();

        // Written by Watch and read by Body; both run on the main thread, one frame step after the
        // other.
        var picks = new List<(BattleUnit caster, string pick, List<BattleUnit> targets)>();
        bool cursorOpened = false;
        bool trackMenu = false;
        bool menuShown = false;
        var commandMenu = BattleView.Instance.CommandMenuRoot.GetComponent<CommandMenu>();
        bool watching = true;
        // Polls bc.currentAction every frame while watching is true. had and has detect a rising
        // edge, so an action is recorded only on the first frame a player-cast action with targets
        // appears. The id comes from StandInFor when it is set, otherwise from the action itself.
        // Targets are copied, so later changes to the action's list don't alter the record.
        IEnumerator Watch()
        {
            bool had = false;
            while (watching)
            {
                var a = bc.currentAction;
                bool has = a != null && a.caster is BattlePlayer && a.targets != null && a.targets.Count > 0;
                // One record per action, from the frame it's denoted: the group could restate an action
                // (as it once did) and the harness logged two identical picks back to back
                if (has && !had)
                    picks.Add((a.caster, (a.StandInFor ?? a).Id, a.targets.ToList()));
                had = has;
                // With AUTO on a turn picks its targets itself and nothing opens the cursor; with it off
                // every target turn does, and nothing of either kind may drive the other one's way
                if (AutoBattle.Active && bc.targetSelectorUI != null && bc.targetSelectorUI.IsSelecting) cursorOpened = true;
                // trackMenu stays false until the first four picks have been checked, so menu
                // frames from before that point are ignored.
                if (trackMenu && AutoBattle.Active && commandMenu.IsOpen) menuShown = true;
                yield return null;
            }
        }
        // Every early exit below sets watching to false, which ends this loop on its next frame.
        bc.StartCoroutine(Watch());
        yield return ctx.Press(KeyBindingManager.GameAction.ToggleAutoBattle);
        ctx.Check(AutoBattle.On && AutoBattle.Active, "the autobattle key switches it on", null);
        ctx.Check(plate.color != offColor, "the plate lights up", plate.color.ToString());
        yield return ctx.Screenshot("autobattle_on");

        // Four party turns, each one picked at the moment it comes up
        yield return ctx.WaitUntil(() => new[] { casterUnit, defenderUnit, rowUnit, freshUnit }.All(u => Count(picks, u) >= 1),
            90f, "every member takes a turn on their own", false);
        // The same condition is checked again with the pick report attached, so a timeout shows
        // what was recorded.
        ctx.Check(new[] { casterUnit, defenderUnit, rowUnit, freshUnit }.All(u => Count(picks, u) >= 1),
            "every member's turn picked itself", Report(picks));
        if (!ctx.Passed) { watching = false; yield break; }
        // Watch started just before AUTO went on, so each member's first record comes from this
        // watch and not from earlier turns.
        var c0 = picks.First(p => p.caster == casterUnit);
        ctx.Check(c0.pick == "fireball" && c0.targets.Contains(last), $"the caster repeats Fireball at {last.UnitName}, its last target", Report(picks));
        ctx.Check(picks.First(p => p.caster == defenderUnit).pick == "defend", "the defender Defends again", Report(picks));
        ctx.Check(picks.First(p => p.caster == rowUnit).pick == "attack", "Row isn't repeated: that member attacks", Report(picks));
        ctx.Check(new BattleUnitLua(rowUnit).inBackRow() == rowBack, "and stays in its row", null);
        // AUTO's substitute attack must not overwrite the stored Row pick, while the fresh
        // member's attack does become their stored pick.
        ctx.Check(rowUnit.partyMember.LastActionId == "row", "its own pick stays Row", rowUnit.partyMember.LastActionId);
        ctx.Check(picks.First(p => p.caster == freshUnit).pick == "attack" && freshUnit.partyMember.LastActionId == "attack",
            "the member with nothing done yet attacks, and that's their pick now", freshUnit.partyMember.LastActionId);
        ctx.Check(!cursorOpened, "no target cursor ever opens", null);
        // From here on, a command menu opening while AUTO is active counts as a failure.
        trackMenu = true;
        yield return ctx.Screenshot("autobattle_running");

        // Out of MP the repeat isn't affordable: the caster attacks instead, and remembers Fireball
        int before = Count(picks, casterUnit);
        casterUnit.CurrMP = 0;
        yield return ctx.WaitUntil(() => Count(picks, casterUnit) > before, 60f, "the caster's next turn at 0 MP");
        if (!ctx.Passed) { watching = false; yield break; }
        var c1 = picks.Last(p => p.caster == casterUnit);
        ctx.Check(c1.pick == "attack", "out of MP, the caster attacks instead", Report(picks));
        // The remembered action is read only after the caster's turn is over, because it could
        // still change during that turn.
        yield return ctx.WaitUntil(() => !ReferenceEquals(bc.currentUnit, casterUnit), 10f, "the attack ends the caster's turn");
        ctx.Check(casterUnit.partyMember.LastActionId == "fireball" && casterUnit.partyMember.LastTargetId == last.UnitID,
            "Fireball and its target stay remembered", $"{casterUnit.partyMember.LastActionId} @ {casterUnit.partyMember.LastTargetId} (want {last.UnitID})");

        before = Count(picks, casterUnit);
        // Refilling MP should bring back the remembered Fireball at the same enemy.
        casterUnit.CurrMP = casterUnit.MaxMP;
        yield return ctx.WaitUntil(() => Count(picks, casterUnit) > before, 60f, "the caster's next turn with MP back");
        if (!ctx.Passed) { watching = false; yield break; }
        var c2 = picks.Last(p => p.caster == casterUnit);
        ctx.Check(c2.pick == "fireball" && c2.targets.Contains(last), "with MP back, Fireball again at the same enemy", Report(picks));
        ctx.Check(!menuShown, "the command menu stays down on turns that pick themselves", null);

        // The plate's click mirrors the key: switched off, the next party turn falls back to the player
        autoButton.OnPointerClick(null);
        ctx.Check(!AutoBattle.On && plate.color == offColor, "a click switches it off and the plate goes dark", plate.color.ToString());
        yield return ctx.WaitUntil(() => bc.AwaitingPlayerChoice, 60f, "the next party turn opens its menu");
        if (!ctx.Passed) { watching = false; yield break; }
        var waiting = bc.currentUnit;
        // The pick count and the waiting unit are taken before 1.5 seconds pass; both must be
        // unchanged afterwards, showing that nothing acted for the player.
        int before2 = picks.Count;
        yield return ctx.Wait(1.5f);
        ctx.Check(ReferenceEquals(bc.currentUnit, waiting) && bc.AwaitingPlayerChoice && picks.Count == before2,
            "switched off, the turn waits for the player", $"{waiting?.UnitName}, picks {before2} -> {picks.Count}");
        ctx.Check(commandMenu.IsOpen, "with its command menu up", null);
        yield return ctx.Screenshot("autobattle_off");

        // One enemy left at 1 HP that can't dodge, a striker that can't miss it: switched back on, AUTO's
        // next pick ends the fight, and the member ready behind the striker never gets a turn
        var striker = (BattlePlayer)waiting;
        // The earlier target may already be dead, in which case any living enemy is used.
        var last2 = last.IsAlive() ? last : bc.enemyUnits.First(e => e.IsAlive());

        // The living enemies are collected into a list first, so the loop doesn't walk the query
        // while units are being killed.
        foreach (var enemy in bc.enemyUnits.Where(e => e.IsAlive() && e != last2).ToList())
        {
            enemy.CurrHP = 0;
            bc.KillUnit(enemy);
        }

        last2.CurrHP = 1;
        // The evade and accuracy modifiers are so large, minus and plus 1000, that the striker's
        // attack is expected to land.
        last2.AddBattleModifier("physicalevade", -1000f, StatModifierType.Flat, "harness");
        striker.AddBattleModifier("physicalaccuracy", 1000f, StatModifierType.Flat, "harness");
        striker.partyMember.LastActionId = "attack";
        striker.partyMember.LastTargetId = last2.UnitID;
        // The first other living player with no pending charge is given 100 RP and queued once, so
        // it is ready to act if the fight went on.
        var behind = bc.playerUnits.First(p => p != striker && p.IsAlive() && p.PendingCharge == null);
        behind.partyMember.LastActionId = "attack";
        behind.partyMember.LastTargetId = -1;
        behind.Rp = 100f; // ready this round, but behind a one-shot-dead striker
        if (!bc.readyQueue.Contains(behind)) bc.readyQueue.Enqueue(behind);

        bool resolved = false, won = false;
        // A named local function is used so the same handler can be unsubscribed after the wait.
        void OnResolved(bool b) { resolved = true; won = b; }
        bc.OnBattleResolved += OnResolved;
        int before3 = picks.Count;
        // This time AUTO is switched back on through Set, not by key or click.
        AutoBattle.Set(true);
        yield return ctx.WaitUntil(() => resolved, 30f, "the killing blow ends the fight");
        // The handler is removed and Watch is stopped before the pass check, so neither one
        // outlives the scenario.
        bc.OnBattleResolved -= OnResolved;
        watching = false;
        if (!ctx.Passed) yield break;
        // Only the picks made after AUTO came back on are checked.
        var lastPicks = picks.Skip(before3).ToList();
        ctx.Check(won, "the fight is won", null);
        // Exactly one pick, made by the striker, with the last enemy dead, means the fight ended
        // on that blow.
        ctx.Check(lastPicks.Count == 1 && lastPicks[0].caster == striker && !last2.IsAlive(),
            $"{striker.UnitName}'s blow kills the last {last2.UnitName} and is the fight's last pick", Report(lastPicks));
        ctx.Check(lastPicks.All(p => p.caster != behind),
            $"{behind.UnitName}, ready behind, takes no turn", Report(lastPicks));
        ctx.Check(!lastPicks.Any(p => p.targets.Any(t => !t.IsEnemy)), "no pick hits an ally", Report(lastPicks));
    }

    /// <summary>How many of the recorded picks were made by the given unit.</summary>
    static int Count(List<(BattleUnit caster, string pick, List<BattleUnit> targets)> picks, BattleUnit u)
    {
        // Counts the records whose caster equals the given unit.
        return picks.Count(p => p.caster == u);
    }

    /// <summary>The recorded picks as one line, for the check reports.</summary>
    static string Report(List<(BattleUnit caster, string pick, List<BattleUnit> targets)> picks)
    {
        // Each record becomes "caster: pick -> target,target", with records joined by "; ".
        return string.Join("; ", picks.Select(p => $"{p.caster.UnitName}: {p.pick} -> {string.Join(",", p.targets.Select(t => t.UnitName))}"));
    }

    /// <summary>Uses a battle action and waits for its turn to be over, the way a player would.</summary>
    static IEnumerator Use(HarnessContext ctx, BattleController bc, string id)
    {
        // The unit is captured before the pause, so the wait ends when the player turn is over or
        // a different unit becomes current.
        var unit = bc.currentUnit;
        yield return ctx.Wait(0.5f);
        bc.BeginActionSelection(id);
        yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || !ReferenceEquals(bc.currentUnit, unit),
            10f, $"{unit.UnitName}'s {id} takes the turn");
    }

    /// <summary>Runs a coroutine on the battle controller and waits until it has finished.</summary>
    static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name)
    {
        // done is set only after the routine finishes; if it never finishes, the 10-second wait
        // fails under the given name.
        bool done = false;
        IEnumerator RunThenDone() { yield return routine; done = true; }
        bc.StartCoroutine(RunThenDone());
        yield return ctx.WaitUntil(() => done, 10f, name);
    }
}
