/*
 * Forwards leveling questions to functions kept in the Lua global table core of the shared core
 * script. Each call looks up its named entry and wraps the PartyMember in a PartyMemberLua passed
 * as userdata. The curve queries and hooks fall back to 0, or to doing nothing, when the entry is
 * missing or not a function. They truncate numeric results to int, floor them at zero, and log
 * script runtime errors instead of throwing. The two distribution methods pass the whole party and
 * catch no script errors, so those reach the caller.
 */
using System.Collections.Generic;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// Bridge between Unity's PartyMember and Lua's core.getExpForLevel, core.getExpForNextLevel,
/// core.getLvlForExp, core.getJpForLevel, core.getJpForNextLevel, core.getJlvlForJp,
/// core.onLevelUp, and core.onJobLevelUp.
/// </summary>
public static class LuaLevelingRules
{
    /// <summary>
    /// Read through LuaEnvironment.Instance on every access, so each call uses whatever core script
    /// the environment holds at that moment.
    /// </summary>
    private static Script Script => LuaEnvironment.Instance.CoreScript;

    private static DynValue GetCoreEntry(string name)
    {
        DynValue core = Script.Globals.Get("core");
        // When core is not a table, Nil is returned, so the caller's function-type check fails and
        // it takes its fallback path.
        return core.Type == DataType.Table ? core.Table.Get(name) : DynValue.Nil;
    }

    public static int GetExpForLevel(PartyMember member, int level)
    {
        DynValue fn = GetCoreEntry("getExpForLevel");
        if (fn.Type != DataType.Function)
            return 0;

        var luaMember = new PartyMemberLua(member);

        try
        {
            // The wrapper goes in as userdata, so the Lua function receives the member object
            // itself and the level as a plain number.
            DynValue result = Script.Call(fn, UserData.Create(luaMember), DynValue.NewNumber(level));
            // The cast truncates and the floor clamps: a Lua result of 12.9 gives 12, and -3 gives
            // 0.
            return Mathf.Max(0, (int)result.Number);
        }
        catch (ScriptRuntimeException e)
        {
            Debug.LogError($"[LuaLevelingRules] getExpForLevel error: {e.DecoratedMessage}");
            return 0;
        }
    }

    public static int GetExpForNextLevel(PartyMember member, int level)
    {
        DynValue fn = GetCoreEntry("getExpForNextLevel");
        if (fn.Type != DataType.Function)
            return 0;

        var luaMember = new PartyMemberLua(member);

        try
        {
            DynValue result = Script.Call(fn, UserData.Create(luaMember), DynValue.NewNumber(level));
            return Mathf.Max(0, (int)result.Number);
        }
        catch (ScriptRuntimeException e)
        {
            Debug.LogError($"[LuaLevelingRules] getExpForNextLevel error: {e.DecoratedMessage}");
            return 0;
        }
    }

    public static int GetJpForLevel(PartyMember member, int level)
    {
        DynValue fn = GetCoreEntry("getJpForLevel");
        if (fn.Type != DataType.Function)
            return 0;

        var luaMember = new PartyMemberLua(member);
        try
        {
            DynValue result = Script.Call(fn, UserData.Create(luaMember), DynValue.NewNumber(level));
            return Mathf.Max(0, (int)result.Number);
        }
        catch (ScriptRuntimeException e)
        {
            Debug.LogError($"[LuaLevelingRules] getJpForLevel error: {e.DecoratedMessage}");
            return 0;
        }
    }

    public static int GetJpForNextLevel(PartyMember member, int level)
    {
        DynValue fn = GetCoreEntry("getJpForNextLevel");
        if (fn.Type != DataType.Function)
            return 0;

        var luaMember = new PartyMemberLua(member);

        try
        {
            DynValue result = Script.Call(fn, UserData.Create(luaMember), DynValue.NewNumber(level));
            return Mathf.Max(0, (int)result.Number);
        }
        catch (ScriptRuntimeException e)
        {
            Debug.LogError($"[LuaLevelingRules] getJpForNextLevel error: {e.DecoratedMessage}");
            return 0;
        }
    }

    public static int GetJlvlForJp(PartyMember member, int jp)
    {
        DynValue fn = GetCoreEntry("getJlvlForJp");
        if (fn.Type != DataType.Function)
            return 0;

        var luaMember = new PartyMemberLua(member);

        try
        {
            DynValue result = Script.Call(fn, UserData.Create(luaMember), DynValue.NewNumber(jp));
            return Mathf.Max(0, (int)result.Number);
        }
        catch (ScriptRuntimeException e)
        {
            Debug.LogError($"[LuaLevelingRules] getJlvlForJp error: {e.DecoratedMessage}");
            return 0;
        }
    }

    public static int GetLvlForExp(PartyMember member, int exp)
    {
        DynValue fn = GetCoreEntry("getLvlForExp");
        if (fn.Type != DataType.Function)
            return 0;

        var luaMember = new PartyMemberLua(member);

        try
        {
            DynValue result = Script.Call(fn, UserData.Create(luaMember), DynValue.NewNumber(exp));
            return Mathf.Max(0, (int)result.Number);
        }
        catch (ScriptRuntimeException e)
        {
            Debug.LogError($"[LuaLevelingRules] getLvlForExp error: {e.DecoratedMessage}");
            return 0;
        }
    }

    public static void OnLevelUp(PartyMember member, int newLevel)
    {
        DynValue fn = GetCoreEntry("onLevelUp");
        if (fn.Type != DataType.Function)
            return;

        var luaMember = new PartyMemberLua(member);

        try
        {
            // Any return value is discarded; the hook has its effect only through what it does
            // with the wrapped member.
            Script.Call(fn, UserData.Create(luaMember), DynValue.NewNumber(newLevel));
        }
        catch (ScriptRuntimeException e)
        {
            Debug.LogError($"[LuaLevelingRules] onLevelUp error: {e.DecoratedMessage}");
        }
    }

    public static void OnJobLevelUp(PartyMember member, int newLevel)
    {
        DynValue fn = GetCoreEntry("onJobLevelUp");
        if (fn.Type != DataType.Function)
            return;

        var luaMember = new PartyMemberLua(member);

        try
        {
            Script.Call(fn, UserData.Create(luaMember), DynValue.NewNumber(newLevel));
        }
        catch (ScriptRuntimeException e)
        {
            Debug.LogError($"[LuaLevelingRules] onJobLevelUp error: {e.DecoratedMessage}");
        }
    }

    /// <summary>Ask Lua to turn a total XP pool into per-member shares. Returns
    /// (member, amount) pairs; the list is empty when the handler is missing
    /// or returns no table.</summary>
    public static List<(PartyMember member, int amount)> DistributeExp(int totalXP, List<PartyMember> party, PartyMember lastHit = null)
    {
        var shares = new List<(PartyMember, int)>();
        DynValue fn = GetCoreEntry("distributeExp");
        if (fn.Type != DataType.Function)
            return shares;

        // The party is passed as a Lua sequence in list order, so party[0] here is element 1 in
        // Lua; an empty list gives an empty table.
        DynValue luaParty = DynValue.NewTable(Script);
        foreach (PartyMember member in party)
            luaParty.Table.Append(UserData.Create(new PartyMemberLua(member)));

        // Only the pool and the party are passed to Lua.
        DynValue result = Script.Call(fn, DynValue.NewNumber(totalXP), luaParty);

        if (result.Type != DataType.Table)
            return shares;
        // Expects a table of two-element pairs, {member, amount}; every other entry is skipped
        // without notice.
        foreach (DynValue pair in result.Table.Values)
        {
            if (pair.Type != DataType.Table || pair.Table.Length != 2)
                continue;
            DynValue memberVal = pair.Table.Get(1);
            DynValue amountVal = pair.Table.Get(2);
            // A pair counts only if its first element unwraps to a PartyMemberLua and its second
            // is a number. For { {m1, 30}, {m2, 12.7} } the result is (m1, 30), (m2, 12). Amounts
            // are not floored at zero here, and a member listed twice yields two entries.
            if (memberVal.ToObject() is PartyMemberLua wrapper && amountVal.Type == DataType.Number)
                shares.Add((wrapper.partyMember, (int)amountVal.Number));
        }
        return shares;
    }

    /// <summary>JP counterpart of DistributeExp, backed by core.distributeJp.</summary>
    public static List<(PartyMember member, int amount)> DistributeJp(int totalJp, List<PartyMember> party, PartyMember lastHit = null)
    {
        var shares = new List<(PartyMember, int)>();
        DynValue fn = GetCoreEntry("distributeJp");
        if (fn.Type != DataType.Function)
            return shares;

        DynValue luaParty = DynValue.NewTable(Script);
        foreach (PartyMember member in party)
            luaParty.Table.Append(UserData.Create(new PartyMemberLua(member)));

        DynValue result = Script.Call(fn, DynValue.NewNumber(totalJp), luaParty);

        if (result.Type != DataType.Table)
            return shares;
        // Same parsing rules as in DistributeExp: malformed pairs are skipped, and amounts are
        // truncated but not clamped.
        foreach (DynValue pair in result.Table.Values)
        {
            if (pair.Type != DataType.Table || pair.Table.Length != 2)
                continue;
            DynValue memberVal = pair.Table.Get(1);
            DynValue amountVal = pair.Table.Get(2);
            if (memberVal.ToObject() is PartyMemberLua wrapper && amountVal.Type == DataType.Number)
                shares.Add((wrapper.partyMember, (int)amountVal.Number));
        }
        return shares;
    }
}
