/*
 * Lets the agent pick a recruit at the camp. Probe stays Settling until the recruit screen is
 * open, the scene controller is initialized, no camp transition is running and at least one usable
 * card shows. Build turns those cards into offers for the public BuildChoice, whose accept
 * callback gets the offer's index. Here that index selects the card, and Accept logs the name and
 * calls the card menu's SelectRecruit.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

// A recruit camp (SlayRecruitScene): each shown card offers one recruit, taken through its
// menu's SelectRecruit.
public sealed class AgentRecruitPhase : AgentPhase
{
    private string waiting;

    public override string Name => "recruit";

    public override AgentPhase.State Probe()
    {
        // Only a closed recruit screen gives Inactive; every later wait returns Settling with its
        // reason stored in waiting.
        if (!ScreenHost.IsOpen(GameScreen.Recruit)) return AgentPhase.State.Inactive;
        SlayRecruitSceneController scene = Object.FindAnyObjectByType<SlayRecruitSceneController>();
        if (scene == null || !scene.IsInitialized) { waiting = "the camp is setting up"; return AgentPhase.State.Settling; }
        if (SlayRecruitSceneTransition.Instance != null && SlayRecruitSceneTransition.Instance.InTransition)
        { waiting = "the camp's transition"; return AgentPhase.State.Settling; }
        waiting = "no recruit cards yet";
        return Cards().Count > 0 ? AgentPhase.State.Ready : AgentPhase.State.Settling;
    }

    public override string Waiting => waiting;

    private static List<RecruitSlayMenuController> Cards()
    {
        // Hidden cards and cards without a menu or recruit are dropped, so indices in Build refer
        // only to cards that can be taken.
        return ScreenHost.Components<RecruitSlayMenuController>(GameScreen.Recruit)
            .Where(c => c != null && c.IsShowing && c.Menu != null && c.Menu.CurrentRecruit != null).ToList();
    }

    // The names on offer.
    public override string Signature => string.Join(",", Cards().Select(c => c.Menu.CurrentRecruit.Name));

    public override void Build(AgentDecision d)
    {
        List<RecruitSlayMenuController> cards = Cards();
        // The list is captured once, so accept indexes the same cards the offers were built from;
        // the name is read when the option runs.
        BuildChoice(d, cards.Select(c => c.Menu.CurrentRecruit).ToList(), i => Accept(cards[i], cards[i].Menu.CurrentRecruit.Name));
    }

    public static void BuildChoice(AgentDecision d, IReadOnlyList<PartyMember> offers, System.Func<int, IEnumerator> accept)
    {
        // The run summary here is the short one: the run line and the party.
        AgentCommands.AppendRun(d);
        d.Body.Append("Recruit camp. One of these joins the party (benched if the fighting slots are full; swap them in on the map).\n");
        d.Prompt = "Choose who joins:";
        for (int i = 0; i < offers.Count; i++)
        {
            PartyMember member = offers[i];
            int index = i;
            // Example: a level 3 member reads "Recruit Name (race job, Lv3)"; a null race leaves
            // that word empty.
            d.Add($"Recruit {member.Name} ({PartyRaces.Of(member)?.name} {AgentDescribe.JobName(member)}, Lv{member.Level})",
                r => accept(index),
                AgentDescribe.Plain(AgentDescribe.MemberSheet(member)),
                data: new JObject
                {
                    ["name"] = member.Name, ["job"] = member.currentJob?.jobId,
                    ["level"] = member.Level, ["jobLevel"] = member.currentJob?.jobLevel ?? 0,
                });
        }

        AgentCommands.AddInfoCommands(d);
    }

    /// <summary>
    /// Logs before selecting, so the note is written even if SelectRecruit does nothing, and
    /// finishes in the same frame.
    /// </summary>
    private static IEnumerator Accept(RecruitSlayMenuController card, string name)
    {
        AgentLog.Note("Recruited " + name);
        card.Menu.SelectRecruit();
        yield break;
    }
}
