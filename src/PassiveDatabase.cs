/*
 * Registers passive assets under the "passive" scope and turns passives' Lua onCalculateStat hooks
 * into stat modifiers. The public overloads collect the member's active passives plus, for
 * non-enemies, the run's active Key Item effects. The worker wraps the member as a battle unit
 * when one is given, otherwise as a unit, party or enemy Lua object. It then calls each hook with
 * the member, the stat id and the passive instance. String-keyed numeric results become modifiers
 * tagged "passive:" plus the passive id.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MoonSharp.Interpreter;

public class PassiveDatabase : LuaAssetDatabase<PassiveJson, PassiveHeader>
{
    public override string RootPath => "StreamingAssets/Data/Passives";

    protected override string Scope => "passive";

    protected override PassiveHeader CreateHeader(PassiveJson json, Script script, Table table)
    {
        return new PassiveHeader(json, script, table);
    }

    /// <summary>
    /// Every passive currently governing this member. For party members that
    /// includes the run's active Key Item effects; enemies only get their own passives.
    /// </summary>
    private static IEnumerable<PassiveInstance> WithKeyItemRunEffects(BaseMember member)
    {
        IEnumerable<PassiveInstance> member_passives = member.GetAllActivePassives();
        if (member.IsEnemy())
            return member_passives;

        IEnumerable<PassiveInstance> key_item_effects =
            ExpeditionState.Instance?.GetActiveKeyItemRunEffects();
        return key_item_effects != null
            ? member_passives.Concat(key_item_effects)
            : member_passives;
    }
    
    public static List<StatModifier> GetDynamicStatModifiers(BaseMember member, string statId)
    {
        return GetDynamicStatModifiers(WithKeyItemRunEffects(member), statId, member, null);
    }

    public static List<StatModifier> GetDynamicStatModifiers(BaseMember member, string statId, BattleUnit unit)
    {
        return GetDynamicStatModifiers(WithKeyItemRunEffects(member), statId, member, unit);
    }

    private static UnitMemberLua CreateUnitMemberLua(BaseMember member)
    {
        // PartyMember and EnemyMember get their specific wrappers; any other member type gets the
        // base UnitMemberLua.
        return member switch
        {
            PartyMember party => new PartyMemberLua(member),
            EnemyMember enemy => new EnemyMemberLua(member),
            _ => new UnitMemberLua(member)
        };
    }
    
    private static List<StatModifier> GetDynamicStatModifiers(IEnumerable<PassiveInstance> passives, string statId, BaseMember partyMember, BattleUnit battleUnit)
    {
        List<StatModifier> modifiers = new List<StatModifier>();

        foreach (var instance in passives)
        {
            var header = instance.GetHeader();
            if (header == null) continue;

            var func = header.Table?.Get("onCalculateStat");
            if (func == null || func.Type != DataType.Function) continue;

            object member_luaObj;
            if (battleUnit == null)
            {
                member_luaObj = CreateUnitMemberLua(partyMember); 
            }
            else
            {
                // The IsEnemy flag decides the cast, so a battle unit must be a BattlePlayer when
                // the flag is false and a BattleEnemy when it is true.
                member_luaObj = !battleUnit.IsEnemy 
                                    ? new BattlePlayerLua((BattlePlayer)battleUnit) 
                                    : new BattleEnemyLua((BattleEnemy)battleUnit);
            }
            
            var member_lua = member_luaObj;
            var instance_lua = new PassiveLua(instance);

            // A Lua error raised by the hook is not caught here and propagates to the caller.
            var result = header.Script.Call(func, member_lua, statId, instance_lua);

            if (result.Type == DataType.Table)
            {
                foreach (var pair in result.Table.Pairs)
                {
                    if (pair.Key.Type == DataType.String)
                    {
                        var keyType = pair.Key.String;

                        // The value is parsed from its text with the invariant culture, and values
                        // that do not parse as a float are skipped.
                        if (float.TryParse(pair.Value.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float value))
                        {
                            // "flat" maps to Flat, "multiplier" to Multiplier, and any other
                            // string key to Percent, matched case-sensitively: {flat = 5, bonus =
                            // 10} yields Flat 5 and Percent 10.
                            StatModifierType type = keyType == "flat" ? StatModifierType.Flat : StatModifierType.Percent;
                            type = keyType == "multiplier" ? StatModifierType.Multiplier : type;

                            modifiers.Add(new StatModifier(statId, value, type, "passive:" + instance.passiveId));
                        }
                    }
                }
            }
        }

        return modifiers;
    }
}
