using System;
using System.Collections.Generic;
using System.IO;
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Centralized helper for formation pools.
/// Keeps normal encounter pools and elite pools permanently separate.
/// </summary>
public static class FormationPools
{
    private const string SlayMapPoolPrefix = "slaymap_";
    private const string ElitePoolKey = "act1_elite";
    private const string BossPoolKey = "act1_boss";

    private class PoolData
    {
        public int min_room = 1;
        public int max_room = int.MaxValue;
        public int? exp;  // Nullable - if null, use formation's exp value
        public int? jp;   // Nullable - if null, use formation's jp value
        public List<string> formations = new List<string>();
        public string battleBackground;  // Optional: Background to use for this pool
    }

    private class PoolEntry
    {
        public int min_room = 1;
        public int max_room = int.MaxValue;
        public int? exp;
        public int? jp;
        public List<string> formations = new List<string>();
        public string battleBackground;
    }

    public class PoolChoice
    {
        public string formationId;
        public int? exp;
        public int? jp;
    }

    private static Dictionary<string, PoolData> Act1Pools = new Dictionary<string, PoolData>();
    private static List<PoolData> Act1PoolList = new List<PoolData>();
    private static Dictionary<string, PoolData> SlayMapPools = new Dictionary<string, PoolData>();
    private static List<PoolData> SlayMapPoolList = new List<PoolData>();

    private static HashSet<string> UsedAct1Formations = new HashSet<string>();

    // --- Elite & Boss pools loaded from formation_pools.json ---
    private static readonly string DefaultEliteFormation = "storm_eagle";
    private static List<string> EliteFormations = new List<string>();
    private static string EliteBackground = string.Empty;

    private static string lastEliteFormationId = string.Empty;

    private static readonly string DefaultBossFormation = "zu";
    private static List<string> BossFormations = new List<string>();
    private static string BossBackground = string.Empty;

    private static string lastBossFormationId = string.Empty;

    // Per-act roster pools (act2_elite, act2_boss, etc.) — flat list of formation IDs.
    // Used instead of the flat EliteFormations / BossFormations from act 2 onwards.
    private static readonly Dictionary<string, List<string>> ActRosters = new Dictionary<string, List<string>>();

    /// <summary>
    /// From act 2 onward an "act{N}_{suffix}" roster replaces the fallback, e.g. act 3 elites read
    /// "act3_elite". Act 1, a missing or empty roster, or no ExpeditionState all fall back. An act
    /// below 1 is clamped to 1.
    /// </summary>
    private static List<string> RosterForAct(string suffix, List<string> fallback)
    {
        int act = ExpeditionState.Instance != null ? Mathf.Max(1, ExpeditionState.Instance.CurrentAct) : 1;
        if (act > 1 && ActRosters.TryGetValue($"act{act}_{suffix}", out var roster) && roster.Count > 0)
        {
            return roster;
        }
        return fallback;
    }

    public static string LastEliteFormationId { get => lastEliteFormationId; set => lastEliteFormationId = value ?? string.Empty; }
    public static string LastBossFormationId { get => lastBossFormationId; set => lastBossFormationId = value ?? string.Empty; }

    public static void Initialize()
    {
        string path = Path.Combine(Application.dataPath, "StreamingAssets/Data/formation_pools.json");
        if (!File.Exists(path))
        {
            Debug.LogError($"[FormationPools] Missing formation_pools.json at path: {path}");
            return;
        }

        // Reset every static accumulator first so we
        // don't double-add or leak data from the previous parse.
        EliteFormations.Clear();
        BossFormations.Clear();
        ActRosters.Clear();
        EliteBackground = string.Empty;
        BossBackground = string.Empty;

        string json = File.ReadAllText(path);

        // Parse JSON into PoolEntry objects (nullable exp/jp)
        var rawDict = JsonConvert.DeserializeObject<Dictionary<string, PoolEntry>>(json);

        Act1Pools.Clear();
        Act1PoolList.Clear();
        SlayMapPools.Clear();
        SlayMapPoolList.Clear();

        if (rawDict != null)
        {
            // Map raw JSON entries into PoolData while preserving nullable exp/jp
            foreach (var kvp in rawDict)
            {
                var entry = kvp.Value;
                if (entry == null) continue;

                // Per-act roster pools are keyed like "act2_elite", "act2_boss"
                // and have no min_room/max_room — they're flat formation rosters.
                if (kvp.Key.EndsWith("_elite") || kvp.Key.EndsWith("_boss"))
                {
                    if (kvp.Key.StartsWith("act") && entry.formations != null)
                    {
                        ActRosters[kvp.Key] = new List<string>(entry.formations);
                    }
                    if (kvp.Key.StartsWith("act") && kvp.Key != ElitePoolKey && kvp.Key != BossPoolKey) continue;
                }

                // Elite and Boss pools are handled separately (flat list)
                if (kvp.Key == ElitePoolKey)
                {
                    ExtractEliteFormations(entry);
                    continue;
                }
                if (kvp.Key == BossPoolKey)
                {
                    ExtractBossFormations(entry);
                    continue;
                }

                var poolData = new PoolData
                {
                    min_room = entry.min_room,
                    max_room = entry.max_room,
                    formations = entry.formations ?? new List<string>(),
                    exp = entry.exp,
                    jp = entry.jp,
                    battleBackground = entry.battleBackground
                };

                // The prefix test ignores case, but the "slaymap_normal" fallback lookup is an
                // exact key match.
                if (kvp.Key.StartsWith(SlayMapPoolPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    SlayMapPools[kvp.Key] = poolData;
                    SlayMapPoolList.Add(poolData);
                }
                else
                {
                    Act1Pools[kvp.Key] = poolData;
                    Act1PoolList.Add(poolData);
                }
            }

            // Ranges are matched in this order, so overlapping ranges resolve to the lowest
            // min_room. The sort is not stable, so pools with equal min_room keep no defined
            // order.
            Act1PoolList.Sort((a, b) => a.min_room.CompareTo(b.min_room));
            SlayMapPoolList.Sort((a, b) => a.min_room.CompareTo(b.min_room));
        }

        // Fallback to default if EliteFormations is empty
        if (EliteFormations.Count == 0)
        {
            EliteFormations.Add(DefaultEliteFormation);
        }

        // Fallback to default if BossFormations is empty
        if (BossFormations.Count == 0)
        {
            BossFormations.Add(DefaultBossFormation);
        }

        // Now apply Lua overrides (which take priority)
        string luaPath = Path.Combine(Application.dataPath, "StreamingAssets/Data/formation_pools.lua");
        if (File.Exists(luaPath))
        {
            try
            {
                var lua = LuaEnvironment.CreateConfiguredScript();

                string luaCode = File.ReadAllText(luaPath);
                string chunkName = Path.GetFileName(luaPath);
                DynValue result = lua.DoString(luaCode, null, chunkName);
                lua.Globals["__name"] = chunkName;

                if (result.Type == DataType.Table)
                {
                    ApplyRangeOverrides(result.Table);
                }
                else
                {
                    Debug.LogError("[FormationPools] formation_pools.lua must return a table");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[FormationPools] Failed to load formation_pools.lua: {ex.Message}");
            }
        }

        // The no-repeat memory of the last elite and boss is cleared on every successful load. A
        // missing-file return leaves it as it was.
        lastEliteFormationId = string.Empty;
        lastBossFormationId = string.Empty;
    }

    /// <summary>
    /// With preferUniqueEncounters on, formations already used are skipped until all of them in
    /// this pool are used. Then any may repeat, and the used set keeps growing until
    /// ResetUniqueAct1 or RestoreUsedFormations. The one used set is shared by Act 1 and Slay the
    /// Map picks.
    /// </summary>
    private static string RandomFrom(IList<string> pool)
    {
        if (pool == null || pool.Count == 0)
        {
            return string.Empty;
        }
        bool preferUnique = MasterSettings.Instance?.gameplayOptions?.preferUniqueEncounters == true;
        IList<string> candidates = pool;

        if (preferUnique)
        {
            List<string> unused = new List<string>();
            foreach (string value in pool)
            {
                if (!UsedAct1Formations.Contains(value)) unused.Add(value);
            }
            if (unused.Count > 0) candidates = unused;
        }

        int idx = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Formation, 0, candidates.Count);
        string result = candidates[idx];
        if (preferUnique) UsedAct1Formations.Add(result);
        return result;
    }

    /// <summary>
    /// A second call would append to the existing list, which is why Initialize clears the lists
    /// first. The background is stored even when the formation list is null.
    /// </summary>
    private static void ExtractEliteFormations(PoolEntry entry)
    {
        if (entry == null) return;
        EliteBackground = entry.battleBackground; // Store elite background
        if (entry.formations == null) return;
        
        foreach (var id in entry.formations)
        {
            if (!string.IsNullOrEmpty(id))
            {
                EliteFormations.Add(id);
            }
        }
    }

    private static void ExtractBossFormations(PoolEntry entry)
    {
        if (entry == null) return;
        BossBackground = entry.battleBackground; // Store boss background
        if (entry.formations == null) return;
        
        foreach (var id in entry.formations)
        {
            if (!string.IsNullOrEmpty(id))
            {
                BossFormations.Add(id);
            }
        }
    }

    private static string RandomEliteFrom(IList<string> pool)
    {
        if (pool == null || pool.Count == 0)
        {
            return string.Empty;
        }
        int idx = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Formation, 0, pool.Count);
        return pool[idx];
    }

    /// <summary>
    /// Avoids rolling the same elite twice in a row when the pool has another choice. For example,
    /// with pool [a, b] and last = a, the roll always yields b. This reads the last id but never
    /// updates it; callers do that.
    /// </summary>
    private static string GetRandomEliteFormationId()
    {
        // Per-act roster takes precedence so later acts don't roll
        // Act 1 elites just because those are still loaded as defaults.
        var pool = RosterForAct("elite", EliteFormations);
        if (pool.Count == 0) return string.Empty;

        if (pool.Count > 1 && !string.IsNullOrEmpty(lastEliteFormationId))
        {
            var filtered = new List<string>();
            foreach (var id in pool)
            {
                if (id != lastEliteFormationId)
                {
                    filtered.Add(id);
                }
            }
            if (filtered.Count > 0)
            {
                return RandomEliteFrom(filtered);
            }
        }

        return RandomEliteFrom(pool);
    }

    private static string GetRandomBossFormationId()
    {
        var pool = RosterForAct("boss", BossFormations);
        if (pool.Count == 0) return string.Empty;

        if (pool.Count > 1 && !string.IsNullOrEmpty(lastBossFormationId))
        {
            var filtered = new List<string>();
            foreach (var id in pool)
            {
                if (id != lastBossFormationId)
                {
                    filtered.Add(id);
                }
            }
            if (filtered.Count > 0)
            {
                return RandomEliteFrom(filtered);
            }
        }

        return RandomEliteFrom(pool);
    }

    public static void ResetUniqueAct1()
    {
        UsedAct1Formations.Clear();
    }

    public static IReadOnlyCollection<string> UsedFormations => UsedAct1Formations;

    /// <summary>
    /// Replaces the used set wholesale, e.g. when loading a save. Null or empty ids are dropped.
    /// </summary>
    public static void RestoreUsedFormations(IEnumerable<string> formationIds)
    {
        UsedAct1Formations.Clear();
        if (formationIds == null) return;
        foreach (var id in formationIds)
        {
            if (!string.IsNullOrEmpty(id)) UsedAct1Formations.Add(id);
        }
    }

    /// <summary>
    /// The key must match the JSON pool key exactly. An unknown key creates an empty pool that
    /// rolls an empty formation id. Numbers are truncated to int.
    /// </summary>
    private static void ApplyRangeOverrides(Table table)
    {
        foreach (TablePair kvp in table.Pairs)
        {
            if (kvp.Value.Type == DataType.Table)
            {
                string key = kvp.Key.String;
                if (!string.IsNullOrEmpty(key))
                {
                    PoolData data;
                    if (!Act1Pools.TryGetValue(key, out data))
                    {
                        data = new PoolData();
                        Act1Pools[key] = data;
                        Act1PoolList.Add(data);
                    }

                    Table t = kvp.Value.Table;
                    DynValue val = t.Get("min_room");
                    if (val.Type == DataType.Number) data.min_room = (int)val.Number;
                    val = t.Get("max_room");
                    if (val.Type == DataType.Number) data.max_room = (int)val.Number;
                    val = t.Get("exp");
                    if (val.Type == DataType.Number) data.exp = (int)val.Number;
                    val = t.Get("jp");
                    if (val.Type == DataType.Number) data.jp = (int)val.Number;
                }
            }
        }

        Act1PoolList.Sort((a, b) => a.min_room.CompareTo(b.min_room));
    }

    /// <summary>
    /// Falls back to "act1_normal", then to the lowest-range pool. The last case returns an empty
    /// id with null rewards.
    /// </summary>
    public static PoolChoice GetRandomAct1Formation(int roomNumber)
    {
        foreach (var pool in Act1PoolList)
        {
            if (roomNumber >= pool.min_room && roomNumber <= pool.max_room)
            {
                var pick = RandomFrom(pool.formations);
                return new PoolChoice { formationId = pick, exp = pool.exp, jp = pool.jp };
            }
        }

        if (Act1Pools.TryGetValue("act1_normal", out var normalPool))
        {
            var fallback = RandomFrom(normalPool.formations);
            return new PoolChoice { formationId = fallback, exp = normalPool.exp, jp = normalPool.jp };
        }

        if (Act1PoolList.Count > 0)
        {
            var anyPool = Act1PoolList[0];
            var fallback = RandomFrom(anyPool.formations);
            return new PoolChoice { formationId = fallback, exp = anyPool.exp, jp = anyPool.jp };
        }

        return new PoolChoice { formationId = string.Empty }; // Return empty so the caller can use a default
    }

    public static PoolChoice GetRandomSlayMapFormation(int floorNumber)
    {
        foreach (var pool in SlayMapPoolList)
        {
            if (floorNumber >= pool.min_room && floorNumber <= pool.max_room)
            {
                var pick = RandomFrom(pool.formations);
                return new PoolChoice { formationId = pick, exp = pool.exp, jp = pool.jp };
            }
        }

        if (SlayMapPools.TryGetValue("slaymap_normal", out var normalPool))
        {
            var fallback = RandomFrom(normalPool.formations);
            return new PoolChoice { formationId = fallback, exp = normalPool.exp, jp = normalPool.jp };
        }

        if (SlayMapPoolList.Count > 0)
        {
            var anyPool = SlayMapPoolList[0];
            var fallback = RandomFrom(anyPool.formations);
            return new PoolChoice { formationId = fallback, exp = anyPool.exp, jp = anyPool.jp };
        }

        return new PoolChoice { formationId = string.Empty };
    }

    public static PoolChoice GetRandomFormationForFloor(int floorNumber)
    {
        return GetRandomAct1Formation(floorNumber);
    }

    /// <summary>
    /// The reward comes from the Act 1 pool covering this floor, not from the elite formation
    /// itself.
    /// </summary>
    public static PoolChoice GetRandomEliteFormation(int floorNumber)
    {
        string eliteId = GetRandomEliteFormationId();

        if (!string.IsNullOrEmpty(eliteId))
        {
            lastEliteFormationId = eliteId;
        }

        // Use the floor's pool rewards
        var rewards = GetRewardsForFloor(floorNumber);
        int exp = rewards.exp;
        int jp = rewards.jp;

        return new PoolChoice
        {
            formationId = eliteId,
            exp = exp,
            jp = jp
        };
    }

    public static bool IsBossFormation(string formationId)
    {
        // Only formations in the JSON boss list or an "*_boss" roster count. A Lua override cannot
        // add boss formations.
        if (string.IsNullOrEmpty(formationId)) return false;
        // Check the static default pool first (came from formation_pools.json).
        if (BossFormations.Contains(formationId)) return true;
        // Then check every per-act boss roster.
        foreach (var kvp in ActRosters)
        {
            if (kvp.Key.EndsWith("_boss") && kvp.Value.Contains(formationId))
            {
                return true;
            }
        }
        return false;
    }

    public static bool IsEliteFormation(string formationId)
    {
        if (string.IsNullOrEmpty(formationId)) return false;
        if (EliteFormations.Contains(formationId)) return true;
        foreach (var kvp in ActRosters)
        {
            if (kvp.Key.EndsWith("_elite") && kvp.Value.Contains(formationId))
            {
                return true;
            }
        }
        // Formations flagged elite in the database also count as elite, even when absent from
        // every elite pool.
        var db = GameDatabase.Instance;
        if (db == null) return false;
        return db.GetFormation(formationId)?.Json?.elite == true;
    }

    /// <summary>
    /// Gets a random elite formation for Slay the Map mode, using the Slay the Map floor rewards.
    /// </summary>
    public static PoolChoice GetRandomEliteFormationForSlayMap(int floorNumber)
    {
        string eliteId = GetRandomEliteFormationId();

        if (!string.IsNullOrEmpty(eliteId))
        {
            lastEliteFormationId = eliteId;
        }

        // Use the Slay the Map floor rewards
        var rewards = GetSlayMapRewardsForFloor(floorNumber);
        int exp = rewards.exp;
        int jp = rewards.jp;

        return new PoolChoice
        {
            formationId = eliteId,
            exp = exp,
            jp = jp
        };
    }

    /// <summary>Rolls a boss formation and attaches the rewards of the floor's pool.</summary>
    public static PoolChoice GetRandomBossFormation(int floorNumber)
    {
        string bossId = GetRandomBossFormationId();
        if (!string.IsNullOrEmpty(bossId))
        {
            lastBossFormationId = bossId;
        }

        // Bosses use the same reward source as elites
        var rewards = GetRewardsForFloor(floorNumber);
        int exp = rewards.exp;
        int jp = rewards.jp;

        return new PoolChoice
        {
            formationId = bossId,
            exp = exp,
            jp = jp
        };
    }

    /// <summary>
    /// Returns all formation IDs that are flagged as boss for the current act.
    /// </summary>
    public static IReadOnlyList<string> CurrentActBossRoster()
    {
        return RosterForAct("boss", BossFormations);
    }

    /// <summary>
    /// Same idea for elites — returns the current act's elite roster.
    /// </summary>
    public static IReadOnlyList<string> CurrentActEliteRoster()
    {
        return RosterForAct("elite", EliteFormations);
    }

    /// <summary>
    /// Picks a specific boss formation respecting the no-repeat rule. Caller decides what to do with it
    /// (lock it in, telegraph, etc.). Returns "" if no boss pool is loaded.
    /// </summary>
    public static string RollBossFormationId()
    {
        string bossId = GetRandomBossFormationId();
        if (!string.IsNullOrEmpty(bossId))
        {
            lastBossFormationId = bossId;
        }
        return bossId;
    }

    /// <summary>
    /// Resolves a boss choice using a pre-known formation ID plus the Slay the Map
    /// rewards for the given floor.
    /// </summary>
    public static PoolChoice GetBossPoolChoiceForSlayMap(string formationId, int floorNumber)
    {
        var rewards = GetSlayMapRewardsForFloor(floorNumber);
        return new PoolChoice
        {
            formationId = formationId,
            exp = rewards.exp,
            jp = rewards.jp
        };
    }

    /// <summary>
    /// Gets a random boss formation for Slay the Map mode, using the Slay the Map floor rewards.
    /// Bosses use the same reward structure as elites.
    /// </summary>
    public static PoolChoice GetRandomBossFormationForSlayMap(int floorNumber)
    {
        string bossId = GetRandomBossFormationId();

        if (!string.IsNullOrEmpty(bossId))
        {
            lastBossFormationId = bossId;
        }

        // Bosses use the same reward source as elites
        var rewards = GetSlayMapRewardsForFloor(floorNumber);
        int exp = rewards.exp;
        int jp = rewards.jp;

        return new PoolChoice
        {
            formationId = bossId,
            exp = exp,
            jp = jp
        };
    }

    /// <summary>
    /// Gets the pool covering a Slay the Map floor.
    /// </summary>
    private static PoolData GetPoolForSlayMapFloor(int floorNumber)
    {
        foreach (var pool in SlayMapPoolList)
        {
            if (floorNumber >= pool.min_room && floorNumber <= pool.max_room)
            {
                return pool;
            }
        }
        if (SlayMapPools.TryGetValue("slaymap_normal", out var normalPool))
        {
            return normalPool;
        }
        if (SlayMapPoolList.Count > 0)
        {
            return SlayMapPoolList[0];
        }
        return null;
    }

    /// <summary>
    /// An explicit pool value wins, even 0. Otherwise the value comes from the first formation that
    /// defines it. Negatives are clamped to 0, and no pool gives (0, 0).
    /// </summary>
    public static (int exp, int jp) GetSlayMapRewardsForFloor(int floorNumber)
    {
        var pool = GetPoolForSlayMapFloor(floorNumber);
        if (pool == null)
        {
            return (0, 0);
        }
        // Use pool values if set, otherwise infer from the pool's formations
        int exp = pool.exp ?? InferExpFromFormations(pool.formations);
        int jp = pool.jp ?? InferJpFromFormations(pool.formations);
        return (Mathf.Max(0, exp), Mathf.Max(0, jp));
    }

    private static PoolData GetPoolForRoom(int roomNumber)
    {
        foreach (var pool in Act1PoolList)
        {
            if (roomNumber >= pool.min_room && roomNumber <= pool.max_room)
            {
                return pool;
            }
        }
        if (Act1Pools.TryGetValue("act1_normal", out var normalPool))
        {
            return normalPool;
        }
        if (Act1PoolList.Count > 0)
        {
            return Act1PoolList[0];
        }
        return null;
    }

    /// <summary>
    /// Infers exp value from the first formation in the list that defines one.
    /// </summary>
    private static int InferExpFromFormations(List<string> formations)
    {
        if (formations == null) return 0;
        foreach (var formationId in formations)
        {
            if (!string.IsNullOrEmpty(formationId))
            {
                var formation = GameDatabase.Instance?.GetFormation(formationId);
                if (formation?.Json?.exp != null)
                {
                    return formation.Json.exp.Value;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Infers jp value from the first formation in the list that defines one.
    /// </summary>
    private static int InferJpFromFormations(List<string> formations)
    {
        if (formations == null) return 0;
        foreach (var formationId in formations)
        {
            if (!string.IsNullOrEmpty(formationId))
            {
                var formation = GameDatabase.Instance?.GetFormation(formationId);
                if (formation?.Json?.jp != null)
                {
                    return formation.Json.jp.Value;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Gets the battle background for a given formation ID.
    /// Checks if the formation is in Boss or Elite pools first, then checks pool battleBackground settings.
    /// </summary>
    public static string GetBackgroundForFormation(string formationId)
    {
        // Only the flat act 1 boss and elite lists are checked, so per-act roster formations fall
        // through to the normal pools or null. A null pool background also yields null.
        if (string.IsNullOrEmpty(formationId)) return null;
        
        // Check Boss pool first
        if (BossFormations.Contains(formationId))
        {
            return BossBackground;
        }
        
        // Check Elite pool
        if (EliteFormations.Contains(formationId))
        {
            return EliteBackground;
        }
        
        // Check Slay the Map pools for battleBackground
        foreach (var pool in SlayMapPoolList)
        {
            if (pool.formations != null && pool.formations.Contains(formationId))
            {
                return pool.battleBackground;
            }
        }
        
        // Check regular formation pools for battleBackground
        foreach (var pool in Act1PoolList)
        {
            if (pool.formations != null && pool.formations.Contains(formationId))
            {
                return pool.battleBackground;
            }
        }
        
        return null; // Fallback to default/random background
    }

    /// <summary>
    /// Uses the same pool lookup as GetRandomAct1Formation, so rewards match the rolled normal
    /// pool.
    /// </summary>
    public static (int exp, int jp) GetRewardsForFloor(int floorNumber)
    {
        var pool = GetPoolForRoom(floorNumber);
        if (pool == null)
        {
            return (0, 0);
        }
        // Use pool values if set, otherwise infer from the pool's formations
        int exp = pool.exp ?? InferExpFromFormations(pool.formations);
        int jp = pool.jp ?? InferJpFromFormations(pool.formations);
        return (Mathf.Max(0, exp), Mathf.Max(0, jp));
    }
}
