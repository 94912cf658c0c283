using MoonSharp.Interpreter;
using System;
using System.Collections.Generic;

[Serializable]
public class ActionMember
{
    public string actionId;
    public bool learned;
    public bool isActive;
    public bool isTemporary;

    // The source (ability or consumable header) this action comes from.
    public IActionSource Source;

    // The member struct that owns this action (party member or enemy instance).
    public BaseMember Owner;

    // Script scratch kept on the member; persistentVariables are copied into each
    // ActionInstance created from it.
    public Dictionary<string, DynValue> battleVariables = new Dictionary<string, DynValue>();
    public Dictionary<string, DynValue> persistentVariables = new Dictionary<string, DynValue>();
}
