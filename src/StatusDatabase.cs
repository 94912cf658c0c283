/*
 * Registers status assets under the "status" scope and turns statuses' Lua onCalculateStat hooks
 * into stat modifiers. For each of the member's statuses that has the hook, it calls the hook with
 * a UnitMemberLua, the stat id and a StatusLua wrapper. A Lua runtime error is logged and only
 * that status is skipped. Result keys are matched case-insensitively to flat, percent or
 * multiplier, only numeric values count, and modifiers are tagged "status:" plus the status id.
 */
using System.Collections.Generic;
using MoonSharp.Interpreter;
using UnityEngine;

public class StatusDatabase : LuaAssetDatabase<StatusJson, StatusHeader>
{
    public override string RootPath => "StreamingAssets/Data/Statuses";

    protected override string Scope => "status";

    protected override StatusHeader CreateHeader(StatusJson json, Script script, Table table)
    {
        return new StatusHeader(json, script, table);
    }

    public static List<StatModifier> GetStatusDynamicStatModifiers(BaseMember member, string statId)
    {
        List<StatModifier> modifiers = new List<StatModifier>();

        foreach (var instance in member.AllStatuses.Values)
        {
            var header = instance.Header;
            if (header == null) continue;

            var func = header.Table?.Get("onCalculateStat");
            if (func == null || func.Type != DataType.Function) continue;

            Script script = header.Script;
            // Statuses always see the plain UnitMemberLua wrapper, whatever the member type.
            DynValue member_arg = DynValue.FromObject(script, new UnitMemberLua(member));
            DynValue statId_arg = DynValue.NewString(statId);
            DynValue status_arg = DynValue.FromObject(script, new StatusLua(instance));

            DynValue result;
            try
            {
                result = script.Call(func, member_arg, statId_arg, status_arg);
            }
            catch (ScriptRuntimeException ex)
            {
                Debug.LogError($"[GetStatusDynamicStatModifiers] Lua error in onCalculateStat for status '{header.Id}': {ex.Message}");
                // Only this status is skipped; the remaining statuses are still evaluated.
                continue;
            }

            if (result.Type == DataType.Table)
            {
                foreach (var pair in result.Table.Pairs)
                {
                    if (pair.Key.Type == DataType.String)
                    {
                        var keyType = pair.Key.String;

                        // Only Lua numbers count here; a string such as "5" is ignored.
                        if (pair.Value.Type != DataType.Number) continue;
                        float value = (float)pair.Value.Number;

                        // Keys other than the three names are ignored, so {Flat = 2, bonus = 3}
                        // yields a single Flat 2 modifier.
                        if (keyType.Equals("flat", System.StringComparison.OrdinalIgnoreCase))
                            modifiers.Add(new StatModifier(statId, value, StatModifierType.Flat, "status:" + header.Id));
                        else if (keyType.Equals("percent", System.StringComparison.OrdinalIgnoreCase))
                            modifiers.Add(new StatModifier(statId, value, StatModifierType.Percent, "status:" + header.Id));
                        else if (keyType.Equals("multiplier", System.StringComparison.OrdinalIgnoreCase))
                            modifiers.Add(new StatModifier(statId, value, StatModifierType.Multiplier, "status:" + header.Id));
                    }
                }
            }
        }

        return modifiers;
    }
}
