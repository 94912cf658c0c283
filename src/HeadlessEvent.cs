using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>An open event, as the headless run sees one: this holds the event's current decision
/// until the phase answers it.</summary>
public sealed class HeadlessEvent : IEventHost
{
    /// <summary>What a party-menu session on the event says: the member its stats show, the one its
    /// job switch acts on, and whether it's been shut.</summary>
    public sealed class PartySession
    {
        public PartyMember StatMember { get; }
        public PartyMember Selected { get; set; }
        /// <summary>
        /// A session opened without a stat member is a job switch.
        /// </summary>
        public bool JobSwitch => StatMember == null;
        public bool Closed { get; private set; }
        /// <summary>Spends and career moves made through the menu, so its picture is re-projected
        /// when it changes and sits still when it doesn't.</summary>
        public int Changes { get; set; }
        /// <summary>
        /// For a stat session, both members are the same member; for a job switch, StatMember is
        /// null and Selected starts as the first party member.
        /// </summary>
        public PartySession(PartyMember statMember, PartyMember selected)
        {
            StatMember = statMember;
            Selected = selected;
        }
        public void Close() => Closed = true;
    }
    private readonly Action<HeadlessEvent> closed;
    private List<EventSession.Option> options;
    private int? picked;
    private bool choiceUp;

    public EventSession Session { get; private set; }
    public string Id => Session.Header.Id;
    /// <summary>The text the event has said, resolved and with its conditions read.</summary>
    public string Text { get; private set; }
    /// <summary>The options up now, or null while none are.</summary>
    public List<EventScreenController.ChoiceEntryData> Entries { get; private set; }
    /// <summary>How many prompts the event has shown.</summary>
    public int Picks { get; private set; }
    /// <summary>A fight the event asked for.</summary>
    public string QueuedFight { get; private set; }
    /// <summary>The party menu while an event has it up, or null.</summary>
    public PartySession PartyMenu { get; private set; }

    private HeadlessEvent(Action<HeadlessEvent> closed)
    {
        this.closed = closed;
    }

    /// <summary>Opens an event on the game's own runner. Null when its id isn't shipped.</summary>
    public static HeadlessEvent Open(string eventId, Action<HeadlessEvent> closed)
    {
        var ev = new HeadlessEvent(closed);
        ev.Session = EventSession.Open(eventId, ev);
        if (ev.Session == null) return null;
        ev.Text = ev.Session.ResolveText();
        ev.options = ev.Session.ResolveOptions();
        ev.Entries = ev.options.Select(o => o.Entry).ToList();
        // The opening prompt counts as pick 1. Each later prompt raises Picks, so the phase
        // signature changes and the choice is redrawn.
        ev.Picks = 1;
        return ev;
    }

    /// <summary>Takes the options offered. Returns false when the index isn't one that's up.</summary>
    public bool Choose(int index)
    {
        if (Entries == null || index < 0 || index >= Entries.Count) return false;
        // Entries is cleared first, so the phase reads Settling until the event puts up its next
        // prompt.
        Entries = null;
        // options is non-null only for the opening options. A Lua function handler runs as a
        // coroutine and closes the event when it ends; anything else closes the event at once.
        if (options != null)
        {
            var chosen = options[index];
            options = null;
            if (chosen.OnChoose.Type == MoonSharp.Interpreter.DataType.Function)
                BattleSim.Start(LuaExecutor.Instance, Session.RunOnChoose(chosen.OnChoose, Finish));
            else
                Finish();
        }
        else if (choiceUp)
        {
            choiceUp = false;
            picked = index;
        }
        return true;
    }

    private void Finish()
    {
        closed?.Invoke(this);
    }

    public IEnumerator ShowResultTextRoutine(string text, Action<bool> done)
    {
        yield return PresentDetailedChoiceRoutine(text, new List<EventScreenController.ChoiceEntryData> { new EventScreenController.ChoiceEntryData { Label = "Continue" } }, _ => done(true));
    }

    public IEnumerator PresentDetailedChoiceRoutine(string prompt, List<EventScreenController.ChoiceEntryData> entries, Action<int> onChosen)
    {
        // An empty or null list gets a lone Continue, so the wait below can always be answered.
        if (entries == null || entries.Count == 0)
            entries = new List<EventScreenController.ChoiceEntryData> { new EventScreenController.ChoiceEntryData { Label = "Continue" } };
        if (!string.IsNullOrEmpty(prompt)) Text = prompt;
        // picked is reset before the prompt goes up, so WaitUntil never sees an earlier answer.
        picked = null;
        choiceUp = true;
        Entries = entries;
        Picks++;
        yield return new WaitUntil(() => picked.HasValue);
        onChosen?.Invoke(picked.Value);
    }

    public IEnumerator OpenStatAllocationRoutine(PartyMember member, Action<bool> done)
    {
        // With no member, done(false) is reported and no menu opens.
        if (member == null) { done(false); yield break; }
        member.RecalculateDerivedStats();
        PartyMenu = new PartySession(member, member);
        // The routine holds until the agent closes the menu.
        yield return new WaitUntil(() => PartyMenu.Closed);
        PartyMenu = null;
        done(true);
    }

    public IEnumerator OpenJobSwitchRoutine(Action<bool> done)
    {
        var member = ExpeditionState.Instance?.party?.PartyMembers?.FirstOrDefault();
        member?.RecalculateDerivedStats();
        // A null stat member makes this a job switch. The member may be null when there is no
        // party.
        PartyMenu = new PartySession(null, member);
        yield return new WaitUntil(() => PartyMenu.Closed);
        PartyMenu = null;
        done(true);
    }

    public void QueueFight(string formationId)
    {
        QueuedFight = formationId;
    }
}
