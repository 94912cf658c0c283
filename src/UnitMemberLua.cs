/*
 * Wraps a battle member, either party member or enemy, for Lua: stat and resource reads, HP and MP
 * writes, formation row, equipment lookups and field stat modifiers. Equipment getters apply only
 * to non-enemy members and return nil for enemies, empty slots, or ids that the game database
 * cannot resolve.
 */
using MoonSharp.Interpreter;
using UnityEngine;

[MoonSharpUserData]
public class UnitMemberLua : BattleLua {
    protected BaseMember member;
    /// <summary>
    /// Internal accessor that lets other C# code reach the wrapped member while it stays hidden
    /// from the protected field's subclasses' callers.
    /// </summary>
    internal BaseMember Member => member;

    public UnitMemberLua(BaseMember member) {
        this.member = member;
    }

    public float getBaseStat(string id) => member.GetBaseStat(id);
    public DynValue getPersistentVar(string key) {
        // An empty or null key returns nil without touching the dictionary.
        if (string.IsNullOrEmpty(key) || !member.persistentVariables.TryGetValue(key, out var value)) {
            return DynValue.Nil;
        }
        return value;
    }
    public float getDerivedStat(string id) => member.GetDerivedStat(id);
    public float getFinalStat(string id) => member.GetFinalStat(id);
    public float getCachedFinalStat(string id) => member.GetCachedFinalStat(id);
    public string getName() => member.Name;
    public float getHPRatio() => member.HPRatio;
    public float getMPRatio() => member.MPRatio;
    /// <summary>
    /// Row and column default to 0 when the member has no position, so such a member counts as
    /// front row.
    /// </summary>
    public int getRow() => member.Position?.Row ?? 0;
    public int getColumn() => member.Position?.Column ?? 0;
    public bool inBackRow() => getRow() == 1;

    public void setRow(int row) {
        // Has no effect when the member or its position is missing.
        if (member?.Position != null) {
            member.Position.Row = row;
        }
    }
    public float getHP() => member.CurrHP;
    public float getMP() => member.CurrMP;

    public void setCurrHP(int hp) => member.CurrHP = hp;
    public void setCurrMP(int mp) => member.CurrMP = mp;

    public float getCurrHP() => member.CurrHP;
    public float getCurrMP() => member.CurrMP;

    /// <summary>
    /// Derived stats are recalculated first, so the restore uses current maximums. The values are
    /// floored, for example a maxhp of 120.7 restores HP to 120.
    /// </summary>
    public void fullRestore() {
        member.RecalculateDerivedStats();
        member.CurrHP = Mathf.FloorToInt(member.GetFinalStat("maxhp"));
        member.CurrMP = Mathf.FloorToInt(member.GetFinalStat("maxmp"));
    }

    /// <summary>
    /// Members that are not party members, such as enemies, report level 0.
    /// </summary>
    public int getLevel() => (member as PartyMember)?.Level ?? 0;

    public DynValue getMainhand() {
        // Non-enemy members are treated as party members, and the slot's equipment id is resolved
        // through the game database.
        if (isEnemy) return DynValue.Nil;
        var pm = (PartyMember)member;
        if (string.IsNullOrEmpty(pm.Mainhand))
            return DynValue.Nil;

        string id = pm.Mainhand;
        var equipJson = GameDatabase.Instance.Get<EquipmentJson>(id);
        if (equipJson == null)
            return DynValue.Nil;

        return UserData.Create(new EquipmentLua(equipJson));
    }
    public DynValue getOffhand() {
        if (isEnemy) return DynValue.Nil;
        var pm = (PartyMember)member;
        if (string.IsNullOrEmpty(pm.Offhand))
            return DynValue.Nil;

        string id = pm.Offhand;
        var equipJson = GameDatabase.Instance.Get<EquipmentJson>(id);
        if (equipJson == null)
            return DynValue.Nil;

        return UserData.Create(new EquipmentLua(equipJson));
    }
    public DynValue getChest() {
        if (isEnemy) return DynValue.Nil;
        var pm = (PartyMember)member;
        if (string.IsNullOrEmpty(pm.Chest))
            return DynValue.Nil;

        string id = pm.Chest;
        var equipJson = GameDatabase.Instance.Get<EquipmentJson>(id);
        if (equipJson == null)
            return DynValue.Nil;

        return UserData.Create(new EquipmentLua(equipJson));
    }
    public DynValue getHelmet() {
        if (isEnemy) return DynValue.Nil;
        var pm = (PartyMember)member;
        if (string.IsNullOrEmpty(pm.Helmet))
            return DynValue.Nil;

        string id = pm.Helmet;
        var equipJson = GameDatabase.Instance.Get<EquipmentJson>(id);
        if (equipJson == null)
            return DynValue.Nil;

        return UserData.Create(new EquipmentLua(equipJson));
    }
    public DynValue getRelicA() {
        if (isEnemy) return DynValue.Nil;
        var pm = (PartyMember)member;
        if (string.IsNullOrEmpty(pm.RelicA))
            return DynValue.Nil;

        string id = pm.RelicA;
        var equipJson = GameDatabase.Instance.Get<EquipmentJson>(id);
        if (equipJson == null)
            return DynValue.Nil;

        return UserData.Create(new EquipmentLua(equipJson));
    }
    public DynValue getRelicB() {
        if (isEnemy) return DynValue.Nil;
        var pm = (PartyMember)member;
        if (string.IsNullOrEmpty(pm.RelicB))
            return DynValue.Nil;

        string id = pm.RelicB;
        var equipJson = GameDatabase.Instance.Get<EquipmentJson>(id);
        if (equipJson == null)
            return DynValue.Nil;

        return UserData.Create(new EquipmentLua(equipJson));
    }

    public DynValue getBuffs() => null;
    public DynValue getDebuffs() => null;

    public void addFieldStatModifier(DynValue dynTable) {
        if (dynTable.Type != DataType.Table) {
            Debug.LogWarning("[PartyMemberLua] addFieldStatModifier expected a table.");
            return;
        }
        Table table = dynTable.Table;

        // Expects a table with the fields stat, value, type and source.
        string stat = table.Get("stat").CastToString();
        float value = (float)table.Get("value").CastToNumber().Value;
        string type = table.Get("type").CastToString();
        string source = table.Get("source").CastToString();

        // Only "percent", in any letter case, makes a percent modifier, and any other type string
        // gives a flat one. For example, {stat="atk", value=5, type="Percent", source="x"} adds a
        // 5 percent attack modifier.
        var modifierType = type.ToLowerInvariant() == "percent" ? StatModifierType.Percent : StatModifierType.Flat;
        var mod = new StatModifier(stat, value, modifierType, source);
        member.fieldModifiers.Add(mod);
    }

    public bool isEnemy => member.IsEnemy();

    /// <summary>
    /// Reports false when the master settings or their gameplay options are missing.
    /// </summary>
    public bool areInstantEnemyTurnsEnabled() =>
        MasterSettings.Instance != null &&
        MasterSettings.Instance.gameplayOptions != null &&
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns;
}
