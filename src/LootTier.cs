using System;

/// <summary>One row of the loot tier table: an item pool and how often a roll lands on it.</summary>
[Serializable]
public class LootTier
{
    /// <summary>An item pool from Data/item_pools.json.</summary>
    public string pool;
    /// <summary>Relative weight against the other tiers; 0 or less never drops.</summary>
    public float weight;
    /// <summary>Rare tiers reset the drought counter and are the ones pity favours.</summary>
    public bool isRare;
}
