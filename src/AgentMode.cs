using UnityEngine;

/// <summary>
/// Agent mode is enabled for an agent-controlled session, and runs the game at a raised Unity timeScale.
/// </summary>
public static class AgentMode
{
    /// <summary> Simulation speed while agent mode is active. </summary>
    public static float TimeScale = 20f;

    /// <summary> True while agent mode is on. </summary>
    public static bool Active { get; internal set; }

    /// <summary> Keeps the game accelerated while active, and leaves a paused game paused. </summary>
    internal static void ApplySpeed()
    {
        if (!Active) return;
        // A timeScale of zero is a pause and is left alone, so the speed-up never unpauses the
        // game.
        if (Time.timeScale > 0f && !Mathf.Approximately(Time.timeScale, TimeScale))
            Time.timeScale = TimeScale;
    }
}
