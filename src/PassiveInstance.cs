using MoonSharp.Interpreter;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class PassiveInstance
{
    public string passiveId;
    /// <summary>
    /// -1 is the default value here; Clone does not copy it, so clones start at -1.
    /// </summary>
    public int RemainingTurns = -1;
    public bool learned;
    public bool isActive;

    // Set when the bearer gets the passive from an equipped item.
    public bool grantedByEquipment;

    // Set when the passive comes from the bearer's race.
    public bool grantedByRace;

    // The member struct that owns this passive (party member or enemy instance).
    public BaseMember Owner;

    public Dictionary<string, DynValue> battleVariables = new Dictionary<string, DynValue>();
    public Dictionary<string, DynValue> persistentVariables = new Dictionary<string, DynValue>();
    private HashSet<string> registeredLuaHooks = new HashSet<string>();

    /// <summary>
    /// Register that the backing Lua passive implements this hook function.
    /// </summary>
    public void RegisterLuaHook(string hookName)
    {
        // Hook names are lowercased on both register and lookup, so matching ignores case. A null
        // name throws.
        registeredLuaHooks.Add(hookName.ToLowerInvariant());
    }

    /// <summary>
    /// True when the backing Lua passive has registered this hook function.
    /// </summary>
    public bool IsHookRegistered(string hookName)
    {
        return registeredLuaHooks.Contains(hookName.ToLowerInvariant());
    }

    /// <summary>
    /// Returns the Lua function for the given hook on the backing passive table, or null.
    /// </summary>
    public DynValue GetHookFunction(string hookName)
    {
        PassiveHeader header = GetHeader();
        Table table = header?.Table;
        // This lookup uses the exact name, not the lowercased one used by the registration set.
        return table == null ? null : table.Get(hookName);
    }

    /// <summary>
    /// Calls the backing Lua passive's applyFieldModifiers(self, member) function, if it has one.
    /// </summary>
    public void ApplyFieldModifiers(PartyMember member)
    {
        PassiveHeader header = GetHeader();
        DynValue hook = header?.Table?.Get("applyFieldModifiers");
        if (hook == null || hook.Type != DataType.Function) return;
        PassiveLua self = new PassiveLua(this);
        // Returns silently when the passive has no header or no applyFieldModifiers function.
        header.Script.Call(hook, new object[] { self, new PartyMemberLua(member) });
    }

    public PassiveHeader GetHeader()
    {
        if (string.IsNullOrEmpty(passiveId)) return null;
        return GameDatabase.Instance.GetPassive(passiveId);
    }

    public PassiveInstance Clone()
    {
        // RemainingTurns and battleVariables are not copied. persistentVariables is a new
        // dictionary holding the same DynValue entries.
        PassiveInstance clone = new PassiveInstance
        {
            passiveId = this.passiveId,
            isActive = this.isActive,
            learned = this.learned,
            grantedByEquipment = this.grantedByEquipment,
            grantedByRace = this.grantedByRace,
            Owner = this.Owner
        };
        foreach (KeyValuePair<string, DynValue> kv in this.persistentVariables)
        {
            clone.persistentVariables[kv.Key] = kv.Value;
        }
        return clone;
    }
}
