using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Automated end-to-end test host. A scenario is a coroutine that drives the game as a player would:
/// it presses the game's own bindable actions (KeyBindingManager.InjectPress), waits on the engine's
/// clock, takes numbered screenshots, and asserts on observable state.
/// </summary>
public sealed class HarnessHost : MonoBehaviour
{
    const string ProductSuffix = "Harness"; // keeps its own save slots away from the real game's

    HarnessContext context;
    string scenarioName;
    float timeout = 300f;
    bool finished;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        string[] args = Environment.GetCommandLineArgs();
        string scenario = ArgValue(args, "-rjHarness");
        if (scenario == null) return;

        if (!Application.productName.EndsWith(ProductSuffix, StringComparison.Ordinal))
        {
            // Never run against the real game's saves: a product named like the shipping one
            // would write straight into the player's slots.
            Debug.LogError($"[Harness] Refusing to run in '{Application.productName}': only a build whose product name ends in '{ProductSuffix}' keeps its saves apart from the real game's.");
            // Exit code 3 tells this refusal apart from a failed scenario (1) and a pass (0).
            Application.Quit(3);
            return;
        }

        // Silence all audio once, up front.
        AudioListener.volume = 0f;
        MusicPlayer.Silenced = true;

        GameObject host = new GameObject("HarnessHost");
        DontDestroyOnLoad(host);

        HarnessHost self = host.AddComponent<HarnessHost>();
        self.scenarioName = scenario;
        // A missing, unparsable, zero or negative value keeps the 300-second default.
        if (float.TryParse(ArgValue(args, "-rjHarnessTimeout"), out float seconds) && seconds > 0) self.timeout = seconds;

        string outDir = ArgValue(args, "-rjHarnessOut");
        if (string.IsNullOrEmpty(outDir)) outDir = Path.Combine(Application.persistentDataPath, "harness");
        self.context = new HarnessContext(outDir);

        // A private saves directory on demand (-rjDataDir), so concurrent runs share neither the
        // real game's slots nor each other's saves.
        string dataDir = ArgValue(args, "-rjDataDir");
        if (!string.IsNullOrEmpty(dataDir))
        {
            Directory.CreateDirectory(dataDir);
            // Both save services point at the same directory, which must exist before either
            // writes.
            RunSaveService.DirectoryOverride = dataDir;
            ProfileService.DirectoryOverride = dataDir;
        }
    }

    static string ArgValue(string[] args, string name)
    {
        // Stops one short of the end so args[i + 1] always exists; a flag given last with no value
        // reads as absent.
        for (int i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }

    void Awake()
    {
        Application.runInBackground = true;
        Application.targetFrameRate = 60;
        Application.logMessageReceived += OnLog;
    }

    void OnDestroy()
    {
        Application.logMessageReceived -= OnLog;
    }

    void Start()
    {
        context.Log($"Scenario '{scenarioName}' in {Application.productName} {Application.version}, " +
                    $"batch mode {Application.isBatchMode}, screen {Screen.width}x{Screen.height}, " +
                    $"audio volume {AudioListener.volume}, music silenced {MusicPlayer.Silenced}");

        if (!HarnessScenarios.All.TryGetValue(scenarioName, out Func<HarnessContext, IEnumerator> scenario))
        {
            context.Check(false, "scenario exists", $"no scenario '{scenarioName}'; known: {string.Join(", ", HarnessScenarios.All.Keys)}");
            Finish();
            return;
        }

        // Scenarios outside the hd2d set pin the battle camera's zoom at 1; hd2d ones keep the game's own.
        Hd2dBattleLook.ZoomOverride = scenarioName.StartsWith("hd2d") ? (float?)null : 1f;

        StartCoroutine(Drive(scenario(context)));
    }

    public static event Action Updating;

    void Update()
    {
        // The watchdog measures from application start, not from Start, so startup time counts
        // against the timeout. Once finished it stops checking.
        if (!finished && Time.realtimeSinceStartup > timeout)
        {
            context.Check(false, "finished before the watchdog", $"still running after {timeout:0}s");
            Finish();
        }
        // Raised every frame, including after the run finished, until Quit takes effect.
        Updating?.Invoke();
    }

    /// <summary>
    /// When set, a batch-mode run no longer forces a canvas rebuild at the end of every frame.
    /// </summary>
    public static bool SkipCanvasRebuild;

    void LateUpdate()
    {
        // Only in batch mode; interactive runs leave canvas updates to the engine.
        if (Application.isBatchMode && !SkipCanvasRebuild) Canvas.ForceUpdateCanvases();
    }

    void OnLog(string message, string stackTrace, LogType type)
    {
        // Log lines that arrive before Boot assigns the context are dropped, not queued.
        if (context == null) return; // this delegate is registered in Awake, before the context exists

        if (type == LogType.Exception) context.RecordException(message, stackTrace);
        else if (type == LogType.Error || type == LogType.Assert) context.RecordError(message);
    }

    IEnumerator Drive(IEnumerator root)
    {
        Stack<IEnumerator> stack = new Stack<IEnumerator>();
        stack.Push(root);
        // Flattens nested coroutines on one stack: a yielded IEnumerator is run to completion here
        // before its parent resumes, so a scenario can yield helper waits directly. Any other
        // yielded value (null, WaitForSecondsRealtime) goes through to Unity unchanged.
        while (stack.Count > 0 && !finished)
        {
            IEnumerator top = stack.Peek();
            bool advanced;
            // A throw ends the whole scenario, not just the nested step; the failure is recorded
            // and Finish still runs below.
            try { advanced = top.MoveNext(); }
            catch (Exception e) { context.Check(false, "scenario ran without throwing", e.ToString()); break; }

            if (!advanced) { stack.Pop(); continue; }
            if (top.Current is IEnumerator nested) stack.Push(nested);
            else yield return top.Current;
        }
        Finish();
    }

    void Finish()
    {
        // Finish can be reached from the watchdog, the driver and a missing scenario; this guard
        // keeps results written and Quit called only once.
        if (finished) return;
        finished = true;

        // A PASS means nothing if the game logged an exception while it ran.
        int exceptions = context.Exceptions.Count;
        // Only the first recorded exception goes into the step detail; the full list is written to
        // the results file.
        context.Check(exceptions == 0, "no exceptions logged", exceptions == 0 ? null : context.Exceptions[0]);

        context.WriteResults(scenarioName);
        Debug.Log($"[Harness] {(context.Passed ? "PASSED" : "FAILED")} - results in {context.OutDir}");
        Application.Quit(context.Passed ? 0 : 1);
    }
}

/// <summary>Utilities a scenario drives the game through.</summary>
public sealed class HarnessContext
{
    // The cap bounds a runaway loop's memory and the results file's size.
    const int MaxRecordedLogs = 50;

    public string OutDir { get; }
    public List<StepResult> Steps { get; } = new List<StepResult>();
    public List<string> Screenshots { get; } = new List<string>();
    public List<string> Errors { get; } = new List<string>();
    public List<string> Exceptions { get; } = new List<string>();
    public List<string> Notes { get; } = new List<string>();
    public bool Passed { get; private set; } = true;

    public HarnessContext(string outDir)
    {
        OutDir = outDir;
        Directory.CreateDirectory(outDir);
    }

    public void Log(string message)
    {
        Notes.Add($"[{Time.realtimeSinceStartup:0.0}s] {message}");
        Debug.Log($"[Harness] {message}");
    }

    public bool Check(bool condition, string name, string detail = null)
    {
        Steps.Add(new StepResult { name = name, passed = condition, detail = detail, time = Time.realtimeSinceStartup });
        Debug.Log($"[Harness] {(condition ? "ok  " : "FAIL")} {name}{(detail != null ? " - " + detail : string.Empty)}");
        if (!condition) Passed = false;
        return condition;
    }

    // Scenarios spell the same switches several ways: failOnTimeout, require, passIf and critical
    // say whether a timeout fails (as required does); hard, failFatal, fatalOnTimeout, failHard and
    // throwOnFail also stop the scenario there; passOnTimeout lets a timeout pass; quiet (and
    // live: false) records no step when the condition comes true; log notes how long it took;
    // description names the wait when no name is given.
    public IEnumerator WaitUntil(Func<bool> condition, float timeoutSeconds, string name = null, bool required = true,
        bool? failOnTimeout = null, bool? require = null, bool? passIf = null, bool? critical = null,
        bool hard = false, bool failFatal = false, bool fatalOnTimeout = false, bool failHard = false,
        bool throwOnFail = false, bool passOnTimeout = false, bool quiet = false, bool live = true, bool log = false,
        string description = null)
    {
        name ??= description;
        required = !passOnTimeout && (failOnTimeout ?? require ?? passIf ?? critical ?? required);
        bool stop = hard || failFatal || fatalOnTimeout || failHard || throwOnFail;
        float started = Time.realtimeSinceStartup;
        float deadline = started + timeoutSeconds;
        // A condition that throws counts as not yet true, so a wait on an object that does not
        // exist yet keeps polling until its deadline.
        while (!SafeEval(condition))
        {
            if (Time.realtimeSinceStartup > deadline)
            {
                // A timed-out required wait fails the run but still returns, so the scenario goes
                // on with its next steps.
                if (required) Check(false, name, $"timed out after {timeoutSeconds:0.#}s");
                else Log($"optional wait timed out: {name}");
                // A stopping wait ends the scenario here: the driver records the throw and finishes.
                if (required && stop) throw new TimeoutException($"{name}: timed out after {timeoutSeconds:0.#}s");
                yield break;
            }
            yield return null;
        }
        if (log) Log($"{name}: after {Time.realtimeSinceStartup - started:0.##}s");
        if (required && !quiet && live) Check(true, name);
    }

    /// <summary>The same wait, for scenarios that name its time limit timeout:.</summary>
    public IEnumerator WaitUntil(Func<bool> condition, double timeout, string name, bool quiet = false, bool failHard = false)
        => WaitUntil(condition, (float)timeout, name, quiet: quiet, failHard: failHard);

    static bool SafeEval(Func<bool> condition)
    {
        try { return condition(); }
        catch (Exception) { return false; }
    }

    /// <summary>A real wait, on the engine's real-time clock.</summary>
    public IEnumerator Wait(float seconds)
    {
        yield return new WaitForSecondsRealtime(seconds);
    }

    /// <summary>Waits a fixed number of frames for state changes to propagate to observers.</summary>
    public IEnumerator Frames(int count)
    {
        for (int i = 0; i < count; i++) yield return null;
    }

    /// <summary>A discrete press of a gameplay action, as if its bound key came down.</summary>
    // frames, followFrames, retries and repeats are the names scenarios give the settle frames.
    public IEnumerator Press(KeyBindingManager.GameAction action, int settleFrames = 3,
        int? frames = null, int? followFrames = null, int? retries = null, int? repeats = null)
    {
        KeyBindingManager.Instance?.InjectPress(action);
        // One frame for the injected press to be read, plus the settle frames; the default of 3
        // waits 4 frames.
        yield return Frames(1 + (frames ?? followFrames ?? retries ?? repeats ?? settleFrames));
    }

    /// <summary>
    /// Holds a gameplay action down for the given time, then releases it and lets two frames pass.
    /// </summary>
    public IEnumerator Hold(KeyBindingManager.GameAction action, float seconds)
    {
        // With no KeyBindingManager instance the press and release are skipped silently, but the
        // wait still happens.
        KeyBindingManager.Instance?.InjectHold(action, true);
        yield return Wait(seconds);
        KeyBindingManager.Instance?.InjectHold(action, false);
        yield return Frames(2);
    }

    /// <summary>Captures the current frame to the run's output directory.</summary>
    public IEnumerator Screenshot(string name)
    {
        // Let a frame of the current state render before capturing it.
        yield return null;

        // Numbering uses successful captures only, so after a failed capture the next file reuses
        // that number; with 9 captures taken the next file is "10_name.png".
        string file = $"{(Screenshots.Count + 1):00}_{name}.png";
        string error = HarnessCapture.Capture(Path.Combine(OutDir, file));
        if (error == null) Screenshots.Add(file);
        else Log($"screenshot {file} failed: {error}");
        // The text audit runs even when the capture failed.
        HarnessTextAudit.Append(OutDir, file);
        if (error == null && HarnessLayoutDump.Enabled) yield return HarnessLayoutDump.Dump(this, OutDir, file);
    }

    /// <summary>The game's database, as the scenarios read it: stood up with the other persistent
    /// singletons when a scenario reads it before anything has loaded it.</summary>
    public GameDatabase Database
    {
        get
        {
            if (GameDatabase.Instance == null) ScreenHost.EnsurePersistentData();
            return GameDatabase.Instance;
        }
    }

    public void RecordError(string message)
    {
        // The cap counts entries kept, so with 50 stored every later error is dropped, not the
        // oldest.
        if (Errors.Count < MaxRecordedLogs) Errors.Add(message);
    }

    public void RecordException(string message, string stackTrace)
    {
        if (Exceptions.Count < MaxRecordedLogs) Exceptions.Add(message + "\n" + stackTrace);
    }

    public void WriteResults(string scenario)
    {
        var payload = new
        {
            scenario,
            passed = Passed,
            product = Application.productName,
            version = Application.version,
            screen = $"{Screen.width}x{Screen.height}",
            steps = Steps,
            screenshots = Screenshots,
            notes = Notes,
            exceptions = Exceptions,
            errors = Errors,
        };
        // Overwrites results.json from any earlier run in the same output directory.
        File.WriteAllText(Path.Combine(OutDir, "results.json"), JsonConvert.SerializeObject(payload, Formatting.Indented));
    }

    public sealed class StepResult
    {
        public string name;
        public bool passed;
        public string detail;
        public float time;
    }
}
