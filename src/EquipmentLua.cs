using System;
using MoonSharp.Interpreter;

/// <summary>
/// Read-only view of an equipped weapon or accessory handed to Lua hooks.
/// Makes fields like chargeTime readable off the data.
/// </summary>
[MoonSharpUserData]
public class EquipmentLua
{
    private readonly EquipmentJson data;

    public EquipmentLua(EquipmentJson data)
    {
        this.data = data;
    }

    /// <summary>
    /// Every getter tolerates null data and returns null, an empty string or 0 instead of throwing.
    /// </summary>
    public string getId() { return data?.GetScopedId(); }

    /// <summary>
    /// Lower-cased so scripts compare against one form. A missing subtype reads as an empty string,
    /// not nil.
    /// </summary>
    public string getSubType() { return data?.subType?.ToLowerInvariant() ?? ""; }

    /// <summary>
    /// Seconds a readied weapon waits before its attacks fire. 0 for non-weapons.
    /// </summary>
    public float chargeTime => data is WeaponJson w ? w.chargeTime : 0f;

    /// <summary>
    /// Base attack power of the weapon. 0 for non-weapons.
    /// </summary>
    public float weaponPower => data is WeaponJson w ? w.weaponPower : 0f;

    /// <summary>
    /// Variance applied on top of <see cref="weaponPower"/>. 0 for non-weapons.
    /// </summary>
    public float weaponPowerVariance => data is WeaponJson w ? w.weaponPowerVariance : 0f;

    /// <summary>
    /// Sum of flat stat modifiers on this item for the given scoped stat id.
    /// </summary>
    public float getFlatModifierForStat(string statId)
    {
        if (data?.statModifiers == null || string.IsNullOrEmpty(statId)) return 0f;
        float sum = 0f;
        foreach (var mod in data.statModifiers)
        {
            // Entries lacking a stat or a type are skipped rather than failing the whole sum.
            if (mod == null || string.IsNullOrEmpty(mod.stat) || string.IsNullOrEmpty(mod.type)) continue;
            // Stat id and type both match case-insensitively, and every matching entry adds up:
            // two flat +5 entries for one stat give 10.
            if (mod.stat.Equals(statId, StringComparison.OrdinalIgnoreCase)
                && mod.type.Equals("flat", StringComparison.OrdinalIgnoreCase))
                sum += mod.value;
        }
        return sum;
    }

    /// <summary>
    /// Sum of percent stat modifiers on this item for the given scoped stat id.
    /// </summary>
    public float getPercentModifierForStat(string statId)
    {
        if (data?.statModifiers == null || string.IsNullOrEmpty(statId)) return 0f;
        float sum = 0f;
        foreach (var mod in data.statModifiers)
        {
            if (mod == null || string.IsNullOrEmpty(mod.stat) || string.IsNullOrEmpty(mod.type)) continue;
            if (mod.stat.Equals(statId, StringComparison.OrdinalIgnoreCase)
                && mod.type.Equals("percent", StringComparison.OrdinalIgnoreCase))
                sum += mod.value;
        }
        return sum;
    }

    /// <summary>
    /// Case-insensitive tag check against this item's tag list.
    /// </summary>
    public bool hasTag(string tag)
    {
        if (data == null || data.tags == null || string.IsNullOrEmpty(tag)) return false;
        // Both sides are lower-cased with the invariant culture, so "Fire" matches "fire". Null
        // tag entries are skipped.
        string needle = tag.ToLowerInvariant();
        foreach (var t in data.tags)
        {
            if (t != null && t.ToLowerInvariant() == needle) return true;
        }
        return false;
    }
}
