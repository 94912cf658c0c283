using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;

/// <summary>
/// A status that is present on a BattleUnit. They are usually created from GameData.StatusHeader.
/// </summary>
public class StatusInstance
{
    public StatusInstance(StatusHeader header)
    {
        Header = header;
    }

    public StatusHeader Header { get; }
    /// <summary>
    /// If has a value, then this status will disappear after this turn.
    /// </summary>
    public int? RemainingTurns { get; set; }
    public BattleUnit Applier { get; set; }
    public String Key { get; set; }
    public BattleUnit Target { get; set; }

    /// <summary>
    /// Marks status as expired at the next expiration checkpoint.
    /// </summary>
    public bool IsExpiring { get; set; }

    /// <summary>
    /// Stack count of the status instance that was displaced when a unique status
    /// was replaced by a new instance with a different battle key (e.g. a different applier).
    /// Lua can read this before returning true from returnValueMayChange to inherit it.
    /// </summary>
    public int ReplacedStacks { get; set; }

    /// <summary>
    /// Whether <see cref="RemainingTurns"/> was set exactly by an apply call rather than computed from a base duration.
    /// </summary>
    public bool ExactTurns { get; set; }

    // Per-instance variables owned by this status's script.
    // The `battleVariables` are erased when the instance is removed from a battle.
    // The `persistentVariables` do not get erased when the instance is removed from a battle.
    public Dictionary<string, DynValue> battleVariables = new();
    public Dictionary<string, DynValue> persistentVariables = new();

    private HashSet<string> registeredLuaHooks = new();

    /// <summary>
    /// Records that a Lua hook is defined as a named entry in HookTable.
    /// </summary>
    public void RegisterLuaHook(string hookName)
    {
        // Hook names are stored lower-cased, so lookups ignore case.
        registeredLuaHooks.Add(hookName.ToLowerInvariant());
    }

    /// <summary>
    /// True if a Lua hook with this name is defined as a named entry in HookTable.
    /// Used at battle dispatch sites to skip calling Lua hooks that aren't defined.
    /// </summary>
    public bool IsHookRegistered(string hookName)
    {
        return registeredLuaHooks.Contains(hookName.ToLowerInvariant());
    }

    /// <summary>
    /// Returns the Lua function named <paramref name="hookName"/> from this instance's HookTable, or null.
    /// </summary>
    public DynValue GetHookFunction(string hookName)
    {
        // This reads the shared header table, so every instance with the same header gets the same
        // function.
        Table table = Header?.Table;
        return table?.Get(hookName);
    }

    /// <summary>
    /// Calls this status's <c>applyFieldModifiers</c> Lua function, if it defines one.
    /// </summary>
    public void ApplyFieldModifiers(PartyMember member)
    {
        Table table = Header?.Table;
        DynValue function = table?.Get("applyFieldModifiers");
        // Does nothing when the entry is missing or is not a function.
        if (function != null && function.Type == DataType.Function)
        {
            var statusLua = new StatusLua(this);
            Header.Script.Call(function, statusLua, new PartyMemberLua(member));
        }
    }
}
