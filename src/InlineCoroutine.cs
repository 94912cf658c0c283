using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Runs a coroutine with its nested coroutines stepped in place. Unity starts a
/// yielded IEnumerator as a child and resumes the parent a frame later; here a
/// nested IEnumerator is stepped at once, so a chain of hooks that never waits
/// finishes in the frame it started. Anything else yielded (null, a wait - a
/// WaitUntil too, though it is an IEnumerator - a started Coroutine) is passed out
/// to whoever runs the result, so the runner sees what the routine waits on.
/// </summary>
public static class InlineCoroutine
{
    public static IEnumerator Run(IEnumerator routine)
    {
        var stack = new Stack<IEnumerator>();
        if (routine != null) stack.Push(routine);
        while (stack.Count > 0)
        {
            IEnumerator top = stack.Peek();
            if (!top.MoveNext())
            {
                stack.Pop();
                continue;
            }
            if (top.Current is IEnumerator nested && !(nested is UnityEngine.CustomYieldInstruction))
            {
                stack.Push(nested);
                continue;
            }
            yield return top.Current;
        }
    }
}
