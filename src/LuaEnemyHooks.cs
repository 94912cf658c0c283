/*
 * Runs Lua hooks registered on one enemy's own script instead of the shared core script. RunHook
 * and its two wrappers are coroutines that do nothing unless the unit is a BattleEnemy whose named
 * hook is registered and is a function. ModifyChargeTime instead calls its hook synchronously and
 * returns the value at once. Arguments are converted into the enemy's script, and engine instances
 * are wrapped for Lua first.
 */
using System.Collections;
using System.Linq;
using MoonSharp.Interpreter;


/// <summary>
/// Static helpers to trigger per-enemy Lua hooks (onHit, onHitTaken, modifyChargeTime).
/// Uses WrapForLua and LuaExecutor.RunLua with transient BattleUnitLua/ActionLua/etc.
/// </summary>
public static class LuaEnemyHooks
{
    /// <summary>
    /// Maps engine instances to their Lua wrapper types; anything else, including wrappers already
    /// built, numbers, strings and null, is returned as it is.
    /// </summary>
    private static object WrapForLua(object obj)
    {
        switch (obj)
        {
            case BattleUnit bu: return new BattleUnitLua(bu);
            case ActionInstance ai: return new ActionLua(ai);
            case StatusInstance si: return new StatusLua(si);
            case PassiveInstance pi: return new PassiveLua(pi);
            default: return obj;
        }
    }

    public static IEnumerator RunHook(BattleUnit unit, string hookName, params object[] rawArgs)
    {
        // The hook runs on the unit passed in, so callers choose the caster for onHit and the
        // target for onHitTaken.
        if (!(unit is BattleEnemy be)) yield break;
        var em = be.enemyMember;
        if (!em.IsHookRegistered(hookName)) yield break;

        DynValue fn = em.GetHookFunction(hookName);
        if (fn.Type != DataType.Function) yield break;

        var script = em.enemyHeader.Script;
        // Values are converted into the enemy's own script, the same one that owns fn.
        var luaArgs = rawArgs.Select(a => DynValue.FromObject(script, WrapForLua(a))).ToArray();

        yield return LuaExecutor.Instance.RunLua(fn, script, args: luaArgs);
    }

    public static IEnumerator RunOnHitHooks(
        BattleUnit caster, BattleUnit target, int damage,
        bool isCrit, ActionInstance action)
    {
        yield return RunHook(caster, "onHit",
            new BattleUnitLua(caster),
            new BattleUnitLua(target),
            damage, isCrit,
            action != null ? new ActionLua(action) : null
        );
    }

    public static IEnumerator RunOnHitTakenHooks(
        BattleUnit caster, BattleUnit target, int damage,
        bool isCrit, ActionInstance action, string hitType)
    {
        yield return RunHook(target, "onHitTaken",
            new BattleUnitLua(caster),
            new BattleUnitLua(target),
            damage, isCrit,
            action != null ? new ActionLua(action) : null,
            hitType
        );
    }

    /// <summary>
    /// Called on the casting enemy.
    /// Returns modified charge time.
    /// </summary>
    public static float ModifyChargeTime(ActionInstance action, ActionLua actionLua, float chargeTime)
    {
        // Every early return and the catch below hand back the input unchanged, so the caller can
        // always use the result as the new charge time.
        if (!(action.caster is BattleEnemy be)) return chargeTime;
        var em = be.enemyMember;
        if (em == null || !em.IsHookRegistered("modifyChargeTime")) return chargeTime;
        DynValue hookFunc = em.GetHookFunction("modifyChargeTime");
        if (hookFunc.Type != DataType.Function) return chargeTime;
        var script = em.enemyHeader.Script;
        try
        {
            var result = script.Call(hookFunc, new[] {
                DynValue.FromObject(script, BattleUnitLua.For(be)),
                DynValue.FromObject(script, actionLua),
                DynValue.NewNumber(chargeTime)
            });
            // A number result, such as 1.5, replaces the time after narrowing to float; nil or any
            // other non-number leaves it as it was.
            if (result.Type == DataType.Number) chargeTime = (float)result.Number;
        }
        catch (ScriptRuntimeException ex)
        {
            // Only Lua runtime errors are caught and logged with the enemy ID; other exception
            // types propagate to the caller.
            UnityEngine.Debug.LogError("[LuaEnemyHooks] modifyChargeTime error in '"
                + em.EnemyID + "': " + ex.DecoratedMessage);
        }
        return chargeTime;
    }
}
