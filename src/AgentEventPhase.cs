/*
 * Lets the agent answer the event screen. Probe reports Inactive while the screen is hidden,
 * Settling while the map peek is open, input is off or no entries exist, and Ready otherwise. The
 * screen's private entries and flavor text are read through AgentReflect. BuildChoice is public
 * and takes the choose callback as a parameter; here each option clicks the on-screen row whose
 * Index matches the entry's position.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

// The event screen (EventScreenController).
public sealed class AgentEventPhase : AgentPhase
{
    /// <summary>
    /// Set by Probe on every path except Inactive and read back through Waiting, so an Inactive
    /// probe leaves the previous reason in place.
    /// </summary>
    private string waiting;

    public override string Name => "event";

    private static EventScreenController Screen => EventScreenController.Instance;

    public override AgentPhase.State Probe()
    {
        EventScreenController screen = Screen;
        if (screen == null || !screen.IsShowing) return AgentPhase.State.Inactive;
        if (screen.IsMapOpen) { waiting = "the map peek is open"; return AgentPhase.State.Settling; }
        // Set before the Ready check. When input is on but the list is empty, the reason is "no
        // options yet"; on Ready the text is still set but nothing is pending.
        waiting = screen.IsTakingInput ? "no options yet" : "not taking input yet";
        return screen.IsTakingInput && Entries(screen).Count > 0 ? AgentPhase.State.Ready : AgentPhase.State.Settling;
    }

    public override string Waiting => waiting;

    // The screen's current choice entries.
    private static List<EventScreenController.ChoiceEntryData> Entries(EventScreenController screen)
    {
        // A missing or null field yields an empty list, so callers can count and loop without null
        // checks.
        return AgentReflect.Field<List<EventScreenController.ChoiceEntryData>>(screen, "currentEntries")
            ?? new List<EventScreenController.ChoiceEntryData>();
    }

    private static string Flavor(EventScreenController screen)
    {
        return AgentReflect.Field<TMPro.TextMeshProUGUI>(screen, "flavorText")?.text;
    }

    // Event id, option labels and the length of the flavor text.
    public override string Signature
    {
        get
        {
            EventScreenController screen = Screen;
            // A null flavor appends nothing after the last bar. Example: id "x", labels A and B
            // and 12 flavor characters give "x|A/B|12".
            return screen.CurrentEventId + "|" + string.Join("/", Entries(screen).Select(e => e.Label)) + "|" + Flavor(screen)?.Length;
        }
    }

    public override void Build(AgentDecision d)
    {
        EventScreenController screen = Screen;
        BuildChoice(d, screen.CurrentEventId, Flavor(screen), Entries(screen),
            (index, label, r) => Choose(screen, index, label, r));
    }

    // One choice point over the event's options.
    public static void BuildChoice(AgentDecision d, string id, string text,
        List<EventScreenController.ChoiceEntryData> entries,
        System.Func<int, string, AgentApplyResult, IEnumerator> choose)
    {
        // A null or empty id skips the database lookup, and the header below then prints the id
        // itself.
        EventJson ev = string.IsNullOrEmpty(id) ? null : GameDatabase.Instance.GetEvent(id)?.Json;
        AgentCommands.AppendRun(d);
        d.Body.Append("Event: ").Append(ev?.displayName ?? id).Append('\n');
        string flavor = AgentLog.Plain(text);
        if (!string.IsNullOrEmpty(flavor)) d.Body.Append(flavor).Append('\n');
        d.State["event"] = id;
        d.Prompt = "Choose:";
        for (int i = 0; i < entries.Count; i++)
        {
            EventScreenController.ChoiceEntryData entry = entries[i];
            // Copied so each lambda keeps its own position rather than the shared loop variable;
            // Choose matches this position against EventOptionEntry.Index.
            int index = i;
            d.Add(AgentDescribe.Plain(entry.Label), r => choose(index, entry.Label, r), Detail(entry), data: EntryData(entry));
        }

        AgentCommands.AddInfoCommands(d);
    }

    private static string Detail(EventScreenController.ChoiceEntryData e)
    {
        List<string> parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(e.Description)) parts.Add(AgentDescribe.Plain(e.Description));
        if (e.Unit != null)
        {
            // A party member gets the full member line, with the third argument true when its
            // index is at or past FieldedPartySize; a unit outside the party gets a short name,
            // job and level line.
            int i = AgentParty.Members.IndexOf(e.Unit);
            parts.Add(i >= 0 ? AgentDescribe.MemberLine(e.Unit, i, i >= ExpeditionState.Instance.FieldedPartySize)
                : $"{e.Unit.Name} ({AgentDescribe.JobName(e.Unit)}, Lv{e.Unit.Level})");
        }
        if (!string.IsNullOrEmpty(e.JobId)) parts.Add("job: " + (GameDatabase.Instance.GetJob(e.JobId)?.displayName ?? e.JobId));
        if (!string.IsNullOrEmpty(e.SigilId))
        {
            PassiveHeader passive = GameDatabase.Instance.GetPassive(e.SigilId);
            // A sigil id known as a passive is described as one; otherwise it is looked up as an
            // action and described for SigilLearner.
            parts.Add(passive != null ? "sigil " + AgentDescribe.PassiveText(new PassiveInstance { passiveId = e.SigilId })
                : "sigil " + AgentDescribe.AbilityText(GameDatabase.Instance.GetAction(e.SigilId), e.SigilLearner));
        }
        if (e.ItemIds != null) foreach (string itemId in e.ItemIds) parts.Add(AgentDescribe.ItemText(itemId));
        // With no parts the option carries null detail rather than an empty string.
        return parts.Count == 0 ? null : string.Join("; ", parts);
    }

    private static JObject EntryData(EventScreenController.ChoiceEntryData e)
    {
        JObject d = new JObject();
        if (e.Unit != null) d["unit"] = e.Unit.Name;
        if (!string.IsNullOrEmpty(e.SigilId)) d["sigil"] = e.SigilId;
        if (e.SigilLearner != null) d["learner"] = e.SigilLearner.Name;
        if (!string.IsNullOrEmpty(e.JobId)) d["job"] = e.JobId;
        if (e.ItemIds != null && e.ItemIds.Count > 0) d["items"] = new JArray(e.ItemIds);
        // An empty object becomes null, so options with no unit, sigil, learner, job or items
        // carry no data.
        return d.Count > 0 ? d : null;
    }

    // Clicks the option's row button on screen.
    private static IEnumerator Choose(EventScreenController screen, int index, string label, AgentApplyResult r)
    {
        // Inactive rows are skipped, so a hidden row counts as missing and the failure message
        // gives a 1-based row number.
        EventOptionEntry row = screen.GetComponentsInChildren<EventOptionEntry>(false)
            .FirstOrDefault(x => x.Index == index);
        if (row == null || row.Button == null) { r.Fail($"option row {index + 1} isn't on screen"); yield break; }

        AgentLog.Note("Chose \"" + AgentDescribe.Plain(label) + "\"");
        row.Button.onClick.Invoke();
        yield break;
    }
}
