using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// What every member of a race is — StreamingAssets/Data/races.json:
/// { &lt;raceId&gt;: { name, description, bodies: [appearance ids], stats: {…}, favoredStat,
/// passives: [passive ids] } }. The file is loaded once, lazily, on the first lookup;
/// top-level keys starting with "_" are skipped.
/// </summary>
public static class PartyRaces
{
    public sealed class Race
    {
        [JsonIgnore] public string id;
        public string name;
        public string description;

        /// Starting-stat adds applied when a party member is created (onto the member's current base values).
        public Dictionary<string, float> stats = new Dictionary<string, float>();

        /// The core stat a recruit of this race favors.
        public string favoredStat;

        /// Passives a member of this race is born with — granted like equipment passives, not learned.
        public List<string> passives = new List<string>();

        /// Appearance ids (body renders) of this race.
        public List<string> bodies = new List<string>();
    }

    /// <summary>
    /// Both maps ignore case, matching the case-blind passive and stat lookups.
    /// </summary>
    static readonly Dictionary<string, Race> byBody = new Dictionary<string, Race>(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, Race> byId = new Dictionary<string, Race>(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    static bool loaded;

    /// The race that appearance belongs to, or null for unlisted.
    public static Race Of(string appearance)
    {
        EnsureLoaded();
        // Null or empty appearance gives null without a dictionary lookup, which would throw on
        // null.
        return !string.IsNullOrEmpty(appearance) && byBody.TryGetValue(appearance, out var race) ? race : null;
    }

    public static Race Of(PartyMember member) => Of(member?.Appearance);

    public static Race Get(string raceId)
    {
        EnsureLoaded();
        return !string.IsNullOrEmpty(raceId) && byId.TryGetValue(raceId, out var race) ? race : null;
    }

    public static IEnumerable<Race> All
    {
        get
        {
            EnsureLoaded();
            return byId.Values;
        }
    }

    /// Add the race's starting stats to a member's base values (call before InitializeStats).
    public static void ApplyStartingStats(PartyMember member)
    {
        Race race = Of(member);
        if (race?.stats == null) return;
        foreach (var kvp in race.stats)
        {
            // A key that isn't a core stat is skipped — named once per race/stat.
            if (GameDatabase.Instance?.GetCoreStat(kvp.Key) == null)
            {
                WarnOnce(
                    "stat:" + race.id + ":" + kvp.Key,
                    "[PartyRaces] races.json: " + race.id + " gives \"" + kvp.Key +
                    "\", which isn't a core stat; skipped.");
                continue;
            }
            // Adds onto the current base value, so calling twice applies the stats twice.
            member.SetBaseStat(kvp.Key, member.GetBaseStat(kvp.Key) + kvp.Value);
        }
    }

    /// The race's favored core stat, or null. No race (unlisted body, races.json missing) gives
    /// null quietly; a favored stat that isn't a core stat gives null with one warning.
    public static string FavoredStat(PartyMember member)
    {
        Race race = Of(member);
        string stat = race?.favoredStat;
        if (string.IsNullOrEmpty(stat)) return null;
        if (GameDatabase.Instance?.GetCoreStat(stat) == null)
        {
            WarnOnce(
                "favored:" + race.id + ":" + stat,
                "[PartyRaces] races.json: " + race.id + " favors \"" + stat +
                "\", which isn't a core stat; its recruits spread points evenly.");
            return null;
        }
        return stat;
    }

    /// True when this member's race grants that passive.
    public static bool Grants(PartyMember member, string passiveId)
    {
        List<string> passives = Of(member)?.passives;
        if (passives == null || string.IsNullOrEmpty(passiveId)) return false;
        foreach (string id in passives)
            if (string.Equals(id, passiveId, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    internal static void WarnOnce(string key, string message)
    {
        // Keys ignore case, so one warning covers every spelling of a race and id.
        if (warned.Add(key)) Debug.LogWarning(message);
    }

    /// Install a race (bodies → race, id → race), returning the race each body mapped to
    /// before, in the shape Restore takes.
    internal static Dictionary<string, Race> Define(Race race)
    {
        EnsureLoaded();
        var previous = new Dictionary<string, Race>(StringComparer.OrdinalIgnoreCase);
        // A body already in previous keeps its last displaced race, so a list with duplicate
        // bodies restores the new race, not the original one.
        foreach (string body in race.bodies ?? new List<string>())
        {
            byBody.TryGetValue(body, out var displaced);
            previous[body] = displaced;
            byBody[body] = race;
        }
        byId[race.id] = race;
        return previous;
    }

    /// Undo Define from its returned snapshot; the id is removed only while it still maps to
    /// this race.
    internal static void Restore(Race race, Dictionary<string, Race> before)
    {
        foreach (var kvp in before)
        {
            // A null snapshot entry means the body was unmapped before, so it is removed.
            if (kvp.Value == null) byBody.Remove(kvp.Key);
            else byBody[kvp.Key] = kvp.Value;
        }
        // Reference check so a later Define of the same id is not removed by an earlier Restore.
        if (byId.TryGetValue(race.id, out var current) && ReferenceEquals(current, race))
            byId.Remove(race.id);
    }

    static void EnsureLoaded()
    {
        if (loaded) return;
        // Set before reading the file, so a missing or broken file is reported once and never
        // retried; lookups then return null.
        loaded = true;
        string path = Path.Combine(Application.dataPath, "StreamingAssets/Data/races.json");
        if (!File.Exists(path))
        {
            Debug.LogError("[PartyRaces] Missing races.json at path: " + path);
            return;
        }
        try
        {
            JObject root = JObject.Parse(File.ReadAllText(path));
            foreach (JProperty prop in root.Properties())
            {
                // Keys starting with "_" hold comments or metadata rather than races; non-object
                // values are skipped too.
                if (prop.Name.StartsWith("_") || prop.Value.Type != JTokenType.Object)
                    continue;

                Race race = prop.Value.ToObject<Race>();
                if (race == null)
                    continue;
                race.id = prop.Name;
                // Fields missing from the JSON get defaults, so later code can loop over them
                // without null checks.
                if (race.name == null)
                    race.name = prop.Name;
                if (race.stats == null)
                    race.stats = new Dictionary<string, float>();
                if (race.passives == null)
                    race.passives = new List<string>();
                if (race.bodies == null)
                    race.bodies = new List<string>();
                byId[race.id] = race;
                foreach (string body in race.bodies)
                {
                    if (string.IsNullOrEmpty(body))
                        continue;
                    if (byBody.TryGetValue(body, out Race clash) && !ReferenceEquals(clash, race))
                    {
                        Debug.LogWarning("[PartyRaces] races.json: body \"" + body + "\" is in both " + clash.id + " and " + race.id + "; " + race.id + " wins.");
                    }
                    // When two races list the same body, the later entry in the file wins.
                    byBody[body] = race;
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError("[PartyRaces] races.json: " + e.Message);
        }
    }
}
