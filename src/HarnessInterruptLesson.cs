using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The interrupt lesson: the tip comes up on a party turn while an enemy is
/// charging a Spell, and it walks the player through cancelling it — every
/// other command greyed out, an arrow at ABILITY, the list opening on Pummel
/// with an arrow at its row, the target screen with the casters marked. This
/// first proves that a party with nothing to interrupt never sees the tip,
/// then drives the whole lesson and checks the commands come back after it.
/// </summary>
public static class HarnessInterruptLesson
{
    /// <summary>
    /// The action id of the interrupt the lesson is about; the control removes it and the lesson
    /// teaches it, and list rows are matched against it.
    /// </summary>
    const string Interrupt = "pummel";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Forces tips on regardless of settings; the finally block resets it to null so later
        // scenarios see the normal behaviour even when this one fails or stops early.
        TutorialTips.ForceEnabled = true;
        // Every other tip counts as seen, so only the lesson's tips come up.
        TutorialTips.MarkSeenForTests(TutorialTips.AllIds
                                                  .Except(new[] { "interrupts", "interrupt_done", "abilities" })
                                                  .ToList());
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, "interrupt-lesson");
            if (!ctx.Passed) yield break;

            // First: a party with nothing that interrupts never sees the tip.
            yield return NoInterruptNoTip(ctx);
            if (!ctx.Passed) yield break;

            yield return Lesson(ctx);
        }
        finally
        {
            TutorialTips.ForceEnabled = null;
        }
    }

    /// <summary>
    /// The control: a party that knows no interrupt waits for an enemy to
    /// charge a Spell and never sees the tip.
    /// </summary>
    static IEnumerator NoInterruptNoTip(HarnessContext ctx)
    {
        // Strips the interrupt and the other removed actions from the first party member, so the
        // party has nothing that can cancel a Spell.
        var soldier = ExpeditionState.Instance.party.PartyMembers[0];
        foreach (string a in new[] { Interrupt, "bash", "breath_taker" })
            soldier.AllKnownActions.Remove(a);

        yield return HarnessFlows.EnterFormation(ctx, "soldier_butterfly_bunny");
        if (!ctx.Passed) yield break;
        var bc = BattleController.Instance;
        var commands = BattleView.Instance.CommandMenuRoot.GetComponent<CommandMenu>();

        bool spellUp = false;
        // At most six party turns; if no enemy charges a Spell by then, the check below fails
        // instead of the run hanging.
        for (int turn = 1; turn <= 6 && !spellUp; turn++)
        {
            yield return ctx.WaitUntil(HarnessFlows.IsPlayerTurn, 120f, $"party turn {turn}");
            if (!ctx.Passed) yield break;
            // A short settle so enemy charge state is current before it is read.
            yield return ctx.Wait(0.5f);
            spellUp = bc.enemyUnits.Any(InterruptLesson.IsCastingSpell);
            if (!spellUp)
                yield return Defend(ctx, commands); // let the enemies catch up
        }
        ctx.Check(spellUp, "a party turn with an enemy charging a Spell");
        // Gives the tip time to appear if it was going to; a shorter wait could pass while the tip
        // is still on its way.
        yield return ctx.Wait(1.5f);
        ctx.Check(!TutorialTips.IsShowing && !TutorialTips.HasSeen("interrupts"),
                  "no interrupt known: no interrupts tip", TutorialTips.CurrentTipId ?? "no tip");

        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        // Clears the rewards and level-ups so the lesson starts from the map with a fresh fight.
        yield return FinishVictory(ctx);
    }

    static IEnumerator Lesson(HarnessContext ctx)
    {
        var soldier = ExpeditionState.Instance.party.PartyMembers[0];
        foreach (string a in new[] { "bash", "breath_taker" })
            soldier.AllKnownActions.Remove(a);
        // Learned after the control fight, so the same party now has the interrupt the tip waits
        // for.
        soldier.LearnActive(Interrupt);

        yield return HarnessFlows.EnterFormation(ctx, "soldier_butterfly_bunny");
        if (!ctx.Passed) yield break;
        var bc = BattleController.Instance;
        var commands = BattleView.Instance.CommandMenuRoot.GetComponent<CommandMenu>();

        // ---- Defend through the party turns until the tip comes up. ----
        for (int turn = 1; turn <= 6 && TutorialTips.CurrentTipId != "interrupts"; turn++)
        {
            // Wakes on either the tip or a party turn, because the tip can come up at the start of
            // a party turn before any command is taken.
            yield return ctx.WaitUntil(() => TutorialTips.CurrentTipId == "interrupts" || HarnessFlows.IsPlayerTurn(),
                                       120f, $"party turn {turn}, or the lesson's tip");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(1.2f);
            // Skips Defend when a tip is up or it isn't the party's turn; pressing Confirm then
            // would page the tip or act out of turn.
            if (TutorialTips.IsShowing || !HarnessFlows.IsPlayerTurn()) continue;
            // Logs whether a spell was charging, to tell a missing tip from a fight where no enemy
            // cast.
            ctx.Log($"turn {turn}: no tip ({(bc.enemyUnits.Any(InterruptLesson.IsCastingSpell) ? "a spell is charging" : "no spell charging")})");
            yield return Defend(ctx, commands);
        }
        yield return ctx.WaitUntil(() => TutorialTips.CurrentTipId == "interrupts", 5f, "the interrupts tip comes up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        // ---- The tip: the problem, Pummel, the bars.
        var acting = bc.currentUnit;
        var casters = bc.enemyUnits.Where(InterruptLesson.IsCastingSpell).ToList();
        ctx.Check(casters.Count > 0 && acting != null && !acting.IsEnemy,
                  "it came up on a party turn with a spell charging",
                  string.Join(", ", casters.Select(BattleLog.Name)));
        // Empty rather than null, so the Contains checks fail with a message instead of throwing.
        var text = TutorialTipPopup.CurrentText ?? "";
        ctx.Check(casters.Any(c => text.Contains(c.UnitName) && text.Contains(c.PendingCharge.GetDisplayName())),
                  "the tip names a caster and the spell it's charging", text.Replace("\n", " | "));

        // The Spell's pink wraps at the tip, and the Skills' white as well.
        string spellHex = ColorUtility.ToHtmlStringRGB(MasterSettings.Instance.colorSettings.spellTextColor);
        // Checks the rich-text markup: the spell colour wraps a mark tag, and both the Spell and
        // Skill words end in a closed mark.
        ctx.Check(text.Contains($"<color=#{spellHex}><mark=") && text.Contains("Spell</mark>") && text.Contains("Skill</mark>"),
                  "Spell words in pink and Skill words in white, on a bar's tint", text.Replace("\n", " | "));
        ctx.Check(TutorialTipPopup.ArrowCount > 0, "its arrow points at the pink bars", $"{TutorialTipPopup.ArrowCount} arrows");

        yield return ctx.Screenshot("lesson_tip_p1");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.4f);
        ctx.Check((TutorialTipPopup.CurrentText ?? "").Contains("Pummel"),
                  "page 2 names Pummel", TutorialTipPopup.CurrentText);
        yield return ctx.Screenshot("lesson_tip_p2");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.4f);
        yield return ctx.Screenshot("lesson_tip_p3");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // The third Confirm is GOT IT on the last page; the steps after it assume the tip has
        // closed.
        yield return ctx.WaitUntil(() => !TutorialTips.IsShowing, 3f, "GOT IT closes the tip");
        if (!ctx.Passed) yield break;

        yield return ctx.Wait(0.6f); // the lesson's guides settle on their way in

        // ---- The commands: everything but ABILITY is greyed, the cursor
        //      waits on it, and the arrow points at it. ------------------
        ctx.Check(InterruptLesson.Locks && bc.currentUnit == acting, "the lesson holds the turn");
        var buttons = commands.GetComponentsInChildren<CommandButton>(true)
                              .Where(b => b.gameObject.activeInHierarchy).ToList();
        // Exactly ABILITY is interactable; any other enabled command, or ABILITY greyed, fails.
        ctx.Check(buttons.All(b => b.GetComponent<Button>().interactable == (b.commandId == "ability")),
                  "every command but ABILITY is greyed", string.Join(", ", buttons.Select(
                      b => $"{b.commandId}:{b.GetComponent<Button>().interactable}")));
        ctx.Check(HoveredCommand() == "ability", "the cursor waits on ABILITY", HoveredCommand() ?? "nothing");
        ctx.Check(LessonGuide.ArrowCount > 0 && (LessonGuide.CurrentTarget ?? "").StartsWith("command_ability"),
                  "an arrow points at ABILITY", $"{LessonGuide.ArrowCount} on {LessonGuide.CurrentTarget}");
        var hint = InfoBoxController.Instance?.CurrentMessage ?? "";
        ctx.Check(hint.Contains("Interrupt") && casters.Any(c => hint.Contains(c.UnitName)),
                  "the info box says what to do", hint);
        yield return ctx.Screenshot("lesson_commands");

        // Focusing another command shows its hover text and moves nothing.
        commands.FocusCommandButton("defend");
        yield return ctx.Wait(0.2f);
        var defendHint = InfoBoxController.Instance?.CurrentMessage ?? "";
        ctx.Check(defendHint.Contains("first"), "Defend's hover says to interrupt first", defendHint);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.6f);
        // Same unit, no targeting and still locked shows the press did nothing.
        ctx.Check(HarnessFlows.IsPlayerTurn() && bc.currentUnit == acting
                      && !bc.IsTargetSelecting && InterruptLesson.Locks,
                  "Defend is refused: still the same turn, still held");

        // ---- The list: only Pummel is open, the cursor starts on it, and
        //      the arrow points at its row. -------------------------------
        yield return OpenList(ctx, commands);
        if (!ctx.Passed) yield break;
        var rows = BattleView.Instance.CommandListMenuRoot.GetComponentsInChildren<BattleAbilityListMenuEntry>().ToList();
        // Every row can be cast exactly when it is Pummel; a null action counts as not Pummel.
        ctx.Check(rows.All(r => r.CanCast == (r.actionInstance?.Id == Interrupt)),
                  "in the list only Pummel can be picked",
                  string.Join(", ", rows.Select(r => $"{r.actionInstance?.Id}:{r.CanCast}")));
        ctx.Check(HoveredRow() == Interrupt, "the cursor starts on Pummel", HoveredRow() ?? "nothing");
        ctx.Check(LessonGuide.ArrowCount > 0 && (LessonGuide.CurrentTarget ?? "").StartsWith("interrupt_rows"),
                  "an arrow points at Pummel's row", $"{LessonGuide.ArrowCount} on {LessonGuide.CurrentTarget}");
        // The abilities tip would normally show when the list opens; the lesson must hold it back.
        yield return ctx.Wait(1.0f); // the abilities tip waits for the lesson
        ctx.Check(!TutorialTips.IsShowing, "the abilities tip waits out the lesson", TutorialTips.CurrentTipId ?? "no tip");
        yield return ctx.Screenshot("lesson_list");

        // ---- Pick Pummel, aim at a caster. ------------------------------
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f, "Pummel asks for a target");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.4f);
        // Collects every living unit where being a valid target and charging a Spell disagree, so
        // it catches both a caster that can't be aimed at and a non-caster that can.
        var valid = bc.Roster.Where(u => u.IsAlive() && bc.IsValidHoverTarget(u, bc.currentAction.Targeting)
                                         != InterruptLesson.IsCastingSpell(u)).ToList();
        ctx.Check(valid.Count == 0, "only enemies charging a spell can be aimed at",
                  string.Join(", ", valid.Select(BattleLog.Name)));
        // The cursor starts on the caster the tip named, and the arrows point
        // at the casters.
        var hovered = HoveredUnit();
        // Uses the tip text captured before paging, so the hovered caster must be the one page 1
        // named.
        ctx.Check(hovered != null && hovered == InterruptLesson.NamedCaster && text.Contains(hovered.UnitName),
                  "the cursor starts on the caster the tip named", hovered != null ? hovered.UnitName : "nothing");
        ctx.Check(LessonGuide.ArrowCount > 0 && (LessonGuide.CurrentTarget ?? "").StartsWith("spell_casters"),
                  "arrows point at the casters", $"{LessonGuide.ArrowCount} on {LessonGuide.CurrentTarget}");
        yield return ctx.Screenshot("lesson_targets");

        // ---- Cancel steps back; the lesson still holds. -----------------
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.6f);
        ctx.Check(!bc.IsTargetSelecting && HarnessFlows.IsPlayerTurn() && InterruptLesson.Locks
                      && bc.currentUnit == acting,
                  "Cancel steps back to the commands, still held");

        // ---- Pummel again: the hit lands, the spell's bar breaks. -------
        yield return OpenList(ctx, commands);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f, "Pummel asks for a target again");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.4f);
        hovered = HoveredUnit();
        // Read before confirming, because a landed interrupt clears the pending charge and the
        // follow-up text is checked against this name.
        string charge = hovered?.PendingCharge?.GetDisplayName() ?? "?";
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // The lesson letting go marks Pummel as resolved; the cancelled spell is checked only
        // after that.
        yield return ctx.WaitUntil(() => !InterruptLesson.Active, 10f, "Pummel lands and the lesson lets go");
        if (!ctx.Passed) yield break;
        ctx.Check(hovered != null && !InterruptLesson.IsCastingSpell(hovered),
                  "the caster's spell is cancelled", hovered != null ? BattleLog.Name(hovered) : "nothing");
        ctx.Check(TutorialTips.HasSeen("interrupts"), "the lesson counts as done");

        yield return ctx.WaitUntil(() => TutorialTips.CurrentTipId == "interrupt_done",
                                   20f, "the interrupt_done tip comes up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);
        var done = TutorialTipPopup.CurrentText ?? "";
        ctx.Check(done.Contains("Interrupted") && done.Contains(charge),
                  "the follow-up names the cancelled spell", done.Replace("\n", " | "));
        yield return ctx.Screenshot("lesson_done");
        yield return PageThrough(ctx, "interrupt_done");
        if (!ctx.Passed) yield break;

        yield return ctx.Wait(0.8f);
        // The abilities tip may already be up; if not, the next ABILITY press on a free party turn
        // should bring it.
        if (TutorialTips.CurrentTipId != "abilities")
        {
            yield return ctx.WaitUntil(() => HarnessFlows.IsPlayerTurn() && !TutorialTips.IsShowing,
                                       30f, "a party turn after the lesson");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.5f);
            buttons = commands.GetComponentsInChildren<CommandButton>(true)
                              .Where(b => b.gameObject.activeInHierarchy).ToList();
            // Stall is left out because it may be greyed for reasons other than the lesson.
            ctx.Check(buttons.All(b => b.GetComponent<Button>().interactable || b.commandId == "stall"),
                      "the commands are back", string.Join(", ", buttons.Select(
                          b => $"{b.commandId}:{b.GetComponent<Button>().interactable}")));
            ctx.Check(LessonGuide.ArrowCount == 0, "no lesson arrows left");
            yield return ctx.Screenshot("after_lesson");

            // The tip that was holding its tongue comes up with the next ABILITY.
            yield return OpenList(ctx, commands);
        }
        yield return ctx.WaitUntil(() => TutorialTips.CurrentTipId == "abilities",
                                   10f, "the abilities tip the lesson held off comes up after it");
        if (!ctx.Passed) yield break;
        yield return PageThrough(ctx, "abilities");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.4f);
        // The list may still be open from the press that brought up the abilities tip; Cancel
        // closes it before the fight is finished.
        if (InterruptLesson.ListOpen())
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.4f);
        }
        // Leaves the cursor on ATTACK for WinFight.
        commands.FocusCommandButton("attack");
        yield return ctx.Wait(0.2f);

        yield return HarnessFlows.WinFight(ctx);
    }

    /// <summary>
    /// Clicking GOT IT once per page, until the given tip has closed.
    /// </summary>
    static IEnumerator PageThrough(HarnessContext ctx, string id)
    {
        // Up to six Confirms; the loop stops as soon as the tip closes or changes, so a short tip
        // uses fewer.
        for (int page = 0; page < 6 && TutorialTips.CurrentTipId == id; page++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.4f);
        }
        yield return ctx.WaitUntil(() => TutorialTips.CurrentTipId != id, 3f,
                                   $"paging through '{id}' closes it");
    }

    /// <summary>Defends with the acting unit and waits for its turn to pass.</summary>
    static IEnumerator Defend(HarnessContext ctx, CommandMenu commands)
    {
        var bc = BattleController.Instance;
        var acting = bc.currentUnit;
        commands.FocusCommandButton("defend");
        yield return ctx.Wait(0.15f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // The last argument is false, which here looks to make a timeout non-fatal; a Defend that
        // doesn't end the turn shouldn't fail the whole run.
        yield return ctx.WaitUntil(() => !HarnessFlows.IsPlayerTurn() || bc.currentUnit != acting,
                                   10f, "Defend ends the turn", false);
    }

    /// <summary>Focuses ABILITY and opens the list.</summary>
    static IEnumerator OpenList(HarnessContext ctx, CommandMenu commands)
    {
        commands.FocusCommandButton("ability");
        yield return ctx.Wait(0.2f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(InterruptLesson.ListOpen, 5f, "ABILITY opens the list");
        // Lets the rows and the cursor settle before anything reads them.
        yield return ctx.Wait(0.5f);
    }

    static string HoveredCommand() =>
        (BattleCursorNavigator.Instance?.CurrentHover as CommandButton)?.commandId;

    static string HoveredRow() =>
        (BattleCursorNavigator.Instance?.CurrentHover as BattleAbilityListMenuEntry)?.actionInstance?.Id;

    static BattleUnit HoveredUnit() =>
        (BattleCursorNavigator.Instance?.CurrentHover as BattleUnitViewBase)?.Unit;

    /// <summary>
    /// From the rewards to the map: the rewards, the level-up panels, then
    /// the world. The level-up panels are closed through their own calls.
    /// </summary>
    static IEnumerator FinishVictory(HarnessContext ctx)
    {
        yield return ctx.WaitUntil(() => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
                                   30f, "the rewards come up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1.0f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        // Captured once; the loop stops as soon as the controller goes away or the victory flow
        // ends.
        var menu = BattleController.Instance != null ? BattleController.Instance.fieldMenu : null;
        // At most 24 one-second steps through the rewards and level-ups.
        for (int i = 0; i < 24; i++)
        {
            yield return ctx.Wait(1f);
            if (BattleController.Instance == null || menu == null || !menu.isActiveAndEnabled || !menu.IsVictoryFlowActive)
                break;
            if (menu.IsLevelUpPanelActive)
            {
                var entry = menu.GetSelectedEntry();
                // Zeroes the unspent points before confirming the panel, so it can close without
                // stats being spent by hand.
                if (entry?.partyMember != null) entry.partyMember.UnspentStatPoints = 0;
                menu.OnAllStatsPutIn();
                continue;
            }
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        }
        yield return ctx.WaitUntil(() => BattleController.Instance == null && HarnessFlows.MapReady()
                                         && !Map.MapPlayerTracker.Instance.Locked,
                                   30f, "back on the map");
        yield return ctx.Wait(0.5f);
    }
}
