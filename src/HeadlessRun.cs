using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// A whole run, walked by an agent instead of a player.
///
/// The game's own pieces drive it: MapRules resolves a node and steps the
/// party onto it, the battle boots its full MonoBehaviour stack, the combat
/// runs on BattleSim, MapManager owns what happens next. What this adds is
/// an answer for each choice a human makes at a table, one stage at a time,
/// and a run report when the run ends.
/// </summary>
public sealed class HeadlessRun
{
    public static HeadlessRun Current { get; private set; }

    /// <summary>The game is over; no run is in scope.</summary>
    public static void Forget()
    {
        if (Current == null) return;
        Current = null;
        HeadlessBattleHost.Close();
        BattleSim.OutsideFights = false;
        BattleSim.Clear();
    }

    public enum Stage
    {
        Map,
        Fight,
        Event,
        Shop,
        Recruit,
        Over,
        Unsupported,
    }

    public HeadlessEvent Event { get; private set; }
    public ShopStock Shop { get; private set; }
    public HeadlessVictory Victory { get; private set; }
    public bool Won { get; private set; }
    public RunSummaryReport Report { get; private set; }
    List<PartyMember> recruitOffers;

    /// <summary>End the run in scope (dead party or finished).</summary>
    public static void EndRun(bool won)
    {
        var run = Current;
        // Ending is one-shot: a second call, even with the other result, keeps the first report
        // and Won.
        if (run == null || run.At == Stage.Over) return;
        run.Report = won ? RunEnd.Win() : RunEnd.Lose();
        run.Won = won;
        run.At = Stage.Over;
        run.Reached = won ? "the run's victory" : "the party's fall";
    }
    public IReadOnlyList<PartyMember> RecruitCards { get; private set; }

    public Stage At { get; private set; }

    /// <summary>Where the run is or what stopped it, once At leaves Map/Fight.</summary>
    public string Reached { get; private set; }

    public Map.Map Map => ExpeditionState.Instance?.currentSlayMap;

    /// <summary>The game is written to believe no screen is open from one run
    /// to the next, and keeps its GameObjects across runs. So when a run
    /// starts, shut any box still up.</summary>
    public static bool ClearScreens()
    {
        bool hadAny = GameOverWindow.IsShowing || ScreenHost.IsOpen(GameScreen.Battle)
            || HeadlessBattleHost.IsUp;
        GameOverWindow.Dismiss();
        ScreenHost.CloseAll();
        HeadlessBattleHost.Close();
        return hadAny;
    }

    /// <summary>Begin an expedition and stand on its map.</summary>
    public static HeadlessRun Start(string seed, int ascension)
    {
        // The old run is dropped first, so nothing reads Current while the new expedition is being
        // built.
        Current = null;
        BattleSim.Clear();
        // This flag stays set for the whole run and is turned off only in Forget.
        BattleSim.OutsideFights = true;
        // Time scale is changed only in agent mode; any other caller keeps the game's current
        // speed.
        if (AgentMode.Active) Time.timeScale = AgentMode.TimeScale;

        // Rules the consumer set for the run, applied before the run exists.
        AgentRunControl.ApplyRules();

        RunLauncher.PrepareNewRun(true, seed, ascension, false, null);
        ScreenHost.EnsurePersistentData();
        RunBootstrap.NewRun(true);

        global::Map.MapRules.GenerateMap(global::Map.MapRules.LoadConfig());
        // The save is written before Current exists, so a run that fails to save is never put in
        // scope.
        SaveAtMap();

        Current = new HeadlessRun { At = Stage.Map };
        return Current;
    }

    static void SaveAtMap()
    {
        RunSaveService.Save();
        ProfileService.SyncRunProgress();
        ProfileService.FlushIfDirty();
    }

    /// <summary>Go to a node on the current map and resolve it.</summary>
    public void Step(Map.Node node)
    {
        // Stepping onto the store the party already stands on reopens it without stepping again or
        // resolving the node.
        if (global::Map.MapRules.IsCurrentStore(Map, node)) { OpenShop(); return; }

        global::Map.MapRules.BeforeStep(Map, node);
        global::Map.MapRules.StepOnto(Map, node);

        var entry = global::Map.MapRules.Resolve(node);
        switch (entry.Kind)
        {
            case global::Map.MapRules.EntryKind.Fight:
                StartFight(entry.Id);
                break;
            case global::Map.MapRules.EntryKind.Event:
                // Copied into a local so the close callback keeps this node's flag after the entry
                // goes out of scope.
                bool thenRecruit = entry.ThenRecruit;
                OpenEvent(entry.Id, ev => NodeEventClosed(ev, thenRecruit));
                break;
            case global::Map.MapRules.EntryKind.Shop:
                OpenShop();
                break;
            case global::Map.MapRules.EntryKind.Recruit:
                OpenRecruits();
                break;
            default:
                Stop($"{node.nodeType} (floor {node.point.y + 1}, " +
                     $"x{node.point.x}): {entry}");
                break;
        }
    }

    void OpenEvent(string eventId, Action<HeadlessEvent> closed)
    {
        At = Stage.Event;
        Reached = eventId;
        Event = HeadlessEvent.Open(eventId, ev =>
        {
            Event = null;
            closed(ev);
        });
        // HeadlessEvent.Open returns null for an event it cannot open, so the close path runs at
        // once and the run moves on. Event is already null here, so it still reads as closed.
        if (Event == null) closed(null);   // not in the game ⇒ move on
    }

    void NodeEventClosed(HeadlessEvent ev, bool thenRecruit)
    {
        // The recruit camp after an event is skipped while the party holds the crystal_earth key
        // item. A queued fight is then considered instead.
        if (thenRecruit && !ExpeditionState.Instance.HasKeyItem("crystal_earth"))
        {
            OpenRecruits();
            return;
        }
        string queued = ev?.QueuedFight;
        if (!string.IsNullOrEmpty(queued)) { StartFight(queued); return; }
        BackToMap();
    }

    void OpenShop()
    {
        Shop = ShopStock.ForPool("act1_shop");
        At = Stage.Shop;
        Reached = "act1_shop";
    }

    /// <summary>The consumer is done shopping.</summary>
    public void LeaveShop()
    {
        if (At != Stage.Shop) return;
        Shop = null;
        BackToMap();
    }

    void OpenRecruits()
    {
        recruitOffers = RecruitOffers.Generate(RecruitOffers.Count);
        // An empty offer list would leave no valid index for Recruit, so the run stops as
        // unsupported.
        if (recruitOffers.Count == 0) { Stop("a recruit camp with no offers"); return; }
        RecruitCards = recruitOffers.Select(o => RecruitOffers.Preview(o)).ToList();
        At = Stage.Recruit;
        Reached = "the recruit camp";
    }

    public bool Recruit(int index)
    {
        // This also rejects calls when no camp is open, because recruitOffers is null outside the
        // Recruit stage.
        if (At != Stage.Recruit || index < 0 || index >= recruitOffers.Count) return false;
        RecruitOffers.Accept(recruitOffers[index]);
        recruitOffers = null;
        RecruitCards = null;
        BackToMap();
        return true;
    }

    void Stop(string reached)
    {
        Reached = reached;
        At = Stage.Unsupported;
    }

    void StartFight(string formationId)
    {
        // A node with no formation counts as a fight already done. The map is saved, but At is
        // left unchanged.
        if (string.IsNullOrEmpty(formationId)) { SaveAtMap(); return; }
        At = Stage.Fight;
        Reached = formationId;
        Victory = null;

        // Set before the battle host starts, so the battle scene's own bootstraps do not run
        // beside the headless host.
        BootstrapSettings.DisableBootstraps = true;

        var st = ExpeditionState.Instance;
        st.currentFormation = formationId;
        // Where the Lua sends the party after the fight.
        st.SetExpeditionVars("battle_return_scene",
            MoonSharp.Interpreter.DynValue.NewString("SlayMapScene"));

        HeadlessBattleHost.Start(formationId);
    }

    /// <summary>The consumer's continue on the victory box.</summary>
    public void ContinueVictory()
    {
        if (At != Stage.Fight || BattleController.Instance == null) return;
        // One HeadlessVictory is made per fight, on the first continue. StartFight and FightOver
        // clear it.
        Victory ??= new HeadlessVictory(BattleController.Instance);
        Victory.Continue();
    }

    /// <summary>The fight screen closes and we are back on the map, state as
    /// the Lua wrote it.</summary>
    public void FightOver()
    {
        Victory = null;

        // Teardown goes host, then loaded battle, then screen. Only after that does BackToMap
        // decide the next stage.
        HeadlessBattleHost.Close();
        BattleSceneLoader.Instance?.UnloadBattle();
        ScreenHost.Close(GameScreen.Battle);

        BackToMap();
    }

    /// <summary>A banked result waiting on the map (a boss reward, a job that
    /// was mastered) opens as the next thing.</summary>
    public void CheckPending()
    {
        // This only acts on the map stage, so it never interrupts an open event, shop, fight or
        // camp.
        if (At == Stage.Map &&
            global::Map.MapManager.NextPending(ExpeditionState.Instance, Map) != global::Map.MapManager.Pending.None)
            BackToMap();
    }

    void BackToMap()
    {
        // Each pending page closes back into BackToMap. Several banked results then open one after
        // another until none is left, and the map is saved.
        switch (global::Map.MapManager.NextPending(ExpeditionState.Instance, Map))
        {
            case global::Map.MapManager.Pending.BossReward:
                OpenEvent("boss_reward", _ => BackToMap());
                break;
            case global::Map.MapManager.Pending.JobMastery:
                OpenEvent("job_mastered", _ => BackToMap());
                break;
            case global::Map.MapManager.Pending.TwinFinale:
            case global::Map.MapManager.Pending.TwinFinaleUnfinished:
                OpenTwinFinale();
                break;
            case global::Map.MapManager.Pending.RiftOpening:
                OpenRift();
                break;
            case global::Map.MapManager.Pending.RunVictory:
                HeadlessRun.EndRun(true);
                break;
            case global::Map.MapManager.Pending.ActClear:
                OpenActClear();
                break;
            default:
                At = Stage.Map;
                SaveAtMap();
                break;
        }
    }

    /// <summary>The act_clear page, then fresh slay land and the run save for
    /// the next act.</summary>
    void OpenActClear()
    {
        var st = ExpeditionState.Instance;
        // The act number is read before the page runs, because the Lua may advance the act. It is
        // held to at least 1. For example, a CurrentAct of 0 reports act 1 as cleared.
        int clearedAct = Mathf.Max(1, st.CurrentAct);
        OpenEvent("act_clear", _ =>
        {
            // A new map is made only if the act_clear Lua cleared the old one. Otherwise the
            // existing map is kept.
            if (st.currentSlayMap == null)
                global::Map.MapRules.GenerateMap(global::Map.MapRules.LoadConfig());
            RunSaveService.Save();
            ProfileService.NotifyActCleared(clearedAct);
            ProfileService.SyncRunProgress();
            ProfileService.FlushIfDirty();
            BackToMap();
        });
    }

    /// <summary>The rift_open page: once the rift stands, the run is won and
    /// carries on as fresh slay land.</summary>
    void OpenRift()
    {
        var st = ExpeditionState.Instance;
        int clearedAct = Mathf.Max(1, st.CurrentAct);
        OpenEvent("rift_open", _ =>
        {
            // Win, rift and ascension notices fire only when the page opened the rift and dropped
            // the map. If the page was closed without that, the run just goes back to the map.
            if (st.RiftStage > 0 && st.currentSlayMap == null)
            {
                global::Map.MapRules.GenerateMap(global::Map.MapRules.LoadConfig());
                RunSaveService.Save();
                ProfileService.NotifyActCleared(clearedAct);
                ProfileService.NotifyRiftEntered();
                ProfileService.NotifyRunWon();
                // The unlocked ascension moves up only when the profile reports a new win at this
                // level, and Ascension.Clamp caps it.
                if (ProfileService.NotifyAscensionWon(st.AscensionLevel))
                    st.RiftUnlockedAscension = Ascension.Clamp(st.AscensionLevel + 1);
                // Saved a second time so the raised RiftUnlockedAscension is kept.
                RunSaveService.Save();
                ProfileService.SyncRunProgress();
                ProfileService.FlushIfDirty();
            }
            BackToMap();
        });
    }

    /// <summary>
    /// The twin_finale page, then the formation the Lua rolled (or the act
    /// clear banked when no boss was rolled).
    /// </summary>
    void OpenTwinFinale()
    {
        var st = ExpeditionState.Instance;
        // Stage and cleared act-clear flag are saved before the page opens, so a reload lands
        // inside the finale and not on a banked act clear.
        st.TwinFinaleStage = 1;
        st.PendingActClear = false;
        RunSaveService.Save();
        OpenEvent("twin_finale", _ =>
        {
            var boss = global::Map.MapRules.TwinFinaleBoss();
            if (boss.Kind != global::Map.MapRules.EntryKind.None)
            {
                // A boss entry with no id cannot start a fight, so the run stops as unsupported.
                if (string.IsNullOrEmpty(boss.Id)) { Stop("a Twin Finale with no boss rolled"); return; }
                StartFight(boss.Id);
            }
            else
            {
                st.PendingActClear = true;   // bank the act clear until the map
                BackToMap();
            }
        });
    }

}
