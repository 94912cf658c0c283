using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Runs the battle's coroutines without frames. While <see cref="Active"/> (the headless run, the
/// lookahead's forked fights and the harness switch it on), routines started through
/// <see cref="Start"/> during a fight - and outside fights too when <see cref="OutsideFights"/> is
/// set - are stepped by <see cref="PumpUntilQuiet"/> instead of by the engine's frames: a pump
/// keeps stepping every routine that can move until none can, so a whole exchange of turns lands
/// in one call and the fight stops only where it waits on something from outside (a choice, a
/// target). Otherwise routines go to the owner's StartCoroutine as usual; with
/// <see cref="TrackUnity"/> they still run on frames but are watched, so <see cref="Settled"/> can
/// tell when they have all come to rest.
///
/// The stepping follows the engine's coroutine rules: a routine runs to its first yield inside
/// Start; a yielded IEnumerator runs at once, nested, and its parent goes on the moment it ends, a
/// step later when it ends without ever yielding; a yielded routine is waited for, and one that has
/// already ended lets the parent go on at once; a WaitUntil or WaitWhile lets it go on at once when
/// its condition allows, and holds it until then.
/// Waits for time (WaitForSeconds, WaitForSecondsRealtime, WaitForEndOfFrame), a bare yield and
/// anything else take one step, since the sim has no clock. Each step that moves something counts
/// a tick.
/// </summary>
public static class BattleSim
{
    /// <summary>One entry of the trace: a routine that moved, or a note the battle log wrote, and
    /// the tick it happened on.</summary>
    public sealed class Step
    {
        public long Tick { get; }
        public string What { get; }

        internal Step(long tick, string what)
        {
            Tick = tick;
            What = what;
        }
    }

    // A coroutine run by the sim, or by the engine under watch. Yielding it waits until it ends,
    // both in the sim and on the engine's frames (where it is a nested enumerator).
    sealed class Routine : IEnumerator
    {
        public readonly MonoBehaviour Owner;
        readonly List<IEnumerator> stack = new List<IEnumerator>();
        public object Waiting;
        public bool Done;

        public Routine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            stack.Add(routine);
        }

        public string What
        {
            get
            {
                var names = new List<string> { Owner != null ? Owner.GetType().Name : "(gone)" };
                foreach (IEnumerator e in stack) names.Add(e.GetType().Name);
                return string.Join("/", names);
            }
        }

        // Runs the routine to its next wait, entering yielded enumerators as it goes.
        public void Advance()
        {
            Waiting = null;
            IEnumerator pushed = null; // the nested enumerator last entered in this step
            while (stack.Count > 0)
            {
                IEnumerator top = stack[stack.Count - 1];
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    // As on the engine, an exception ends the routine and is logged.
                    Debug.LogException(e);
                    Finish();
                    return;
                }
                // The routine was stopped from inside its own step.
                if (Done) return;
                if (!moved)
                {
                    stack.RemoveAt(stack.Count - 1);
                    // As on the engine, a nested enumerator that ends without ever yielding hands
                    // its parent on a step later, as a bare yield does.
                    if (stack.Count > 0 && ReferenceEquals(top, pushed)) return;
                    continue;
                }
                object yielded = top.Current;
                switch (yielded)
                {
                    case Routine other:
                        if (other.Done) continue;
                        Waiting = other;
                        return;
                    case Coroutine coroutine:
                        if (watched.TryGetValue(coroutine, out Routine watchedRoutine))
                        {
                            if (watchedRoutine.Done) continue;
                            Waiting = watchedRoutine;
                            return;
                        }
                        Waiting = coroutine;
                        return;
                    case WaitForSecondsRealtime _:
                        Waiting = null;
                        return;
                    case CustomYieldInstruction condition:
                        // A condition that already holds lets the routine go on at once.
                        if (!condition.keepWaiting) continue;
                        Waiting = condition;
                        return;
                    case IEnumerator nested:
                        stack.Add(nested);
                        pushed = nested;
                        continue;
                    default:
                        Waiting = yielded;
                        return;
                }
            }
            Finish();
        }

        public void Finish()
        {
            Done = true;
            Waiting = null;
            stack.Clear();
        }

        // True while the routine waits on something that has not happened yet; such a wait is not
        // movement.
        public bool Blocked
        {
            get
            {
                if (Done) return false;
                switch (Waiting)
                {
                    case Routine other: return !other.Done;
                    case CustomYieldInstruction condition: return condition.keepWaiting;
                    default: return false;
                }
            }
        }

        bool IEnumerator.MoveNext() => !Done;
        object IEnumerator.Current => null;
        void IEnumerator.Reset() { }
    }

    static readonly List<Routine> live = new List<Routine>();
    static readonly List<Routine> tracked = new List<Routine>();
    static readonly ConditionalWeakTable<Coroutine, Routine> watched = new ConditionalWeakTable<Coroutine, Routine>();
    static readonly List<Step> trace = new List<Step>();
    const int MaxTrace = 200000;
    static bool pumping;

    /// <summary>The sim runs the routines started through <see cref="Start"/> during a fight.</summary>
    public static bool Active { get; set; }

    /// <summary>With <see cref="Active"/>, the sim also runs routines started when no fight is on
    /// (a headless run's events).</summary>
    public static bool OutsideFights { get; set; }

    /// <summary>Routines left to the engine's frames are watched, for <see cref="Settled"/> and the
    /// trace.</summary>
    public static bool TrackUnity { get; set; }

    /// <summary>Every moved routine and battle log line is written to <see cref="Trace"/>.</summary>
    public static bool Tracing { get; set; }

    /// <summary>Steps that moved something, counted across fights; <see cref="Clear"/> keeps it.</summary>
    public static long Ticks { get; private set; }

    /// <summary>Routines the sim holds that have not ended.</summary>
    public static int LiveCount => live.Count;

    /// <summary>No routine of the sim can move now: each waits on a condition or a routine that has
    /// not come true.</summary>
    public static bool Quiet
    {
        get
        {
            foreach (Routine r in live)
                if (!r.Done && !r.Blocked) return false;
            return true;
        }
    }

    /// <summary>The sim is quiet and every watched routine on the engine's frames waits on a
    /// condition too.</summary>
    public static bool Settled
    {
        get
        {
            if (!Quiet) return false;
            foreach (Routine r in tracked)
                if (!r.Done && !r.Blocked) return false;
            return true;
        }
    }

    public static IReadOnlyList<Step> Trace => trace;

    static bool InFight => BattleController.Instance != null && BattleController.Instance.battleInProgress;

    /// <summary>Starts <paramref name="routine"/> for <paramref name="owner"/>: in the sim when it
    /// is on for this moment, else on the owner's frames. The result can be yielded to wait for the
    /// routine.</summary>
    public static object Start(MonoBehaviour owner, IEnumerator routine)
    {
        if (routine == null) return null;
        if (Active && (OutsideFights || InFight))
        {
            // As StartCoroutine does, a routine is refused for an owner that is gone or inactive.
            if (owner == null || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"[BattleSim] Coroutine couldn't be started because {(owner == null ? "its owner is gone" : "the game object '" + owner.gameObject.name + "' is inactive")}.");
                return null;
            }
            var r = new Routine(owner, routine);
            // The first stretch runs now, as StartCoroutine runs it.
            Move(r);
            if (!r.Done) live.Add(r);
            return r;
        }
        if (TrackUnity)
        {
            var r = new Routine(owner, routine);
            Coroutine coroutine = owner.StartCoroutine(OnFrames(r));
            if (r.Done) return coroutine;
            tracked.RemoveAll(t => t.Done);
            tracked.Add(r);
            if (coroutine != null) watched.AddOrUpdate(coroutine, r);
            return coroutine;
        }
        return owner.StartCoroutine(routine);
    }

    // Drives a watched routine on the engine's frames, handing the engine each wait the routine
    // meets.
    static IEnumerator OnFrames(Routine r)
    {
        while (true)
        {
            Move(r);
            if (r.Done) yield break;
            yield return r.Waiting;
        }
    }

    static void Move(Routine r)
    {
        r.Advance();
        if (Tracing && trace.Count < MaxTrace)
            trace.Add(new Step(Ticks, r.Done ? r.Owner?.GetType().Name + " done" : r.What));
    }

    /// <summary>Steps the sim until nothing can move or <paramref name="maxTicks"/> steps have
    /// moved something; returns the steps taken.</summary>
    public static int PumpUntilQuiet(int maxTicks)
    {
        // A pump never runs inside another: a routine that asks for one is already being stepped.
        if (pumping) return 0;
        pumping = true;
        int ticks = 0;
        try
        {
            while (ticks < maxTicks && Tick())
            {
                ticks++;
                Ticks++;
            }
        }
        finally
        {
            pumping = false;
        }
        return ticks;
    }

    // One step: every routine that can move moves once, in the order they last yielded, as on the
    // engine: one that moves, or looks at its condition again, goes behind the rest, and behind
    // those started during its stretch. Routines started during the step already ran their first
    // stretch and wait for the next one.
    static bool Tick()
    {
        bool moved = false;
        foreach (Routine r in live.ToArray())
        {
            if (r.Done) continue;
            // As on the engine, a routine ends with its owner or when the owner's object is
            // switched off.
            if (r.Owner == null || !r.Owner.gameObject.activeInHierarchy)
            {
                r.Finish();
                continue;
            }
            if (!r.Blocked)
            {
                Move(r);
                moved = true;
            }
            else if (r.Waiting is Routine) continue;
            live.Remove(r);
            live.Add(r);
        }
        live.RemoveAll(r => r.Done);
        return moved;
    }

    /// <summary>Ends the sim's routines of <paramref name="owner"/>.</summary>
    public static void StopAll(MonoBehaviour owner)
    {
        foreach (Routine r in live)
            if (r.Owner == owner) r.Finish();
        // During a step the list is pruned when the step ends.
        if (!pumping) live.RemoveAll(r => r.Done);
    }

    /// <summary>Drops every routine the sim holds.</summary>
    public static void Clear()
    {
        foreach (Routine r in live) r.Finish();
        if (!pumping) live.Clear();
    }

    /// <summary>Forgets the watched engine routines and the trace.</summary>
    public static void ResetTracking()
    {
        tracked.Clear();
        trace.Clear();
    }

    /// <summary>Puts a battle log line into the trace, between the steps around it.</summary>
    public static void TraceNote(string text)
    {
        if (Tracing && trace.Count < MaxTrace) trace.Add(new Step(Ticks, "note: " + text));
    }
}
