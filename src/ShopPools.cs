using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Provides access to shop pool definitions that map a shop id to the item pools to roll from.
/// </summary>
public static class ShopPools
{
    private static Dictionary<string, List<string>> Pools = new Dictionary<string, List<string>>();

    // Loads shop pool definitions from StreamingAssets/Data/shop_pools.json.
    public static void Initialize()
    {
        var jsonPath = Path.Combine(Application.dataPath, "StreamingAssets/Data/shop_pools.json");
        if (!File.Exists(jsonPath))
        {
            Debug.LogError("[ShopPools] Missing shop_pools.json at path: " + jsonPath);
            return;
        }

        var parsed = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(File.ReadAllText(jsonPath));
        Pools = Normalize(parsed);
    }

    private static Dictionary<string, List<string>> Normalize(Dictionary<string, List<string>> pools)
    {
        var normalized = new Dictionary<string, List<string>>();
        if (pools == null)
        {
            return normalized;
        }

        foreach (var entry in pools)
        {
            if (string.IsNullOrEmpty(entry.Key))
            {
                continue;
            }

            // Keys are lower-cased so lookups by lower-cased id succeed; if two keys differ only
            // in case, the later one wins.
            normalized[entry.Key.ToLowerInvariant()] = entry.Value ?? new List<string>();
        }

        return normalized;
    }

    /// <summary>
    /// Rolls a concrete item id for each pool in this shop, resolving references to item pools.
    /// </summary>
    public static List<string> GetItems(string poolId)
    {
        poolId = poolId?.ToLowerInvariant();
        List<string> result = new List<string>();

        if (string.IsNullOrEmpty(poolId))
        {
            return result;
        }

        if (!Pools.TryGetValue(poolId, out var shopPools))
        {
            return result;
        }

        // Each listed item pool gives at most one item; listing a pool twice rolls it twice, and a
        // pool that yields nothing is skipped.
        foreach (string itemPool in shopPools)
        {
            if (string.IsNullOrEmpty(itemPool))
            {
                continue;
            }

            string item = ItemPools.GetRandomItem(itemPool);
            if (!string.IsNullOrEmpty(item))
            {
                result.Add(item);
            }
        }

        return result;
    }

    /// <summary>
    /// Rolls shop inventory with a deterministic per floor seed, so each floor uses fresh RNG.
    /// </summary>
    public static List<string> GetItemsForFloor(string poolId, string seed, int floorNumber)
    {
        poolId = poolId?.ToLowerInvariant();
        List<string> result = new List<string>();

        if (string.IsNullOrEmpty(poolId))
        {
            return result;
        }

        if (!Pools.TryGetValue(poolId, out var shopPools))
        {
            return result;
        }

        // The seed, floor and pool id together fix the stock, so reopening the same shop on the
        // same floor rolls the same items.
        var rng = new System.Random(HashStringToInt($"{seed}|{floorNumber}|{poolId}"));

        foreach (string itemPool in shopPools)
        {
            if (string.IsNullOrEmpty(itemPool))
            {
                continue;
            }

            string item = ItemPools.GetRandomItem(itemPool, rng);
            if (!string.IsNullOrEmpty(item))
            {
                result.Add(item);
            }
        }

        return result;
    }

    /// <summary>
    /// Rolls up to <paramref name="count"/> unowned Key Item ids for a shop, using a separate
    /// deterministic seed stream from <see cref=
    /// "GetItemsForFloor"/> so gear rerolls never reshuffle
    /// the key item selection. Returns fewer ids if not enough unowned key items remain.
    /// </summary>
    public static List<string> GetKeyItemsForFloor(string poolId, string seed, int floorNumber, int count)
    {
        var result = new List<string>();
        // The "|keyitems" suffix keeps this stream separate from GetItemsForFloor, so the two
        // never share draws.
        var rng = new System.Random(HashStringToInt($"{seed}|{floorNumber}|{poolId?.ToLowerInvariant()}|keyitems"));

        for (int i = 0; i < count; i++)
        {
            // Already-chosen ids are passed in so one roll cannot offer the same key item twice.
            string keyItemId = LootRoller.RollUnownedKeyItem(false, result, rng);
            if (keyItemId == null)
            {
                break;
            }

            result.Add(keyItemId);
        }

        return result;
    }

    /// <summary>
    /// Resolves which shop pool belongs to a given room pool id by taking its first
    /// underscore-separated segment and appending "_shop" (e.g. "act1_rooms" -> "act1_shop").
    /// </summary>
    public static string GetPoolIdForRoomPool(string roomPoolId)
    {
        if (string.IsNullOrEmpty(roomPoolId))
        {
            // A null, empty or malformed room pool id falls back to "act1_shop".
            return "act1_shop";
        }

        string[] segments = roomPoolId.Split('_');
        if (segments.Length == 0 || string.IsNullOrEmpty(segments[0]))
        {
            return "act1_shop";
        }

        return segments[0].ToLowerInvariant() + "_shop";
    }

    /// <summary>
    /// FNV-1a over UTF-16 chars, using the 32-bit offset basis and prime, with unchecked
    /// wrap-around; a string hashes the same on every run, unlike string.GetHashCode.
    /// </summary>
    private static int HashStringToInt(string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            if (string.IsNullOrEmpty(str))
            {
                return hash;
            }

            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }

            return hash;
        }
    }
}
