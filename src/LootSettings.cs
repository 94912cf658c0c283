using System;
using System.Collections.Generic;

/// <summary>
/// The loot tier table (MasterSettings.lootSettings, from Settings/loot_settings.json). When the
/// file is missing or malformed, the built-in table below is used; it matches the shipped file.
/// </summary>
[Serializable]
public class LootSettings
{
    /// <summary>Prefer items the party does not own yet.</summary>
    [Serializable]
    public class DuplicateAvoidanceSettings
    {
        public bool enabled;
        /// <summary>The unowned subset of a pool is used only when it keeps at least this many
        /// items; otherwise duplicates may drop.</summary>
        public int minCandidatesAfterFilter = 1;
    }

    public List<LootTier> tiers;
    public LootPitySettings pity;
    public DuplicateAvoidanceSettings duplicateAvoidance;

    /// <summary>The loaded settings, or the built-in table when none loaded.</summary>
    public static LootSettings Effective => MasterSettings.Instance?.lootSettings ?? BuiltIn;

    private static readonly LootSettings BuiltIn = new LootSettings
    {
        tiers = new List<LootTier>
        {
            new LootTier { pool = "common", weight = 60f },
            new LootTier { pool = "uncommon", weight = 30f },
            new LootTier { pool = "rare", weight = 10f, isRare = true },
            new LootTier { pool = "passive_orbs", weight = 5f, isRare = true },
            new LootTier { pool = "spell_relics", weight = 5f, isRare = true },
        },
        pity = new LootPitySettings { enabled = true, bonusPerMiss = 0.25f, maxMultiplier = 2f, guaranteeAfter = 8 },
        duplicateAvoidance = new DuplicateAvoidanceSettings { enabled = true, minCandidatesAfterFilter = 1 },
    };
}
