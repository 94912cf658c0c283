using System.Collections.Generic;
using System.Linq;
using System.Text;
using MoonSharp.Interpreter;
using UnityEngine;
using TMPro;

/// <summary>
/// The pack's Lua surface. <c>hud.lua</c> declares handler functions
/// (<c>onBuild(hud)</c>, optional <c>onRefresh(hud, state)</c> and
/// <c>onTurn(hud, unitName)</c>) and drives the already-built element tree
/// through a small typed API. Scripts run in MoonSharp's soft sandbox (no
/// io, file loading or OS system calls). A broken script degrades to no
/// custom HUD (logged), never an exception into the battle loop.
/// </summary>
public static class HudLua
{
    private static bool registered;

    /// <summary>
    /// Load the pack's script and attach a runner to <paramref name="root"/>
    /// that calls onBuild and then the refresh and turn hooks.
    /// </summary>
    public static void Build(HudPack pack, Transform root)
    {
        if (pack == null || root == null || string.IsNullOrEmpty(pack.LuaFile)) return;
        Script script = Load(pack);
        if (script == null) return;
        root.gameObject.AddComponent<HudLuaRunner>().Bind(pack, script, root);
    }

    /// <summary>
    /// Fire-and-forget screen hook: loads a fresh script and calls its
    /// <c>onScreen(hud, screenId)</c> over <paramref name="root"/>. Errors are
    /// logged, never thrown.
    /// </summary>
    public static void Screen(HudPack pack, Transform root, string screenId)
    {
        if (pack == null || root == null || string.IsNullOrEmpty(pack.LuaFile)) return;
        Script script = Load(pack);
        if (script == null) return;
        DynValue on = script.Globals.Get("onScreen");
        // A fresh Script is loaded per call, so this hook keeps no state between screens.
        if (on.Type != DataType.Function) return; // no screen hook: nothing to own
        Call(pack, script, on, "onScreen",
             UserData.Create(new HudLuaApi(pack, root)),
             DynValue.NewString(screenId));
    }

    private static Script Load(HudPack pack)
    {
        string file = pack.FilePath(pack.LuaFile);
        if (!System.IO.File.Exists(file))
        {
            Debug.LogWarning($"[HudLua {pack.Id}] missing {pack.LuaFile}");
            return null;
        }
        // Type registration is global in MoonSharp and needed only once per process.
        if (!registered)
        {
            UserData.RegisterType<HudLuaApi>(InteropAccessMode.Default);
            UserData.RegisterType<HudElementLua>(InteropAccessMode.Default);
            registered = true;
        }
        try
        {
            // The soft sandbox preset leaves out io, os and file loading modules.
            var script = new Script(CoreModules.Preset_SoftSandbox);
            script.DoString(System.IO.File.ReadAllText(file), null, pack.LuaFile);
            return script;
        }
        catch (InterpreterException e)
        {
            Debug.LogWarning($"[HudLua {pack.Id}] {e.DecoratedMessage ?? e.Message}");
            return null;
        }
    }

    /// <summary>Call a handler; on runtime error log once and report false.</summary>
    internal static bool Call(HudPack pack, Script script, DynValue fn, string name,
                              params DynValue[] args)
    {
        try
        {
            script.Call(fn, args);
            return true;
        }
        catch (InterpreterException e)
        {
            Debug.LogWarning($"[HudLua {pack.Id}] {name}: {e.DecoratedMessage ?? e.Message}");
            return false;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[HudLua {pack.Id}] {name}: {e.Message}");
            return false;
        }
    }
}

/// <summary>
/// Calls <c>onRefresh(hud, state)</c> with a fresh state table when the
/// battle state changes (polled every 0.15 s of unscaled time). State is a
/// snapshot, not a live object: no Lua script can mutate the game through it.
/// A refresh error removes the handler so one bad script logs once.
/// </summary>
public sealed class HudLuaRunner : MonoBehaviour
{
    private HudPack pack;
    private Script script;
    private HudLuaApi api;
    private DynValue onRefresh;
    private DynValue onTurn;
    private string lastState;
    private BattleUnit lastTurn;
    private float next;

    public void Bind(HudPack p, Script s, Transform root)
    {
        pack = p;
        script = s;
        api = new HudLuaApi(pack, root);
        DynValue hudObj = UserData.Create(api);
        DynValue onBuild = script.Globals.Get("onBuild");
        if (onBuild.Type == DataType.Function) HudLua.Call(pack, script, onBuild, "onBuild", hudObj);
        onRefresh = script.Globals.Get("onRefresh");
        onTurn = script.Globals.Get("onTurn");
    }

    private void LateUpdate()
    {
        if (script == null || Time.unscaledTime < next) return; // state is polled, not event-bound
        // Unscaled time keeps polling while the game is paused or slowed.
        next = Time.unscaledTime + 0.15f;
        DynValue hudObj = UserData.Create(api);
        var bc = BattleController.Instance;
        // Fire once when the active unit changes, party turns only.
        BattleUnit turn = bc != null && bc.isTakingTurn ? bc.currentUnit : null;
        // Reference comparison also catches a change to null at turn end, so the same unit taking
        // its next turn fires again only if a null came in between.
        if (!ReferenceEquals(turn, lastTurn))
        {
            lastTurn = turn;
            if (turn != null && !turn.IsEnemy && onTurn.Type == DataType.Function &&
                !HudLua.Call(pack, script, onTurn, "onTurn", hudObj, DynValue.NewString(turn.UnitName)))
                onTurn = DynValue.Nil;
        }
        if (onRefresh.Type != DataType.Function || bc == null) return;
        var (state, sig) = Snapshot(bc);
        // The signature holds only names, raw HP and MP, charges, turn labels and the active name;
        // changes to anything else, such as max HP or alive, do not trigger a refresh.
        if (sig == lastState) return;
        lastState = sig;
        if (!HudLua.Call(pack, script, onRefresh, "onRefresh", hudObj, state)) onRefresh = DynValue.Nil;
    }

    private (DynValue state, string sig) Snapshot(BattleController bc)
    {
        var t = new Table(script);
        var sb = new StringBuilder();
        Table Units(IEnumerable<BattleUnit> units)
        {
            var arr = new Table(script);
            int i = 1;
            foreach (BattleUnit u in units)
            {
                var o = new Table(script);
                o["name"] = u.UnitName;
                // Rounded values suit the display; the signature uses the raw values, so
                // fractional changes still refresh.
                o["hp"] = Mathf.Round(u.CurrHP);
                o["maxHp"] = Mathf.Round(u.MaxHP);
                o["mp"] = Mathf.Round(u.CurrMP);
                o["maxMp"] = Mathf.Round(u.MaxMP);
                o["alive"] = u.IsAlive();
                o["charging"] = u.PendingCharge != null ? u.PendingCharge.GetDisplayName() : null;
                arr[i++] = o;
                sb.Append(u.UnitName).Append(u.CurrHP).Append(u.CurrMP)
                  .Append(u.PendingCharge?.GetDisplayName()).Append('|');
            }
            return arr;
        }
        IEnumerable<BattleUnit> roster = bc.Roster ?? System.Array.Empty<BattleUnit>();
        t["party"] = Units(roster.Where(u => !u.IsEnemy));
        t["foes"] = Units(roster.Where(u => u.IsEnemy && !u.IsRemovedFromBattle));

        var turns = new Table(script);
        int ti = 1;
        // Turn entries are ordered by sibling index, which is their on-screen order.
        foreach (TurnEntry e in Object.FindObjectsByType<TurnEntry>(FindObjectsSortMode.None)
                                      .OrderBy(x => x.transform.GetSiblingIndex()))
        {
            var f = e.Forecast;
            if (f?.Unit == null) continue;
            var o = new Table(script);
            o["name"] = f.Unit.UnitName;
            o["side"] = f.Unit.IsEnemy ? "foe" : "party";
            o["action"] = e.ActionText != null ? e.ActionText.text : "";
            o["seconds"] = e.TickText != null ? e.TickText.text : "";
            turns[ti++] = o;
            sb.Append(f.Unit.UnitName).Append(o["seconds"]).Append(';');
        }
        t["turns"] = turns;
        t["active"] = bc.isTakingTurn && bc.currentUnit != null ? bc.currentUnit.UnitName : null;
        t["activeSide"] = bc.isTakingTurn && bc.currentUnit != null
                          ? (bc.currentUnit.IsEnemy ? "foe" : "party") : null;
        // A null active name appends nothing, so "no active unit" is part of the signature too.
        sb.Append(t["active"]);
        return (DynValue.NewTable(t), sb.ToString());
    }
}
