using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Where an agent run's time goes, split by phase.
///
/// A run is one long playthrough, and which parts of it are worth investing in
/// can only come from timing it as a whole: a policy judged on how many floors
/// it reached can still cost most of its hours to one common fight it never
/// improved. The sim-ticks column counts how much of the game was advanced, so
/// an investment that moved nothing in it shows up rather than hiding behind
/// the wall clock.
///
/// The request column is the time waiting on the player to commit a choice.
/// </summary>
public static class AgentTiming
{
    public sealed class Phase
    {
        /// <summary>
        /// Built counts decisions offered and Answered counts choices applied; ToJson averages over
        /// each.
        /// </summary>
        public int Built, Answered;
        /// <summary>
        /// Frame and tick counts stay whole numbers; time and size totals are doubles summed across
        /// every decision.
        /// </summary>
        public long SettleFrames, ApplyFrames, RequestFrames, SimTicks;
        public double SettleMs, BuildMs, EstimatesMs, KeysMs, RenderMs, TraceMs,
                      ReplyMs, ReplyBytes, ApplyMs, RequestMs;
    }

    public sealed class Span
    {
        public double Ms;
        public long Frames;
        public int Times;
    }

    public static readonly Dictionary<string, Phase> Phases = new Dictionary<string, Phase>();
    /// <summary>
    /// Keyed by a free-form label for waits that belong to no single phase.
    /// </summary>
    public static readonly Dictionary<string, Span> Waits = new Dictionary<string, Span>();

    public static long EstimateTicks;

    public static Phase For(string name)
    {
        // A null phase name is gathered under "none" instead of throwing on the dictionary key.
        name ??= "none";
        return Phases.TryGetValue(name, out var p) ? p : Phases[name] = new Phase();
    }

    // Per phase: how long until a choice is on offer (build), spelling it out
    // (estimates), reading the inventory (keys), sending it (trace), and
    // reshaping it for the wire (reply).

    public static long Now => Stopwatch.GetTimestamp();

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds; at a frequency of 10,000,000, 25,000 ticks are 2.5
    /// ms.
    /// </summary>
    public static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    public static void NoteWait(string what, double ms, long frames)
    {
        if (!Waits.TryGetValue(what, out var s)) Waits[what] = s = new Span();
        s.Ms += ms;
        s.Frames += frames;
        s.Times++;
    }

    /// <summary>
    /// Clears the tables only; EstimateTicks keeps its value.
    /// </summary>
    public static void Reset()
    {
        Phases.Clear();
        Waits.Clear();
    }

    public static JObject ToJson()
    {
        var o = new JObject();
        foreach (var kv in Phases)
        {
            var p = kv.Value;
            // Floored at 1 so a phase never built or answered averages to 0 instead of dividing by
            // zero.
            double per = System.Math.Max(1, p.Built);
            double applied = System.Math.Max(1, p.Answered);
            o[kv.Key] = new JObject
            {
                ["built"] = p.Built,
                ["answered"] = p.Answered,
                ["settleMs"] = System.Math.Round(p.SettleMs / per, 2),
                ["settleFrames"] = System.Math.Round(p.SettleFrames / per, 1),
                ["simTicks"] = System.Math.Round(p.SimTicks / per, 1),
                ["buildMs"] = System.Math.Round(p.BuildMs / per, 2),
                ["estimatesMs"] = System.Math.Round(p.EstimatesMs / per, 2),
                ["keysMs"] = System.Math.Round(p.KeysMs / per, 2),
                ["renderMs"] = System.Math.Round(p.RenderMs / per, 2),
                ["traceMs"] = System.Math.Round(p.TraceMs / per, 2),
                ["replyMs"] = System.Math.Round(p.ReplyMs / per, 2),
                ["replyKB"] = System.Math.Round(p.ReplyBytes / per / 1024, 1),
                ["applyMs"] = System.Math.Round(p.ApplyMs / applied, 2),
                ["applyFrames"] = System.Math.Round(p.ApplyFrames / applied, 1),
                ["requestMs"] = System.Math.Round(p.RequestMs / applied, 2),
                ["requestFrames"] = System.Math.Round(p.RequestFrames / applied, 1),
            };
        }
        return o;
    }
}
