using MoonSharp.Interpreter;

/// <summary>
/// Where an action comes from: a learned skill or spell (<see cref="ActionHeader"/>) or a consumable
/// (<see cref="ConsumableHeader"/>). Both expose their id, kind, targeting and the Lua hooks the
/// battle runs.
/// </summary>
public interface IActionSource
{
    string Id { get; }
    ActionType Type { get; }
    TargetingRule Targeting { get; }

    DynValue OnExecute { get; }
    DynValue GetChargeTime { get; }
    DynValue BeforeCharge { get; }
    DynValue OnCanCast { get; }
    DynValue OnCanTarget { get; }
    DynValue GetCost { get; }
}
