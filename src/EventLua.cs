using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// Lua-visible view of a dungeon <see cref="EventHeader"/>: a scripted room. It exposes the event's origin
/// and the coroutine-backed choice helpers a script uses to present a decision.
/// </summary>
[MoonSharpUserData]
public class EventLua : ExpeditionLua
{
    /// <summary>
    /// Holds the offer from RollRecruit until Recruit claims it. A new roll replaces any unclaimed
    /// offer.
    /// </summary>
    private PartyMember rolledRecruit;

    /// <summary>
    /// Data id of the event header this script is bound to.
    /// </summary>
    public string id { get; }

    /// <summary>
    /// The event screen hosting this script. Null before the screen is wired up; choice calls must be
    /// resilient to that. Not exposed to Lua.
    /// </summary>
    [MoonSharpHidden] public IEventHost Host { get; set; }

    public EventLua(EventHeader header) {
        id = header.Id;
        script = header.Script;
    }
    
    /// <summary>
    /// Reads the integer for <paramref name="key"/> from the active run's persisted counters (0 when there
    /// is no active run).
    /// </summary>
    public int GetCounter(string key) {
        // With no active run every counter reads as 0, so scripts need no nil checks.
        return ExpeditionState.Instance != null ? ExpeditionState.Instance.GetCounter(key) : 0;
    }

    /// <summary>
    /// Sets the integer for <paramref name="key"/> in the active run's persisted counters.
    /// </summary>
    public void SetCounter(string key, int value) {
        ExpeditionState.Instance?.SetCounter(key, value);
    }

    /// <summary>
    /// Adds <paramref name="amount"/> to the integer for <paramref name="key"/> in the active run's
    /// persisted counters.
    /// </summary>
    public void AddCounter(string key, int amount) {
        ExpeditionState.Instance?.AddCounter(key, amount);
    }

    /// <summary>
    /// Tries to consume the counter for <paramref name="key"/>, returning whether it did.
    /// </summary>
    public bool TryConsumeCounter(string key) {
        // With no active run nothing is consumed and the result is false.
        return ExpeditionState.Instance != null && ExpeditionState.Instance.TryConsumeCounter(key);
    }

    /// <summary>
    /// Displays a result / narration panel over the event and returns when the player dismisses it.
    /// Returns true when there is no event screen.
    /// </summary>
    public DynValue ShowResultText(string text) {
        // Returning a plain true instead of a token lets the script carry on when no screen is
        // attached.
        if (Host == null) {
            Debug.LogWarning("[EventLua] ShowResultText called with no active event screen; ignoring.");
            return DynValue.NewBoolean(true);
        }

        // The script receives a resume token and waits on it until the panel is dismissed.
        return BlockBool(done => Host.ShowResultTextRoutine(text, done));
    }

    // ===== Decision-presentation UI coroutines =====
    // Each hands a completion to the event screen's routine and suspends the calling Lua coroutine until
    // the player's choice comes back.

    /// <summary>
    /// Opens a labelled button-list modal. Returns the 1-based Lua number of the chosen button, or 1 as a
    /// neutral default if there are no buttons or no event screen.
    /// </summary>
    public DynValue ChooseOption(string prompt, Table labels) {
        List<EventScreenController.ChoiceEntryData> entries = new List<EventScreenController.ChoiceEntryData>();
        if (labels != null) {
            // Every value becomes an entry, so the returned index follows the table order of the
            // labels.
            foreach (DynValue v in labels.Values) entries.Add(EventScreenController.ChoiceEntryData.FromLua(v));
        }

        if (Host == null || entries.Count == 0) {
            Debug.LogWarning("[EventLua] ChooseOption called with no active event screen or no labels; ignoring.");
            return DynValue.NewNumber(1);
        }

        // The screen reports a 0-based index. Adding 1 gives the Lua convention, so the first
        // button yields 1.
        return BlockAndReturn<int>(done => Host.PresentDetailedChoiceRoutine(prompt, entries, done),
            i => DynValue.NewNumber(i + 1));
    }

    /// <summary>
    /// Opens a party-picker modal offering every member of <paramref name="units"/>. Returns the chosen
    /// <see cref="PartyMemberLua"/>, or nil if no unit was supplied or there is no event screen.
    /// </summary>
    public DynValue ChooseUnit(string prompt, Table units) {
        List<PartyMemberLua> members = new List<PartyMemberLua>();
        List<EventScreenController.ChoiceEntryData> entries = new List<EventScreenController.ChoiceEntryData>();
        if (units != null) {
            foreach (DynValue v in units.Values) {
                // Values that are not party members are dropped from both lists together, so
                // members and entries stay aligned index for index.
                if (v.ToObject() is PartyMemberLua member) {
                    members.Add(member);
                    entries.Add(new EventScreenController.ChoiceEntryData
                        { Label = member.getName(), Unit = member.partyMember });
                }
            }
        }

        if (Host == null || members.Count == 0) {
            Debug.LogWarning("[EventLua] ChooseUnit called with no active event screen or no units; ignoring.");
            return DynValue.Nil;
        }

        return BlockAndReturn<int>(done => Host.PresentDetailedChoiceRoutine(prompt, entries, done),
            i => i >= 0 && i < members.Count ? DynValue.FromObject(script, members[i]) : DynValue.Nil);
    }

    /// <summary>
    /// Opens an item-picker modal offering each scoped item id in <paramref name="itemIds"/>. Returns the
    /// chosen 1-based index, or 1 as a neutral default if there are no items or no event screen.
    /// </summary>
    public DynValue ChooseItem(string prompt, Table itemIds) {
        List<EventScreenController.ChoiceEntryData> entries = new List<EventScreenController.ChoiceEntryData>();
        if (itemIds != null) {
            foreach (DynValue v in itemIds.Values) {
                string id = v.CastToString();
                // Empty ids are skipped, so the returned index counts only kept entries and can
                // differ from the position in itemIds.
                if (string.IsNullOrEmpty(id)) continue;
                // Unknown ids are still offered, labelled with the raw id and shown without an
                // icon.
                ItemJson item = GameDatabase.Instance != null ? GameDatabase.Instance.Get<ItemJson>(id) : null;
                entries.Add(new EventScreenController.ChoiceEntryData {
                    Label = (item != null ? item.displayName : null) ?? id,
                    IconId = item != null ? item.iconId : null,
                    ItemIds = new List<string> { id }
                });
            }
        }

        if (Host == null || entries.Count == 0) {
            Debug.LogWarning("[EventLua] ChooseItem called with no active event screen or no items; ignoring.");
            return DynValue.NewNumber(1);
        }

        return BlockAndReturn<int>(done => Host.PresentDetailedChoiceRoutine(prompt, entries, done),
            i => DynValue.NewNumber(i + 1));
    }

    /// <summary>
    /// Opens a sigil-picker modal offering each sigil data id (Action or Passive) in
    /// <paramref name="sigilIds"/>, optionally for <paramref name="learner"/>. Returns the chosen 1-based
    /// index, or 1 as a neutral default if there are no options or no event screen.
    /// </summary>
    public DynValue ChooseSigil(string prompt, Table sigilIds, PartyMemberLua learner = null) {
        List<EventScreenController.ChoiceEntryData> entries = new List<EventScreenController.ChoiceEntryData>();
        if (sigilIds != null) {
            foreach (DynValue v in sigilIds.Values) {
                string id = v.CastToString();
                if (string.IsNullOrEmpty(id)) continue;
                // An action name wins over a passive one with the same id. If neither exists, the
                // id itself is the label. Skipped empty ids shift the returned index just as in
                // ChooseItem.
                string label = GameDatabase.Instance?.GetAction(id)?.Json.displayName
                               ?? GameDatabase.Instance?.GetPassive(id)?.Json.displayName
                               ?? id;
                entries.Add(new EventScreenController.ChoiceEntryData {
                    Label = label,
                    SigilId = id,
                    SigilLearner = learner != null ? learner.partyMember : null
                });
            }
        }

        if (Host == null || entries.Count == 0) {
            Debug.LogWarning("[EventLua] ChooseSigil called with no active event screen or no sigils; ignoring.");
            return DynValue.NewNumber(1);
        }

        return BlockAndReturn<int>(done => Host.PresentDetailedChoiceRoutine(prompt, entries, done),
            i => DynValue.NewNumber(i + 1));
    }

    /// <summary>
    /// Opens the stat-allocation modal for <paramref name="unit"/>. Blocks until the modal closes; returns
    /// true when there is no event screen or no unit.
    /// </summary>
    public DynValue OpenStatAllocation(PartyMemberLua unit) {
        // A wrapper whose party member is null counts as no unit.
        if (Host == null || unit?.partyMember == null) {
            Debug.LogWarning("[EventLua] OpenStatAllocation called with no active event screen or no unit; ignoring.");
            return DynValue.NewBoolean(true);
        }

        return BlockBool(done => Host.OpenStatAllocationRoutine(unit.partyMember, done));
    }

    /// <summary>
    /// Opens the job switcher so the player can change a party member's job. Blocks until the modal
    /// closes; returns true when there is no event screen.
    /// </summary>
    public DynValue OpenJobSwitch() {
        if (Host == null) {
            Debug.LogWarning("[EventLua] OpenJobSwitch called with no active event screen; ignoring.");
            return DynValue.NewBoolean(true);
        }

        return BlockBool(done => Host.OpenJobSwitchRoutine(done));
    }

    /// <summary>
    /// Removes <paramref name="unit"/> from the active run's party. Returns false if the unit is null or
    /// there's no active run.
    /// </summary>
    public bool SacrificeUnit(PartyMemberLua unit) {
        if (unit?.partyMember == null || ExpeditionState.Instance == null) return false;
        return ExpeditionState.Instance.RemovePartyMember(unit.partyMember);
    }

    /// <summary>
    /// Sacrifices <paramref name="unit"/>, banking it for a return on a later leg. Returns false if the
    /// unit is null, there's no active run, or the run refuses to bank it.
    /// </summary>
    public bool SacrificeUnitForReturn(PartyMemberLua unit) {
        if (unit?.partyMember == null || ExpeditionState.Instance == null) return false;
        return ExpeditionState.Instance.BenchMemberForReturn(unit.partyMember);
    }

    /// <summary>
    /// Reclaims a banked member whose return is due and returns the member. Returns nil when no return is
    /// waiting or there's no active run.
    /// </summary>
    public DynValue ReclaimReturningMember() {
        if (ExpeditionState.Instance == null || !ExpeditionState.Instance.TryReclaimReturningMember(out PartyMember reclaimed))
            return DynValue.Nil;
        return DynValue.FromObject(script, new PartyMemberLua(reclaimed));
    }

    /// <summary>
    /// Queues the fight formation <paramref name="formationId"/> on the event host. Returns false (no-op) when
    /// there's no event host or the formation is unknown.
    /// </summary>
    public bool QueueFight(string formationId) {
        // The formation is checked here so an unknown id never reaches the host.
        if (Host == null || string.IsNullOrEmpty(formationId) || GameDatabase.Instance?.GetFormation(formationId) == null) {
            Debug.LogWarning($"[EventLua] QueueFight: no active event screen or unknown formation '{formationId}'; ignoring.");
            return false;
        }
        Host.QueueFight(formationId);
        return true;
    }

    /// <summary>
    /// Queues the fight formation <paramref name="formationId"/> as a duel for <paramref name="unit"/>.
    /// Returns false (no-op) when there's no event host, the formation is unknown, or
    /// <paramref name="unit"/> isn't in the party.
    /// </summary>
    public bool QueueDuel(string formationId, PartyMemberLua unit) {
        ExpeditionState run = ExpeditionState.Instance;
        // Membership is checked before the fight is queued, so a rejected duelist never leaves a
        // stray fight behind.
        if (unit?.partyMember == null || run?.party?.PartyMembers == null || !run.party.PartyMembers.Contains(unit.partyMember)) {
            Debug.LogWarning("[EventLua] QueueDuel: no duelist in the party; ignoring.");
            return false;
        }
        // When the fight cannot be queued, no duel is recorded either.
        if (!QueueFight(formationId)) return false;
        run.QueueDuel(unit.partyMember);
        return true;
    }

    /// <summary>
    /// Adds a clone of <paramref name="unit"/> to the party, optionally renamed to <paramref name="name"/>,
    /// and returns the clone (nil when there's no such unit or run). The source unit is untouched.
    /// </summary>
    public DynValue CloneIntoParty(PartyMemberLua unit, string name) {
        if (unit?.partyMember == null || ExpeditionState.Instance == null) return DynValue.Nil;
        PartyMember clone = RunSaveService.CloneMember(unit.partyMember);
        // A null or empty name keeps the name copied from the source.
        if (!string.IsNullOrEmpty(name)) clone.Name = name;
        ExpeditionState.Instance.RejoinPartyMember(clone);
        return DynValue.FromObject(script, new PartyMemberLua(clone));
    }

    // ===== Recruit-offer primitive =====

    /// <summary>
    /// True while there is an active run and no tutorial recruit is pending.
    /// </summary>
    public bool RecruitsOpen() {
        ExpeditionState run = ExpeditionState.Instance;
        // Recruiting stays closed while the tutorial still has a recruit to hand out.
        return run != null && MetaProgression.NextTutorialRecruit(run.party) == null;
    }

    /// <summary>
    /// Rolls a recruit offer without committing it, so an event can roll first and claim it later via
    /// <see cref="Recruit"/>.
    /// </summary>
    public DynValue RollRecruit() {
        if (!RecruitsOpen()) return DynValue.Nil;
        // Asks for one offer. An empty result clears any earlier pending roll.
        var offer = RecruitOffers.Generate(1);
        rolledRecruit = offer.Count > 0 ? offer[0] : null;
        // Lua gets a preview wrapper, while the stored rolledRecruit is what Recruit later
        // accepts.
        return rolledRecruit == null ? DynValue.Nil : DynValue.FromObject(script, new PartyMemberLua(RecruitOffers.Preview(rolledRecruit, null)));
    }

    /// <summary>
    /// Claims the unit from the last <see cref="RollRecruit"/>, returning false when there is no pending roll
    /// or no active run.
    /// </summary>
    public bool Recruit() {
        if (rolledRecruit == null || ExpeditionState.Instance == null) return false;
        RecruitOffers.Accept(rolledRecruit);
        // Cleared after accepting, so a second call returns false instead of recruiting twice.
        rolledRecruit = null;
        return true;
    }

    /// <summary>
    /// Puts <paramref name="unit"/> back into the active party, returning false when there is no such unit
    /// or no active run.
    /// </summary>
    public bool RejoinParty(PartyMemberLua unit) {
        if (unit?.partyMember == null || ExpeditionState.Instance == null) return false;
        ExpeditionState.Instance.RejoinPartyMember(unit.partyMember);
        return true;
    }
}
