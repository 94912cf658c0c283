using MoonSharp.Interpreter;
using static ExpeditionRNG;

[MoonSharpUserData]
public class LuaRNG
{
    public bool chance(float prob)
    {
        // Uses the overload without a stream argument, unlike the hit and crit rolls.
        return Chance(prob);
    }

    // Hit roll on the RNGType.CombatHit stream.
    public bool chanceHit(float prob)
    {
        return Chance(RNGType.CombatHit, prob);
    }

    // Crit roll on the RNGType.CombatCrit stream.
    public bool chanceCrit(float prob)
    {
        return Chance(RNGType.CombatCrit, prob);
    }

    public float nextFloat()
    {
        return NextFloat();
    }

    public int nextInt(int min, int max)
    {
        // Always draws from the General stream. Bound inclusivity is whatever NextInt defines.
        return NextInt(RNGType.General, min, max);
    }

    // Pseudo-random chance rolls; `unit` is the BattleUnitLua whose hook is rolling.
    public bool pseudoChance(string kind, float prob, BattleUnitLua unit = null)
    {
        // The unit is optional. Nil passes a null source, so the roll is not tied to any unit.
        return PseudoChance.Roll(RNGType.Combat, kind, unit?.Source, prob);
    }

    public bool pseudoHit(string kind, float prob, BattleUnitLua unit = null)
    {
        return PseudoChance.Roll(RNGType.CombatHit, kind, unit?.Source, prob);
    }

    public bool pseudoCrit(float prob, BattleUnitLua attacker)
    {
        // Crit rolls take no kind string, only the attacker's source.
        return PseudoChance.Crit(attacker?.Source, prob);
    }
}
