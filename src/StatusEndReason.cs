/// <summary>
/// Why a status left its target: its turns ran out, the target died, the battle ended, a fresh copy
/// replaced it, or something removed it.
/// </summary>
public enum StatusEndReason
{
    Removed,
    Expired,
    Death,
    BattleEnd,
    Refreshed
}
