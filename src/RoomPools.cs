using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// Provides access to room pool definitions loaded from JSON and merged Lua overrides.
/// </summary>
public static class RoomPools
{
    private static Dictionary<string, List<string>> Pools =
        new Dictionary<string, List<string>>();

    private static HashSet<string> DungeonPools =
        new HashSet<string>();

    // Loads and parses room pools from JSON and merged Lua overrides.
    public static void Initialize()
    {
        var jsonPath = Path.Combine(Application.dataPath, "StreamingAssets/Data/room_pools.json");
        if (!File.Exists(jsonPath))
        {
            Debug.LogError("[RoomPools] Missing room_pools.json at path: " + jsonPath);
            // When the file is missing, the pools and dungeon set keep their previous contents.
            return;
        }

        // Load JSON base
        var jsonData = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(File.ReadAllText(jsonPath));
        // Keys are lower-cased to match lookups.
        Pools = new Dictionary<string, List<string>>();
        foreach (var entry in jsonData ?? new Dictionary<string, List<string>>())
            Pools[entry.Key.ToLowerInvariant()] = entry.Value;

        // The "dungeon_pools" key is a list of pool ids, not a room pool, so it is moved into
        // DungeonPools and taken out of Pools.
        if (Pools.TryGetValue("dungeon_pools", out var dp))
        {
            DungeonPools = new HashSet<string>(dp.ConvertAll(p => p.ToLowerInvariant()));
            Pools.Remove("dungeon_pools");
        }

        // Load Lua overrides (if exists)
        var luaPath = Path.Combine(Application.dataPath, "StreamingAssets/Data/room_pools.lua");
        if (File.Exists(luaPath))
        {
            try
            {
                var script = LuaEnvironment.CreateConfiguredScript();
                var luaCode = File.ReadAllText(luaPath);
                var chunkName = Path.GetFileName(luaPath);
                var result = script.DoString(luaCode, codeFriendlyName: chunkName);
                script.Globals.Set("__name", DynValue.NewString(chunkName));

                // A script that does not return a table leaves the JSON pools as they are.
                if (result.Type == DataType.Table)
                {
                    ApplyOverrides(result.Table);
                }
                else
                {
                    Debug.LogError("[RoomPools] room_pools.lua must return a table");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[RoomPools] Failed to load room_pools.lua: " + ex.Message);
            }
        }
    }

    // Applies Lua override tables, replacing or extending existing pool lists.
    private static void ApplyOverrides(Table table)
    {
        foreach (var pair in table.Pairs)
        {
            if (pair.Value.Type != DataType.Table)
            {
                continue;
            }

            string poolId = pair.Key.String;
            if (!string.IsNullOrEmpty(poolId))
            {
                // A Lua pool replaces the JSON list with the same id instead of extending it;
                // entries whose value is not a table are skipped.
                Pools[poolId.ToLowerInvariant()] = TableToList(pair.Value.Table);
            }
        }
    }

    // Converts a Lua table of room ids into a C# string list.
    private static List<string> TableToList(Table table)
    {
        var list = new List<string>();
        // Only string values are kept, so numbers or nested tables inside a pool are dropped.
        foreach (var value in table.Values)
        {
            if (value.Type == DataType.String)
            {
                list.Add(value.String);
            }
        }
        return list;
    }

    // Gets a random room id from a pool.
    public static string GetRandomRoom(string poolId)
    {
        if (string.IsNullOrEmpty(poolId))
        {
            return string.Empty;
        }

        poolId = poolId.ToLowerInvariant();
        if (!Pools.TryGetValue(poolId, out var options) || options.Count == 0)
        {
            return string.Empty;
        }

        // Draws from the Room RNG stream, so every call moves that stream forward.
        int idx = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, options.Count);
        return options[idx];
    }

    // Gets a random fight room id from a pool.
    public static string GetRandomFightRoom(string poolId)
    {
        if (string.IsNullOrEmpty(poolId))
        {
            return string.Empty;
        }

        poolId = poolId.ToLowerInvariant();
        if (!Pools.TryGetValue(poolId, out var options) || options.Count == 0)
        {
            return string.Empty;
        }

        int idx = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Room, 0, options.Count);
        return options[idx];
    }

    // Gets a copy of all room ids in a pool (empty copy if the pool does not exist).
    public static List<string> GetPoolRooms(string poolId)
    {
        if (string.IsNullOrEmpty(poolId))
        {
            return new List<string>();
        }

        poolId = poolId.ToLowerInvariant();
        if (Pools.TryGetValue(poolId, out var rooms))
        {
            return new List<string>(rooms);
        }

        return new List<string>();
    }

    // Determines whether the given pool id belongs to a dungeon set.
    public static bool IsDungeonPool(string poolId)
    {
        if (string.IsNullOrEmpty(poolId))
        {
            return false;
        }

        poolId = poolId.ToLowerInvariant();
        // When no dungeon list was loaded, any pool id containing "dungeon" counts as a dungeon
        // pool.
        return DungeonPools.Count > 0
            ? DungeonPools.Contains(poolId)
            : poolId.Contains("dungeon");
    }
}
