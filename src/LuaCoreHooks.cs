/*
 * Forwards battle and run events from C# to functions in the global core table of the shared core
 * Lua script. Each event method wraps its units, actions and numbers as Lua values and passes them
 * to SafeCall. SafeCall looks the hook up by name and quietly skips it when it is not a function.
 * Hooks run through LuaExecutor.RunLua as coroutines, so a hook runs only when the caller drives
 * the returned enumerator. ModifyTargets and OnCalculateDamage differ from the rest: they read a
 * result back, through an output list and a callback.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MoonSharp.Interpreter;


/// <summary>
/// Calls core.lua hooks for StatusLua / PassiveLua.
/// </summary>
public static class LuaCoreHooks
{
    /// <summary>
    /// Reads a field of the global core table in the core script; a name the table lacks comes back
    /// as a nil DynValue, which callers then reject by type.
    /// </summary>
    private static DynValue GetHook(string name)
    {
        return LuaEnvironment.Instance.CoreScript.Globals.Get("core").Table.Get(name);
    }

    /// <summary>
    /// Shared body of every event hook except ModifyTargets and OnCalculateDamage. A hook that is
    /// missing or is not a function yields nothing, so an event without a Lua handler costs one
    /// lookup. No result callback is given, so any value the hook returns is discarded.
    /// </summary>
    private static IEnumerator SafeCall(string hookName, params DynValue[] args)
    {
        DynValue fn = GetHook(hookName);
        if (fn.Type != DataType.Function) yield break;
        Script s = LuaEnvironment.Instance.CoreScript;
        // Yields the executor's enumerator instead of running it here, so the hook runs only as
        // the calling coroutine is advanced.
        yield return LuaExecutor.Instance.RunLua(fn, s, args: args);
    }

    // ── Combat Events ─────────────────────────────────────────────────────────

    public static IEnumerator OnHit(
        BattleUnitLua caster,
        BattleUnitLua target,
        int damage,
        bool isCrit)
    {
        yield return SafeCall("onHit",
            UserData.Create(caster),
            UserData.Create(target),
            DynValue.NewNumber(damage),
            DynValue.NewBoolean(isCrit)
        );
    }

    public static IEnumerator OnMiss(BattleUnitLua caster, BattleUnitLua target)
    {
        yield return SafeCall("onMiss",
            UserData.Create(caster),
            UserData.Create(target)
        );
    }

    public static IEnumerator OnDodge(BattleUnitLua dodger, BattleUnitLua attacker)
    {
        yield return SafeCall("onDodge",
            UserData.Create(dodger),
            UserData.Create(attacker)
        );
    }

    public static IEnumerator OnImmunity(
        BattleUnitLua target,
        BattleUnitLua applier,
        StatusLua status)
    {
        // A null status reaches Lua as nil instead of going through UserData.Create, so the hook
        // can test for it with a plain nil check.
        DynValue luaStatus = status != null ? UserData.Create(status) : DynValue.Nil;
        yield return SafeCall("onImmunity",
            UserData.Create(target),
            UserData.Create(applier),
            luaStatus
        );
    }

    public static IEnumerator OnCrit(
        BattleUnitLua caster,
        BattleUnitLua target,
        int damage)
    {
        yield return SafeCall("onCrit",
            UserData.Create(caster),
            UserData.Create(target),
            DynValue.NewNumber(damage)
        );
    }

    // ── Unit Events ───────────────────────────────────────────────────────────

    public static IEnumerator OnDeath(BattleUnitLua unit)
    {
        yield return SafeCall("onDeath", UserData.Create(unit));
    }

    public static IEnumerator OnKill(
        BattleUnitLua killer,
        BattleUnitLua target,
        int overflow)
    {
        yield return SafeCall("onKill",
            UserData.Create(killer),
            UserData.Create(target),
            DynValue.NewNumber(overflow)
        );
    }

    /// <summary>
    /// Sends the same arguments as OnKill and differs only in which core hook name it calls.
    /// </summary>
    public static IEnumerator OnFatal(
        BattleUnitLua killer,
        BattleUnitLua target,
        int overflow)
    {
        yield return SafeCall("onFatal",
            UserData.Create(killer),
            UserData.Create(target),
            DynValue.NewNumber(overflow)
        );
    }

    public static IEnumerator OnTurnStart(BattleUnitLua unit)
    {
        yield return SafeCall("onTurnStart", UserData.Create(unit));
    }

    public static IEnumerator OnTurnEnd(BattleUnitLua unit)
    {
        yield return SafeCall("onTurnEnd", UserData.Create(unit));
    }

    public static IEnumerator OnActionSelect(BattleUnitLua unit, ActionLua action)
    {
        // A missing action reaches Lua as nil, as in the other hooks that take an optional action.
        DynValue luaAction = action != null ? UserData.Create(action) : DynValue.Nil;
        yield return SafeCall("onActionSelect",
            UserData.Create(unit),
            luaAction
        );
    }

    // ── Observer Events ───────────────────────────────────────────────────────

    public static IEnumerator OnAllyAction(
        BattleUnitLua unit,
        BattleUnitLua ally,
        ActionLua action)
    {
        DynValue luaAction = action != null ? UserData.Create(action) : DynValue.Nil;
        yield return SafeCall("onAllyAction",
            UserData.Create(unit),
            UserData.Create(ally),
            luaAction
        );
    }

    public static IEnumerator OnAllyDeath(
        BattleUnitLua observer,
        BattleUnitLua dead)
    {
        yield return SafeCall("onAllyDeath",
            UserData.Create(observer),
            UserData.Create(dead)
        );
    }

    /// <summary>
    /// Lua receives, in order: observer, ally, damage, isCrit, the action or nil, then hitType as a
    /// string.
    /// </summary>
    public static IEnumerator OnAllyHitTaken(
        BattleUnitLua observer,
        BattleUnitLua ally,
        int damage,
        bool isCrit,
        ActionLua action,
        string hitType)
    {
        DynValue luaAction = action != null ? UserData.Create(action) : DynValue.Nil;
        yield return SafeCall("onAllyHitTaken",
            UserData.Create(observer),
            UserData.Create(ally),
            DynValue.NewNumber(damage),
            DynValue.NewBoolean(isCrit),
            luaAction,
            DynValue.NewString(hitType)
        );
    }

    public static IEnumerator OnReceiveHeal(
        BattleUnitLua unit,
        BattleUnitLua healer,
        float amount)
    {
        // The float amount passes through as a Lua number, fractions included, unlike the int
        // damage values above.
        yield return SafeCall("onReceiveHeal",
            UserData.Create(unit),
            UserData.Create(healer),
            DynValue.NewNumber(amount)
        );
    }

    public static IEnumerator OnInterrupt(
        BattleUnitLua interrupter,
        BattleUnitLua interrupted,
        ActionLua action)
    {
        DynValue luaAction = action != null ? UserData.Create(action) : DynValue.Nil;
        yield return SafeCall("onInterrupt",
            UserData.Create(interrupter),
            UserData.Create(interrupted),
            luaAction
        );
    }

    public static IEnumerator OnInterrupted(
        BattleUnitLua interrupted,
        BattleUnitLua interrupter,
        ActionLua action)
    {
        DynValue luaAction = action != null ? UserData.Create(action) : DynValue.Nil;
        // Mirrors OnInterrupt with the first two units swapped, so each hook receives its own unit
        // first.
        yield return SafeCall("onInterrupted",
            UserData.Create(interrupted),
            UserData.Create(interrupter),
            luaAction
        );
    }

    // ── Targeting ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Calls core modifyTargets — flags is a Lua table with boolean keys.
    /// Populates modifiedTargetsOut with the modified BattleUnitLua list.
    /// If no hook registered, leaves those lists unchanged.
    /// </summary>
    public static IEnumerator ModifyTargets(
        BattleUnitLua caster,
        List<BattleUnitLua> originalTargets,
        Table flags,
        List<BattleUnitLua> modifiedTargetsOut)
    {
        // Looks the hook up directly because the arguments and result handling differ from
        // SafeCall; a missing hook returns before either list is touched.
        DynValue fn = LuaEnvironment.Instance.CoreScript.Globals.Get("core").Table.Get("modifyTargets");
        if (fn.Type != DataType.Function) yield break;

        Script s = LuaEnvironment.Instance.CoreScript;
        DynValue luaCaster = UserData.Create(caster);

        // Copies the originals into a fresh Lua array with Append, so the hook edits this copy and
        // the C# originalTargets list is left as it was.
        DynValue luaOriginals = DynValue.NewTable(s);
        foreach (BattleUnitLua t in originalTargets)
            luaOriginals.Table.Append(UserData.Create(t));

        DynValue luaFlags    = DynValue.FromObject(s, flags);
        // The output list is also handed to Lua as the fourth argument, so the hook can see it
        // directly.
        DynValue luaModified = DynValue.FromObject(s, modifiedTargetsOut);

        yield return LuaExecutor.Instance.RunLua(fn, s, args: new DynValue[] {
            luaCaster, luaOriginals, luaFlags, luaModified
        });

        // After the hook, the contents of the originals table are copied out. For example,
        // originals [A, B] with the hook removing B appends [A], while an emptied table or a null
        // conversion appends nothing. Entries already in modifiedTargetsOut are kept, because the
        // list is appended to and never cleared.
        List<BattleUnitLua> updated = luaOriginals.ToObject<List<BattleUnitLua>>();
        if (updated != null && updated.Count > 0)
            modifiedTargetsOut.AddRange(updated);
    }

    // ── Damage Calculation ────────────────────────────────────────────────────

    /// <summary>
    /// Calls core calculateDamageTaken and passes the modified damage value to onResult.
    /// If no hook registered, passes rawDamage unchanged.
    /// </summary>
    public static IEnumerator OnCalculateDamage(
        BattleUnitLua caster,
        BattleUnitLua target,
        int rawDamage,
        bool isPhysical,
        System.Action<int> onResult)
    {
        DynValue fn = LuaEnvironment.Instance.CoreScript.Globals.Get("core").Table.Get("calculateDamageTaken");
        // Without a hook the raw value is delivered at once, before the coroutine ends.
        if (fn.Type != DataType.Function)
        {
            onResult(rawDamage);
            yield break;
        }

        Script  s        = LuaEnvironment.Instance.CoreScript;
        DynValue luaCaster = UserData.Create(caster);
        DynValue luaTarget = UserData.Create(target);
        DynValue luaRaw    = DynValue.NewNumber(rawDamage);
        DynValue luaPhys   = DynValue.NewBoolean(isPhysical);

        yield return LuaExecutor.Instance.RunLua(fn, s,
            r => {
                // A number result is truncated toward zero by the cast, so 12.7 becomes 12 and
                // -3.5 becomes -3; nil or any other non-number falls back to rawDamage.
                int result = r.Type == DataType.Number ? (int)r.Number : rawDamage;
                onResult(result);
            },
            args: new DynValue[] { luaCaster, luaTarget, luaRaw, luaPhys }
        );
    }

    // ── Defensive Events ──────────────────────────────────────────────────────

    public static IEnumerator OnDefend(BattleUnitLua unit, bool isDefending)
    {
        // The hook gets the caller's flag as a Lua boolean and must branch on it to tell the two
        // states apart.
        yield return SafeCall("onDefend",
            UserData.Create(unit),
            DynValue.NewBoolean(isDefending)
        );
    }

    public static IEnumerator OnRowChange(
        BattleUnitLua unit,
        int fromRow,
        int toRow)
    {
        // Rows reach Lua as numbers, old row first, then new row.
        yield return SafeCall("onRowChange",
            UserData.Create(unit),
            DynValue.NewNumber(fromRow),
            DynValue.NewNumber(toRow)
        );
    }

    // ── Battle / Run Lifecycle ────────────────────────────────────────────────

    public static IEnumerator OnFloorStart(int floor, int width, int height)
    {
        // Lifecycle hooks take no unit, only plain numbers; here they are the floor index, then
        // width, then height.
        yield return SafeCall("onFloorStart",
            DynValue.NewNumber(floor),
            DynValue.NewNumber(width),
            DynValue.NewNumber(height)
        );
    }

    public static IEnumerator OnAllEnemiesDead(int width, int height)
    {
        yield return SafeCall("onAllEnemiesDead",
            DynValue.NewNumber(width),
            DynValue.NewNumber(height)
        );
    }

    public static IEnumerator OnRoomCleared(int roomIndex)
    {
        // The room index is passed as given, with no adjustment between C# and Lua indexing.
        yield return SafeCall("onRoomCleared",
            DynValue.NewNumber(roomIndex)
        );
    }

    public static IEnumerator OnBattleEnd(bool victory)
    {
        // The outcome is a single boolean, true for a victory.
        yield return SafeCall("onBattleEnd",
            DynValue.NewBoolean(victory)
        );
    }
}
