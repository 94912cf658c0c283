/*
 * Loads item id lists keyed by rarity tier from item_pools.json, then lets a table returned by
 * item_pools.lua replace whole tiers, and hands out copies or random picks. Keys are lowercased
 * both when stored and when looked up, so tier names match regardless of case. Initialize must run
 * first: without the JSON file it returns before reading the Lua file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Loader script for item pools. Defines pools and returns random item ids for a rarity tier.
/// </summary>
public static class ItemPools
{
    private static Dictionary<string, List<string>> Pools = new Dictionary<string, List<string>>();

    public static void Initialize()
    {
        // Load the base JSON pools first (used as fallback)
        string jsonPath = Path.Combine(Application.dataPath, "StreamingAssets/Data/item_pools.json");
        if (!File.Exists(jsonPath))
        {
            Debug.LogError($"[ItemPools] Missing item_pools.json at path: {jsonPath}");
            return;
        }

        string json = File.ReadAllText(jsonPath);
        // Normalize builds a fresh dictionary, so a repeat Initialize drops tiers from the
        // previous load.
        Pools = Normalize(JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(json));

        // Lua item_pools is a supplement/override (optional). Not having it is normal.
        string luaPath = Path.Combine(Application.dataPath, "StreamingAssets/Data/item_pools.lua");
        if (File.Exists(luaPath))
        {
            try
            {
                var lua = LuaEnvironment.CreateConfiguredScript();

                string luaCode = File.ReadAllText(luaPath);
                string chunkName = Path.GetFileName(luaPath);
                DynValue result = lua.DoString(luaCode, null, chunkName);
                // The name is assigned only after DoString returns, so the chunk's top-level code
                // runs without it.
                lua.Globals["__name"] = chunkName;

                if (result.Type == DataType.Table)
                {
                    // Each override replaces a tier's entire list, with no merging; tiers the Lua
                    // table omits keep their JSON lists.
                    ApplyOverrides(result.Table);
                }
                else
                {
                    Debug.LogError("[ItemPools] item_pools.lua must return a table");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the JSON pools, plus any overrides applied
                // before the failure, stay in use.
                Debug.LogError($"[ItemPools] Failed to load item_pools.lua: {ex.Message}");
            }
        }
    }

    private static void ApplyOverrides(Table table)
    {
        foreach (TablePair kvp in table.Pairs)
        {
            if (kvp.Value.Type == DataType.Table)
            {
                // Non-string keys, such as array indices, have no String value and are skipped.
                string rarity = kvp.Key.String?.ToLowerInvariant();
                if (!string.IsNullOrEmpty(rarity))
                {
                    Pools[rarity] = TableToList(kvp.Value.Table);
                }
            }
        }
    }

    private static Dictionary<string, List<string>> Normalize(Dictionary<string, List<string>> pools)
    {
        var normalized = new Dictionary<string, List<string>>();
        if (pools == null)
        {
            return normalized;
        }

        foreach (var kvp in pools)
        {
            if (!string.IsNullOrEmpty(kvp.Key))
            {
                // Keys differing only by case collapse into one entry, and the later one in
                // enumeration order wins. A null list becomes empty, so lookups never see null.
                normalized[kvp.Key.ToLowerInvariant()] = kvp.Value ?? new List<string>();
            }
        }

        return normalized;
    }

    private static List<string> TableToList(Table table)
    {
        var list = new List<string>();
        foreach (DynValue value in table.Values)
        {
            // Non-string entries are dropped, so {"a", 3, "b"} yields ["a", "b"].
            if (value.Type == DataType.String)
            {
                list.Add(value.String);
            }
        }
        return list;
    }

    private static string RandomFrom(IList<string> pool)
    {
        if (pool == null || pool.Count == 0)
        {
            return string.Empty;
        }
        int idx = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Loot, 0, pool.Count);
        return pool[idx];
    }

    /// <summary>Get a copy of the full list of item ids for a rarity tier.</summary>
    public static List<string> GetPool(string poolId)
    {
        poolId = poolId?.ToLowerInvariant();
        if (string.IsNullOrEmpty(poolId))
        {
            return new List<string>();
        }
        if (!Pools.TryGetValue(poolId, out var pool))
            return new List<string>();
        // A copy is returned so that callers editing the list cannot change the stored pool.
        return new List<string>(pool);
    }

    public static string GetRandomItem(string rarity)
    {
        rarity = rarity?.ToLowerInvariant();
        if (string.IsNullOrEmpty(rarity))
        {
            return string.Empty;
        }
        if (Pools.TryGetValue(rarity, out var pool))
        {
            return RandomFrom(pool);
        }
        return string.Empty;
    }

    /// <summary>Get a random item using the given RNG, or the loot RNG when none is given.</summary>
    public static string GetRandomItem(string rarity, System.Random rng)
    {
        rarity = rarity?.ToLowerInvariant();
        if (string.IsNullOrEmpty(rarity)) return string.Empty;
        if (!Pools.TryGetValue(rarity, out var pool) || pool.Count == 0) return string.Empty;
        // System.Random.Next excludes its upper bound, so with 3 items idx is 0, 1 or 2. A null
        // rng uses the same Loot RNG as the one-argument overload.
        int idx = (rng != null) ? rng.Next(0, pool.Count) : ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Loot, 0, pool.Count);
        return pool[idx];
    }
}
