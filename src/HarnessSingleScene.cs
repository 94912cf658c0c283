using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

/// <summary>
/// MatrixHarnessSingleScene: what a single-scene gate revision must reassert. Run with the
/// matrix --variant 14.2, which on arm4 is the single-scene port of
/// expedition_launch_02_core's baseline, which recorded these drifts on the Additional
/// Scene build; on this revision every value is zero because its game is the whole game.
///
///   two scenes loaded (Title and Game)        -> one scene, Scripts/Game.unity
///   the title's startroom active while the map -> the title is gone, not underneath
///   showed
///   a second AudioListener live the whole run -> exactly one, never two, never none
///   the audio clock falling behind            -> the worst drift over the run stays
///                                                under the stall bar
///
/// The arm exits to the main menu and comes back through Continue like a player whose
/// run was kept.
/// </summary>
public static class HarnessSingleScene
{
    /// <summary>
    /// The expedition to exercise. Arbitrary in the single-scene port, fixed for
    /// repeatability.
    /// </summary>
    private const string Seed = "harness-seed-1";
    /// <summary>
    /// The bar for the worst audio drift over the whole run. A genuine stall pushes this
    /// to hundreds of ms.
    /// </summary>
    private const double MaxAudioDrift = 0.06;

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Hard wait, so if the title never appears the scenario stops here instead of running
        // later steps against nothing.
        yield return ctx.WaitUntil(() => Object.FindAnyObjectByType<StartScreen>() != null, 60f, "title screen loads", hard: true);
        if (!ctx.Passed) yield break;

        ctx.Check(
            SceneManager.sceneCount == 1 && SceneManager.GetActiveScene().name == "Game",
            "the game runs in Game.unity alone",
            SceneNames());
        ctx.Check(
            ScreenHost.IsFront(GameScreen.Title),
            "the title is the screen in front",
            ScreenHost.Describe());

        // Made before the new run and kept across loads, so any scene load, unload or active-scene
        // change from here on is counted.
        var watch = new GameObject("Single Scene Watch").AddComponent<SceneWatch>();
        Object.DontDestroyOnLoad(watch.gameObject);

        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        ctx.Check(
            ScreenHost.IsFront(GameScreen.Map) && !ScreenHost.IsOpen(GameScreen.Title),
            "a new run swaps the title for the map",
            ScreenHost.Describe());

        // The map decodes the fight's track ahead of the fight.
        yield return ctx.Wait(1f);
        // The map has to finish decoding the battle track before the node is picked, or the music
        // check below could see nothing playing.
        yield return ctx.WaitUntil(() => MusicPlayer.IsDecoded("act1/battle"), 15f, "the map decodes the fight's track ahead", hard: true);
        yield return HarnessFlows.SelectFirstBattleNode(ctx);
        if (!ctx.Passed) yield break;

        // The track is already playing when the transition starts.
        yield return ctx.WaitUntil(() => TransitionManager.Instance != null && TransitionManager.Instance.EnteringBattle, 10f, "the fight's transition starts", hard: true);
        if (!ctx.Passed) yield break;
        ctx.Check(MusicPlayer.Playing == "act1/battle", "the fight's music is playing as its transition starts", MusicPlayer.Playing ?? "nothing");

        // Taken before the build finishes, so the later IsBuilt wait shows the fight was built
        // after the transition began.
        ctx.Check(!BattleSceneLoader.IsBuilt, "before the fight is even built");
        yield return ctx.WaitUntil(() => BattleSceneLoader.IsBuilt, 15f, "the fight is built", hard: true);
        if (!ctx.Passed) yield break;
        var transitions = TransitionManager.Instance;
        // The build finishes inside the cover and the fight waits there until the reveal.
        ctx.Check(
            transitions != null && transitions.InTransition,
            "the fight is built while the transition still covers the map");
        // Building and starting are separate steps: a fight that starts while still covered would
        // play its intro unseen.
        ctx.Check(!BattleSceneLoader.IsStarted, "and it waits there, not started");
        ctx.Check(
            ScreenHost.IsFront(GameScreen.Battle) && ScreenHost.IsOpen(GameScreen.Map) && !ScreenHost.IsVisible(GameScreen.Map),
            "the fight is in front, the map hidden under it",
            ScreenHost.Describe());
        yield return ctx.Frames(12);
        yield return ctx.Screenshot("battle_revealing");

        yield return ctx.WaitUntil(() => BattleSceneLoader.IsStarted, 10f, "the fight starts", hard: true);
        if (!ctx.Passed) yield break;
        // Either the reveal is running or it has already ended; a start under a still cover fails.
        ctx.Check(
            transitions.IsRevealing || !transitions.InTransition,
            "it starts during the reveal (its intro slides in as the cover clears), never under a still cover");
        // The transition kept from the first fight is reused for both the reveal and the return
        // below.
        yield return ctx.WaitUntil(() => !transitions.InTransition, 5f, "the reveal ends", hard: true);
        yield return ctx.WaitUntil(() => BattleController.Instance != null && BattleController.Instance.battleInProgress, 10f, "the fight is in progress", hard: true);
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.Screenshot("battle");

        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessAscension.FinishVictory(ctx);
        if (!ctx.Passed) yield break;
        ctx.Check(
            ScreenHost.IsFront(GameScreen.Map) && ScreenHost.IsVisible(GameScreen.Map) && !ScreenHost.IsOpen(GameScreen.Battle),
            "back on the map, the fight closed",
            ScreenHost.Describe());
        yield return ctx.WaitUntil(() => !transitions.InTransition, 5f, "the way back's transition ends", hard: true);
        yield return ctx.Screenshot("map_after_fight");

        // Re-entering a fight from the map, then retrying it from the pause menu.
        string formation = ExpeditionState.Instance.currentFormation!;
        // The won fight's controller is kept so the wait below only passes for a new controller
        // instance.
        var won = BattleController.Instance;
        ctx.Check(Map.MapPlayerTracker.EnterBattle(formation, true), "a second fight starts from the map");
        yield return ctx.WaitUntil(() => BattleController.Instance != null && BattleController.Instance != won && BattleController.Instance.battleInProgress, 30f, "the second fight starts", hard: true);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        // The retry wait compares against this controller, so a restart has to create a fresh one
        // and not reuse it.
        var first = BattleController.Instance;

        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.Activate(ctx, "RetryButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance.PageName == "Confirm", 3f, "RETRY asks to confirm", hard: true);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.Activate(ctx, "ConfirmButton", KeyBindingManager.GameAction.NavigateUp);
        yield return ctx.WaitUntil(
            () => BattleController.Instance != null && BattleController.Instance != first && BattleController.Instance.battleInProgress,
            30f,
            "RETRY restarts the fight",
            hard: true);
        if (!ctx.Passed) yield break;
        ctx.Check(ExpeditionState.Instance.currentFormation == formation, "the same fight", ExpeditionState.Instance.currentFormation);
        ctx.Check(
            ScreenHost.IsFront(GameScreen.Battle) && !ScreenHost.IsVisible(GameScreen.Map),
            "over the map again",
            ScreenHost.Describe());
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.Activate(ctx, "MainMenuButton", KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance != null && BattlePauseMenu.Instance.PageName == "Confirm", 3f, "MAIN MENU asks to confirm", hard: true);
        yield return HarnessFlows.Activate(ctx, "ConfirmButton", KeyBindingManager.GameAction.NavigateUp);
        yield return ctx.WaitUntil(
            () => Object.FindAnyObjectByType<StartScreen>() != null,
            30f,
            "MAIN MENU reaches the title screen",
            hard: true);
        if (!ctx.Passed) yield break;
        // A few frames let the screen host close map and battle before the title-alone check.
        yield return ctx.Frames(3);
        ctx.Check(
            ScreenHost.IsFront(GameScreen.Title) && !ScreenHost.IsOpen(GameScreen.Map) && !ScreenHost.IsOpen(GameScreen.Battle),
            "the title alone",
            ScreenHost.Describe());

        Object.FindAnyObjectByType<StartScreen>().ContinueRun();
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 60f, "Continue reaches the map", hard: true);
        if (!ctx.Passed) yield break;
        // Gives the watch a further second of frames on the continued map before its totals are
        // read.
        yield return ctx.Wait(1f);

        ctx.Check(
            watch.Loaded == 0 && watch.Unloaded == 0 && watch.ActiveChanged == 0,
            "no scene loaded, unloaded or switched the whole way",
            $"loaded {watch.Loaded}, unloaded {watch.Unloaded}, active changed {watch.ActiveChanged}");
        ctx.Check(
            watch.BadListenerFrames == 0,
            "exactly one AudioListener live on every frame",
            watch.BadListenerFrames == 0
                ? $"{watch.Frames} frames"
                : $"{watch.BadListenerFrames} of {watch.Frames} frames, e.g. {watch.FirstBadListeners}");
        // Skipped when the DSP clock never moved more than 0.5 s, because a stopped clock would
        // show as a steadily growing drift.
        if (watch.DspAdvanced)
            ctx.Check(
                watch.MaxDrift < MaxAudioDrift,
                "the audio clock never fell behind (no audio stall)",
                $"worst drift {watch.MaxDrift * 1000:0} ms at '{watch.WorstMoment}'");
        else
            ctx.Log("the audio clock doesn't run in this player; no drift check");
        ctx.Log($"audio drift: worst {watch.MaxDrift * 1000:0} ms ({watch.WorstMoment}), over {watch.Frames} frames");

        // Destroying the watch runs OnDisable, which unsubscribes its scene handlers.
        Object.Destroy(watch.gameObject);
    }

    private static string SceneNames()
    {
        return string.Join(",", Enumerable.Range(0, SceneManager.sceneCount).Select(i => SceneManager.GetSceneAt(i).name));
    }

    /// <summary>
    /// Watches the whole run, late so each frame's read, the audio clock's included,
    /// sees the frame the scripts left it on rather than mid-assembly.
    /// </summary>
    private sealed class SceneWatch : MonoBehaviour
    {
        public int Loaded;
        public int Unloaded;
        public int ActiveChanged;
        public int Frames;
        public int BadListenerFrames;
        public string? FirstBadListeners;
        public double MaxDrift;
        public string WorstMoment = "-";
        public bool DspAdvanced;

        double offset;
        double firstDsp;

        void OnEnable()
        {
            SceneManager.sceneLoaded += OnLoaded;
            SceneManager.sceneUnloaded += OnUnloaded;
            SceneManager.activeSceneChanged += OnActiveChanged;
            // A constant offset taken at startup only shifts every frame's drift by that
            // constant.
            firstDsp = AudioSettings.dspTime;
            offset = Time.realtimeSinceStartupAsDouble - firstDsp;
        }

        void OnDisable()
        {
            SceneManager.sceneLoaded -= OnLoaded;
            SceneManager.sceneUnloaded -= OnUnloaded;
            SceneManager.activeSceneChanged -= OnActiveChanged;
        }

        void OnLoaded(Scene scene, LoadSceneMode mode) { Loaded++; }
        void OnUnloaded(Scene scene) { Unloaded++; }
        void OnActiveChanged(Scene from, Scene to) { ActiveChanged++; }

        void LateUpdate()
        {
            Frames++;
            var listeners = Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None)
                .Where(l => l.enabled && l.gameObject.activeInHierarchy)
                .ToList();
            if (listeners.Count != 1)
            {
                BadListenerFrames++;
                // Keeps only the first bad frame's listener names; later bad frames only add to
                // the count.
                FirstBadListeners ??= listeners.Count == 0
                    ? "none"
                    : string.Join(",", listeners.Select(l => l.name));
            }

            double dsp = AudioSettings.dspTime;
            if (dsp > firstDsp + 0.5)  // the clock is feeding
                DspAdvanced = true;
            // Positive drift means wall time ran ahead of the audio clock; negative values never
            // raise MaxDrift, which starts at 0.
            double drift = Time.realtimeSinceStartupAsDouble - dsp - offset;
            if (drift > MaxDrift)
            {
                MaxDrift = drift;
                WorstMoment = $"{ScreenHost.Describe()}, frame {Frames}";
            }
        }
    }
}
