/// <summary>
/// Result of a spell hitting a single target.
/// </summary>
public class HitResult
{
    /// <summary>
    /// The unit the spell was cast at, as exposed to Lua.
    /// </summary>
    public BattleUnitLua target;
    /// <summary>Whether the attack hit.</summary>
    public bool hit;
    /// <summary>Whether the attack was a critical hit.</summary>
    public bool crit;
    /// <summary>Damage dealt to the target.</summary>
    public int damage;
    /// <summary>Whether the attack felled the target.</summary>
    public bool kill;
    /// <summary>How the damage was dealt (physical, magic, true).</summary>
    public BattleController.HitType hitType;
}
