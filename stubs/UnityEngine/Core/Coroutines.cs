// A plain stand-in for Unity's coroutines and yield instructions, written for this game so it runs as a .NET program.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal CoroutineRunner.Wait m_Wait;
        internal object m_WaitFor;
        internal float m_ResumeAt;
        internal int m_YieldFrame;
        internal long m_YieldOrder;
        internal bool m_YieldedInEndPhase;
        internal List<Coroutine> m_Waiters;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait) m_WaitUntil = -1f;
                return wait;
            }
        }
        public override void Reset() { m_WaitUntil = -1f; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    /// <summary>
    /// Unlike Unity, whose WaitWhile takes its predicate in a constructor, this stub has only the
    /// implicit parameterless constructor, so m_Predicate stays null and reading keepWaiting throws
    /// a NullReferenceException.
    /// </summary>
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public override bool keepWaiting => m_Predicate();
    }

    // Runs the coroutines of all behaviours: the first step at StartCoroutine, the rest from the frame loop.
    internal static class CoroutineRunner
    {
        internal enum Wait { NextFrame, Seconds, EndOfFrame, Routine, Async }

        static List<Coroutine> s_Active = new List<Coroutine>();
        static bool s_InEndPhase;
        static long s_YieldCount;

        internal static void Reset() { s_Active = new List<Coroutine>(); s_InEndPhase = false; }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string name)
        {
            if (routine == null) { Debug.LogError("routine is null"); return null; }
            if (!Object.IsAlive(owner) || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + (Object.IsAlive(owner) ? owner.name : "null") + "' is inactive!");
                return null;
            }
            var c = new Coroutine { m_Owner = owner, m_Root = routine };
            c.m_Stack.Push(routine);
            s_Active.Add(c);
            Advance(c);
            return c;
        }

        static void Advance(Coroutine c)
        {
            IEnumerator pushed = null; // a nested routine entered in this step that has not yielded yet
            while (!c.m_Done)
            {
                var top = c.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex, c.m_Owner); Finish(c); return; }
                if (c.m_Done) return;
                if (!moved)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) { Finish(c); ResumeWaiters(c); return; }
                    // A nested routine that ends without ever yielding hands its parent on a frame later, as a null yield does.
                    if (!ReferenceEquals(top, pushed)) continue;
                }
                object y = moved ? top.Current : null;
                c.m_YieldFrame = Time.frameCount;
                c.m_YieldOrder = ++s_YieldCount;
                c.m_ResumeAt = Time.time;
                c.m_YieldedInEndPhase = s_InEndPhase;
                switch (y)
                {
                    case null: c.m_Wait = Wait.NextFrame; return;
                    case WaitForSeconds ws: c.m_Wait = Wait.Seconds; c.m_ResumeAt = Time.time + ws.m_Seconds; return;
                    case WaitForEndOfFrame _: c.m_Wait = Wait.EndOfFrame; return;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        c.m_Wait = Wait.Routine; c.m_WaitFor = other;
                        (other.m_Waiters ??= new List<Coroutine>()).Add(c);
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        c.m_Wait = Wait.Async; c.m_WaitFor = op; return;
                    case IEnumerator nested: c.m_Stack.Push(nested); if (!(nested is CustomYieldInstruction)) pushed = nested; continue;
                    default: c.m_Wait = Wait.NextFrame; return;
                }
            }
        }

        // A routine waiting on one that has just run to its end goes on at once.
        static void ResumeWaiters(Coroutine c)
        {
            var waiters = c.m_Waiters;
            c.m_Waiters = null;
            if (waiters == null) return;
            foreach (var w in waiters)
                if (!w.m_Done && w.m_Wait == Wait.Routine && ReferenceEquals(w.m_WaitFor, c)
                    && Object.IsAlive(w.m_Owner) && w.m_Owner.gameObject.activeInHierarchy)
                    Advance(w);
        }

        static void Finish(Coroutine c)
        {
            c.m_Done = true;
            c.m_Stack.Clear();
            c.m_WaitFor = null;
        }

        // Normal phase (after Update) or the end-of-frame phase.
        internal static void Tick(bool endOfFrame)
        {
            s_InEndPhase = endOfFrame;
            // A routine's next step is queued when it yields, for the time it is due (a wait for seconds when they are up), so
            // routines go on in the order they came due, those due together in the order they yielded (a routine started
            // inside another's step, and yielding before it, goes on before it).
            var snapshot = s_Active.ToArray();
            Array.Sort(snapshot, (a, b) => a.m_ResumeAt != b.m_ResumeAt ? a.m_ResumeAt.CompareTo(b.m_ResumeAt) : a.m_YieldOrder.CompareTo(b.m_YieldOrder));
            int frame = Time.frameCount;
            foreach (var c in snapshot)
            {
                if (c.m_Done) continue;
                if (!Object.IsAlive(c.m_Owner) || !c.m_Owner.gameObject.activeInHierarchy) { Finish(c); continue; }
                bool resume;
                switch (c.m_Wait)
                {
                    case Wait.EndOfFrame: resume = endOfFrame && !(c.m_YieldFrame == frame && c.m_YieldedInEndPhase); break;
                    case Wait.NextFrame: resume = !endOfFrame && c.m_YieldFrame < frame; break;
                    case Wait.Seconds: resume = !endOfFrame && c.m_YieldFrame < frame && Time.time >= c.m_ResumeAt; break;
                    case Wait.Routine: resume = !endOfFrame && ((Coroutine)c.m_WaitFor).m_Done; break;
                    case Wait.Async: resume = !endOfFrame && ((AsyncOperation)c.m_WaitFor).isDone; break;
                    default: resume = false; break;
                }
                if (resume) Advance(c);
            }
            s_InEndPhase = false;
            s_Active.RemoveAll(c => c.m_Done);
        }

        internal static void Stop(MonoBehaviour owner, Coroutine routine)
        {
            if (routine == null) return;
            if (ReferenceEquals(routine.m_Owner, owner)) Finish(routine);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in s_Active)
                if (!c.m_Done && ReferenceEquals(c.m_Owner, owner)) Finish(c);
        }
    }
}
