/*
 * Plays whole game runs through an agent session, sending the same JSON commands an outside agent
 * would send: configure once, then new_run and act in turn. Each act picks an enabled option from
 * the latest observation. The phase and option labels of every observation are hashed into a
 * fingerprint, and a few replies per phase are saved to disk. Global toggles are switched on for
 * the session and switched back in a finally block. Afterwards the decision rate, a per-phase
 * timing table from AgentTiming and the costliest waits are added to the notes, followed by a
 * check that play went on.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// Scenarios the harness runs. Each drives the game through the same input it
/// accepts from a player and checks the outcome against source or data the
/// scenario reads itself.
public static partial class HarnessScenarios
{
    // The agent profile's budget: decisions in all, decisions in one run, and wall time.
    const int ProfileDecisions = 600;
    const int ProfileRunDecisions = 200;
    const float ProfileSeconds = 180f;

    // Drives the session the way an autonomous agent does: answer each open
    // question with an enabled option, attacking in battle and picking at random
    // otherwise. Reports the decision rate and where section wall time goes, so
    // the two can be compared run to run.
    public static IEnumerator AgentProfile(HarnessContext ctx, bool headless)
    {
        // These three are saved so the finally block can put them back, even if the scenario is
        // stopped partway.
        bool prevAgent = AgentMode.Active;
        bool prevInstant = Wait.Instant;
        bool prevBattleSim = BattleSim.Active;
        HarnessHost.SkipCanvasRebuild = true;
        string outDir = System.IO.Path.Combine(ctx.OutDir, "agent");
        System.IO.Directory.CreateDirectory(outDir);
        AgentMode.Active = true;
        Wait.Instant = true;
        BattleSim.Active = true;
        BattleSim.Clear();
        // -1 removes the frame cap; the finally block sets it back to 60.
        Application.targetFrameRate = -1;
        Time.timeScale = AgentMode.TimeScale;

        AgentTiming.Reset();
        AgentSession session = new AgentSession(null, outDir, headless);
        // Fixed, so the fingerprint of the decisions is comparable run to run.
        System.Random rng = new System.Random(7);
        // Holds the latest reply, which the callback in Send sets. Each loop pass reads the reply
        // from the previous command.
        string reply = null;
        Dictionary<string, int> sampled = new Dictionary<string, int>();
        // This is the FNV-1a 64-bit offset basis. Mix multiplies by the matching prime, but it
        // folds in each string's hash code rather than its bytes.
        ulong fingerprint = 14695981039346656037UL;

        IEnumerator Send(string text)
        {
            yield return session.Handle(text, r => reply = r);
        }

        void Mix(string text)
        {
            fingerprint = (fingerprint ^ (ulong)(text ?? "").GetHashCode()) * 1099511628211UL;
        }

        // The limits are 600 decisions in all, 180 s and 4 runs. If every run reaches its
        // 200-decision cap, three runs use up all 600 and the fourth never starts.
        int decisions = 0, runs = 0;
        float started = Time.realtimeSinceStartup;
        int framesAtStart = Time.frameCount;
        try
        {
            yield return Send("{\"cmd\":\"configure\",\"estimates\":true}");
            while (decisions < ProfileDecisions
                && Time.realtimeSinceStartup - started < ProfileSeconds
                && runs < 4)
            {
                yield return Send($"{{\"cmd\":\"new_run\",\"seed\":\"profile-{runs}\",\"ascension\":0}}");
                runs++;
                for (int taken = 0; taken < ProfileRunDecisions
                    && decisions < ProfileDecisions
                    && Time.realtimeSinceStartup - started < ProfileSeconds; taken++)
                {
                    // A missing reply or a reply with no "obs" object ends this run.
                    JObject o = reply == null ? null : JObject.Parse(reply)["obs"] as JObject;
                    if (o == null) break;
                    string phase = (string)o["phase"];
                    Mix(phase);
                    if (o["options"] is JArray labels)
                        foreach (JToken option in labels)
                            Mix((string)option["label"]);

                    // Up to three replies are saved per phase, as sample_<phase>_0.json to
                    // _2.json. This happens before the terminal-phase check, so game_over and
                    // similar phases are sampled too.
                    int taken2;
                    sampled.TryGetValue(phase, out taken2);
                    if (taken2 < 3)
                    {
                        sampled[phase] = taken2 + 1;
                        File.WriteAllText(System.IO.Path.Combine(outDir, $"sample_{phase}_{taken2}.json"), reply);
                    }

                    // A finished or stuck run ends its decisions; the outer
                    // loop then starts the next run while the limits allow.
                    if (phase == "game_over" || phase == "run_won" || phase == "stuck") break;
                    // An option counts as disabled only when "disabled" is true; a missing flag
                    // counts as enabled. A missing or empty list ends the run.
                    List<JObject> options = (o["options"] as JArray)?
                        .OfType<JObject>().Where(e => e["disabled"]?.Value<bool?>() != true).ToList();
                    if (options == null || options.Count == 0) break;
                    JObject choice = null;
                    // In battle, the first enabled option labelled "Attack" is taken. If there is
                    // none, the random pick below is used instead.
                    if (phase == "battle")
                        choice = options.FirstOrDefault(e => (string)e["label"] == "Attack");
                    else if (phase == "target")
                    {
                        // Only options whose data.enemy is true are targets. If none qualify, the
                        // choice falls back to any enabled option.
                        List<JObject> enemies = options.Where(e => (bool?)e["data"]?["enemy"] == true).ToList();
                        if (enemies.Count > 0) choice = enemies[rng.Next(enemies.Count)];
                    }
                    if (choice == null) choice = options[rng.Next(options.Count)];
                    // The act command echoes the observation's decision number along with the
                    // chosen id. The decision is counted only after the send has finished.
                    yield return Send($"{{\"cmd\":\"act\",\"option\":\"{(string)choice["id"]}\",\"decision\":{(int)o["decision"]}}}");
                    decisions++;
                }
            }
        }
        finally
        {
            // Runs however the loop ends, including early breaks. Time scale and frame rate are
            // set to 1 and 60 here, not to earlier values.
            session.Dispose();
            if (headless) HeadlessRun.Forget();
            HarnessHost.SkipCanvasRebuild = false;
            AgentMode.Active = prevAgent;
            Wait.Instant = prevInstant;
            BattleSim.Clear();
            BattleSim.Active = prevBattleSim;
            Time.timeScale = 1f;
            Application.targetFrameRate = 60;
        }

        // Measured from before configure, so it includes the new_run requests and setup as well as
        // the decisions.
        float seconds = Time.realtimeSinceStartup - started;
        int frames = Time.frameCount - framesAtStart;
        ctx.Notes.Add($"decision fingerprint {fingerprint:x16} over {decisions} decisions");
        // The Max(1, …) guards keep the divisions finite. For example, 30 s over 600 decisions
        // prints 50.0 ms a decision.
        ctx.Notes.Add($"{decisions} decisions over {runs} run(s) in {seconds:0.0}s and {frames} frames: "
            + $"{1000f * seconds / Mathf.Max(1, decisions):0.0} ms and {(float)frames / Mathf.Max(1, decisions):0.0} frames a decision, "
            + $"{1000f * seconds / Mathf.Max(1, frames):0.00} ms a frame");
        List<string> lines = new List<string>
        {
            "phase: built/answered | settle ms (frames) | build ms (estimates) | keys | render | trace | reply ms (KB) | apply ms (frames) | request ms (frames)"
        };
        // Phases are sorted by request plus settle time, largest first.
        foreach (var kv in AgentTiming.Phases.OrderByDescending(kv => kv.Value.RequestMs + kv.Value.SettleMs))
        {
            var p = kv.Value;
            // Both counts are floored at 1, so a phase with no answers prints its raw totals.
            // Build-side columns are divided by Built, and apply and request columns by Answered.
            double built = Mathf.Max(1, p.Built), answered = Mathf.Max(1, p.Answered);
            lines.Add($"{kv.Key}: {p.Built}/{p.Answered} | {p.SettleMs / built:0.00} ({p.SettleFrames / built:0.0}) "
                + $"| {p.BuildMs / built:0.00} ({p.EstimatesMs / built:0.00}) "
                + $"| {p.KeysMs / built:0.00} | {p.RenderMs / built:0.00} | {p.TraceMs / built:0.00} "
                + $"| {p.ReplyMs / built:0.00} ({p.ReplyBytes / built / 1024d:0.0}) "
                + $"| {p.ApplyMs / answered:0.00} ({p.ApplyFrames / answered:0.0}) "
                + $"| {p.RequestMs / answered:0.00} ({p.RequestFrames / answered:0.0})");
        }
        // The heading's total sums only request time; the other figures use the local Sum helper
        // over every phase.
        double total = AgentTiming.Phases.Values.Sum(t => t.RequestMs);
        double Sum(System.Func<AgentTiming.Phase, double> pick) => AgentTiming.Phases.Values.Sum(t => pick(t));
        lines.Add($"totals over answered requests ({total / 1000:0.0}s): settle {Sum(t => t.SettleMs) / 1000:0.0}s, "
            + $"build {Sum(t => t.BuildMs) / 1000:0.0}s (estimates {Sum(t => t.EstimatesMs) / 1000:0.0}s), "
            + $"keys {Sum(t => t.KeysMs) / 1000:0.0}s, render {Sum(t => t.RenderMs) / 1000:0.0}s, "
            + $"trace {Sum(t => t.TraceMs) / 1000:0.0}s, reply {Sum(t => t.ReplyMs) / 1000:0.0}s, "
            + $"apply {Sum(t => t.ApplyMs) / 1000:0.0}s");
        ctx.Notes.Add(string.Join("\n", lines));
        // Shows only the 50 waits with the most milliseconds. Frames is floored at 1L to match its
        // long type.
        ctx.Notes.Add("waits (what: ms, frames, passes, ms a frame):\n" + string.Join("\n",
            AgentTiming.Waits.OrderByDescending(kv => kv.Value.Ms)
                .Take(50)
                .Select(kv => $"{kv.Key}: {kv.Value.Ms:0} ms, {kv.Value.Frames} frames, {kv.Value.Times} passes, "
                    + $"{kv.Value.Ms / System.Math.Max(1L, kv.Value.Frames):0.0} ms a frame")));
        // Passes when at least 100 decisions were made, whichever limit ended the session.
        ctx.Check(decisions >= 100, "the agent session played on", $"{decisions} decisions, {runs} run(s)");
    }
}
