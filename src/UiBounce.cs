using UnityEngine;

/// <summary>
/// Overshoot intensity for bouncing UI. Full is the normal behavior; Less
/// keeps a smaller, more damped overshoot; Off removes it. Data stores ids only.
/// </summary>
public static class UiBounce
{
    public enum Level { Full, Less, Off }

    /// <summary>
    /// Set only by Set; once set, it overrides the stored profile for the rest of the session.
    /// </summary>
    private static Level? session;

    public static Level Current
        => session ?? Parse(ProfileService.UiBounce) ?? Parse(MasterSettings.Instance?.gameplayOptions?.uiBounce) ?? Level.Full;

    public static void Set(Level level)
    {
        session = level;
        // Stored as the id string, not the enum number, so reordering Level does not change saved
        // values.
        ProfileService.SetUiBounce(Id(level));
    }

    /// <summary>
    /// Full is also the fallback for any out-of-range enum value.
    /// </summary>
    public static string Id(Level level) => level switch { Level.Less => "less", Level.Off => "off", _ => "full" };

    /// <summary>
    /// Case and surrounding spaces are ignored. For example, " Less " parses to Less, and null
    /// gives null.
    /// </summary>
    public static Level? Parse(string id) => id?.Trim().ToLowerInvariant() switch
    {
        "full" => Level.Full,
        "less" => Level.Less,
        "off" => Level.Off,
        _ => null,
    };

    /// <summary>Positive overshoot fraction of normal bounce height.</summary>
    public static float Amount => Current switch { Level.Less => 0.6f, Level.Off => 0f, _ => 1f };

    /// <summary>True when bounce is off.</summary>
    public static bool Plain => Current == Level.Off;

    /// <summary>The damping to use: at Less, moved a fifth of the way toward 1.</summary>
    public static float Damping(float full) =>
        Current == Level.Less ? Mathf.Lerp(full, 1f, 0.2f) : full;
}
