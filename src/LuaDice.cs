/// <summary>
/// The combat dice the hit scripts roll with, on the Combat stream of the run's RNG.
/// </summary>
public static class LuaDice
{
    /// <summary>
    /// The random spread on a strike's power: a multiplier drawn evenly within ± the given percent
    /// (the attacker's damageRandomFactor stat), so 10 gives 0.9 to 1.1. No spread draws nothing.
    /// </summary>
    public static float RandomPower(float percent)
    {
        if (percent <= 0f) return 1f;
        float roll = ExpeditionRNG.NextFloat(ExpeditionRNG.RNGType.Combat);
        return 1f + (roll * 2f - 1f) * percent / 100f;
    }
}
