using System.Collections;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// The one switch for presentation time. With Instant set (headless runs, agents, sweeps) every
/// wait that goes through here takes no time and every animation jumps to its end, while the
/// game logic still runs in the same order.
/// </summary>
public static class Wait
{
    public static bool Instant;

    /// <summary>How long a wait of the given seconds really lasts: none when Instant.</summary>
    public static float Duration(float seconds)
    {
        return Instant ? 0f : seconds;
    }

    /// <summary>This frame's unscaled time step for hand-written animation loops. When Instant it
    /// is infinite, so any loop that accumulates it reaches its end on the first step.</summary>
    public static float UnscaledDelta => Instant ? float.PositiveInfinity : Time.unscaledDeltaTime;

    /// <summary>A coroutine step that waits the given game seconds, or nothing when Instant.</summary>
    public static IEnumerator WaitForSeconds(float seconds)
    {
        if (Instant || seconds <= 0f) yield break;
        yield return new UnityEngine.WaitForSeconds(seconds);
    }

    /// <summary>Lua's Wait.seconds(n): a yield request the Lua executor runs before resuming the
    /// script. Zero or negative waits return nil so the script simply carries on.</summary>
    public static DynValue seconds(Script script, float seconds)
    {
        if (seconds <= 0f) return DynValue.Nil;
        return DynValue.NewYieldReq(new[] { DynValue.FromObject(script, WaitForSeconds(seconds)) });
    }
}
