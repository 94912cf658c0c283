/// <summary>How a combat number leaves once it has been held (see <see cref="CombatNumberManager"/>).</summary>
public enum DigitExitAnimation
{
    /// <summary>The digits fade out.</summary>
    Fade,
    /// <summary>The digits shrink away.</summary>
    Shrink,
    /// <summary>The digits fade out while shrinking.</summary>
    FadeAndShrink,
}
