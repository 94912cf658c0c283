/// <summary>How each digit of a combat number enters (see <see cref="DigitBounce"/>).</summary>
public enum DigitEnterAnimation
{
    /// <summary>The digit pops larger and settles back to its rest scale.</summary>
    ScaleBounce,
    /// <summary>The digit hops up and lands back at its rest position.</summary>
    PositionBounce,
}
