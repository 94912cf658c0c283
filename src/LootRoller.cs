using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Loot, bounty, and reward rolling. Rolling resolves immediately
/// using the deterministic RNG streams so the same seed yields the same loot.
/// LuaPassiveHooks.ModifyDropChance is applied per enemy drop in RollDrops.
/// </summary>
public static class LootRoller
{
    /// <summary>
    /// Number of reward options offered per boss bounty turn-in; fewer are queued when the
    /// candidate pools run out.
    /// </summary>
    private const int BossRewardChoiceCount = 3;
    /// <summary>
    /// Process-wide flag so the missing-settings error is logged once, not on every roll.
    /// </summary>
    private static bool warnedMissingLootSettings;

    /// <summary>Roll loot from dead battle enemies, scaled by loot chance.</summary>
    public static List<string> RollDrops(IEnumerable<BattleEnemy> enemies)
    {
        var drops = new List<string>();
        float lootChance = MasterSettings.Instance.gameBalance.Rewards.lootChance;

        foreach (var enemy in enemies)
        {
            var enemyDrops = enemy?.enemyMember?.enemyHeader?.Json?.drops;
            if (enemyDrops == null) continue;

            foreach (var entry in enemyDrops)
            {
                // The drop's own chance is scaled by the global loot chance and clamped before the
                // passive hook sees it, e.g. 0.4 * 3.0 gives 1.0, not 1.2.
                float chance = Mathf.Clamp01(entry.chance * lootChance);
                chance = LuaPassiveHooks.ModifyDropChance(chance);

                // Each drop entry consumes one Loot-stream draw, so adding or reordering entries
                // shifts every later roll for the same seed.
                if (ExpeditionRNG.Chance(ExpeditionRNG.RNGType.Loot, chance))
                    drops.Add(entry.itemId);
            }
        }

        return drops;
    }

    /// <summary>
    /// Flat 50/50 roll for elite bonus loot: an unowned Key (keyitem:id) or a
    /// bonus gem, each falling back to the other when its pool is dry.
    /// </summary>
    public static List<string> RollEliteBonusDrops()
    {
        var drops = new List<string>();
        // The coin flip always consumes a Loot draw, even when one pool is empty and the fallback
        // decides the result.
        var pick = ExpeditionRNG.Chance(ExpeditionRNG.RNGType.Loot, 0.5f)
            ? (RollUnownedKeyItem() ?? RollBonusGem())
            : (RollBonusGem() ?? RollUnownedKeyItem());
        if (pick != null) drops.Add(pick);
        return drops;
    }

    /// <summary>Open the bounty-turn-in reward pick: 3 unowned unclaimed boss-only
    /// Keys for the active Act, falling back to a non-boss Key when the boss
    /// pool is dry.</summary>
    public static void QueueBossRewardChoice()
    {
        // The pending list is cleared and then refilled in place, so any earlier offer is replaced
        // rather than appended to.
        var picks = ExpeditionState.Instance.PendingBossRewardIds;
        picks.Clear();
        for (int i = 0; i < BossRewardChoiceCount; i++)
        {
            // Keys already picked this turn-in are passed as the exclude list, so the three
            // options never repeat.
            string pick = RollUnownedKeyItem(bossOnly: true, exclude: picks)
                          ?? RollUnownedKeyItem(bossOnly: false, exclude: picks);
            // Both pools are dry, so the offer is left with fewer than three entries.
            if (pick == null) break;
            picks.Add(pick);
        }
    }

    /// <summary>
    /// Key-item candidates eligible for roll-in: not owned, not in the
    /// exclude list, and (for boss-only keys) not gated to a different Act
    /// than the current one.
    /// </summary>
    public static List<KeyItemJson> KeyItemCandidates(bool bossOnly, IEnumerable<string> exclude = null)
    {
        var state = ExpeditionState.Instance;
        // Ownership is compared by scoped id, ignoring case.
        var owned = new HashSet<string>(
            state.GetOwnedKeyItems().Select(k => k.GetScopedId()),
            StringComparer.OrdinalIgnoreCase);
        // Exclude entries are expected in the "keyitem:id" form that RollUnownedKeyItem returns.
        var taken = new HashSet<string>(
            exclude ?? Enumerable.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
        // Only boss-only keys are gated by Act; an empty or null bossActs list lets the key appear
        // in any Act.
        return GameDatabase.Instance.KeyItemDb.All
            .Where(k => k.bossOnly == bossOnly
                        && !Rift.IsShard(k.id)
                        && !k.eventOnly
                        && (!bossOnly || k.bossActs == null || k.bossActs.Count == 0 || k.bossActs.Contains(state.CurrentAct))
                        && !owned.Contains(k.GetScopedId())
                        && !taken.Contains($"keyitem:{k.id}"))
            .ToList();
    }

    /// <summary>Uniform pick from the eligible candidate pool, from the live
    /// ExpeditionRNG Loot stream unless an explicit rng is supplied.</summary>
    public static string RollUnownedKeyItem(bool bossOnly = false, IEnumerable<string> exclude = null, System.Random rng = null)
    {
        var candidates = KeyItemCandidates(bossOnly, exclude);
        if (candidates.Count == 0) return null;

        // A caller-supplied rng leaves the shared Loot stream untouched, so previews do not shift
        // later loot rolls.
        int roll = rng != null
            ? rng.Next(0, candidates.Count)
            : ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Loot, 0, candidates.Count);
        var pick = candidates[roll];
        return $"keyitem:{pick.id}";
    }

    /// <summary>Pick a random bonus gem (passive orbs or spell relics).</summary>
    private static string RollBonusGem()
    {
        return RollWeightedItem(true, GemPools);
    }

    private static readonly string[] GemPools =
    {
        "passive_orbs",
        "spell_relics",
    };

    /// <summary>
    /// Effective loot settings; logs once when the settings file is missing
    /// and the built-in tier table is used instead.
    /// </summary>
    private static LootSettings ResolveSettings()
    {
        // A null MasterSettings skips the warning entirely, and the flag stays unset so the
        // warning can still fire once settings exist.
        if (!warnedMissingLootSettings
            && MasterSettings.Instance != null
            && MasterSettings.Instance.lootSettings == null)
        {
            warnedMissingLootSettings = true;
            Debug.LogError("[LootRoller] Missing or malformed Settings/loot_settings.json - "
                           + "falling back to the built-in tier table. Loot still rolls; the weights are the shipped defaults.");
        }

        return LootSettings.Effective;
    }

    public static string RollWeightedItem(
        bool preferUnowned = true,
        IReadOnlyList<string> restrictToPools = null)
    {
        var settings = ResolveSettings();
        var tier = PickTier(settings, restrictToPools);
        if (tier == null) return null;

        var itemId = PickFromTier(tier, settings, preferUnowned);
        if (string.IsNullOrEmpty(itemId)) return null;

        // The drought counter only moves when an item is actually returned; an empty tier pool
        // leaves it unchanged.
        NoteTierResolved(tier);
        return itemId;
    }

    private static LootTier PickTier(LootSettings settings, IReadOnlyList<string> restrictToPools)
    {
        var tiers = CollectTiers(settings, restrictToPools);
        if (tiers.Count == 0) return null;

        // Materialize the pity policy once per roll so all tier-weight multipliers
        // within the same roll use the same rareDroughtCounter snapshot.
        var pity = settings?.pity ?? new LootPitySettings();
        int drought = ExpeditionState.Instance?.RareDroughtCounter ?? 0;
        float multiplier = 1f;
        if (pity.enabled && drought > 0)
        {
            // The multiplier grows linearly with misses and is capped at maxMultiplier, which is
            // raised to at least 1, e.g. bonusPerMiss 0.25, 3 misses, cap 2 gives 1.75.
            multiplier = Mathf.Min(
                Mathf.Max(1f, pity.maxMultiplier),
                1f + pity.bonusPerMiss * drought);
        }

        // Hard guarantee: once the counter reaches guaranteeAfter, bias the roll
        // toward isRare tiers. If the settings never declare one we still resolve
        // the weighted roll rather than refusing to drop any item.
        bool forceRare = pity.enabled
                         && pity.guaranteeAfter > 0
                         && drought >= pity.guaranteeAfter;

        float totalWeight = 0f;
        for (int i = 0; i < tiers.Count; i++)
            totalWeight += EffectiveWeight(tiers[i], multiplier, forceRare);

        // Zero total weight can also come from every tier having weight zero or less, not only
        // from a forced rare with no rare tier.
        if (totalWeight <= 0f)
        {
            // Forced-rare with no rare tier declared — uniform fallback over
            // whatever tiers were allowed to compete.
            return tiers[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Loot, 0, tiers.Count)];
        }

        // A roll in [0, totalWeight) lands in the first tier whose running sum exceeds it; weights
        // 70 and 30 with roll 75 pick the second tier.
        float roll = ExpeditionRNG.NextFloat(ExpeditionRNG.RNGType.Loot) * totalWeight;
        float accumulated = 0f;
        for (int i = 0; i < tiers.Count; i++)
        {
            accumulated += EffectiveWeight(tiers[i], multiplier, forceRare);
            if (roll < accumulated) return tiers[i];
        }
        // This catches float rounding that leaves the roll at or just above the final accumulated
        // sum.
        return tiers[tiers.Count - 1];
    }

    private static List<LootTier> CollectTiers(LootSettings settings, IReadOnlyList<string> restrictToPools)
    {
        var list = new List<LootTier>();
        var source = settings?.tiers;
        if (source == null) return list;
        foreach (var tier in source)
        {
            if (tier == null || string.IsNullOrEmpty(tier.pool)) continue;
            // Pool names are matched ignoring case; a null restriction admits every tier with a
            // pool.
            if (restrictToPools != null && !ContainsIgnoreCase(restrictToPools, tier.pool)) continue;
            list.Add(tier);
        }
        return list;
    }

    private static bool ContainsIgnoreCase(IReadOnlyList<string> haystack, string needle)
    {
        for (int i = 0; i < haystack.Count; i++)
            if (string.Equals(haystack[i], needle, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static float EffectiveWeight(LootTier tier, float rareMultiplier, bool forceRare)
    {
        // Non-positive weights never compete, even for rare tiers under pity.
        if (tier == null || tier.weight <= 0f) return 0f;
        if (tier.isRare) return tier.weight * rareMultiplier;
        // Commons drop out when the hard guarantee fires; with no rare tier
        // declared the caller falls back to a uniform tier roll.
        if (forceRare) return 0f;
        return tier.weight;
    }

    private static string PickFromTier(LootTier tier, LootSettings settings, bool preferUnowned)
    {
        var pool = ItemPools.GetPool(tier.pool);
        if (pool == null || pool.Count == 0) return null;

        var avoidance = settings?.duplicateAvoidance;
        if (preferUnowned && avoidance != null && avoidance.enabled)
        {
            var filtered = new List<string>();
            foreach (var itemId in pool)
            {
                if (!IsOwned(itemId)) filtered.Add(itemId);
            }

            // The unowned subset is used only if it keeps at least minCandidatesAfterFilter items
            // (minimum 1); otherwise duplicates are allowed from the full pool.
            if (filtered.Count >= Mathf.Max(1, avoidance.minCandidatesAfterFilter))
                pool = filtered;
        }

        return pool[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Loot, 0, pool.Count)];
    }

    private static bool IsOwned(string itemId)
    {
        var inventory = ExpeditionState.Instance?.Inventory;
        if (inventory == null || string.IsNullOrEmpty(itemId)) return false;
        foreach (var slot in inventory.GetAll())
        {
            // Slots with a zero count do not count as owned.
            if (slot != null && slot.count > 0 && string.Equals(slot.itemId, itemId, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static void NoteTierResolved(LootTier tier)
    {
        var state = ExpeditionState.Instance;
        if (state == null) return;

        // Any rare tier resets the drought; every common resolution adds one miss.
        if (tier.isRare) state.RareDroughtCounter = 0;
        else state.RareDroughtCounter++;
    }

    /// <summary>
    /// Whether an item id belongs to a rare tier's pool. Key items are
    /// always rare.
    /// </summary>
    public static bool IsRareItemId(string itemId)
    {
        if (string.IsNullOrEmpty(itemId)) return false;
        // Key ids carry the "keyitem:" prefix produced by RollUnownedKeyItem.
        if (itemId.StartsWith("keyitem:", StringComparison.OrdinalIgnoreCase)) return true;
        var tiers = LootSettings.Effective?.tiers;
        if (tiers == null) return false;
        foreach (var tier in tiers)
        {
            if (tier == null || !tier.isRare || string.IsNullOrEmpty(tier.pool)) continue;
            var pool = ItemPools.GetPool(tier.pool);
            foreach (var id in pool)
                if (string.Equals(id, itemId, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
