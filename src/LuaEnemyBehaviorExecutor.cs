/*
 * Runs an enemy's script hooks as coroutines: the turn AI, the load hook and the battle-start
 * hook. Each one wraps the enemy in a behaviour context, converts it into the hook's own script
 * and passes it to RunLua. ExecuteAI invokes onComplete after the turn, and also when the enemy or
 * its hook is missing. The other two yield nothing when their hook is absent or not a function.
 */
using System.Collections;
using UnityEngine;
using MoonSharp.Interpreter;
using System;

public class LuaEnemyBehaviorExecutor : LuaExecutor
{
    public static LuaEnemyBehaviorExecutor Instance { get; private set; }

    protected new void Awake()
    {
        Instance = this;
    }

    public IEnumerator ExecuteAI(BattleUnit unit, Action onComplete)
    {
        if (unit is not BattleEnemy enemy || enemy.enemyMember?.enemyHeader?.OnEnemyTurn == null)
        {
            Debug.LogError($"[LuaEnemyBehaviorExecutor] Missing enemy or Lua function for {unit.UnitName}");
            onComplete?.Invoke();
            yield break;
        }

        var context = new EnemyBehaviorLua(unit);
        var fn = enemy.enemyMember?.enemyHeader?.OnEnemyTurn;
        var script = fn.Function.OwnerScript;
        // The context is converted with the function's owner script so the hook receives it as a
        // value of its own script.
        var contextDyn = DynValue.FromObject(script, context);

        // onComplete is invoked once the Lua turn has run.
        yield return RunLua(fn, script, null, null, contextDyn);
        // Called only after the RunLua coroutine has finished, so the caller's continuation waits
        // for the whole turn.
        onComplete?.Invoke();
    }
    
    public IEnumerator RunOnLoad(BattleEnemy enemy)
    {
        var fn = enemy.enemyMember?.enemyHeader?.OnLoad;
        if (fn == null || fn.Type != MoonSharp.Interpreter.DataType.Function)
            yield break;

        var context = new EnemyBehaviorLua(enemy);
        var script = fn.Function.OwnerScript;
        var contextDyn = DynValue.FromObject(script, context);

        yield return RunLua(fn, script, null, null, contextDyn);
    }

    public IEnumerator RunOnBattleStart(BattleEnemy enemy)
    {
        var fn = enemy.enemyMember?.enemyHeader?.OnBattleStart;
        if (fn == null || fn.Type != MoonSharp.Interpreter.DataType.Function)
            yield break;

        var context = new EnemyBehaviorLua(enemy);
        var script = fn.Function.OwnerScript;
        var contextDyn = DynValue.FromObject(script, context);

        yield return RunLua(fn, script, null, null, contextDyn);
    }
}
