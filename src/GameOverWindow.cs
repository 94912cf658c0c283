using UnityEngine;

public class GameOverWindow : MonoBehaviour
{
    static GameOverWindow instance;

    public static void Dismiss() { if (instance != null) instance.Teardown(); }

    RunSummaryScreen screen;
    // The pack's own run-summary screen, when the pack replaces "runsummary".
    UiScreen packScreen;

    public static bool IsShowing => instance != null;

    public static bool IsVictory => instance != null && instance.victory;

    // Loss report.
    public static void Show()
    {
        // Only one report can be up at a time; a second call while one is showing does nothing.
        if (instance != null) return;
        Present(RunEnd.Lose(), false);
    }

    // Victory report; identical to Show() in every other respect.
    public static void ShowVictory()
    {
        if (instance != null) return;
        Present(RunEnd.Win(), true);
    }

    // Whether the shown report is a win.
    bool victory;

    // Shared by Show() and ShowVictory(): the same modal either way.
    static void Present(RunSummaryReport report, bool victory)
    {
        var go = new GameObject("GameOverWindow");
        var window = go.AddComponent<GameOverWindow>();
        window.victory = victory;
        // Set before any screen is built so IsShowing is true even if building throws or the pack
        // screen closes early.
        instance = window;

        // Made persistent so the window outlives the outgoing scene.
        DontDestroyOnLoad(go);

        // Retry values are read now, before the run state can be reset, and captured by the
        // relaunch callbacks below.
        string retrySeed = ExpeditionState.Instance?.seed;
        bool retryTutorial = ExpeditionState.Instance?.Meta?.tutorial == true;
        // The player's own pick of this run, carried onto the retry.
        string retryLeader = ExpeditionState.Instance?.Meta?.chosenLeader;
        int ascension = ExpeditionState.Instance != null ? ExpeditionState.Instance.AscensionLevel : 0;
        // The level a FRESH run is offered: what this one unlocked, otherwise the level it was played at.
        int newRunAscension = report.unlockedAscension > 0 ? report.unlockedAscension : ascension;

        // The pack's own run-summary screen, when it replaces the built-in one.
        if (UiGame.PackReplaces("runsummary")) {
            window.packScreen = UiGame.OpenRunSummary(report,
                onRetrySeed: () => window.Launch(retrySeed, ascension, retryTutorial, retryLeader),
                onNewRun: () => window.NewRun(newRunAscension),
                onMainMenu: () => {
                    window.Teardown();
                    RunLauncher.ReturnToMainMenu();
                },
                owner: go.transform);
            // A null pack screen means the pack could not open it, so the built-in screen is still
            // needed.
            if (window.packScreen != null) return; // Otherwise fall through to the built-in screen.
        }

        // Built-in run-summary screen.
        window.screen = go.AddComponent<RunSummaryScreen>();
        window.screen.Build(report,
            onRetrySeed: () => window.Launch(retrySeed, ascension, retryTutorial, retryLeader),
            // A FRESH run, not a retry.
            onNewRun: () => window.NewRun(newRunAscension),
            // Return to the main menu.
            onMainMenu: () => { window.Teardown(); RunLauncher.ReturnToMainMenu(); });
    }

    // A fresh run; on decline the modal stays up and is rearmed.
    void NewRun(int defaultAscension)
    {
        // Launch passes a null seed and null tutorial here, so a fresh run never reuses this run's
        // seed or tutorial flag.
        NewRunFlow.Begin(3100, defaultAscension,
            onLaunch: (level, leader) => Launch(null, level, null, leader),
            onCancelled: () => {
                if (screen != null) screen.Rearm();
                if (packScreen != null) UiGame.RearmRunSummary();
            });
    }

    void Launch(string seed, int ascension, bool? tutorial = null, string leader = null)
    {
        // Torn down first so the singleton is cleared before the new run starts and could show a
        // report of its own.
        Teardown();
        RunLauncher.BeginRun(launchSlayMap: true, forcedSeed: seed, ascension: ascension, tutorial: tutorial, leaderJob: leader);
    }

    void Teardown()
    {
        screen?.Release();
        if (packScreen != null) { packScreen = null; UiGame.CloseRunSummary(); }
        // Guarded so a stale window being destroyed cannot clear a newer instance.
        if (instance == this) instance = null;
        // Deactivated at once because Destroy only takes effect at the end of the frame.
        gameObject.SetActive(false);
        Destroy(gameObject);
    }
}
