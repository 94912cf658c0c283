/*
 * Defines the serializable data shapes for actions, items, enemies, formations, rooms, stats,
 * statuses and more. Most of them derive from BaseJson for id, scope and display text. Field
 * initialisers set non-zero defaults, such as a 100 RP cost or a 99 stack limit. JobJson also
 * holds logic: it draws random sigil choices from a job's passives and actives, and checks which
 * equipment a job may wear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class BaseJson
{
    public string id;
    public string scope;
    public string displayName;
    public string description;
    
    /// <summary>
    /// Returns the bare id when either part is empty; otherwise scope "base" and id "potion" give
    /// "base:potion".
    /// </summary>
    public string GetScopedId()
    {
        if (string.IsNullOrEmpty(scope) || string.IsNullOrEmpty(id))
            return id;
        return $"{scope}:{id}";
    }
}

[Serializable]
public class ActionJson: BaseJson
{
    public string type;
    public int power;
    public string targeting;
    public bool canCrit;
    public bool evasionAllowed;
    public string script;
    public int cooldown;
    public int cooldownPerCast;
    public bool oncePerBattle;
    public bool hideFromActionScreen;
    public bool disableLearnStart;
    public bool delayedEffect;
    
    public int rpCost = 100;
    public bool stepForward = true;
    public bool stopDefend = true;
    public bool reflectable = true;
    public string defaultTargeting;
}

[Serializable]
public class ConsumableJson: ItemJson
{
    public string targeting;
    public string defaultTargeting;
    
    public bool stepForward = true;
    public bool stopDefend = true;
}

[Serializable]
public class CoreStatJson: StatJson
{
    public int start;
}

[Serializable]
public class DerivedStatJson : StatJson
{
    public bool showOnStatusScreen = true;
}

[Serializable]
public class EnemyJson: BaseJson
{
    public int exp;
    public int jp;
    public int gold;
    
    public string[] tags;
    public int horizontalOffset;
    public int verticalOffset;
    
    public List<EnemyDrop> drops;
    public List<EnemyDrop> stealPool;
    
    public string[] passives;
    public string lore;
    public string tactics;
    
    public bool anchored;
    public int columnSpan;
    
    public Dictionary<string, float> derivedStats;
}

[Serializable]
public class EnemyDrop
{
    public string itemId;
    public float chance;
    public int weight;
}

[Serializable]
public class EnemySlotJson : BaseJson
{
    public int column;
    public int row;
    public string enemyId;
    /// <summary>
    /// Both start at float.MinValue rather than 0, which keeps a zero coordinate distinct from the
    /// default.
    /// </summary>
    public float customX = float.MinValue;
    public float customY = float.MinValue;
}

[Serializable]
public class EquipmentJson : ItemJson
{
    public List<StatModifierJson> statModifiers;
    public List<string> passives;
    public List<string> actives;
    public List<string> chanceOnHitActions;
}

[Serializable]
public class EventJson : BaseJson
{
    public string art;
    public float weight = 1;
}

public class FieldObjectJson : BaseJson
{
    public string iconId;
    public string fieldSpriteId;
    public bool blocksMovement;
    public bool ignoreTiles;
    public bool hideInEditor;
    public Dictionary<string, object> defaultData = new();
}

public class FieldObjectSpawnJson
{
    public int x;
    public int y;
    public string fieldObjectId;
    public string fieldSprite;
    public string fieldMovement;
    public Dictionary<string, object> data;
    
    public bool ignorePlayer;
    public bool ignoreTiles;
}

[Serializable]
public class FormationJson : BaseJson
{
    public List<EnemySlotJson> enemySlots;

    public int enemyColumns;
    public int enemyRows;
    
    public string fieldSprite;
    public string fieldMovement;
    
    public string battleBackground;
    
    /// <summary>
    /// Nullable, so a formation can leave these unset instead of meaning 0.
    /// </summary>
    public int? exp;
    public int? jp;
    public int? gold;
    
    public List<string> items;
    public bool elite;
    
    public string music;
    public string victoryMusic;

    // V2 -- Transition spec
    public string look;
    public string lookBackground;
    public string transition;
}

[Serializable]
public class ItemJson: BaseJson
{
    public List<string> tags;
    public string iconId;
    public string subType;
    
    public int buyPrice;
    public int sellPrice;
    public int buyPriceVariance;
    public int maxCount = 99;
}

[Serializable]
public class JobJson : BaseJson
{
    public List<string> passives;
    public List<string> actives;
    
    public List<string> allowedTags;
    public List<string> allowedSubTypes;
    
    public List<string> masteryStats;

    /// <summary>
    /// Starts from the configured count, or 3 when settings are missing or the count is not
    /// positive. It then lets passives adjust the count and clamps the result to at least 1. For
    /// example, a configured 0 becomes 3, and a passive that returns -2 yields 1.
    /// </summary>
    public static int GetSigilChoiceCount(PartyMember member)
    {
        int configured = MasterSettings.Instance?.gameBalance?.Leveling?.sigilsOfferedPerJobLevel ?? 0;
        if (configured <= 0) configured = 3;

        return Mathf.Max(1, LuaPassiveHooks.ModifySigilChoiceCount(member, configured));
    }

    /// <summary>
    /// Builds the candidates from the job's passives and then its actives, lowercased. It drops any
    /// the member has already learned or that are unavailable this run, applies allow, removes
    /// duplicates and restricts the list to the run pool. With rarity active, a weighted draw takes
    /// n; otherwise the pool is shuffled and the first n are returned, so fewer than n come back
    /// from a small pool.
    /// </summary>
    public List<string> GetRandomSigils(PartyMember member, int? count=null, Func<string, bool> allow=null)
    {
        int n = count ?? GetSigilChoiceCount(member);
        
        // Learned ids are lowercased and the set also ignores case, so lookups match the
        // lowercased pool ids.
        var learned = new HashSet<string>(
            member.GetAllLearnedPassives().Select(p => p.passiveId.ToLowerInvariant())
            .Concat(
            member.GetAllLearnedActions().Select(a => a.actionId.ToLowerInvariant())
            ), StringComparer.OrdinalIgnoreCase);
        
        var classSigils =
            (passives ?? Enumerable.Empty<string>())
                .Concat(actives   ?? Enumerable.Empty<string>())
                .Select(id => id.ToLowerInvariant())
                .Where(id => !learned.Contains(id))
                .Where(MetaProgression.IsSigilAvailableThisRun);
        
        // allow receives ids that are already lowercased and filtered.
        if (allow != null)
            classSigils = classSigils.Where(allow);
        
        var pool = classSigils
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        pool = SigilDraws.RestrictToRunPool(this, pool);

        if (SigilDraws.RarityActive)
            return SigilDraws.WeightedTake(pool, n);

        // Walks from the last index down and swaps each slot with one drawn from the sigil RNG
        // stream between 0 and i + 1. The order therefore depends on that stream's state.
        for (int i = pool.Count - 1; i > 0; i--) {
            int j = ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Sigil, 0, i + 1);
            (pool[i], pool[j]) = (pool[j], pool[i]);
        }

        return pool.Take(n).ToList();
    }

    /// <summary>
    /// Both checks must pass, and a null or empty allow list imposes no restriction. Gear tags and
    /// subtypes are lowercased before lookup, but the allow lists are compared as stored, so only
    /// lowercase entries can match. For example, gear tag "Sword" matches allowedTags ["sword"] but
    /// not ["Sword"].
    /// </summary>
    public bool CanEquip(EquipmentJson equipment)
    {
        if (equipment == null)
            return false;

        // If tags exist, gear must contain at least one
        if (allowedTags != null && allowedTags.Count > 0)
        {
            // Gear with no tags fails whenever allowedTags is non-empty.
            if (!(equipment.tags ?? new List<string>())
                .Any(t => allowedTags.Contains(t.ToLowerInvariant())))
                return false;
        }

        // If subTypes exist, gear subType must match
        if (allowedSubTypes != null && allowedSubTypes.Count > 0)
        {
            // Gear without a subType fails whenever allowedSubTypes is non-empty.
            if (string.IsNullOrEmpty(equipment.subType) ||
                !allowedSubTypes.Contains(equipment.subType.ToLowerInvariant()))
                return false;
        }

        return true;
    }
}

[Serializable]
public class KeyItemJson : ItemJson
{
    public List<string> keyItemEffects;

    public bool bossOnly;
    public List<int> bossActs;
    
    public bool eventOnly;
    
    public string chargeCounter;
}

[Serializable]
public class MovementJson : BaseJson
{
}

[Serializable]
public class PassiveJson: BaseJson
{
    public bool hidden;
    public bool innate;
    public bool disableLearnStart;
    public bool ruleGranted;
}

[Serializable]
public class RoomJson : BaseJson
{
    public string battleBackground;
    public string tileMapId;

    public int playerSpawnX;
    public int playerSpawnY;

    public List<FieldObjectSpawnJson> roomObjects;
}

[Serializable]
public class StatJson: BaseJson
{
    public string shortName;
    public string longName;
    
    public float min;
    public float defaultValue;
    public float hideValue;
    /// <summary>
    /// max defaults to 9999, while min defaults to 0.
    /// </summary>
    public float max = 9999;
}

[Serializable]
public class StatModifierJson
{
    public string stat;
    public string type;
    public float value;
}

[Serializable]
public class StatusJson: BaseJson
{
    public string category;
    public bool isCrowdControl;
    public bool usesDiminishingReturns;
    public bool showDurationBar;
    public bool barCountsApplierTurn;
    public bool hidden;
    public bool removalOnApplierDeath;
    public bool perApplier;
    public bool everyCopy;
    public List<string> tags;
    
    public bool showCombatText = true;
}

[Serializable]
public class WeaponJson : EquipmentJson
{
    public int weaponPower;
    public int weaponPowerVariance;
    public float chargeTime;
}
