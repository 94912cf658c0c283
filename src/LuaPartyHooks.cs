using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MoonSharp.Interpreter;

/// <summary>
/// Centralized static class for executing engine-level Lua hooks related to party members.
/// </summary>
public static class LuaPartyHooks
{
    public static IEnumerator OnRecruit(PartyMember member)
    {
        DynValue hookFunc = LuaEnvironment.Instance.CoreScript.Globals.Get("core").Table.Get("onRecruit");
        // When no onRecruit function is defined, only the hook call is skipped; the stat
        // recalculation and the HP/MP refill below still run.
        Script script = LuaEnvironment.Instance.CoreScript;
        DynValue memberValue = DynValue.FromObject(script, new PartyMemberLua(member));

        // Yielding here waits for the hook to finish, so anything it changes on the member is in
        // place before stats are recalculated.
        if (hookFunc.Type == DataType.Function)
            yield return LuaExecutor.Instance.RunLua(hookFunc, script, null, null, memberValue);

        // Ensure derived stats are updated and full HP/MP are set after the recruit hook executes
        member.RecalculateDerivedStats();
        // Max values are read only after recalculation, so any stat changes the hook made count
        // toward the refill.
        member.CurrHP = member.GetFinalStat("maxhp");
        member.CurrMP = member.GetFinalStat("maxmp");
    }

    public static IEnumerator OnJobUnlock(PartyMember member, string jobId)
    {
        DynValue hookFunc = LuaEnvironment.Instance.CoreScript.Globals.Get("core").Table.Get("onJobUnlock");
        if (hookFunc.Type != DataType.Function) yield break;

        Script script = LuaEnvironment.Instance.CoreScript;
        DynValue memberValue = DynValue.FromObject(script, new PartyMemberLua(member));
        DynValue jobValue = DynValue.NewString(jobId);

        yield return LuaExecutor.Instance.RunLua(hookFunc, script, null, null, memberValue, jobValue);
    }
}
