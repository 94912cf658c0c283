/*
 * Loads named pools of event ids and draws one event from a pool for the current run. Initialize
 * reads a JSON map of pool id to event ids, then lets a Lua file replace whole pools by id, and
 * stores every pool under a lower-cased key in one static dictionary. Lookups are only filled
 * after Initialize has run. GetPoolEvents hands out a copy of a pool. GetRandomEvent filters a
 * pool by used events, unknown ids and each event's Lua condition, then draws with the Event RNG
 * stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using UnityEngine;

public static class EventPools
{
    /// <summary>
    /// Keyed by lower-cased pool id; Initialize builds a fresh dictionary each time, so pools from
    /// an earlier load do not linger.
    /// </summary>
    private static Dictionary<string, List<string>> Pools = new Dictionary<string, List<string>>();

    public static void Initialize()
    {
        // event_pools.json is a plain {"pool": ["event_id", ...]} map.
        string jsonPath = Path.Combine(Application.dataPath, "StreamingAssets/Data/event_pools.json");

        if (!File.Exists(jsonPath))
        {
            Debug.LogWarning($"[EventPools] Missing event_pools.json at path: {jsonPath}");
            Pools = new Dictionary<string, List<string>>();
            // Returning here also skips event_pools.lua, so Lua overrides only apply when the JSON
            // file exists.
            return;
        }

        string json = File.ReadAllText(jsonPath);
        // A file whose content is the JSON literal null deserializes to null and is treated as an
        // empty map.
        Dictionary<string, List<string>> loaded = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(json)
                ?? new Dictionary<string, List<string>>();
        // Keys are lower-cased to match lookups.
        Pools = new Dictionary<string, List<string>>();
        // Two JSON keys that differ only in case collapse into one pool, and the one enumerated
        // later wins.
        foreach (KeyValuePair<string, List<string>> entry in loaded)
            Pools[entry.Key.ToLowerInvariant()] = entry.Value;

        // event_pools.lua overrides pools by id; pools it doesn't mention survive.
        string luaPath = Path.Combine(Application.dataPath, "StreamingAssets/Data/event_pools.lua");
        if (!File.Exists(luaPath))
            return;

        try
        {
            MoonSharp.Interpreter.Script script = LuaEnvironment.CreateConfiguredScript();
            string source = File.ReadAllText(luaPath);
            string chunk = Path.GetFileName(luaPath);
            // The chunk's return value, not its globals, carries the pool overrides.
            MoonSharp.Interpreter.DynValue result = script.DoString(source, null, chunk);
            script.Globals["__name"] = chunk;

            if (result.Type == MoonSharp.Interpreter.DataType.Table)
                ApplyOverrides(result.Table);
            else
                Debug.LogError("[EventPools] event_pools.lua must return a table");
        }
        catch (System.Exception ex)
        {
            // A Lua failure is logged, and the pools from the JSON file stay in effect.
            Debug.LogError($"[EventPools] Failed to load event_pools.lua: {ex.Message}");
        }
    }

    /// <summary>
    /// Each entry whose value is a table replaces the pool under its key wholesale; entries with
    /// non-table values or no string key are skipped.
    /// </summary>
    private static void ApplyOverrides(MoonSharp.Interpreter.Table table)
    {
        foreach (MoonSharp.Interpreter.TablePair pair in table.Pairs)
        {
            if (pair.Value.Type != MoonSharp.Interpreter.DataType.Table)
                continue;

            string poolId = pair.Key.String;
            if (string.IsNullOrEmpty(poolId))
                continue;

            // For example, returning {Forest = {"a", "b"}} makes pool "forest" exactly ["a", "b"],
            // discarding whatever the JSON listed for it.
            Pools[poolId.ToLowerInvariant()] = TableToList(pair.Value.Table);
        }
    }

    /// <summary>
    /// Keeps only string values, so {"a", 5, "b"} becomes ["a", "b"].
    /// </summary>
    private static List<string> TableToList(MoonSharp.Interpreter.Table table)
    {
        var list = new List<string>();
        foreach (MoonSharp.Interpreter.DynValue value in table.Values)
        {
            if (value.Type == MoonSharp.Interpreter.DataType.String)
                list.Add(value.String);
        }

        return list;
    }

    public static List<string> GetPoolEvents(string poolId)
    {
        if (string.IsNullOrEmpty(poolId))
        {
            return new List<string>();
        }

        poolId = poolId.ToLowerInvariant();
        if (Pools.TryGetValue(poolId, out var list))
        {
            // A copy, so callers may change the returned list without touching the stored pool.
            return new List<string>(list);
        }

        return new List<string>();
    }

    /// <summary>
    /// Picks a random event from a pool. Skips events already used this run,
    /// prunes events whose lua condition() rejects, and draws by weight —
    /// unless every candidate shares one weight (or the weights sum to zero),
    /// which falls back to a uniform draw. Returns an empty string when the
    /// pool yields nothing.
    /// </summary>
    public static string GetRandomEvent(string poolId)
    {
        if (string.IsNullOrEmpty(poolId))
            return string.Empty;

        poolId = poolId.ToLowerInvariant();
        if (!Pools.TryGetValue(poolId, out var list) || list.Count == 0)
            return string.Empty;

        // Without an expedition state, no event counts as already used.
        HashSet<string> seen = ExpeditionState.Instance?.UsedEventIds;

        var valid = new List<string>();
        foreach (string id in list)
        {
            if (seen != null && seen.Contains(id))
                continue;

            EventHeader header = GameDatabase.Instance.GetEvent(id);
            if (header == null)
            {
                // Unknown ids are skipped and logged on every draw, not only once at load.
                Debug.LogWarning($"[EventPools] Pool '{poolId}' references unknown event '{id}'.");
                continue;
            }

            // The Lua condition runs for every remaining candidate on each call.
            if (PassesCondition(header))
                valid.Add(id);
        }

        if (valid.Count == 0)
            return string.Empty;

        // Weights become integer hundredths: weight 0.5 gives 50, 1.5 gives 150, and an event
        // without a weight gives 100.
        List<int> weights = valid.ConvertAll(Weight);
        // If all weights are equal (for example all 100) or they sum to zero or less, every valid
        // event gets the same chance.
        if (weights.TrueForAll(w => w == weights[0]) || weights.Sum() <= 0)
        {
            int uniform = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Event, 0, valid.Count);
            return valid[uniform];
        }

        int total = weights.Sum();
        // With weights [50, 150], a roll below 50 picks the first event and any higher roll picks
        // the second; a zero weight subtracts nothing, so the loop can never stop on that entry.
        int roll = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Event, 0, total);
        for (int i = 0; i < valid.Count; i++)
        {
            roll -= weights[i];
            if (roll < 0)
                return valid[i];
        }

        // Reached only when the roll is not below the total.
        return valid[valid.Count - 1];
    }

    private static int Weight(string eventId)
    {
        float weight = GameDatabase.Instance.GetEvent(eventId)?.Json?.weight ?? 1f;
        // A missing event or missing weight counts as 1, and negative weights are clamped to 0.
        return Mathf.Max(0, Mathf.RoundToInt(weight * 100f));
    }

    private static bool PassesCondition(EventHeader header)
    {
        DynValue func = header.Table?.Get("condition") ?? DynValue.Nil;
        // Events without a condition function always pass.
        if (func.Type != DataType.Function)
            return true;

        try
        {
            EventLua eventLua = new EventLua(header);
            DynValue result = header.Script.Call(func, DynValue.FromObject(header.Script, eventLua));
            return result.CastToBool();
        }
        catch (ScriptRuntimeException ex)
        {
            Debug.LogError($"[EventPools] condition() error for event '{header.Id}': {ex.DecoratedMessage}");
            // A failing condition is logged and treated as passing, so a Lua error does not remove
            // the event from the draw.
            return true;
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[EventPools] condition() error for event '{header.Id}': {ex.Message}");
            return true;
        }
    }
}
