using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Profiling;

// One agent session: the queue of bridge commands, watching the UI, building decisions and executing them. A decision is
// built only when its phase is ready and its signature has held still for a few frames, so an observation never shows a
// panel that is still filling in. Every option of a decision carries a key and a fingerprint of its effect.
//
// Every UI panel is a phase (sets of options at a decision, an optional timed action) defined in phases/, tried in the order
// listed below. See PROTOCOL.md for the commands and the JSON format.
public sealed class AgentSession : IDisposable
{
    // Frames a ready phase's fingerprint must hold still for before its decision is taken.
    private const int StableFrames = 3;

    private const int MoveOnFrames = 3;

    // Default seconds the game may spend before the next real decision. Long enough to ride out dissolve-and-fade
    // scene changes and short survey cutscenes; a decision that comes up resolves immediately.
    private const float DefaultSettleSeconds = 180f;

    private readonly AgentHost host;
    private readonly List<AgentPhase> phases;
    private readonly AgentTrace trace;

    private AgentDecision current;
    private string currentSignature;
    private int nextDecisionId = 1;

    // Whether this session drives the core minus the engine: no window, no picture, no input -- the run advanced by the
    // code instead of played. The same phases serve, plus the ones only a session without a screen needs.
    public bool Headless { get; }

    public AgentSession(AgentHost host, string outDir, bool headless = false)
    {
        this.host = host;
        Headless = headless;
        trace = new AgentTrace(outDir);
        // Headless phases are probed in this order, with run-over first, so an ended run is
        // reported before anything still on screen.
        if (headless)
        {
            phases = new List<AgentPhase>
            {
                new HeadlessRunOverPhase(trace),
                new HeadlessVictoryPhase(),
                new HeadlessRewardsPhase(),
                new AgentBattleTargetPhase(),
                new AgentBattleActionPhase(),
                new HeadlessIdlePhase(),
                new HeadlessFieldSessionPhase(),
                new HeadlessEventPhase(),
                new HeadlessShopPhase(),
                new HeadlessRecruitPhase(),
                new HeadlessMapPhase(),
                new HeadlessUnsupportedPhase(),
            };
            return;
        }
        // The run-over phase is listed before the others, so an ended run takes priority over any
        // panel still showing.
        phases = new List<AgentPhase>
        {
            new AgentRunOverPhase(trace, null),
            new AgentAutoPhase(),
            new AgentRewardsPhase(),
            new AgentFieldSessionPhase(),
            new AgentEventPhase(),
            new AgentShopPhase(),
            new AgentRecruitPhase(),
            new AgentBattleTargetPhase(),
            new AgentBattleActionPhase(),
            new AgentMapPhase(),
            new AgentTitlePhase(),
        };
    }

    // Whether information the game keeps to itself is computed. It draws on the game's pseudorandom numbers, so the
    // client turns it on with configure. Off by default.
    public static bool Estimates { get; private set; }

    // Called once per game frame from the host's Update, after everything else in the frame.
    public void Tick() => trace.Tick();

    /// <summary>
    /// A bare error reply carries no decision; DecisionReply is used where the decision should go
    /// along with the error.
    /// </summary>
    public static string ErrorReply(string error) =>
        JsonConvert.SerializeObject(new JObject { ["ok"] = false, ["error"] = error });

    public IEnumerator Handle(string line, Action<string> reply)
    {
        JObject request;
        try
        {
            request = JObject.Parse(line);
        }
        catch (Exception e)
        {
            reply(ErrorReply("bad JSON: " + e.Message));
            yield break;
        }

        // A request without "cmd" is treated as observe.
        string cmd = (string)request["cmd"] ?? "observe";
        // Only a JSON number counts as a timeout, and it is raised to at least one second; a
        // string, null or missing value falls back to DefaultSettleSeconds. For example, 0.2
        // becomes 1 and 30 stays 30.
        float timeout = request["timeout"]?.Type == JTokenType.Integer || request["timeout"]?.Type == JTokenType.Float ? Mathf.Max(1f, (float)request["timeout"]) : DefaultSettleSeconds;
        switch (cmd)
        {
            case "observe":
                yield return Settle(timeout);
                reply(DecisionReply(null));
                break;
            case "act":
                yield return Act(request, timeout, reply);
                break;
            case "command":
                yield return Command(request, timeout, reply);
                break;
            case "new_run":
                yield return NewRun(request, timeout, reply);
                break;
            case "lookahead":
                yield return Lookahead(request, timeout, reply);
                break;
            case "status":
                reply(StatusReply());
                break;
            case "collect":
                // Reclaim what nothing references any longer, so a client can ask for it between decisions; the reply
                // says how much memory is live afterwards.
                System.GC.Collect();
                // The second collection reclaims objects that were only kept alive for their
                // finalizers.
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect();
                reply(new JObject { ["ok"] = true, ["memory"] = MemoryJson() }.ToString(Formatting.None));
                break;
            case "configure":
                // The game draws on pseudorandom numbers behind information it keeps to itself, so computing those
                // values takes extra draws and would change the run; this decides whether the client asks for them.
                if (request["estimates"]?.Type == JTokenType.Boolean)
                {
                    // Only a JSON boolean changes the setting. Any other value leaves Estimates as
                    // it was, and the reply reports it either way.
                    Estimates = (bool)request["estimates"];
                }
                // A new run can differ from the last in what its decisions hold, so nothing seen before is taken to still
                // match: the next observation is answered in full.
                current = null;
                AgentFingerprints.EnsureComputed();
                reply(JsonConvert.SerializeObject(new JObject { ["ok"] = true, ["estimates"] = Estimates, ["build"] = Application.version, ["content"] = AgentFingerprints.Content, ["systems"] = AgentFingerprints.Systems }));
                break;
            case "quit":
                reply(JsonConvert.SerializeObject(new JObject { ["ok"] = true }));
                yield return null; // let the reply line flush to the client
                Application.Quit(0);
                break;
            default:
                reply(ErrorReply("unknown cmd '" + cmd + "'; known: observe, act, command, lookahead, new_run, configure, status, quit"));
                break;
        }
    }

    private IEnumerator Act(JObject request, float settleSeconds, Action<string> reply)
    {
        yield return Settle(settleSeconds);

        List<string> choices = new List<string>();
        if (request["options"] is JArray options)
        {
            // Each entry is converted with ToString, so a number option like 2 is looked up as
            // "2".
            choices.AddRange(options.Select(t => t.ToString()));
        }
        else if (request["option"] != null)
        {
            choices.Add(request["option"].ToString());
        }
        if (choices.Count == 0)
        {
            reply(DecisionReply("act needs \"option\" (or \"options\")"));
            yield break;
        }

        int? wantedDecision = request["decision"]?.Type == JTokenType.Integer ? (int)request["decision"] : (int?)null;
        // The id is only checked against a decision that exists. With no current decision, the
        // loop below answers instead.
        if (wantedDecision.HasValue && current != null && wantedDecision.Value != current.Id)
        {
            reply(DecisionReply($"stale choice: decision {wantedDecision} is gone, this is decision {current.Id}"));
            yield break;
        }

        // Several choices are executed one after another: each is looked up in the decision that came up after the one
        // before it, with the same args.
        string message = null;
        long requestStart = AgentTiming.Now;
        int requestFrame = Time.frameCount;
        // The whole request is booked to the phase of the decision it started at, even when a
        // batch moves through several phases.
        AgentTiming.Phase acted = AgentTiming.For(current?.Phase);
        for (int i = 0; i < choices.Count; i++)
        {
            // A stuck decision has no options, so a batch ends there with the messages collected
            // so far.
            if (current == null || current.Phase == "stuck")
            {
                reply(DecisionReply("nothing to choose right now", message));
                yield break;
            }
            AgentOption option = current.Find(choices[i]);
            if (option == null)
            {
                reply(DecisionReply("no option '" + choices[i] + "' at this " + current.Phase + " decision", message));
                yield break;
            }
            if (option.Disabled)
            {
                reply(DecisionReply("option " + option.Id + " (" + option.Label + ") is unavailable: " + option.Reason, message));
                yield break;
            }

            // What the client's answer chose, and how long the game then spends executing it.
            AgentApplyResult result = new AgentApplyResult(request["args"] as JObject);
            trace.Choice(current, option, request["args"] as JObject);
            long applyStart = AgentTiming.Now;
            int applyFrame = Time.frameCount;
            yield return option.Apply(result);
            // Apply time is booked to the phase of current as it stands after Apply. current is
            // only cleared further down, so this is the decision the option came from, unless
            // Apply itself replaced it.
            AgentTiming.Phase applied = AgentTiming.For(current?.Phase);
            applied.ApplyMs += AgentTiming.Ms(AgentTiming.Now - applyStart);
            applied.ApplyFrames += Time.frameCount - applyFrame;

            if (result.Message != null)
            {
                // Messages from every step of a batch are joined with spaces in the order they
                // came.
                message = message == null ? result.Message : message + " " + result.Message;
            }
            // The chosen action was taken but couldn't finish; what else in the batch would be spent on an undone action.
            if (result.Failed)
            {
                yield return Settle(settleSeconds);
                reply(DecisionReply(result.Error, message));
                yield break;
            }
            // The loop waits up to StableFrames frames for the chosen screen to stop matching the
            // old decision. Without this wait, Settle could meet the old screen again and rebuild
            // the same choice.
            for (int frame = 0; frame < StableFrames && StillCurrent(); frame++)
            {
                yield return null;
            }
            // Clearing current forces Settle to probe afresh instead of keeping the decision that
            // was just used.
            current = null;
            yield return Settle(settleSeconds);
        }
        string answer = DecisionReply(null, message);
        acted.Answered++;
        acted.RequestMs += AgentTiming.Ms(AgentTiming.Now - requestStart);
        acted.RequestFrames += Time.frameCount - requestFrame;
        reply(answer);
    }

    // A command: an action performed at the current decision without choosing one of its options. When it changed
    // nothing or failed, the same decision comes back marked unchanged.
    private IEnumerator Command(JObject request, float settleSeconds, Action<string> reply)
    {
        yield return Settle(settleSeconds);
        string name = (string)request["name"];
        if (current?.RunCommand == null)
        {
            reply(DecisionReply("no commands at this " + (current?.Phase ?? "unknown") + " decision"));
            yield break;
        }
        if (string.IsNullOrEmpty(name))
        {
            reply(DecisionReply("command needs \"name\""));
            yield break;
        }
        AgentApplyResult result = new AgentApplyResult(request["args"] as JObject);
        trace.Command(current, name, result.Args);
        yield return current.RunCommand(name, result);
        // A command that changed nothing or failed leaves current as it is, with no further
        // settling. The reply shows the same decision marked unchanged.
        if (result.ChangedNothing || result.Failed)
        {
            reply(DecisionReply(result.Error, result.Message, true));
            yield break;
        }
        current = null;
        yield return Settle(settleSeconds);
        reply(DecisionReply(result.Error, result.Message));
    }

    // A speculative evaluation of the live battle: `decision` is the battle decision the client is choosing for (stale
    // answers get a message, as for act), and `plan` is what to play first; see AgentLookahead.
    private IEnumerator Lookahead(JObject request, float settleSeconds, Action<string> reply)
    {
        yield return Settle(settleSeconds);
        int? wantedDecision = request["decision"]?.Type == JTokenType.Integer ? (int)request["decision"] : (int?)null;
        if (current == null || current.Phase != "battle")
        {
            reply(ErrorReply("lookahead needs a battle decision (a party member choosing an action); this is " + (current?.Phase ?? "nothing")));
            yield break;
        }
        if (wantedDecision.HasValue && wantedDecision.Value != current.Id)
        {
            reply(ErrorReply($"stale lookahead: decision {wantedDecision} is gone, this is decision {current.Id}"));
            yield break;
        }
        JObject result = null;
        yield return AgentLookahead.Run(current, request, r => result = r);
        // AgentLookahead.Run is expected to have handed back a result by the time it finishes. The
        // id is stamped on after the run.
        result["decision"] = current.Id;
        // The evaluation is recorded against the decision it was made for.
        trace.Lookahead(current, result);
        reply(result.ToString(Formatting.None));
    }

    private IEnumerator NewRun(JObject request, float settleSeconds, Action<string> reply)
    {
        string seed = (string)request["seed"];
        // A missing ascension, or one that is not an integer, means 0. The seed is passed through
        // even when it is null.
        int ascension = request["ascension"]?.Type == JTokenType.Integer ? (int)request["ascension"] : 0;
        long started = AgentTiming.Now;
        int startFrame = Time.frameCount;
        // A headless session starts its run through the headless idle phase; otherwise the run is
        // started through the visible game.
        yield return Headless ? HeadlessIdlePhase.StartRun(seed, ascension) : AgentRunControl.StartRun(seed, ascension);
        AgentTiming.NoteWait("new_run: starting the run", AgentTiming.Ms(AgentTiming.Now - started), Time.frameCount - startFrame);
        // The old decision belongs to the previous run, so it is dropped before waiting for the
        // first decision of the new one.
        current = null;
        yield return Settle(settleSeconds);
        reply(DecisionReply(null, null));
    }

    // Waits until something to decide with is on screen (held still over a few frames), advancing automatic phases on the
    // way, or until the settle timeout passes. While nothing is ready the client is inside an animation or load, so this is
    // how an observation comes to show the game rather than the animation before it.
    private IEnumerator Settle(float seconds)
    {
        // StillCurrent compares against the signature stored when current was built. A matching
        // screen returns without waiting a frame.
        if (current != null && StillCurrent())
        {
            yield break; // nothing has come up since the last decision: keep it (`current` is still right)
        }
        // Real time since startup is used, so a changed Time.timeScale does not stretch or shorten
        // the timeout.
        float end = Time.realtimeSinceStartup + seconds;
        long started = AgentTiming.Now;
        long ticks = 0;
        int startFrame = Time.frameCount;
        string answeredBy = null;
        int quietFrames = 0;
        WaitRecord wait = new WaitRecord { waitingOn = null, waitStart = 0, waitFrame = 0 };
        while (Time.realtimeSinceStartup < end)
        {
            EndWait(ref wait);
            wait.waitStart = AgentTiming.Now;
            wait.waitFrame = Time.frameCount;
            // A battle between decisions is simulated without its picture; the live turn comes back to watching as soon
            // as one is ready.
            ticks += BattleSim.PumpUntilQuiet(100000);

            AgentPhase readyPhase = null, autoPhase = null, busyPhase = null;
            // Order decides everything here: the first phase whose probe is not Inactive is the
            // one on screen, and later phases are never asked. A probe that throws is skipped as
            // if inactive, so one broken phase does not hide the rest.
            foreach (AgentPhase phase in phases)
            {
                AgentPhase.State state;
                try
                {
                    state = phase.Probe();
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[Agent] {phase.Name} probe threw: {e.Message}");
                    continue;
                }
                if (state == AgentPhase.State.Inactive)
                {
                    continue;
                }
                busyPhase = phase;
                if (state == AgentPhase.State.Ready)
                {
                    readyPhase = phase;
                    break;
                }
                if (state == AgentPhase.State.Auto)
                {
                    autoPhase = phase;
                    break;
                }
                // Busy stops the search without choosing anything. The loop waits a frame and
                // probes again from the top.
                break; // Busy: this is the phase on screen and it isn't deciding yet
            }

            if (autoPhase != null)
            {
                wait.waitingOn = autoPhase.Name + ": " + autoPhase.Waiting;
                quietFrames = 0;
                answeredBy = null;
                // An automatic phase clears the stability count, so the screen it leads to must
                // hold still for the full count on its own.
                yield return autoPhase.Advance();
                continue;
            }

            if (readyPhase != null)
            {
                // The phase name is part of the signature, so two phases that report the same
                // Signature text never count as the same screen.
                string signature = readyPhase.Name + "|" + readyPhase.Signature;
                // A phase must report the same signature on consecutive loop passes to count as
                // still. Over three passes with an unchanged signature, quietFrames runs 1, 2, 3,
                // and the decision is built on the third. Any change in the signature resets it to
                // 1.
                quietFrames = signature == answeredBy ? quietFrames + 1 : 1;
                answeredBy = signature;
                // A phase with nothing to wait for (IFramelessPhase) is done the moment it is ready; so is a battle turn
                // once the simulated battle has gone quiet.
                bool decided = readyPhase is IFramelessPhase || (BattleSim.Active && BattleSim.Quiet
                    && (readyPhase is AgentBattleActionPhase || readyPhase is AgentBattleTargetPhase));
                if (quietFrames >= StableFrames || decided)
                {
                    wait.waitingOn = readyPhase.Name + ": ready";
                    EndWait(ref wait);
                    AgentTiming.Phase phase = AgentTiming.For(readyPhase.Name);
                    phase.SettleMs += AgentTiming.Ms(AgentTiming.Now - started);
                    phase.SettleFrames += Time.frameCount - startFrame;
                    phase.SimTicks += ticks;
                    current = BuildDecision(readyPhase, signature);
                    yield break;
                }
                wait.waitingOn = readyPhase.Name + ": holding still";
            }
            else
            {
                wait.waitingOn = busyPhase != null ? busyPhase.Name + ": " + busyPhase.Waiting : "nothing on screen (" + ScreenHost.Describe() + ")";
                quietFrames = 0;
                answeredBy = null;

                // Some closeups aren't decisions; a headless battle's dialogue lines are closed here so the round goes on.
                if (HeadlessBattleHud.Instance != null && HeadlessBattleHud.Instance.CloseLines()) { continue; }
            }
            yield return null;
        }

        EndWait(ref wait);
        // When the timeout runs out, a stuck decision takes the place of the current one, so every
        // Settle leaves something in current.
        current = Stuck(seconds);
    }

    // What a wait is held up by and since when: the waits a decision's timing is made of, each recorded once it ends.
    private struct WaitRecord
    {
        public string waitingOn;
        public long waitStart;
        public int waitFrame;
    }

    private static void EndWait(ref WaitRecord wait)
    {
        if (wait.waitingOn != null)
        {
            AgentTiming.NoteWait(wait.waitingOn, AgentTiming.Ms(AgentTiming.Now - wait.waitStart), Time.frameCount - wait.waitFrame);
        }
        wait.waitingOn = null;
    }

    private bool StillCurrent()
    {
        foreach (AgentPhase phase in phases)
        {
            AgentPhase.State state = phase.Probe();
            if (state == AgentPhase.State.Inactive)
            {
                continue;
            }
            return state == AgentPhase.State.Ready && phase.Name + "|" + phase.Signature == currentSignature;
        }
        return false;
    }

    private AgentDecision BuildDecision(AgentPhase phase, string signature)
    {
        // Ids come from one counter shared by built and stuck decisions, so every decision of the
        // session has a new, increasing id.
        AgentDecision decision = new AgentDecision { Id = nextDecisionId++, Phase = phase.Name };
        AgentTiming.Phase stats = AgentTiming.For(phase.Name);
        stats.Built++;
        // The estimate counter is reset here so the time booked below covers only the estimates
        // made by this Build.
        AgentTiming.EstimateTicks = 0;
        long built = AgentTiming.Now;
        phase.Build(decision);
        long ready = AgentTiming.Now;
        stats.BuildMs += AgentTiming.Ms(ready - built);
        stats.EstimatesMs += AgentTiming.Ms(AgentTiming.EstimateTicks);
        foreach (AgentOption o in decision.Options)
        {
            // A phase may set its own key or fingerprint; only the ones it leaves null are
            // derived.
            o.Key ??= AgentKeys.For(decision, o);
            o.Fp ??= AgentFingerprints.ForKey(o.Key);
        }
        // Log lines written since the last drain go with this decision and are removed from the
        // log. An empty log leaves Log unset.
        List<string> log = AgentLog.Drain();
        if (log.Count > 0)
        {
            decision.Log = log;
        }
        long keyed = AgentTiming.Now;
        stats.KeysMs += AgentTiming.Ms(keyed - ready);
        decision.Render();
        long rendered = AgentTiming.Now;
        stats.RenderMs += AgentTiming.Ms(rendered - keyed);
        // The signature is stored only after the decision is complete. StillCurrent compares
        // against it.
        currentSignature = signature;
        trace.Decision(decision);
        stats.TraceMs += AgentTiming.Ms(AgentTiming.Now - rendered);
        return decision;
    }

    private AgentDecision Stuck(float seconds)
    {
        AgentDecision decision = new AgentDecision
        {
            Id = nextDecisionId++,
            Phase = "stuck",
            Prompt = $"No decision came up within {seconds:0}s. Send observe to keep waiting, or new_run to start over.",
        };
        // What was on screen when it gave up, so a stall explains itself without grabbing a screenshot.
        decision.Body.Append(AgentDiagnostics.Describe());
        List<string> log = AgentLog.Drain();
        if (log.Count > 0)
        {
            decision.Log = log;
        }
        decision.Render();
        // With no signature, StillCurrent can never match a stuck decision, so the next Settle
        // always waits again.
        currentSignature = null;
        trace.Decision(decision);
        return decision;
    }

    // Every observation reply carries "obs" (the decision) and "message" (what the game wrote); "unchanged" marks a
    // decision that is the same as last time.
    private string DecisionReply(string error, string message = null, bool unchanged = false)
    {
        // ok is false exactly when an error is given; the message and the decision still go along
        // with it.
        JObject reply = new JObject { ["ok"] = error == null };
        if (unchanged)
        {
            reply["unchanged"] = true;
        }
        if (error != null)
        {
            reply["error"] = error;
        }
        if (message != null)
        {
            reply["message"] = message;
        }
        long encodeStart = AgentTiming.Now;
        if (current != null)
        {
            reply["obs"] = JObject.FromObject(current);
        }
        string json = reply.ToString(Formatting.None);
        if (current != null)
        {
            AgentTiming.Phase stats = AgentTiming.For(current.Phase);
            stats.ReplyMs += AgentTiming.Ms(AgentTiming.Now - encodeStart);
            // The length of the string is counted in characters, which is not the same as encoded
            // bytes.
            stats.ReplyBytes += json.Length;
        }
        return json;
    }

    // The game's whole state, for a harness polling it while things run without observations (autobattle).
    private string StatusReply()
    {
        var active = phases.Select(p =>
        {
            try
            {
                return new { Phase = p.Name, State = p.Probe().ToString() };
            }
            catch (Exception e)
            {
                return new { Phase = p.Name, State = "error: " + e.Message };
            }
        }).Where(p => p.State != AgentPhase.State.Inactive.ToString());

        // The engine's game clock against the rate the run was told to play at, which can be many times its own, and
        // whether delays were skipped.
        return new JObject
        {
            ["ok"] = true,
            ["frame"] = Time.frameCount,
            ["timeScale"] = Time.timeScale,
            ["instant"] = Wait.Instant,
            ["headless"] = Headless,
            ["deltaTime"] = Time.deltaTime,
            ["unscaledDeltaTime"] = Time.unscaledDeltaTime,
            ["unscaledTime"] = Time.unscaledTime,
            ["realtime"] = Time.realtimeSinceStartup,
            ["decision"] = current?.Id,
            ["phase"] = current?.Phase,
            ["active"] = JArray.FromObject(active),
            ["outDir"] = host?.OutDir,
            ["timing"] = AgentTiming.ToJson(),
            ["memory"] = MemoryJson(),
        }.ToString(Formatting.None);
    }

    private static JObject MemoryJson()
    {
        // Values are in mebibytes rounded to one decimal place. For example, 1572864 bytes is
        // reported as 1.5.
        const double mb = 1024.0 * 1024.0;
        return new JObject
        {
            ["managedUsedMB"] = Math.Round(Profiler.GetMonoUsedSizeLong() / mb, 1),
            ["managedHeapMB"] = Math.Round(Profiler.GetMonoHeapSizeLong() / mb, 1),
            ["gcTotalMB"] = Math.Round(System.GC.GetTotalMemory(false) / mb, 1),
            ["unityAllocatedMB"] = Math.Round(Profiler.GetTotalAllocatedMemoryLong() / mb, 1),
            ["unityReservedMB"] = Math.Round(Profiler.GetTotalReservedMemoryLong() / mb, 1),
            ["incrementalGC"] = UnityEngine.Scripting.GarbageCollector.isIncremental,
            ["collections"] = System.GC.CollectionCount(0),
            ["luaScripts"] = LuaMainStacks.Scripts,
            ["luaLeftSlots"] = LuaMainStacks.LeftSlots,
            ["luaLeftTimes"] = LuaMainStacks.LeftTimes,
        };
    }

    public void Dispose()
    {
        trace.Dispose();
    }
}
