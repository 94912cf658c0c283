using MoonSharp.Interpreter;
using System;

/// <summary>
/// Bridges an async Unity event back into the Lua-driven battle loop that
/// awaited it. The loop builds a token, the script yields, and the coroutine
/// resumes once the event calls back.
/// </summary>
/// <remarks>
/// The value store exists because delivery can precede the await: a value
/// delivered before anyone waits is kept instead of dropped.
/// </remarks>
public class ResumeToken
{
    public Coroutine LuaCoroutine;
    public Action<DynValue> Resume;
    internal DynValue ResumedVal;
    internal bool HasResumed;

    /// <summary>
    /// Delivery-side counterpart to <c>Resume(value)</c>: calling the handler
    /// when nothing is waiting yet stores the value for whoever awaits the
    /// token next, instead of dropping it.
    /// </summary>
    public void TryResume(DynValue value)
    {
        // When a waiter is attached, the value goes straight to it and is not stored.
        if (Resume != null)
            Resume(value);
        else
        {
            // Only the latest early value is kept; a second early delivery overwrites the first.
            ResumedVal = value;
            HasResumed = true;
        }
    }

    public ResumeToken(Coroutine luaCoroutine = null)
    {
        LuaCoroutine = luaCoroutine;
    }
}
