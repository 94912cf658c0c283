using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Test-only harness for automated battle simulation.
///
/// Attach it to any GameObject. It makes sure the core singletons exist, loading the "Game" scene
/// if needed. It then runs <see cref="battleCount"/> battles back-to-back through
/// <see cref="BattleSceneLoader"/>. Every player decision comes from a policy: random by default,
/// or an external AI driver over a TCP socket. Each battle's formation is drawn at random from the
/// formations in GameDatabase. Results are logged and written as a simple CSV to
/// <see cref="outputPath"/>, which defaults to <c>persistentDataPath</c>.</summary>
public class HeadlessBattleRunner : MonoBehaviour
{
    // -------- Run configuration --------
    [Header("Run configuration")]
    public int battleCount = 100;
    public int partyFloor = 9;
    public int partySize = 4;
    /// <summary>How much faster than real time <c>WaitForSeconds</c>-based pacing (animations, Lua
    /// Wait.seconds) resolves. Unity's own frame rate is uncapped separately.</summary>
    [Tooltip("How much faster than real time WaitForSeconds-based pacing (animations, Lua Wait.seconds) " +
             "resolves. Unity's own frame rate is uncapped separately.")]
    public float timeScale = 20f;
    /// <summary>Safety cap: abandon a battle and record it as incomplete if it takes more player turns
    /// than this (e.g. a bugged/undecidable state).</summary>
    [Tooltip("Safety cap: abandon a battle and record it as incomplete if it takes more player turns than this " +
             "(e.g. a bugged/undecidable state).")]
    public int maxTurnsPerBattle = 400;
    public int seedValue = 12345;
    [Tooltip("Leave blank to write to <persistentDataPath>/headless_battle_results.csv")]
    public string outputPath = "";
    public bool runOnStart = true;

    // -------- AI policy (optional) --------
    [Header("AI policy (optional)")]
    /// <summary>If set, player decisions are requested from an external process over a TCP socket
    /// instead of chosen randomly. See <see cref="RemoteBattlePolicy"/>.</summary>
    [Tooltip("If set, player decisions are requested from an external process over a TCP socket " +
             "instead of chosen randomly. See RemoteBattlePolicy.")]
    public bool useRemotePolicy;
    public int remotePolicyPort = 9999;
    public float remotePolicyConnectTimeoutSeconds = 300f;

    public bool useFixedSeed;
    public bool logEachBattle;

    // -------- Results --------
    public readonly List<BattleSimResult> Results = new List<BattleSimResult>();
    public bool IsDone { get; private set; }
    public string ResultSummary { get; private set; }

    /// <summary>Set by the command-line start: the program ends once the run is done.</summary>
    private bool quitWhenDone;

    /// <summary>
    /// The command-line start: <c>-rjBattleSim &lt;count&gt;</c> runs that many battles and quits,
    /// with <c>-rjBattleSimPort &lt;port&gt;</c> for a remote policy on loopback,
    /// <c>-rjBattleSimSeed &lt;n&gt;</c> for a fixed seed and <c>-rjBattleSimOut &lt;csv&gt;</c> for the
    /// results file.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        string[] args = Environment.GetCommandLineArgs();
        string count = ArgValue(args, "-rjBattleSim");
        if (count == null) return;

        var host = new GameObject("HeadlessBattleRunner");
        DontDestroyOnLoad(host);
        HeadlessBattleRunner runner = host.AddComponent<HeadlessBattleRunner>();
        runner.quitWhenDone = true;
        if (int.TryParse(count, out int battles) && battles > 0) runner.battleCount = battles;
        if (int.TryParse(ArgValue(args, "-rjBattleSimPort"), out int port) && port > 0)
        {
            runner.useRemotePolicy = true;
            runner.remotePolicyPort = port;
        }
        if (int.TryParse(ArgValue(args, "-rjBattleSimSeed"), out int seed))
        {
            runner.useFixedSeed = true;
            runner.seedValue = seed;
        }
        runner.outputPath = ArgValue(args, "-rjBattleSimOut") ?? "";
    }

    private static string ArgValue(string[] args, string name)
    {
        for (int i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }

    private void Start()
    {
        if (runOnStart) StartCoroutine(quitWhenDone ? RunThenQuit() : Run());
    }

    private IEnumerator RunThenQuit()
    {
        yield return Run();
        Debug.Log("[HeadlessBattleRunner] " + ResultSummary);
        Application.Quit(0);
    }

    public IEnumerator Run()
    {
        // Time scale, frame rate cap and vsync are saved here so every exit path below can put
        // them back.
        float previousTimeScale = Time.timeScale;
        int previousTargetFrameRate = Application.targetFrameRate;
        int previousVSync = QualitySettings.vSyncCount;

        // A capped frame rate would hold back every WaitForSeconds-based delay regardless of
        // timeScale. Uncap both knobs for the duration of the run.
        Application.targetFrameRate = -1;
        QualitySettings.vSyncCount = 0;

        // With useFixedSeed off, the random generator is seeded from the clock, so formation order
        // and random choices differ each run.
        System.Random rng = useFixedSeed ? new System.Random(seedValue) : new System.Random();

        IBattlePolicy policy = new RandomBattlePolicy(rng);
        RemoteBattlePolicy remotePolicy = null;
        if (useRemotePolicy)
        {
            remotePolicy = new RemoteBattlePolicy(remotePolicyPort, rng);
            policy = remotePolicy;
            // Blocks the run until a client connects or the timeout passes; the default 300
            // seconds leaves time to start the external process.
            yield return remotePolicy.WaitForConnection(remotePolicyConnectTimeoutSeconds);
            if (!remotePolicy.IsConnected)
            {
                Debug.LogError("[HeadlessBattleRunner] Aborting run: no AI client connected.");
                remotePolicy.Dispose();
                // This exit only touches frame pacing; the presenter and time scale have not been
                // changed yet.
                Application.targetFrameRate = previousTargetFrameRate;
                QualitySettings.vSyncCount = previousVSync;
                IsDone = true;
                yield break;
            }
        }

        // Headless presentation cuts the animation and banner waits. It is installed once and
        // stays in place for the whole run.
        BattleController.PresenterOverride = new HeadlessBattlePresenter();

        // Make sure the core singletons exist before BattleSceneLoader and BattleController look
        // for them.
        yield return EnsureCoreSingletons();

        // One party object is reused for every battle, so any state a battle leaves on it carries
        // into the next.
        Party party = PartyProgressionSimulator.CreatePartyThroughFloor(
            partyFloor, partySize);

        // Every formation in GameDatabase that has an id.
        List<string> formationIds = GameDatabase.Instance.GetAll<FormationJson>()
            .Select(f => f.id)
            .Where(id => !string.IsNullOrEmpty(id))
            .ToList();
        if (formationIds.Count == 0)
        {
            Debug.LogError("[HeadlessBattleRunner] No formations found in GameDatabase; aborting run.");
            // Clears the presenter installed above so a later normal battle is not run headless.
            BattleController.PresenterOverride = null;
            remotePolicy?.Dispose();
            Application.targetFrameRate = previousTargetFrameRate;
            QualitySettings.vSyncCount = previousVSync;
            IsDone = true;
            yield break;
        }

        for (int i = 0; i < battleCount; i++)
        {
            string formationId = formationIds[rng.Next(formationIds.Count)];
            // The original time scale is passed in so each battle can restore it after speeding
            // up.
            yield return RunOneBattle(i, party, formationId, policy, previousTimeScale);
        }

        BattleController.PresenterOverride = null;

        Time.timeScale = previousTimeScale;
        // Always restore. Leaving the frame-rate cap disabled after a headless run would be an
        // unwelcome, hard-to-notice global side effect.
        Application.targetFrameRate = previousTargetFrameRate;
        QualitySettings.vSyncCount = previousVSync;

        remotePolicy?.Dispose();
        WriteResults();
        ResultSummary = BuildSummary();
        IsDone = true;
    }

    /// <summary>Puts a real ScreenHost, GameDatabase and player-data set into existence before
    /// BattleSceneLoader and BattleController look for them. If there is no ScreenHost, this object
    /// is kept across a load of the "Game" scene, and the method waits for the host to boot and
    /// closes its screens. Then it parks the bootstraps, ensures persistent data, and waits for
    /// the database, the settings and the expedition state.</summary>
    private IEnumerator EnsureCoreSingletons()
    {
        if (!ScreenHost.Exists)
        {
            if (transform.parent == null)
            {
                // DontDestroyOnLoad only works on root objects, so a parented runner marks its
                // root instead.
                DontDestroyOnLoad(gameObject);           // survive the scene switch below
            }
            else
            {
                DontDestroyOnLoad(transform.root.gameObject);
            }
            SceneManager.LoadScene("Game");
            float bootTimeout = Time.realtimeSinceStartup + 10f;
            // If the host never appears within ten real seconds the method carries on, and later
            // steps meet a missing host.
            while (!ScreenHost.Exists && Time.realtimeSinceStartup < bootTimeout)
                yield return null;
            yield return null;                           // let the host finish booting
            ScreenHost.CloseAll();                       // kill the main-menu stack
        }

        // Bootstraps stay parked for the headless run.
        BootstrapSettings.DisableBootstraps = true;
        ScreenHost.EnsurePersistentData();

        // This wait has no timeout, so a missing singleton stalls the run here.
        while (GameDatabase.Instance == null || MasterSettings.Instance == null || ExpeditionState.Instance == null)
            yield return null;
    }

    // One battle, start to finish, via BattleSceneLoader. The party and formation are set on the
    // expedition, the battle is loaded, the policy drives it, and the result is recorded.
    private IEnumerator RunOneBattle(int index, Party party, string formationId, IBattlePolicy policy, float baseTimeScale)
    {
        float battleStartTime = Time.realtimeSinceStartup;
        ExpeditionState.Instance.party = party;
        ExpeditionState.Instance.currentFormation = formationId;

        BattleSceneLoader.LoadBattle(false);
        float bootDeadline = Time.realtimeSinceStartup + 10f;
        // Real time is used for the deadline, so a changed timeScale does not stretch or shorten
        // the ten seconds.
        while (BattleController.Instance == null && Time.realtimeSinceStartup < bootDeadline)
            yield return null;

        if (BattleController.Instance == null)
        {
            Debug.LogError($"[HeadlessBattleRunner] Battle {index}: BattleController never appeared, skipping.");
            // A skipped battle adds no row to Results, so the row count can be lower than
            // battleCount.
            yield break;
        }

        var bc = BattleController.Instance;
        bool resolved = false;
        bool victory = false;
        void OnResolved(bool v) { resolved = true; victory = v; }
        // Subscribed by name so that the same handler can be removed below.
        bc.OnBattleResolved += OnResolved;

        while (!bc.battleInProgress) yield return null;

        // Speed up pacing while the battle runs.
        Time.timeScale = timeScale;

        yield return HeadlessBattlePolicy.DriveUntilBattleEnds(bc, policy, index, formationId, maxTurnsPerBattle);

        // The result may be signalled a little after the drive loop ends, so wait up to 30
        // seconds for it.
        float resolveDeadline = Time.realtimeSinceStartup + 30f;
        while (!resolved && Time.realtimeSinceStartup < resolveDeadline)
            yield return null;

        bc.OnBattleResolved -= OnResolved;

        // Restore the run's time scale. Fall back to 1 if the game was paused.
        Time.timeScale = baseTimeScale > 0f ? baseTimeScale : 1f;

        if (!resolved)
        {
            Debug.LogWarning($"[HeadlessBattleRunner] Battle {index} did not resolve within timeout; recording last known state.");
        }

        var result = new BattleSimResult
        {
            BattleIndex = index,
            Victory = victory,
            FormationId = formationId,
            SurvivingPlayers = bc.GetLivingPlayers().Count,
            PartyHpFraction = ComputePartyHpFraction(bc),
            ElapsedRealSeconds = Time.realtimeSinceStartup - battleStartTime
        };
        Results.Add(result);
        yield return policy.OnBattleEnd(new BattleEndSummary
        {
            BattleIndex = result.BattleIndex,
            Victory = result.Victory,
            FormationId = result.FormationId,
            SurvivingPlayers = result.SurvivingPlayers,
            PartyHpFraction = result.PartyHpFraction
        });

        if (logEachBattle)
        {
            Debug.Log($"[HeadlessBattleRunner] Battle {index}: {(result.Victory ? "WIN" : "LOSS")} vs " +
                      $"{formationId}, {result.SurvivingPlayers} survivors, {result.ElapsedRealSeconds:F2}s real time.");
        }

        // Unloading before the next battle stops the next Instance lookup finding this controller.
        if (BattleSceneLoader.Instance != null) BattleSceneLoader.Instance.UnloadBattle();
        yield return null;
    }

    private static float ComputePartyHpFraction(BattleController bc)
    {
        float maxTotal = 0f, currTotal = 0f;
        foreach (var p in bc.playerUnits)
        {
            maxTotal += p.MaxHP;
            // Negative HP is clamped so overkill damage does not pull the total below zero; for
            // example 50/100 and -20/100 give 0.25.
            currTotal += Mathf.Max(0f, p.CurrHP);
        }
        // A party with no max HP gives 0 instead of dividing by zero.
        return maxTotal > 0f ? currTotal / maxTotal : 0f;
    }

    private void WriteResults()
    {
        string path = string.IsNullOrEmpty(outputPath)
            ? Path.Combine(Application.persistentDataPath, "headless_battle_results.csv")
            : outputPath;

        var sb = new StringBuilder();
        sb.AppendLine("battle,victory,formation,survivors,party_hp_fraction,real_seconds");
        foreach (var r in Results)
        {
            // Fields are not quoted, so a formation id with a comma would shift the columns of its
            // row.
            sb.AppendLine(FormattableString.Invariant($"{r.BattleIndex},{r.Victory},{r.FormationId},{r.SurvivingPlayers},{r.PartyHpFraction:F3},{r.ElapsedRealSeconds:F3}"));
        }

        string dir = System.IO.Path.GetDirectoryName(path);
        // GetDirectoryName is empty for a bare file name, which is written to the working
        // directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, sb.ToString());
    }

    private string BuildSummary()
    {
        int wins = Results.Count(r => r.Victory);
        float avgTime = Results.Count > 0 ? Results.Average(r => r.ElapsedRealSeconds) : 0f;
        float winRate = Results.Count > 0 ? 100f * wins / Results.Count : 0f;
        return $"[HeadlessBattleRunner] {Results.Count} battles: {wins} wins ({winRate:F1}%), " +
               $"avg {avgTime * 1000f:F1}ms real time/battle.";
    }
}

public struct BattleSimResult
{
    public int BattleIndex;
    public bool Victory;
    public string FormationId;
    public int SurvivingPlayers;
    public float PartyHpFraction;
    public float ElapsedRealSeconds;
}

/// <summary>The default policy when <see cref="HeadlessBattleRunner.useRemotePolicy"/>
/// is off: pick both the action and any targets uniformly at random.</summary>
public class RandomBattlePolicy : IBattlePolicy
{
    private readonly System.Random rng;
    public RandomBattlePolicy(System.Random rng) { this.rng = rng; }

    public IEnumerator ChooseAction(IBattleState bc, BattleObservation observation, Action<ActionInstance> submit)
    {
        var unit = bc.currentUnit;
        // A cooldown of zero or less counts as ready; the action's canCast must also allow it, as in
        // the command menu.
        var cooledDown = unit.ActiveActions.Values.Where(a => a.currentCooldown <= 0 && LuaCombatRules.EvaluateCanCast(unit, a)).ToList();
        if (cooledDown.Count == 0)
        {
            // No usable action: submit nothing, and the turn stalls.
            Debug.LogWarning($"[RandomBattlePolicy] {unit.UnitName} has no usable action available; turn will stall.");
            // A null answer makes the driver begin no action, so the same turn asks again and
            // counts toward the turn cap.
            submit(null);
            yield break;
        }
        submit(cooledDown[rng.Next(cooledDown.Count)]);
    }

    public IEnumerator ChooseTarget(IBattleState bc, BattleObservation observation, Action<BattleUnit> submit)
    {
        // Pick from the battle's own target candidates for the current action (remains for Corpse,
        // the dead too for the dead-inclusive rules) that it accepts as valid targets.
        var action = bc.currentAction;
        if (action == null) { submit(null); yield break; }
        var valid = bc.GetTargetCandidates(action)
            .Where(u => bc.IsValidHoverTarget(u, action.Targeting)).ToList();
        // With no valid target, null is submitted and the driver keeps asking while target
        // selection stays open.
        submit(valid.Count > 0 ? valid[rng.Next(valid.Count)] : null);
    }

    public IEnumerator OnBattleEnd(BattleEndSummary summary)
    {
        yield break;
    }
}
