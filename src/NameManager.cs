/*
 * Loads male and female name lists from names.json and draws names from them with the Name RNG
 * stream. Initialize sets the singleton before it reads the file, so Instance exists even when the
 * file is missing; the lists then stay empty and both getters return "???". GetUniqueName leaves
 * out names held by party members, by pending returning members and by the caller's list, all
 * compared case-insensitively. When no name is left, it falls back to a plain random draw.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

public class NameManager
{
    public static NameManager Instance { get; private set; }

    private List<string> _maleNames = new();
    private List<string> _femaleNames = new();

    public void Initialize()
    {
        // Set first, so later calls reach this instance even if loading below fails.
        Instance = this;

        // names.json is in StreamingAssets/Data/
        string path = Path.Combine(Application.dataPath, "StreamingAssets/Data/names.json");

        if (!File.Exists(path))
        {
            Debug.LogError($"[NameManager] Missing names.json at path: {path}");
            return;
        }

        // Do some json manipulation
        var json = File.ReadAllText(path);
        var data = JsonConvert.DeserializeObject<NameJson>(json);

        // A list absent from the JSON becomes empty, and that gender then yields "???".
        _maleNames = data.male   ?? new List<string>();
        _femaleNames = data.female ?? new List<string>();
    }

    public string GetRandomName(bool female)
    {
        var pool = female ? _femaleNames : _maleNames;
        if (pool.Count == 0)
            return "???";

        var index = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Name, 0, pool.Count);
        return pool[index];
    }

    /// <summary>
    /// Rolls a name that isn't already used by the party or by returning members.
    /// <paramref name="alsoTaken"/> treats a whole group of candidates as mutually taken.
    /// </summary>
    public string GetUniqueName(bool female, IEnumerable<string> alsoTaken = null)
    {
        var pool = female ? _femaleNames : _maleNames;
        if (pool.Count == 0)
            return "???";

        // Case-insensitive, so passing ["Ada"] also excludes "ada".
        var taken = new HashSet<string>(alsoTaken ?? Enumerable.Empty<string>(), System.StringComparer.OrdinalIgnoreCase);
        var fresh = pool.Where(name => !IsNameInUse(name) && !taken.Contains(name)).ToList();
        if (fresh.Count == 0)
            return GetRandomName(female);

        var index = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Name, 0, fresh.Count);
        return fresh[index];
    }

    private static bool IsNameInUse(string name)
    {
        var state = ExpeditionState.Instance;
        if (state == null || string.IsNullOrEmpty(name)) return false;

        // Comparing with true turns a missing party or member list into "not in use".
        var inParty = state.party?.PartyMembers?.Any(m => string.Equals(m?.Name, name, System.StringComparison.OrdinalIgnoreCase)) == true;
        var returning = state.PendingReturningMembers?.Any(m => string.Equals(m?.Name, name, System.StringComparison.OrdinalIgnoreCase)) == true;

        return inParty || returning;
    }

    private class NameJson
    {
        public List<string> male;
        public List<string> female;
    }
}
