/*
 * Loads backstory entries from one JSON file in the data folder and picks a random entry suited to
 * a race and act. Initialize must run first: it publishes the instance and fills the list. Before
 * that, or when the file is missing, the list is empty and GetRandomBackstory returns null.
 * Selection keeps entries that fit the race and act, stepping back through earlier acts, then
 * draws an index from the backstory random stream.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.IO;

public class BackstoryManager
{
    public static BackstoryManager Instance { get; private set; }

    [System.Serializable]
    public class BackstoryEntry : BaseJson
    {
        public string text;
        public List<int> acts = new List<int>();
        public List<string> races = new List<string>();
    }

    [System.Serializable]
    private class BackstoryListWrapper
    {
        public List<BackstoryEntry> backstories;
    }

    private List<BackstoryEntry> _backstories = new List<BackstoryEntry>();

    public void Initialize()
    {
        // Set before the file check, so the instance is published even when loading fails and the
        // list stays empty.
        Instance = this;

        string filePath = Path.Combine(Application.dataPath, "StreamingAssets/Data/backstories.json");
        if (!File.Exists(filePath))
        {
            Debug.LogError($"[BackstoryManager] Missing backstories.json at path: {filePath}");
            return;
        }

        string json = File.ReadAllText(filePath);
        var wrapper = JsonUtility.FromJson<BackstoryListWrapper>(json);
        // A null wrapper or a missing array gives an empty list, so later Count checks never meet
        // null.
        _backstories = wrapper?.backstories ?? new List<BackstoryEntry>();
    }

    public List<BackstoryEntry> GetAllBackstories()
    {
        // Returns the live list, so changes a caller makes also change later random picks.
        return _backstories;
    }

    public BackstoryEntry GetRandomBackstory(string raceId, int act)
    {
        if (_backstories.Count == 0) return null;

        var pool = PoolFor(raceId, act);
        // The pool is never empty here: the count was checked above, and PoolFor's fallback is
        // this same list.
        int randIndex = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Backstory, 0, pool.Count);
        return pool[randIndex];
    }

    // Walks down from the current act toward 1 and returns the first non-empty pool
    // of fitting entries. Never returns an empty pool: falls back to the full list
    // if nothing fits.
    private List<BackstoryEntry> PoolFor(string raceId, int act)
    {
        for (int eligibleAct = act; eligibleAct >= 1; eligibleAct--)
        {
            var pool = _backstories
                .Where(entry => Fits(entry, raceId, eligibleAct))
                .ToList();
            if (pool.Count > 0) return pool;
        }
        return _backstories;
    }

    private static bool Fits(BackstoryEntry entry, string raceId, int act)
    {
        // A null or empty acts list matches every act, and a null or empty races list matches
        // every race. A null raceId matches only entries with no race limit. Example: acts [2,3]
        // with races ["elf"] fails for "elf" at act 4, so PoolFor steps down and the entry fits at
        // act 3.
        return (entry.acts == null || entry.acts.Count == 0 || entry.acts.Contains(act)) &&
               (entry.races == null || entry.races.Count == 0 || (raceId != null && entry.races.Contains(raceId)));
    }
}
