/*
 * Wraps an enemy's JSON and script table, exposing its three hooks and a tag lookup. The
 * constructor only logs warnings for bad hooks, so such an enemy still loads.
 */
using System;
using MoonSharp.Interpreter;
using UnityEngine;

public class EnemyHeader : BaseHeader<EnemyJson>
{
    public DynValue OnEnemyTurn => Table.Get("onEnemyTurn");
    public DynValue OnLoad      => Table.Get("onLoad");
    public DynValue OnBattleStart => Table.Get("onBattleStart");
    
    public bool HasTag(string tag)
    {
        // Case-insensitive; null or empty entries are skipped, and an empty query or null tag list
        // gives false.
        if (string.IsNullOrEmpty(tag) || Json.tags == null) return false;
        foreach (var t in Json.tags)
            if (!string.IsNullOrEmpty(t) && t.Equals(tag, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    
    public EnemyHeader(EnemyJson json, Script script, Table table)
        : base(json, script, table)
    {
        // Only onEnemyTurn is required; the other two hooks may be nil.
        if (OnEnemyTurn == null || OnEnemyTurn.Type != DataType.Function)
            Debug.LogWarning($"[EnemyHeader] Enemy '{json.id}' has no valid onEnemyTurn()");

        if (!OnLoad.IsNil() && OnLoad.Type != DataType.Function)
            Debug.LogWarning($"[EnemyHeader] Enemy '{json.id}' has invalid onLoad()");

        if (!OnBattleStart.IsNil() && OnBattleStart.Type != DataType.Function)
            Debug.LogWarning($"[EnemyHeader] Enemy '{json.id}' has invalid onBattleStart()");
    }
}
