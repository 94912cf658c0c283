using System;
using System.Collections;
using System.Collections.Generic;
using MoonSharp.Interpreter;

/// <summary>
/// Abstract base class for expedition Lua objects.
/// </summary>
[MoonSharpUserData]
public abstract class ExpeditionLua {
    /// <summary>
    /// The script object this Lua representation belongs to. May be null for an object that has no bound script.
    /// </summary>
    public Script script;

    // ===== Expedition persistent variables =====

    /// <summary>
    /// Gets the persistent variable named <paramref name="key"/>.
    /// </summary>
    protected DynValue GetExpeditionPersistentVar(string key) {
        // Requires an active run, because Instance is dereferenced without a check. Values are
        // built in the core script when this object has no script of its own.
        return ExpeditionState.Instance.GetExpeditionVars(key, script ?? LuaEnvironment.Instance.CoreScript);
    }

    /// <summary>
    /// Sets the persistent variable named <paramref name="key"/> to <paramref name="value"/>.
    /// </summary>
    protected void SetExpeditionPersistentVar(string key, DynValue value) {
        ExpeditionState.Instance.SetExpeditionVars(key, value);
    }

    /// <inheritdoc cref="GetExpeditionPersistentVar"/>
    public DynValue GetExpeditionVar(string key) {
        return ExpeditionState.Instance.GetExpeditionVars(key, script ?? LuaEnvironment.Instance.CoreScript);
    }

    /// <inheritdoc cref="SetExpeditionPersistentVar"/>
    public void SetExpeditionVar(string key, DynValue value) {
        ExpeditionState.Instance.SetExpeditionVars(key, value);
    }

    // ===== Coroutine blocking helpers =====
    //
    // Used by Lua methods that need to block on a dialogue / choice UI. The Lua call receives a ResumeToken,
    // which is resumed with the converted result once the coroutine fires its completion.

    /// <summary>
    /// Runs the coroutine built by <paramref name="coroutineFactory"/> and returns a token that is resumed with
    /// the converted result as soon as the provided completion is called.
    /// </summary>
    /// <param name="coroutineFactory">
    /// Delegate to a coroutine method that handles creating the desired behavior and passing <c>done</c> as completion.
    /// </param>
    /// <param name="resultConverter">Converts the value passed to the completion to a Lua return value.</param>
    /// <param name="awaitedInline">
    /// If false (default), runs the coroutine on the executor with <c>Run</c>. If true, runs it with
    /// <c>RunAwaited</c>.
    /// </param>
    protected DynValue BlockAndReturn<T>(
        Func<Action<T>, IEnumerator> coroutineFactory,
        Func<T, DynValue> resultConverter,
        bool awaitedInline = false
    ) {
        var token = new ResumeToken(null);
        // The converter runs when the completion fires, not now, and its result resumes the token.
        IEnumerator routine = coroutineFactory(result => token.TryResume(resultConverter(result)));
        // Inline mode hands the routine to RunAwaited. Otherwise it is handed to Run.
        if (awaitedInline) {
            LuaExecutor.Instance.RunAwaited(routine);
        } else {
            LuaExecutor.Instance.Run(routine);
        }
        // The token is always wrapped with the core script, whichever script this object is bound
        // to.
        return DynValue.FromObject(LuaEnvironment.Instance.CoreScript, token);
    }

    /// <inheritdoc cref="BlockAndReturn{T}"/>
    protected DynValue BlockList<T>(Func<Action<List<T>>, IEnumerator> factory) {
        return BlockAndReturn<List<T>>(factory, list => DynValue.FromObject(LuaEnvironment.Instance.CoreScript, list));
    }

    /// <inheritdoc cref="BlockAndReturn{T}"/>
    protected DynValue BlockBool(Func<Action<bool>, IEnumerator> factory, bool awaitedInline = false) {
        return BlockAndReturn<bool>(factory, b => DynValue.NewBoolean(b), awaitedInline);
    }

    /// <inheritdoc cref="BlockAndReturn{T}"/>
    protected DynValue BlockNumber(Func<Action<int>, IEnumerator> factory) {
        return BlockAndReturn<int>(factory, i => DynValue.NewNumber(i));
    }

    /// <inheritdoc cref="BlockAndReturn{T}"/>
    protected DynValue BlockString(Func<Action<string>, IEnumerator> factory) {
        return BlockAndReturn<string>(factory, s => DynValue.NewString(s));
    }
}
