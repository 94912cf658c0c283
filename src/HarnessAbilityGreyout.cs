/*
 * Runs a coroutine scenario on the battle command menu's ABILITY entry. It starts a seeded run and
 * strips the first party member of every action the action screen would show. It then adds a
 * wizard who knows Fireball and enters the first battle. Up to MaxTurns player turns follow, and
 * three flags record which cases have been checked. On the starter's first turn, ABILITY must be
 * grey and Confirm must only buzz. On the wizard's first turn, it must open a list holding
 * Fireball. A wizard turn after both must show ABILITY normal again. Every turn ends with DEF.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// ABILITY on the battle command menu greys out — label and button — when
// the acting character knows nothing worth listing, and stays usable for
// one who does. The first party member forgets everything listable; a new
// wizard learns Fireball. On the starter's turn ABILITY must buzz and hold
// its place; on the wizard's it must open the list, also after a greyed turn.
public static class HarnessAbilityGreyout
{
    const string Seed = "harness-seed-1";
    /// <summary>
    /// Bounds the loop, so a character who never gets a turn fails the final checks instead of
    /// hanging the run.
    /// </summary>
    const int MaxTurns = 10;

    // The info box's hover line, read by reflection.
    static readonly System.Reflection.FieldInfo HoverMessage =
        typeof(InfoBoxController).GetField("hoverMessage", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Returns "nothing" when the field lookup failed or the value is null or not a string, so a
    /// failed check shows a readable value.
    /// </summary>
    static string Hover()
    {
        return HoverMessage?.GetValue(InfoBoxController.Instance) as string ?? "nothing";
    }

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        // After each flow, a failed context stops the scenario so later steps don't run on a
        // broken setup.
        if (!ctx.Passed) yield break;

        // Wipe everything the first party member would list.
        var party = ExpeditionState.Instance.party;
        var starter = party.PartyMembers[0];
        // Only entries whose Source is an ActionHeader not flagged hideFromActionScreen are
        // collected. Hidden ones stay known. The keys are copied to a list before removal so the
        // dictionary isn't changed while it is enumerated.
        var forgotten = starter.AllKnownActions
            .Where(p => p.Value.Source is ActionHeader h && !h.Json.hideFromActionScreen)
            .Select(p => p.Key).ToList();
        foreach (var id in forgotten) starter.AllKnownActions.Remove(id);
        ctx.Log(starter.Name + " forgets: " + (forgotten.Count > 0 ? string.Join(", ", forgotten) : "nothing (knew none)"));

        // The wizard joins before the battle starts so they take part in it.
        var wizard = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("wizard", null, null);
        wizard.LearnActive("fireball");
        ExpeditionState.Instance.AddPartyMember(wizard);

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var bc = BattleController.Instance;
        var view = BattleView.Instance;
        var nav = BattleCursorNavigator.Instance;
        // Passing true includes inactive buttons, so the ability and stall lookups don't depend on
        // which buttons are currently shown.
        var commands = view.CommandMenuRoot
            .GetComponent<CommandMenu>().GetComponentsInChildren<CommandButton>(true);
        var ability = commands.First(b => b.commandId == "ability");
        var abilityButton = ability.GetComponent<Button>();
        var abilityLabel = ability.GetComponentInChildren<TMP_Text>(true);
        var stallLabel = commands.First(b => b.commandId == "stall").GetComponentInChildren<TMP_Text>(true);
        // Taken from ABILITY's label as it stands on the first player turn. It is the reference
        // colour for the STALL label and for the wizard's ABILITY label.
        var normalColor = abilityLabel.color;

        // forgotDid is set on the starter's first turn, foundForgetter on the wizard's first turn,
        // and greyedReseen on a later wizard turn. The loop stops once all three are set.
        bool forgotDid = false, foundForgetter = false, greyedReseen = false;

        // Moves the cursor down until it rests on ABILITY.
        IEnumerator Leave(string who)
        {
            // Presses down at most 8 times. The check then records the hovered object's name, or
            // "nothing", as the actual value.
            for (int i = 0; i < 8 && (nav.CurrentHover as CommandButton) != ability; i++)
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
            ctx.Check((nav.CurrentHover as CommandButton) == ability,
                                   who + ": the cursor reaches ABILITY",
                                   (nav.CurrentHover as MonoBehaviour)?.gameObject.name ?? "nothing");
        }

        // Picks DEF and waits for the turn to pass.
        IEnumerator AttackAndLeave()
        {
            // The unit is captured before DEF, so the wait ends when another unit acts or no turn
            // is in progress. It times out after 10 seconds.
            var unit = bc.currentUnit;
            yield return HarnessFlows.ActivateBattleCommand(ctx, "DEF");
            yield return ctx.WaitUntil(() => bc.currentUnit != unit || !bc.isTakingTurn, 10f, unit.UnitName + " DEFs");
        }

        for (int turn = 0; turn < MaxTurns && ctx.Passed && !(forgotDid && foundForgetter && greyedReseen); turn++)
        {
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;

            var actor = bc.currentUnit as BattlePlayer;
            string who = actor.UnitName;
            // These are the ids the actor's ability list would show; they are logged every turn as
            // a trace.
            var listed = CommandListMenu.ListedAbilities(actor).Select(a => a.Id).ToList();
            ctx.Log($"turn {turn}: {who} lists [{string.Join(", ", listed)}]");

            if (actor.partyMember == starter && !forgotDid)
            {
                forgotDid = true;
                // If the wizard already had a turn, another one must follow this one.
                if (foundForgetter) greyedReseen = false;
                ctx.Check(listed.Count == 0, who + " knows no abilities in the fight", string.Join(", ", listed));
                ctx.Check(!abilityButton.interactable, who + ": ABILITY is greyed out");
                ctx.Check(abilityLabel.color == BattleAbilityListMenuEntry.GreyedOut, who + ": ABILITY's label is grey", abilityLabel.color.ToString());
                ctx.Check(stallLabel.color == normalColor, who + ": STALL's label isn't", stallLabel.color.ToString());
                yield return Leave(who);
                ctx.Check(Hover() == "Knows no abilities.", who + ": the info box says why", Hover());
                yield return ctx.Screenshot("ability_greyed");

                // t0 limits PlayedSince to sounds from this Confirm onward. The error sound must
                // play and the confirm sound must not.
                float t0 = Time.unscaledTime;
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                yield return ctx.Wait(0.4f);
                ctx.Check(!view.IsCommandListMenuShowing, who + ": Confirm on ABILITY opens nothing");
                ctx.Check(HarnessFlows.PlayedSince(t0, "ui/error")
                          && !HarnessFlows.PlayedSince(t0, "ui/confirm"),
                          who + ": Confirm buzzes instead of confirming");
                // The turn must not be used up: a turn is still in progress, the same actor acts,
                // no action is picked, and the command menu is shown.
                ctx.Check(bc.isTakingTurn && bc.currentUnit == actor && bc.currentAction == null && view.IsCommandMenuShowing,
                          who + ": still their turn with nothing picked");
                ctx.Check((nav.CurrentHover as CommandButton) == ability, who + ": the cursor stays on ABILITY");

                // Move the cursor off ABILITY for a second screenshot.
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp);
                yield return ctx.Wait(0.3f);
                yield return ctx.Screenshot("ability_greyed_cursor_off");
                yield return AttackAndLeave();
                continue;
            }

            // This can run before the starter has acted. That is why greyedReseen also needs a
            // wizard turn after the starter's.
            if (actor.partyMember == wizard && !foundForgetter)
            {
                foundForgetter = true;
                ctx.Check(listed.Contains("fireball"), who + " lists Fireball", string.Join(", ", listed));
                ctx.Check(abilityButton.interactable, who + ": ABILITY is usable again");
                ctx.Check(abilityLabel.color == normalColor, who + ": ABILITY's label is back to normal", abilityLabel.color.ToString());
                yield return Leave(who);
                ctx.Check(Hover() == "Use an ability.", who + ": the info box reads as usual", Hover());
                yield return ctx.Screenshot("ability_usable");

                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                yield return ctx.WaitUntil(() => view.IsCommandListMenuShowing, 5f, who + ": ABILITY opens the list");
                if (!ctx.Passed) yield break;
                yield return ctx.Wait(0.5f);
                // Only entries active in the hierarchy count. An entry with no actionInstance
                // contributes a null id.
                var entries = Object.FindObjectsByType<BattleAbilityListMenuEntry>(FindObjectsSortMode.None)
                    .Where(e => e.gameObject.activeInHierarchy)
                    .Select(e => e.actionInstance?.Id).ToList();
                ctx.Check(entries.Contains("fireball"), who + ": the list shows Fireball", string.Join(", ", entries));
                // The list is closed so DEF can then be chosen from the command menu.
                yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
                yield return ctx.WaitUntil(() => !view.IsCommandListMenuShowing, 5f, who + ": Cancel closes the list");
                yield return ctx.Wait(0.3f);
                yield return AttackAndLeave();
                continue;
            }

            // This case doesn't continue; it falls through to the DEF below.
            if (actor.partyMember == wizard && foundForgetter && forgotDid)
            {
                greyedReseen = true;
                ctx.Check(abilityButton.interactable && abilityLabel.color == normalColor,
                          who + ": ABILITY is back to normal after a greyed turn", abilityLabel.color.ToString());
            }

            yield return AttackAndLeave();
        }

        // Each flag that stayed false names the turn that never came within MaxTurns.
        ctx.Check(forgotDid, "the starter got a turn");
        ctx.Check(foundForgetter, "the wizard got a turn");
        ctx.Check(greyedReseen, "the wizard got a turn after the starter's");
    }
}
