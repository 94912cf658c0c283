/*
 * Holds the personality ids listed in personalities.json and resolves them to passive headers
 * through the passive database. Ids that have no loaded passive are dropped from
 * GetAllPersonalities. GetRandomPersonality draws from that resolved list with the Personality RNG
 * stream and returns null when the list is empty. IsPersonality checks the raw id list instead, so
 * it can accept an id that has no passive.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

public class PersonalityManager
{
    public static PersonalityManager Instance { get; private set; }

    private List<string> _personalityIds = new();

    public void Initialize()
    {
        // Set before the file check, so Instance exists even when no ids load.
        Instance = this;

        // personalities.json is in StreamingAssets/Data/
        string path = Path.Combine(Application.dataPath, "StreamingAssets/Data/personalities.json");

        if (!File.Exists(path))
        {
            Debug.LogError($"[PersonalityManager] Missing personalities.json at path: {path}");
            return;
        }

        // Do some json manipulation
        var json = File.ReadAllText(path);
        _personalityIds = JsonConvert.DeserializeObject<List<string>>(json);
    }

    public List<PassiveHeader> GetAllPersonalities()
    {
        return _personalityIds
            .Select(id => GameDatabase.Instance.PassiveDb.Get(id))
            .Where(p => p != null)
            .ToList();
    }

    public PassiveHeader GetRandomPersonality()
    {
        var all = GetAllPersonalities();
        if (all.Count == 0) return null;
        return all[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Personality, 0, all.Count)];
    }

    public bool IsPersonality(string id)
    {
        // List.Contains uses exact, case-sensitive string equality, so "Brave" and "brave" differ
        // here.
        return _personalityIds.Contains(id);
    }
}
