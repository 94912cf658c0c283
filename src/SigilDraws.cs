using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Sigil draw odds and per-run variety. Numbers come from MasterSettings.sigilDraws;
// both levers default to off.
[Serializable]
public class SigilDrawSettings
{
    // When enabled, random learn draws come from a seed-fixed sample of each job's
    // sigils, drawn once per run per job.
    [Serializable]
    public class RunPoolSettings
    {
        public bool enabled;
        /// <summary>
        /// The sample size is taken from each job's sigil list; a size of 0 or less turns the run
        /// pool off.
        /// </summary>
        public int size = 12;
    }

    // When enabled, rolled learn candidates become rarity-weighted: each id's rarity
    // comes from the lists below.
    [Serializable]
    public class RaritySettings
    {
        public bool enabled;
        /// <summary>
        /// Example with default weights and no duplicate ids: when one candidate of each rarity is
        /// drawn once, a common wins 6 of 10 times.
        /// </summary>
        public Dictionary<string, float> weights = new Dictionary<string, float>
        {
            { SigilDraws.Common, 6f },
            { SigilDraws.Uncommon, 3f },
            { SigilDraws.Rare, 1f }
        };
        public List<string> rare = new List<string>();
        public List<string> uncommon = new List<string>();
    }
    public RunPoolSettings runPool = new RunPoolSettings();
    public RaritySettings rarity = new RaritySettings();
}

public static class SigilDraws
{
    public const string Common = "common";
    public const string Uncommon = "uncommon";
    public const string Rare = "rare";

    static SigilDrawSettings Settings => MasterSettings.Instance?.sigilDraws;

    /// <summary>
    /// Disabled during tutorial runs and whenever no expedition state exists.
    /// </summary>
    public static bool RunPoolActive =>
        Settings?.runPool != null && Settings.runPool.enabled && Settings.runPool.size > 0 &&
        ExpeditionState.Instance != null && !MetaProgression.IsTutorialRun;

    public static bool RarityActive => Settings?.rarity != null && Settings.rarity.enabled;

    public static string RarityOf(string sigilId)
    {
        var rarity = Settings?.rarity;
        if (rarity == null || string.IsNullOrEmpty(sigilId)) return Common;
        // Rare is checked before uncommon, so an id in both lists counts as rare; ids in neither
        // list are common.
        if (rarity.rare != null && rarity.rare.Any(id => string.Equals(id, sigilId, StringComparison.OrdinalIgnoreCase))) return Rare;
        if (rarity.uncommon != null && rarity.uncommon.Any(id => string.Equals(id, sigilId, StringComparison.OrdinalIgnoreCase))) return Uncommon;
        return Common;
    }

    public static float WeightOf(string sigilId)
    {
        var weights = Settings?.rarity?.weights;
        return weights != null && weights.TryGetValue(RarityOf(sigilId), out float w)
            ? Mathf.Max(0.0001f, w)
            : 1f;
    }

    static readonly Dictionary<string, HashSet<string>> runPoolCache = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

    // The job's fixed random-learn sample (seed x job), or null when the lever is off or no run is active.
    public static HashSet<string> RunPoolFor(JobJson job)
    {
        if (job == null || !RunPoolActive) return null;
        string seed = ExpeditionState.Instance.seed ?? string.Empty;
        int size = Settings.runPool.size;
        // Size is part of the key, so changing the setting builds a new pool instead of reusing
        // the old one.
        string cacheKey = $"{seed}|{job.id}|{size}";
        if (runPoolCache.TryGetValue(cacheKey, out var cached)) return cached;
        var pool = BuildRunPool(job, seed, size);
        runPoolCache[cacheKey] = pool;
        return pool;
    }

    public static HashSet<string> BuildRunPool(JobJson job, string seed, int size)
    {
        // Ids are sorted before shuffling so that the database's list order cannot change which
        // ids the seed picks.
        var ids = (job.passives ?? Enumerable.Empty<string>())
            .Concat(job.actives ?? Enumerable.Empty<string>())
            .Select(id => id.ToLowerInvariant())
            .Where(MetaProgression.IsSigilAvailableThisRun)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        // Deterministic shuffle: selection fixed by seed x job.
        for (int i = ids.Count - 1; i > 0; i--)
        {
            // The key includes job and index and no shared stream, so building pools never moves
            // the other RNG streams.
            int j = ExpeditionRNG.KeyedInt(seed, $"sigil_run_pool|{job.id}|{i}", 0, i + 1);
            (ids[i], ids[j]) = (ids[j], ids[i]);
        }
        return new HashSet<string>(ids.Take(size), StringComparer.OrdinalIgnoreCase);
    }

    // Run-pool variety
    public static List<string> RestrictToRunPool(JobJson job, List<string> candidates)
    {
        var pool = RunPoolFor(job);
        if (pool == null) return candidates;
        var restricted = candidates.Where(pool.Contains).ToList();
        // If nothing in the pool matches the candidates, all candidates are returned, so a draw
        // never comes back empty.
        return restricted.Count > 0 ? restricted : candidates;
    }

    // Weighted draw without replacement: Efraimidis-Spirakis keys, log(u)/w — larger
    // key wins; one draw per candidate.
    public static List<string> WeightedTake(List<string> candidates, int take)
    {
        var keyed = new List<(string Id, double Key)>(candidates.Count);
        foreach (var id in candidates)
        {
            // u is floored at 1e-12 to avoid log(0); the key is negative, and a larger weight
            // pulls it closer to 0, which makes the id more likely to rank first.
            double u = Math.Max(1e-12, ExpeditionRNG.NextFloat(ExpeditionRNG.RNGType.Sigil));
            keyed.Add((id, Math.Log(u) / WeightOf(id)));
        }
        return keyed.OrderByDescending(k => k.Key).Take(take).Select(k => k.Id).ToList();
    }
}
