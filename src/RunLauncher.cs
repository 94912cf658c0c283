using System;
using System.Collections;
using UnityEngine;

/// Runs the expedition boot, so it can start from anywhere after
/// Game.unity is loaded. Launching a run is its whole job: tear down the
/// screens that are up, build the Map's installers under them, ride out
/// the opening story interlude behind a loading screen (when there is one),
/// and only then reveal the Map and retire the throwaway scene.
///
/// Used by Game.unity's start-up (deferring its launch until the loading
/// screen is prepared), the title's Continue button (from Game.unity), and
/// the defeat/victory Retry buttons. Title buttons are action-wired, so
/// nothing else smuggles state across the scene transition.
public static class RunLauncher
{
    /// Begin a run. countRun starts the ratchet; the title's settings read
    /// seeds a preview with it off and opens on the Formation screen. The
    /// map keeps the seed; pressing Play afterwards restarts deliberately.
    public static void BeginRun(bool launchSlayMap, string forcedSeed = null,
        int ascension = 0, bool? tutorial = null, string leaderJob = null)
    {
        // Any headless run is forgotten before the statics are reset, so nothing it holds leaks
        // into the new run's setup.
        HeadlessRun.Forget();
        PrepareNewRun(launchSlayMap, forcedSeed, ascension, tutorial, leaderJob);
        // PrepareNewRun runs synchronously here, before the host's coroutine reaches
        // ScreenHost.CloseAll on a later frame.
        StartLoad().Begin(launchSlayMap);
    }

    /// The synchronous half of BeginRun: reset every static the run's
    /// installers read, so ANY path that builds the Map (the load routine,
    /// or a test building the Map's installers directly) starts clean.
    /// Callers should call this BEFORE ScreenHost.CloseAll, since object
    /// destruction only happens at the end of the frame: the persistent
    /// singletons' OnDestroy resets them, and one still alive after
    /// CloseAll would mark the installers' reuse as new.
    public static void PrepareNewRun(bool launchSlayMap, string forcedSeed, int ascension,
        bool? tutorial, string leaderJob)
    {
        // The tutorial is due only on the title's default play, so every
        // other entry point is unchanged: a forced seed is a replay or a
        // challenge, an ascension rung is a chosen difficulty, and the
        // Formation preview neither scripts nor counts. The tutorial also
        // drops any chosen leader job.
        bool tutorialDue = tutorial ?? (string.IsNullOrEmpty(forcedSeed) && MetaProgression.TutorialDue);
        // An explicit tutorial argument wins over the default check, so tutorial: false keeps a
        // seedless play out of the tutorial even when one is due.
        if (tutorialDue)
        {
            // A caller's forced seed is kept even in a tutorial. Without one, the tutorial's own
            // seed is used, and it may be null when no tutorial is configured.
            if (string.IsNullOrEmpty(forcedSeed)) forcedSeed = MetaProgression.Tutorial?.seed;
            ascension = 0;
            leaderJob = null;
        }

        BootstrapSettings.DisableBootstraps = false;
        BootstrapSettings.LaunchSlayMap = launchSlayMap;
        // An empty seed is stored as null, so readers need only check for null to know no seed was
        // forced.
        BootstrapSettings.PendingSeed = string.IsNullOrEmpty(forcedSeed) ? null : forcedSeed;
        // The ascension is clamped here, so the installers never see an out-of-range rung.
        BootstrapSettings.PendingAscension = Ascension.Clamp(ascension);
        BootstrapSettings.PendingTutorial = tutorialDue;
        BootstrapSettings.PendingLeaderJob = string.IsNullOrEmpty(leaderJob) ? null : leaderJob;
        // A run can be launched from a paused or slowed reveal, and the new run must not inherit
        // that time scale.
        Time.timeScale = 1f;
        DefeatSnapshot.Clear();
        // The expedition singleton may not exist yet on the very first launch. In that case
        // EnsurePersistentData builds it fresh later.
        if (ExpeditionState.Instance != null) ExpeditionState.Instance.ResetRunState();
        // A new run has no battle to retry, so the recorded start save is dropped along with the
        // retry latch.
        ForgetBattleStart();
        IsRetryingBattle = false;
    }

    /// Resume a saved run. The save is the source of persistent truth, so
    /// the live run is cleared between loading it and rebuilding: a live
    /// run revisited (title's Continue pressed again) must not pile its
    /// own state on top of the save. The whole rebuild rides out behind a
    /// loading cover when the save's first stop has a story interlude
    /// (transcript payload => shown when the run is built), the same
    /// curtain a new run raises; the map still comes up when the player
    /// presses through it.
    public static void ContinueRun(RunSaveData data)
    {
        // A null save is ignored before any teardown, so the current screens stay up.
        if (data == null) return;
        HeadlessRun.Forget();
        PrepareResume();
        // ClearLiveRun is read now, before any teardown, so the coroutine knows whether a live
        // expedition existed when Continue was pressed.
        StartLoad().BeginContinue(data, ClearLiveRun);
    }

    /// The title, for players who raced a victory/defeat reveal and left
    /// it no way out. Callable from scene Start().
    public static void ReturnToMainMenu()
    {
        // Time scale and the pending seed are reset as for a run, but DisableBootstraps and the
        // run statics are left as they are.
        Time.timeScale = 1f;
        BootstrapSettings.PendingSeed = null;
        DefeatSnapshot.Clear();
        ForgetBattleStart();
        IsRetryingBattle = false;
        StartLoad().BeginMainMenu();
    }

    /// The Formation screen records a battle the moment you start one: the
    /// save it left on the way in, which is where that fight retries, and
    /// the formation being fought. The snapshot is taken before the fight's
    /// switch, and allow_return_to_map is off in battle, so that save is
    /// what the map holds and nothing the fight could write into it gets in.
    public static void RecordBattleStart(string formationId)
    {
        // Any earlier record is dropped first, so an empty id or a failed snapshot leaves no retry
        // behind.
        ForgetBattleStart();
        if (string.IsNullOrEmpty(formationId)) return;
        battleStartSave = RunSaveService.Snapshot();
        // The formation is recorded only when a snapshot exists, so CanRetryBattle and the
        // formation id are set or cleared together.
        if (battleStartSave != null) battleStartFormation = formationId;
    }

    /// Dropping the record keeps a retry that cannot happen from happening
    /// late: once the save is gone, so is the battle it would rebuild.
    public static void ForgetBattleStart()
    {
        battleStartSave = null;
        battleStartFormation = null;
    }

    static string battleStartSave;
    static string battleStartFormation;

    /// Whether a fight was started this run from a point the player can be
    /// taken back to.
    public static bool CanRetryBattle => battleStartSave != null;

    /// Being rebuilt by a retry. That rebuild asks the map to return to the
    /// formation screen (its cover is only the haze behind the loading
    /// screen), which would throw the fight it is in the middle of starting
    /// straight back out, so the route ignores the player for the moment.
    public static bool IsRetryingBattle { get; private set; }

    /// Back to the fight as it was set up, from the moment it was first
    /// started: the save the formation screen recorded on the way in,
    /// cleared the way a Continue clears a live run, and the battle entered
    /// the moment the map is rebuilt. The same loading cover a new run
    /// raises passes any story beats again and goes before the player is
    /// back on the grid.
    public static void RetryBattle()
    {
        // Both values are read up front. A missing snapshot or formation makes the retry a no-op,
        // and the current screens are left untouched.
        RunSaveData data = RunSaveService.FromSnapshot(battleStartSave);
        string formationId = battleStartFormation;
        if (data == null || string.IsNullOrEmpty(formationId)) return;

        PrepareResume();
        // The latch is set after PrepareResume, which clears it, and it holds until EndRetry runs
        // at the end of the host's coroutine.
        IsRetryingBattle = true;
        StartLoad().BeginRetryBattle(data, ClearLiveRun, formationId);
    }

    /// A retry that failed before the map could come up ends with the
    /// player holding the loading cover over it, so the route is theirs
    /// again either way.
    internal static void EndRetry()
    {
        IsRetryingBattle = false;
    }

    static void PrepareResume()
    {
        IsRetryingBattle = false;
        // The save carries the definitions itself, and only a data-change
        // detection may word its reason after them.
        BootstrapSettings.DisableBootstraps = true;
        BootstrapSettings.PendingSeed = null;
        BootstrapSettings.PendingTutorial = false;
        BootstrapSettings.PendingLeaderJob = null;
        Time.timeScale = 1f;
        DefeatSnapshot.Clear();
    }

    /// <summary>
    /// A resume resets the live run only when the expedition singleton already exists. When it does
    /// not, EnsurePersistentData creates a fresh one.
    /// </summary>
    static bool ClearLiveRun => ExpeditionState.Instance != null;

    static RunLauncherHost StartLoad()
    {
        // Each launch gets its own host. It persists across scene loads and destroys itself when
        // its coroutine ends.
        var go = new GameObject("RunLauncher");
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go.AddComponent<RunLauncherHost>();
    }
}

public class RunLauncherHost : MonoBehaviour
{
    public void Begin(bool countRun) => StartCoroutine(NewRun(countRun));

    public void BeginMainMenu() => StartCoroutine(MainMenu());

    public void BeginContinue(RunSaveData data, bool clearLiveRun) =>
        StartCoroutine(LoadSave(data, clearLiveRun));

    public void BeginRetryBattle(RunSaveData data, bool clearLiveRun, string formationId) =>
        StartCoroutine(RetryBattle(data, clearLiveRun, formationId));

    IEnumerator NewRun(bool countRun)
    {
        GameObject loadingObj = ShowLoadingScreen();
        // This frame lets the cover appear before the heavy work begins.
        yield return null; //let the cover realise and its resources load

        yield return LoadingScreen.PreloadForRun();
        ScreenHost.CloseAll();
        // CloseAll's destroys only take effect at the end of the frame, so this wait keeps the
        // installers from seeing the old screens' singletons still alive.
        yield return null; //destroys settle, then the installers may read

        ScreenHost.EnsurePersistentData();
        RunBootstrap.NewRun(countRun);
        ScreenHost.Open(GameScreen.Map, bringToFront: true);

        //The tutorial's first menu arrives as modal data (the Map screen's
        //PendingMenu), so the cover is readable text, not a flicker: the
        //coroutine rides the run's screens and the cover holds until the
        //menu routine finishes, a story interlude starts presenting, or the
        //five second backstop runs out.
        bool menuOpened = false;
        // The menu routine runs on this host, not on the cover, so it survives the cover being
        // destroyed.
        StartCoroutine(Then(RunBootstrap.OpenFieldMenuOnLeader(), () => menuOpened = true));
        float coverUntil = Time.realtimeSinceStartup + menuCoverTimeout;
        // The cover lifts on whichever comes first: the menu finishes, an interlude starts
        // presenting, or 5 seconds of real time pass. Real time is used so a zero time scale
        // cannot stall it.
        while (!menuOpened && !StoryInterludes.Presenting &&
               Time.realtimeSinceStartup < coverUntil)
            yield return null;
        yield return null; //let the opened panel's hide settle first

        // The host must outlive the menu coroutine it started, because destroying the host stops
        // every coroutine running on it.
        Destroy(loadingObj);
        while (!menuOpened) yield return null; //the menu routine finishes before this host retires

        Destroy(gameObject);
    }

    const float menuCoverTimeout = 5f;

    static IEnumerator Then(IEnumerator routine, Action done)
    {
        yield return routine;
        done();
    }

    IEnumerator MainMenu()
    {
        // Close is tried at most twice. Each failure is logged, and the title opens whatever state
        // remains.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try { ScreenHost.CloseAll(); }
            catch (Exception e)
            {
                Debug.LogError($"[RunLauncher] Closing screens for the title failed " +
                               $"(attempt {attempt + 1}): {ScreenHost.Describe()}");
                Debug.LogException(e);
            }
            yield return null;
            // "none" is Describe's text for an empty stack, so this checks that every screen
            // closed.
            if (ScreenHost.Describe() == "none") break;
        }

        ScreenHost.Open(GameScreen.Title, bringToFront: true);

        Destroy(gameObject);
    }

    IEnumerator LoadSave(RunSaveData data, bool clearLiveRun)
    {
        yield return LoadOntoMap(data, clearLiveRun);
        Destroy(gameObject);
    }

    IEnumerator RetryBattle(RunSaveData data, bool clearLiveRun, string formationId)
    {
        yield return LoadOntoMap(data, clearLiveRun, keepCover: true);

        //Let the map's own screen-opened catch-up settle (a battle marker the
        //save recorded dies to a completed node before anything rebuilds),
        //then start the fight the player chose, exactly as picking its marker
        //would. It declines when the map did not survive the rebuild; the map
        //is up for the player in that case.
        yield return null;
        float waited = 0f;
        bool entered;
        // EnterBattle is polled every frame until it accepts or 10 unscaled seconds pass. Unscaled
        // time means a paused time scale cannot stretch the wait.
        while (!(entered = Map.MapPlayerTracker.EnterBattle(formationId)))
        {
            waited += Time.unscaledDeltaTime;
            if (waited >= retryTimeout)
            {
                Debug.LogWarning($"[RunLauncher] The map never came up to retry '{formationId}'; " +
                                 "leaving the player on it.");
                break;
            }
            yield return null;
        }

        //The cover holds until the arena it approaches is up. Crossfading
        //onto the grid in the middle of the walk would play the approach on
        //someone else's screen, and the time the rebuild opened with
        //(IsRetryingBattle holds the player off the map) is its own cover.
        if (entered)
        {
            waited = 0f;
            // The wait for the arena has its own 10 second limit. The cover is dropped either way,
            // so a build that never finishes cannot leave it up.
            while (!BattleSceneLoader.IsBuilt && waited < retryTimeout)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            yield return null; //let the arena's first frame settle
        }

        // cover is destroyed as stored. If LoadOntoMap stopped early, it may still be null.
        Destroy(cover);
        // EndRetry runs on every path, including a retry that never entered battle, so the player
        // gets the map back.
        RunLauncher.EndRetry();
        Destroy(gameObject);
    }

    const float retryTimeout = 10f;

    /// The whole load, up to a map ready to show, under a cover raised
    /// before the destroys land. A launched run opens on whatever the map
    /// says: its first stop's intro (when there is one) followed by the first
    /// menu. A retry keeps the cover it opened and hands it to the caller,
    /// which keeps it over the fight it is rebuilt into.
    IEnumerator LoadOntoMap(RunSaveData data, bool clearLiveRun, bool keepCover = false)
    {
        GameObject loadingObj = ShowLoadingScreen();
        yield return null; //let the cover realise and its resources load

        yield return LoadingScreen.PreloadForRun();
        // Unlike NewRun, persistent data is ensured before the settle frame, because the reset and
        // apply steps below need ExpeditionState.Instance.
        ScreenHost.CloseAll();
        ScreenHost.EnsurePersistentData();
        yield return null; //destroys settle, then the installers may read

        // The live run is reset before the save is applied, so state from the live run cannot mix
        // with the save.
        if (clearLiveRun) ExpeditionState.Instance.ResetRunState();
        RunSaveService.ApplyToExpeditionState(data, ExpeditionState.Instance);

        ScreenHost.Open(GameScreen.Map, bringToFront: true);
        yield return null;
        //The Map screen reveals the data when its intro (if any) has
        //finished: resuming into a detour encounter shows the encounter's
        //own briefing first; a quiet resume reveals at once. The UI opens
        //under the cover, capture-hidden where a menu already asks.
        if (keepCover) cover = loadingObj;
        else Destroy(loadingObj);
    }

    GameObject cover;

    /// Supersede any stale covers first. The defeat/victory panels destroy
    /// themselves (or their parent) on Retry/Menu, but if any ordering
    /// slips a full-screen cover could outlive a run: two menus under two
    /// covers.
    static GameObject ShowLoadingScreen()
    {
        // Every existing cover is stopped and destroyed before the new one is made, so only one
        // cover stays up at a time.
        foreach (var existing in UnityEngine.Object.FindObjectsByType<LoadingScreen>(
                     FindObjectsSortMode.None))
        {
            if (existing == null) continue;
            existing.Stop();
            Destroy(existing.gameObject);
        }
        // The cover persists across scene loads, so only this code or its owner ever destroys it.
        var go = new GameObject("LoadingScreen");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<LoadingScreen>().Show();
        return go;
    }
}
