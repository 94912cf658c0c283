/// <summary>
/// How a stat modifier combines: flat amounts add to the base, percents add together and then scale
/// it, multipliers multiply the result.
/// </summary>
public enum StatModifierType
{
    Flat,
    Percent,
    Multiplier
}
