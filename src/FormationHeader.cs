/*
 * Wraps a formation's JSON and script table and checks its optional battle-start hook at load.
 */
using MoonSharp.Interpreter;
using UnityEngine;

public class FormationHeader : BaseHeader<FormationJson>
{
    /// <summary>
    /// Falls back to Nil when there is no table or no entry, so the IsNil check below needs no null
    /// guard.
    /// </summary>
    public DynValue OnBattleStart => Table?.Get("onBattleStart") ?? DynValue.Nil;
    
    public FormationHeader(FormationJson json, Script script, Table table)
        : base(json, script, table)
    {
        if (!OnBattleStart.IsNil() && OnBattleStart.Type != DataType.Function)
            Debug.LogWarning($"[FormationHeader] Formation '{json.id}' has invalid onBattleStart()");
    }
}
