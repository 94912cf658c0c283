/*
 * Gathers the present run's state into one object that story lines are chosen by and filled from.
 * ForRun builds the base from the expedition, profile and run history. About and Facing then
 * narrow it to a party member and an enemy, each appending to Key and adding tokens to Values.
 * Matches tests a line's when conditions against the fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// Everything the present run says at the moment a story has to be chosen.
public sealed partial class StoryContext
{
    /// <summary>
    /// Maps token names to text for filling lines; keys include dotted names such as last.leader or
    /// race.&lt;id&gt;, and a key missing here is simply unset.
    /// </summary>
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
    /// <summary>
    /// Starts empty; About and Facing each append a bar and then the member name or enemy id, so
    /// the key differs for each member and foe.
    /// </summary>
    public string Key = string.Empty;
    public int Act = 1;
    /// <summary>
    /// Zero when there is no expedition; NearLastFall treats zero as no place and never matches it.
    /// </summary>
    public int Floor;
    public string Formation;
    public readonly HashSet<string> Enemies = new HashSet<string>();
    public bool Boss;
    public bool Elite;
    public PartyMember Member;
    public bool CloseCall;
    public bool Flawless;
    public int PartySize;

    /// Stores a value for a token; an empty token or value is left unset.
    public void Set(string token, string value)
    {
        if (!string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(value)) Values[token] = value;
    }

    /// <summary>
    /// A null condition set passes; otherwise every condition must hold, so the first one that
    /// fails rejects the line.
    /// </summary>
    public bool Matches(Dictionary<string, JToken> when, string lineId)
    {
        if (when == null) return true;
        foreach (var pair in when)
            if (!Holds(pair.Key, pair.Value, lineId)) return false;
        return true;
    }

    /// One `when` condition against this moment. An unknown key warns once and never holds, so
    /// the line is cut until the game knows the word.
    bool Holds(string key, JToken value, string lineId)
    {
        var expedition = ExpeditionState.Instance;
        var last = RunHistory.Last;
        // Every case returns false on a null value rather than throwing, either through its own
        // null check or through AnyInt, AnyString and Strings.
        switch (key)
        {
            case "act": return AnyInt(value, Act);
            case "actAtLeast": return value != null && Act >= value.Value<int>();
            case "formation": return AnyString(value, Formation);
            // Passes when any listed id is among the fight's enemies, so a two-id list holds if
            // either is present; an empty list never holds.
            case "enemy": return Strings(value).Any(Enemies.Contains);
            case "boss": return value != null && value.Value<bool>() == Boss;
            case "elite": return value != null && value.Value<bool>() == Elite;
            case "closeCall": return value != null && value.Value<bool>() == CloseCall;
            case "flawless": return value != null && value.Value<bool>() == Flawless;
            case "partySize": return AnyInt(value, PartySize);
            case "partySizeAtLeast": return value != null && PartySize >= value.Value<int>();
            case "personality": return AnyString(value, Member?.Personality?.passiveId);
            case "race": return Member != null && AnyString(value, PartyRaces.Of(Member)?.id);
            // Compares by reference with the first member of the expedition's party, so a null
            // Member or an empty party counts as not leading.
            case "leader":
                // Whether the member the line is about leads the party.
                bool leads = Member != null && Member == expedition?.party?.PartyMembers?.FirstOrDefault();
                return value != null && value.Value<bool>() == leads;
            case "ascensionAtLeast": return value != null && (expedition?.AscensionLevel ?? 0) >= value.Value<int>();
            case "historyAtLeast": return value != null && RunHistory.Finished().Count() >= value.Value<int>();
            case "lastResult": return AnyString(value, last?.result);
            case "lastEndedAct": return last != null && AnyInt(value, last.act);
            case "lastKilledBy": return AnyString(value, last?.killedByEnemy);
            case "nearLastFall": return value != null && value.Value<bool>() == NearLastFall();
            default:
                Story.Warn("when:" + key, "[Story] Line '" + lineId + "' tests unknown condition '" + key + "'");
                return false;
        }
    }

    /// True when the last lost run's fall happened exactly where this place
    /// stands - stepping onto the ground you just fell from.
    public bool NearLastFall()
    {
        var last = RunHistory.Last;
        // For example, a last run lost on floor 5 with the party now on floor 5 gives true; a won
        // or abandoned last run, or a Floor of 0, gives false.
        return last != null && last.result == "lost" && Floor > 0 && last.floor == Floor;
    }

    static IEnumerable<string> Strings(JToken value)
    {
        if (value == null) return Enumerable.Empty<string>();
        // A condition value may be a single string or an array of strings; both become a sequence
        // to compare against.
        return value.Type == JTokenType.Array ? value.Values<string>() : new[] { value.Value<string>() };
    }

    static bool AnyString(JToken value, string actual)
    {
        // A null or empty actual value never matches, whatever the condition lists.
        return !string.IsNullOrEmpty(actual) && Strings(value).Any(s => s == actual);
    }

    static bool AnyInt(JToken value, int actual)
    {
        if (value == null) return false;
        return value.Type == JTokenType.Array ? value.Values<int>().Contains(actual) : value.Value<int>() == actual;
    }

    public static StoryContext ForRun()
    {
        var context = new StoryContext();
        var expedition = ExpeditionState.Instance;
        int act = expedition != null ? Mathf.Max(1, expedition.CurrentAct) : 1;
        context.Act = act;
        context.Floor = expedition != null ? expedition.currentFloorNumber : 0;

        // Run counts, so a line can speak of how many runs came before.
        int runs = Mathf.Max(1, ProfileService.RunsPlayed);
        // RunsPlayed is clamped to at least 1, so runNumber is 1 on a fresh profile; runsBefore
        // appears only from the second run, and runsWon only after a win.
        context.Set("runNumber", runs.ToString());
        context.Set("runOrdinal", StoryText.Ordinal(runs));
        if (runs > 1) context.Set("runsBefore", StoryText.Cardinal(runs - 1));
        if (ProfileService.RunsWon > 0)
            context.Set("runsWon", StoryText.Cardinal(ProfileService.RunsWon));
        context.Set("act", act.ToString());
        // Set skips null results, so a token whose lookup fails stays absent rather than blank.
        context.Set("actName", Story.ActInfo(act)?.name);
        context.Set("floor", context.Floor.ToString());
        context.Set("place", Place(act, ProgressMath.GetCurrentMapLayer(expedition?.currentSlayMap)));
        context.Set("friend", Story.TheFriend?.name);

        // Null members are dropped before counting, so PartySize and the leader tokens reflect
        // only real members.
        var party = expedition?.party?.PartyMembers?.Where(m => m != null).ToList() ?? new List<PartyMember>();
        context.PartySize = party.Count;
        if (party.Count > 0)
        {
            context.Set("leader", party[0].Name);
            context.Set("leaderFull", Epithets.FullName(party[0]));
        }
        context.Set("party", StoryText.List(party.Select(m => m.Name).ToList()));

        // The first member of each race and personality, so a line can name them.
        foreach (var member in party)
        {
            var race = PartyRaces.Of(member)?.id;
            // The containment check keeps the first member found; a later member of the same race
            // or personality does not overwrite it.
            if (race != null && !context.Values.ContainsKey("race." + race))
                context.Set("race." + race, member.Name);
            var personality = member.Personality?.passiveId;
            if (personality != null && !context.Values.ContainsKey("personality." + personality))
                context.Set("personality." + personality, member.Name);
        }

        AddRun(context, "last", RunHistory.Last);
        AddRun(context, "lastWon", RunHistory.LastWon);
        // The here token exists only when the party stands on the floor where the last lost run
        // ended.
        if (context.NearLastFall()) context.Set("here", "here");
        return context;
    }

    public StoryContext About(PartyMember member)
    {
        // Member is replaced even by null, after which member-based conditions fail; Key and
        // tokens change only for a real member.
        Member = member;
        if (member == null) return this;
        Key = Key + "|" + member.Name;
        Set("name", member.Name);
        Set("fullName", Epithets.FullName(member));
        var epithet = Epithets.Shown(member, false);
        Set("epithet", epithet?.text);
        if (epithet != null) Set("titled", member.Name + epithet.Suffix);
        // A person's species, as plain words - so a line can speak of a
        // vespera or an ark child by name without carrying the capital.
        Set("species", PartyRaces.Of(member)?.name?.ToLowerInvariant());
        return this;
    }

    public StoryContext Facing(string enemyId)
    {
        if (string.IsNullOrEmpty(enemyId)) return this;
        Key = Key + "|" + enemyId;
        var info = Story.CreatureInfo(enemyId);
        // foe prefers the creature's refer form and falls back to its name; an unknown creature
        // leaves all three unset but still extends Key.
        Set("foe", info?.refer ?? info?.name);
        Set("foeName", info?.name);
        Set("foeLatin", info?.latin);
        return this;
    }

    static void AddRun(StoryContext ctx, string prefix, RunRecord run)
    {
        if (run == null) return;
        ctx.Set(prefix + ".number", run.number.ToString());
        ctx.Set(prefix + ".ordinal", StoryText.Ordinal(run.number));
        var members = (run.party ?? new List<MemberRecord>()).Where(m => m != null && !string.IsNullOrEmpty(m.name)).ToList();
        // A member flagged as leader wins; otherwise the first named member stands in.
        var leader = members.FirstOrDefault(m => m.leader) ?? members.FirstOrDefault();
        if (leader != null)
        {
            ctx.Set(prefix + ".leader", FullName(leader));
            ctx.Set(prefix + ".leaderName", leader.name);
        }
        ctx.Set(prefix + ".party", StoryText.List(members.Select(m => m.name).ToList()));
        // Sorting by fall floor, then non-leaders before the leader, and taking the last picks
        // whoever fell deepest, preferring the leader on a tie: falls on floors 3, 5 and 5
        // (leader) give the leader.
        var fallen = members.Where(m => m.falls > 0)
            .OrderBy(m => m.fellFloor).ThenBy(m => m.leader ? 1 : 0).LastOrDefault();
        if (fallen != null)
        {
            ctx.Set(prefix + ".fallen", FullName(fallen));
            ctx.Set(prefix + ".fallenName", fallen.name);
        }
        var foe = Story.CreatureInfo(run.killedByEnemy);
        ctx.Set(prefix + ".killer", foe?.refer ?? foe?.name);
        ctx.Set(prefix + ".actName", Story.ActInfo(run.act)?.name);
        ctx.Set(prefix + ".place", Place(run.act, run.mapLayer));
        // Only the three known results pass through; any other value leaves the token unset.
        ctx.Set(prefix + ".result", run.result == "won" ? "won" : run.result == "lost" ? "lost" : run.result == "abandoned" ? "abandoned" : null);
    }

    public static string Place(int act, int mapLayer)
    {
        var info = Story.ActInfo(act);
        // Without act info the result is null; without a place template, or with a negative layer,
        // it falls back to the act name.
        if (info == null || string.IsNullOrEmpty(info.place) || mapLayer < 0) return info?.name;
        // The layer is zero-based, so layer 0 fills {nth} with the ordinal of 1.
        return info.place.Replace("{nth}", StoryText.Ordinal(mapLayer + 1));
    }

    static string FullName(MemberRecord member)
    {
        var epithet = Epithets.Get(member.shownEpithet);
        return epithet != null ? member.name + epithet.Suffix : member.name;
    }
}
