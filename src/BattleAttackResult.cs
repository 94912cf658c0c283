/// <summary>
/// One strike of a hitAttempt against one defender, as it is decided: the hit type and flags the
/// attack starts with, what the BeforeAttack hooks ask for, the hit roll's outcome
/// (<see cref="Result"/>) and whether it crits.
/// </summary>
public class BattleAttackResult
{
    /// <summary>No hit roll made yet.</summary>
    public const int Undecided = 0;
    /// <summary>The strike lands.</summary>
    public const int Landed = 1;
    /// <summary>The strike misses: the defender evaded it, or it was bound to miss.</summary>
    public const int Missed = 3;

    public BattleUnit Attacker;
    public BattleUnit Defender;
    public BattleController.HitType HitType;

    /// <summary>The strike ignores the defender's defense.</summary>
    public bool IgnoreHitType;
    public bool IsPhysical;
    /// <summary>An undodgeable strike: it lands without a hit roll.</summary>
    public bool IsUnique;
    public bool IsCrit;
    /// <summary>Crit chance the defender's beforeHit hooks add to (or take from) the strike.</summary>
    public float CritBonus;

    /// <summary>A BeforeAttack hook asked for the strike to miss.</summary>
    public bool MissAttack;
    /// <summary>The defender can't be struck at all (hidden from targeting), so the strike misses.</summary>
    public bool isMissTable;
    public bool isDodgeAttempted;

    public int Result = Undecided;
}
