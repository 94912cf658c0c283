using System.Collections.Generic;

/// <summary>
/// Deterministic accumulator odds that replace plain random rolls.
/// Each (kind, unit) pair keeps its own additive-then-wrap accumulator,
/// seeded from the given RNG stream: the probability is added on every
/// attempt and the event fires whenever the total reaches one.
/// </summary>
public static class PseudoChance
{
    /// <summary>Clears every accumulator, so the next roll of each pair is
    /// seeded afresh.</summary>
    public static void Reset()
    {
        totals.Clear();
    }

    /// <summary>Current accumulator totals, keyed by pair.</summary>
    public static IReadOnlyDictionary<string, double> Totals => totals;

    /// <summary>One accumulator step: start (or continue) the pair's total, add
    /// the probability, wrap at one.</summary>
    public static bool Roll(ExpeditionRNG.RNGType stream, string kind, BattleUnit unit, float probability)
    {
        // Certain and impossible outcomes never touch an accumulator or consume from the RNG
        // stream.
        if (probability <= 0f)
            return false;
        if (probability >= 1f)
            return true;

        // A null unit shares one accumulator per kind across all units. Two kinds that differ only
        // by a suffix after ':' could collide with a unit key.
        string key = unit == null ? kind : kind + ":" + unit.UnitID;
        double total;
        // The first roll for a key starts from a random offset in the stream, so pairs do not fire
        // in lockstep.
        if (!totals.TryGetValue(key, out total))
            total = ExpeditionRNG.NextFloat(stream);
        total += probability;
        bool fired = total >= 1.0;
        // Subtracting one instead of resetting keeps the excess. For example, 0.9 + 0.3 = 1.2
        // fires and leaves 0.2.
        if (fired)
            total -= 1.0;
        totals[key] = total;
        return fired;
    }

    public static bool Crit(BattleUnit attacker, float probability)
    {
        return Roll(ExpeditionRNG.RNGType.CombatCrit, "crit", attacker, probability);
    }

    private static readonly Dictionary<string, double> totals = new Dictionary<string, double>();
}
