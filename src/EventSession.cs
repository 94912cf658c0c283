/*
 * Wraps one event looked up by id: it builds a Lua context bound to a host and asks the event's
 * script for its text and choices. Open is the only way to construct a session, and it logs and
 * returns null when the database is absent or the id is unknown. ResolveText and ResolveOptions
 * each call a script function with the context as its argument. When that function is missing,
 * returns the wrong type or throws, they fall back to the JSON description or a single Continue
 * option. RunOnChoose is a coroutine that hands a chosen option's callback to the Lua runner,
 * passing a callback that calls onComplete.
 */
using MoonSharp.Interpreter;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One open event: its header, its Lua context, and the calls into its script.
/// </summary>
public sealed class EventSession
{
    public sealed class Option
    {
        public EventScreenController.ChoiceEntryData Entry;
        /// <summary>
        /// Nil on the fallback Continue option, so callers must check its type before running it.
        /// </summary>
        public DynValue                              OnChoose;
    }

    public EventHeader Header { get; }
    public EventLua Context { get; }

    private EventSession(EventHeader header, IEventHost host)
    {
        Header = header;
        Context = new EventLua(header) { Host = host };
    }

    // ------------------------------------------------------------
    // Factory (GameDatabase lookup)
    // ------------------------------------------------------------
    public static EventSession Open(string eventId, IEventHost host)
    {
        var header = GameDatabase.Instance != null ? GameDatabase.Instance.GetEvent(eventId) : null;
        if (header == null)
        {
            Debug.LogError($"[{nameof(EventSession)}] Unknown event id '{eventId}'.");
            return null;
        }
        return new EventSession(header, host);
    }

    // ------------------------------------------------------------
    // script invocation
    // ------------------------------------------------------------
    public string ResolveText()
    {
        // A header with no table is treated the same as a script without getText.
        var getText = Header.Table != null ? Header.Table.Get("getText") : DynValue.Nil;
        if (getText.Type == DataType.Function)
        {
            try
            {
                var result = Header.Script.Call(getText, DynValue.FromObject(Header.Script, Context));
                // A non-string result, such as nil, drops through to the JSON description.
                if (result.Type == DataType.String) return result.String;
            }
            catch (ScriptRuntimeException ex)
            { Debug.LogError($"[{nameof(EventSession)}] getText() error for event '{Header.Id}': {ex.DecoratedMessage}"); }
            catch (Exception ex)
            { Debug.LogError($"[{nameof(EventSession)}] getText() error for event '{Header.Id}': {ex.Message}"); }
        }
        // A null description yields an empty string, so callers never receive null.
        return Header.Json.description ?? string.Empty;
    }

    /// <summary>
    /// Evaluates this event's script's getOptions() and returns the list of
    /// choices to build buttons from. Failures or a missing getOptions() fall back to a single
    /// "Continue" option.
    /// </summary>
    public List<Option> ResolveOptions()
    {
        var list    = new List<Option>();
        var getOpts = Header.Table != null ? Header.Table.Get("getOptions") : DynValue.Nil;
        if (getOpts.Type == DataType.Function)
        {
            try
            {
                var result = Header.Script.Call(getOpts, DynValue.FromObject(Header.Script, Context));
                if (result.Type == DataType.Table)
                {
                    foreach (DynValue pair in result.Table.Values)
                    {
                        // Non-table entries in the returned table are skipped silently.
                        if (pair.Type != DataType.Table) continue;
                        Table o         = pair.Table;
                        DynValue gate   = o.Get("condition");
                        // An option with no condition function is always offered; otherwise the
                        // condition's result is cast to bool, so nil and false hide it.
                        bool ok = gate.Type != DataType.Function ||
                                  Header.Script.Call(gate, DynValue.FromObject(Header.Script, Context)).CastToBool();
                        // If a later condition throws, the catch ends the loop but keeps the
                        // options already added.
                        if (ok) list.Add(new Option { Entry = EventScreenController.ChoiceEntryData.FromLua(pair), OnChoose = o.Get("onChoose") });
                    }
                }
            }
            catch (ScriptRuntimeException ex)
            { Debug.LogError($"[{nameof(EventSession)}] getOptions() error for event '{Header.Id}': {ex.DecoratedMessage}"); }
            catch (Exception ex)
            { Debug.LogError($"[{nameof(EventSession)}] getOptions() error for event '{Header.Id}': {ex.Message}"); }
        }
        // This also fires when getOptions returned options but every condition rejected them.
        if (list.Count == 0)
            list.Add(new Option { Entry = new EventScreenController.ChoiceEntryData { Label = "Continue" }, OnChoose = DynValue.Nil });
        return list;
    }

    /// <summary>Runs an option's onChoose callback through the Lua runner,
    /// then calls onComplete.</summary>
    public IEnumerator RunOnChoose(DynValue onChooseFn, Action onComplete)
    {
        DynValue contextArg = DynValue.FromObject(Header.Script, Context);
        yield return LuaExecutor.Instance.RunLua(onChooseFn, Header.Script,
            _ => onComplete(), null, contextArg);
    }
}
