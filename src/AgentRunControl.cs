using System.Collections;
using UnityEngine;

/// <summary>
/// Starting a run for the agent: the game rules it plays under, the launch itself (from the defeat overlay
/// or from the start screen), and a bounded wait while the launched run's map is still assembling.
/// </summary>
public static class AgentRunControl
{
    /// <summary>
    /// Starts far in the past so Launching is false until the first launch.
    /// </summary>
    static float launchedAt = -1000f;

    /// <summary> The rules the agent plays under: job mastery follows the player's setting; tutorial tips,
    /// the victory loot picker and battle dialogue are switched off. </summary>
    public static void ApplyRules()
    {
        // The settings stand up with the game's singletons, which the first run may not have yet.
        ScreenHost.EnsurePersistentData();
        if (MasterSettings.Instance?.gameplayOptions != null)
            JobMastery.ForceEnabled = MasterSettings.Instance.gameplayOptions.jobMastery;
        TutorialTips.ForceEnabled = false;
        VictoryLootPicker.ForceGate = false;
        BattleDialogue.ForceGate = false;
    }

    /// <summary> A launch is under way and the map isn't up with its nodes yet. </summary>
    public static bool Launching =>
        Time.realtimeSinceStartup < launchedAt + LaunchGateSeconds
        && (!ScreenHost.IsFront(GameScreen.Map) || Map.MapView.Instance == null || Map.MapView.Instance.MapNodes.Count == 0);

    public static int Ascension(AgentApplyResult r) =>
        int.TryParse(r?.Arg("ascension"), out int a) ? Mathf.Max(0, a) : 0;   // base, not the game's stored filter

    /// <summary> How long after a launch Launching can hold. </summary>
    const float LaunchGateSeconds = 60f;

    public static IEnumerator StartRun(string seed, int ascension)
    {
        if (string.IsNullOrWhiteSpace(seed)) seed = null;   // a blank seed goes in as none
        // wait for the screen host to exist
        float deadline = Time.realtimeSinceStartup + 60f;
        while (!ScreenHost.Exists && Time.realtimeSinceStartup < deadline) yield return null;
        // a run still live is being left on purpose
        AgentTrace.Current?.RunAbandonedIfLive();
        // the defeat overlay launches the next run itself
        if (GameOverWindow.IsShowing)
        {
            var overlay = Object.FindAnyObjectByType<GameOverWindow>();
            if (overlay != null)
            {
                // Rules are applied before every launch, since the launch may read them.
                ApplyRules();
                // The time is set before the launch call so Launching covers the map build it
                // starts.
                launchedAt = Time.realtimeSinceStartup;
                AgentReflect.Call(overlay, "Launch", seed, ascension, false, null);   // forceTutorialMode=false, no callback
                AgentTrace.Current?.RunStarted();
                yield break;
            }
        }
        // back to the main menu unless the title is in front with no map open
        if (!ScreenHost.IsFront(GameScreen.Title) || ScreenHost.IsOpen(GameScreen.Map))
        {
            // Map open behind the title also forces a return, so the start screen begins from a
            // clean menu.
            RunLauncher.ReturnToMainMenu();
            deadline = Time.realtimeSinceStartup + 60f;
            while (Time.realtimeSinceStartup < deadline
                && (!ScreenHost.IsFront(GameScreen.Title)
                    || Object.FindAnyObjectByType<StartScreen>() == null || ScreenHost.IsOpen(GameScreen.Map))) yield return null;
        }
        deadline = Time.realtimeSinceStartup + 60f;
        while (Object.FindAnyObjectByType<StartScreen>() == null && Time.realtimeSinceStartup < deadline) yield return null;
        yield return null;   // one frame for the screen's Start
        ApplyRules();
        launchedAt = Time.realtimeSinceStartup;
        RunLauncher.BeginRun(true, seed, ascension, false, null);
        AgentTrace.Current?.RunStarted();
    }
}
