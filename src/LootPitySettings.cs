using System;

/// <summary>
/// Bad-luck protection for loot: every common result in a row raises the rare tiers' weights,
/// and after enough misses only rare tiers can drop.
/// </summary>
[Serializable]
public class LootPitySettings
{
    public bool enabled;
    /// <summary>Added to the rare-weight multiplier per consecutive common result.</summary>
    public float bonusPerMiss = 0.25f;
    /// <summary>Ceiling of that multiplier (never below 1).</summary>
    public float maxMultiplier = 2f;
    /// <summary>Misses after which the next roll is forced rare; 0 or less never forces.</summary>
    public int guaranteeAfter;
}
