using System;
using System.Collections;
using UnityEngine;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Debugging;
using System.Threading.Tasks;
using System.Reflection;

/// <summary>
/// Exposed to MoonSharp scripts as userdata by the attribute, and kept as a single scene-surviving
/// component that starts C# and Lua coroutines through BattleSim and turns Lua yields into waits.
/// </summary>
[MoonSharpUserData]
public class LuaExecutor : MonoBehaviour
{
    /// <summary>
    /// Set in Awake by the first instance to wake; every later instance destroys itself before it
    /// can claim this.
    /// </summary>
    public static LuaExecutor Instance { get; private set; }
    /// <summary>
    /// Unscaled time at which the next sweep of pooled Lua stacks is due.
    /// </summary>
    private float nextStackSweep;

    void Awake()
    {
        // A second instance removes its own GameObject and returns early, so the first keeps
        // Instance and stays alive across scene loads.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    void Update()
    {
        // Destroy is deferred to the end of the frame, so a duplicate may still get an Update;
        // this check keeps pumping and sweeping to one component.
        if (this != Instance) return;
        if (BattleSim.Active)
            BattleSim.PumpUntilQuiet(100000);
        // Periodically sweep the pooled Lua coroutine stacks.
        if (Time.unscaledTime >= nextStackSweep)
        {
            // Unscaled time keeps sweeps running while timeScale is zero; waking at 12.3 s
            // schedules the next sweep for 17.3 s.
            nextStackSweep = Time.unscaledTime + 5f;
            LuaMainStacks.Sweep();
        }
    }

    public object Run(IEnumerator coro)
    {
        // Protect logs exceptions from coro, so a failing routine ends instead of throwing into
        // BattleSim; the return value is whatever BattleSim.Start returns.
        return BattleSim.Start(this, Protect(coro));
    }

    public object RunAwaited(IEnumerator coro)
    {
        return BattleSim.Start(this, InlineCoroutine.Run(Protect(coro)));
    }

    public Task RunAsTask(IEnumerator coro)
    {
        // Protect swallows errors, so even a throwing coroutine reaches onDone and completes the
        // task with true instead of faulting it.
        var tcs = new TaskCompletionSource<bool>();
        BattleSim.Start(this, Wrap(coro, () => tcs.SetResult(true)));
        return tcs.Task;
    }

    /// <summary>
    /// Yields the protected coroutine as one value and calls onDone only when the runner resumes
    /// Wrap after it.
    /// </summary>
    IEnumerator Wrap(IEnumerator coro, Action onDone)
    {
        yield return Protect(coro);
        onDone();
    }

    // Steps the coroutine, logging any exception it throws instead of letting it escape.
    private IEnumerator Protect(IEnumerator coro)
    {
        // C# forbids yield return inside a try that has a catch, so MoveNext and Current are read
        // inside the try and the value is yielded outside it.
        while (true)
        {
            bool moved;
            object current;
            try
            {
                moved = coro.MoveNext();
                current = moved ? coro.Current : null;
            }
            catch (Exception e)
            {
                Debug.LogError($"[LuaExecutor] Coroutine error: {e}");
                yield break;
            }

            // A finished coroutine ends Protect; Current is only read while MoveNext reports true.
            if (!moved) yield break;
            yield return current;
        }
    }

    private object StartYielded(IEnumerator ie)
    {
        // Set by Wrap's callback; if the whole enumerator already finished inside Start, null is
        // returned so the caller resumes Lua without waiting.
        bool finished = false;
        var running = BattleSim.Start(this, InlineCoroutine.Run(Wrap(ie, () => finished = true)));
        return finished ? null : running;
    }

    public IEnumerator RunConcurrently(params IEnumerator[] coros)
    {
        // A null or empty array finishes at once without starting anything.
        int n = coros?.Length ?? 0;
        if (n == 0) yield break;

        bool[] done = new bool[n];
        for (int i = 0; i < n; i++)
        {
            // Copying i gives each lambda its own index; capturing i directly would leave every
            // callback seeing n after the loop.
            int idx = i;
            BattleSim.Start(this, Wrap(coros[idx], () => done[idx] = true));
        }

        // Yields null each pass until all n callbacks have set their flags, so this finishes only
        // after the slowest coroutine.
        while (System.Array.Exists(done, d => !d))
            yield return null;
    }

    /// <summary>
    /// Drives one Lua function as a coroutine; onComplete gets the final result, or Nil on any
    /// error, and onYielded runs only on normal completion.
    /// </summary>
    public IEnumerator RunLua(
        DynValue function,
        Script script,
        Action<DynValue> onComplete = null,
        Action<bool> onYielded = null,
        params DynValue[] args)
    {
        // Checked before a pooled coroutine is taken, so this path has nothing to release.
        if (function.Type != DataType.Function)
        {
            Debug.LogError("[LuaExecutor] RunLua: provided value is not a function");
            onComplete?.Invoke(DynValue.Nil);
            yield break;
        }

        Closure closure = function.Function;
        string location = null;
        // Location is computed lazily; used only on errors.
        string Where() => location ?? (location = DescribeLocation(closure));

        // Becomes true once the script has yielded an enumerator or ResumeToken to wait on, and is
        // reported through onYielded.
        bool yieldedAwaited = false;
        var coro = LuaCoroutinePool.Create(script, function);

        // Translates Lua coroutine yields into Unity yields.
        try
        {
            DynValue resumed;
            try
            {
                // Only the first Resume passes args; later resumes pass a value handed back to the
                // script or nothing.
                resumed = coro.Resume(args);
            }
            catch (ScriptRuntimeException e)
            {
                Debug.LogError($"[LuaExecutor] Runtime error at {Where()}: {e.DecoratedMessage}");
                onComplete?.Invoke(DynValue.Nil);
                yield break;
            }
            catch (Exception e)
            {
                Debug.LogError($"[LuaExecutor] Unexpected error at {Where()}: {e}");
                onComplete?.Invoke(DynValue.Nil);
                yield break;
            }

            while (coro.State != CoroutineState.Dead)
            {
                // Only userdata becomes a CLR object here; numbers, strings and tables leave
                // yielded null.
                object yielded = resumed.Type == DataType.UserData ? resumed.ToObject() : null;

                // Script yields a C# IEnumerator: run it before resuming.
                var yieldedMC = yielded as IEnumerator;
                if (yieldedMC != null)
                {
                    yieldedAwaited = true;
                    // The enumerator runs as a separate BattleSim routine; when it already
                    // finished synchronously there is no wait before resuming Lua.
                    var running = StartYielded(yieldedMC);
                    if (running != null)
                    {
                        yield return running;
                    }
                    try
                    {
                        // Resumed without arguments, so the script's yield call returns no values.
                        resumed = coro.Resume();
                    }
                    catch (ScriptRuntimeException e)
                    {
                        Debug.LogError($"[LuaExecutor] Runtime error at {Where()}: {e.DecoratedMessage}");
                        onComplete?.Invoke(DynValue.Nil);
                        yield break;
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"[LuaExecutor] Unexpected error at {Where()}: {e}");
                        onComplete?.Invoke(DynValue.Nil);
                        yield break;
                    }
                    continue;
                }

                // Script yields a ResumeToken
                if (yielded is ResumeToken token)
                {
                    // The holder of the token calls Resume with a value; it stores the value
                    // before setting the flag that ends the wait below.
                    token.Resume = (DynValue v) => { token.ResumedVal = v; token.HasResumed = true; };
                    yieldedAwaited = true;

                    // A token already marked as resumed skips the wait and hands its stored value
                    // straight back.
                    if (!token.HasResumed)
                    {
                        yield return new WaitUntil(() => token.HasResumed);
                    }

                    DynValue valToPassBack = token.ResumedVal;
                    // Userdata and tables go through ForScript so the script receives a value
                    // belonging to it.
                    if (valToPassBack.Type == DataType.UserData || valToPassBack.Type == DataType.Table)
                    {
                        valToPassBack = ForScript(script, valToPassBack);
                    }

                    try
                    {
                        resumed = coro.Resume(valToPassBack);
                    }
                    catch (ScriptRuntimeException e)
                    {
                        Debug.LogError($"[LuaExecutor] Runtime error at {Where()}: {e.DecoratedMessage}");
                        onComplete?.Invoke(DynValue.Nil);
                        yield break;
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"[LuaExecutor] Unexpected error at {Where()}: {e}");
                        onComplete?.Invoke(DynValue.Nil);
                        yield break;
                    }
                    continue;
                }

                // Script uses manual Coroutine.Yield() calls (returns Tuple or YieldRequest)
                if (resumed.Type == DataType.YieldRequest || resumed.Type == DataType.Tuple)
                {
                    // The first value is what to await and the second what the script gets back; a
                    // tuple of an enumerator and 5 runs the enumerator, then resumes with 5.
                    var values = resumed.Type == DataType.YieldRequest ? resumed.YieldRequest.ReturnValues : resumed.Tuple;

                    // A null or empty value list falls through to the plain Resume with no
                    // arguments below.
                    if (values != null && values.Length > 0)
                    {
                        DynValue valToPassBack = values[0];

                        if (valToPassBack.Type == DataType.UserData)
                        {
                            var yieldedObj = valToPassBack.ToObject();

                            if (yieldedObj is IEnumerator nested)
                            {
                                yieldedAwaited = true;
                                var running = StartYielded(nested);
                                if (running != null)
                                {
                                    yield return running;
                                }
                            }
                            else if (yieldedObj is ResumeToken tok2)
                            {
                                tok2.Resume = (DynValue v) =>
                                {
                                    tok2.ResumedVal = v;
                                    tok2.HasResumed = true;
                                };
                                yieldedAwaited = true;
                                if (!tok2.HasResumed)
                                    yield return new WaitUntil(() => tok2.HasResumed);
                            }
                        }

                        // Convert the resume value back for Lua if needed
                        DynValue resumeVal = values.Length > 1 ? values[1] : DynValue.Nil;

                        // Same conversion as for token values, applied to the second tuple value.
                        if (resumeVal.Type == DataType.UserData || resumeVal.Type == DataType.Table)
                        {
                            resumeVal = ForScript(script, resumeVal);
                        }

                        try
                        {
                            resumed = coro.Resume(resumeVal);
                        }
                        catch (ScriptRuntimeException e)
                        {
                            Debug.LogError($"[LuaExecutor] Runtime error at {Where()}: {e.DecoratedMessage}");
                            onComplete?.Invoke(DynValue.Nil);
                            yield break;
                        }
                        catch (Exception e)
                        {
                            Debug.LogError($"[LuaExecutor] Unexpected error at {Where()}: {e}");
                            onComplete?.Invoke(DynValue.Nil);
                            yield break;
                        }
                        continue;
                    }
                }

                try
                {
                    // Any other yield, such as a number, nil or unrecognised userdata, resumes at
                    // once without yielding to Unity, so the script runs on in the same step.
                    resumed = coro.Resume();
                }
                catch (ScriptRuntimeException e)
                {
                    Debug.LogError($"[LuaExecutor] Runtime error at {Where()}: {e.DecoratedMessage}");
                    onComplete?.Invoke(DynValue.Nil);
                    yield break;
                }
                catch (Exception e)
                {
                    Debug.LogError($"[LuaExecutor] Unexpected error at {Where()}: {e}");
                    onComplete?.Invoke(DynValue.Nil);
                    yield break;
                }
            }

            // Runs only once the coroutine is Dead; every error path calls onComplete with Nil and
            // skips onYielded.
            onYielded?.Invoke(yieldedAwaited);
            onComplete?.Invoke(resumed);
        }
        finally
        {
            // Release on normal completion and on early exits.
            LuaCoroutinePool.Release(coro);
        }
    }

    // FromObject hands a table back as it is, still owned by the script that made it; a table
    // from another script is copied into this one (its nested tables too).
    private static DynValue ForScript(Script script, DynValue value)
    {
        // Non-tables, tables with no owner and tables already owned by this script are converted
        // through FromObject; only a table owned by another script is rebuilt.
        if (value.Type != DataType.Table || value.Table.OwnerScript == null || value.Table.OwnerScript == script)
            return DynValue.FromObject(script, value.ToObject());
        var copy = new Table(script);
        // Keys and values are both converted, so a foreign table nested inside another is copied
        // into this script as well.
        foreach (var pair in value.Table.Pairs)
            copy.Set(ForScript(script, pair.Key), ForScript(script, pair.Value));
        return DynValue.NewTable(copy);
    }

    // Describe a position as "script:line", naming it after its
    // OwnerScript's __name global.
    private static string DescribeLocation(Closure closure)
    {
        // Reflection is used because EntryPointByteCodeLocation is looked up with the NonPublic
        // flag as well as Public.
        string where = null;
        if (closure?.OwnerScript != null)
        {
            // The __name global counts only when it is a string; other types leave the name null.
            string name = closure.OwnerScript.Globals.Get("__name") is var n
                          && n.Type == DataType.String ? n.String : null;
            try
            {
                var src = closure.GetType()
                    .GetProperty("EntryPointByteCodeLocation",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.GetValue(closure);
                if (src != null)
                {
                    // FormatLocation taking a Script and a bool is preferred; SourceIdx and
                    // FromLine are read only when it is not found.
                    var fmt = src.GetType().GetMethod("FormatLocation",
                        new[] { typeof(Script), typeof(bool) });
                    if (fmt != null)
                    {
                        where = fmt.Invoke(src, new object[] { closure.OwnerScript, false }) as string;
                    }
                    else
                    {
                        var prop  = src.GetType().GetProperty("SourceIdx");
                        var fromP = src.GetType().GetProperty("FromLine");
                        // -1 marks that no line was found, and the result then omits the line
                        // part.
                        int line = -1;
                        if (fromP != null)
                            line = (int)fromP.GetValue(src);
                        string file = name;
                        if (prop != null)
                        {
                            int idx = (int)prop.GetValue(src);
                            int count = closure.OwnerScript.SourceCodeCount;
                            // The index is range-checked against SourceCodeCount before
                            // GetSourceCode; the source name is used only when __name is missing.
                            if (idx >= 0 && idx < count)
                            {
                                SourceCode code = closure.OwnerScript.GetSourceCode(idx);
                                if (file == null)
                                    file = code?.Name;
                            }
                        }

                        if (file != null)
                            where = line >= 0 ? $"{file}:{line}" : file;
                    }
                }

                // Fallback: a name, at least.
                if (where == null && name != null)
                    where = name;
            }
            catch (Exception e)
            {
                // Any reflection failure logs a warning and falls back to the __name value, which
                // may be null.
                Debug.LogWarning("[LuaExecutor] Failed to get script location: " + e.Message);
                where = name;
            }
        }

        // Used when there is no closure, no owner script or nothing could be found.
        return where ?? "unknown";
    }
}
