using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Map;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// The headless runner against the game's own screens, seed by seed.
///
/// A seed is played twice: once with the game's screens raised answering every decision,
/// once headless, with no screen ever raised. Driven the same way, the two must record the
/// same decision at the same count: the same phase, the same options, the same draws of the
/// run's streams. Anywhere they part, the two sides are written out and logged.
///
/// Three sweeps are offered: the fixed headless seeds, a random run per seed that also sends
/// free party commands, lookaheads and look-ups, and the pending post-boss decisions.
/// </summary>
public static class HarnessHeadlessSweep
{
    const int RunDecisions = 500; // long enough to reach the post-boss screens on some seeds
    const int RandomRunDecisions = 400; // a random run wanders into dead ends, so it is shorter
    const int PendingDecisions = 60;
    static readonly string[] Seeds = Enumerable.Range(0, 16).Select(i => $"headless-{i}").ToArray();

    /// <summary>
    /// The decisions a run can open after the boss: a boss reward, the gift when a job is
    /// first mastered, the Twin's finale, the rift, and a won run. Each is put where it can be
    /// reached in a few decisions instead of being walked there.
    /// </summary>
    static readonly (string Name, int Ascension, string Expect, Action<ExpeditionState> Setup)[] PendingCases =
    {
        ("boss_reward", 0, "\"event\":\"boss_reward\"", state =>
        {
            StandOnBoss(state);
            LootRoller.QueueBossRewardChoice();
            state.PendingActClear = true;
        }),
        ("job_mastery", 0, "\"event\":\"job_mastered\"", state =>
            JobMastery.MasterJob(state.party.PartyMembers[0])),
        ("twin_finale", 10, "\"event\":\"twin_finale\"", state =>
        {
            state.CurrentAct = FinalAct;
            StandOnBoss(state);
            state.PendingActClear = true;
        }),
        ("rift", 0, "\"event\":\"rift_open\"", state =>
        {
            state.CurrentAct = FinalAct;
            foreach (var shard in Rift.ShardIds)
            {
                state.AddKeyItem(shard);
            }

            StandOnBoss(state);
            state.PendingActClear = true;
        }),
        ("run_won", 0, "\"phase\":\"run_won\"", state =>
        {
            state.CurrentAct = FinalAct;
            StandOnBoss(state);
            state.PendingActClear = true;
        }),
    };

    /// <summary>
    /// Falls back to act 3 when the settings or any link to finalAct is missing.
    /// </summary>
    static int FinalAct => MasterSettings.Instance?.gameBalance?.generalBalance?.finalAct ?? 3;

    /// <summary>
    /// Leave the run on the boss tile of its current map by adding the boss to the path.
    /// </summary>
    static void StandOnBoss(ExpeditionState state)
    {
        var map = state.currentSlayMap;
        var boss = map?.GetBossNode();
        if (boss != null)
        {
            // Adding the boss point to the path leaves the run standing on the boss tile. With no
            // map or no boss node nothing changes.
            map.path.Add(boss.point);
        }
    }

    static readonly HashSet<string> Timings = new HashSet<string>
    {
        "ms", "forkMs", "restoreMs", "frames", "forkSize",
    };

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        var runs = Seeds.Select(seed => (Seed: seed, Ascension: 0)).ToList();
        return Sweep(ctx, runs, false, RunDecisions);
    }

    public static IEnumerator RandomSweep(HarnessContext ctx)
    {
        // A missing, unparsable or non-positive value falls back to 100 seeds starting at 0.
        int count = int.TryParse(Environment.GetEnvironmentVariable("RJ_RANDOM_SEEDS"), out var n) && n > 0 ? n : 100;
        int from = int.TryParse(Environment.GetEnvironmentVariable("RJ_RANDOM_FROM"), out var f) && f >= 0 ? f : 0;
        var runs = Enumerable.Range(from, count)
            .Select(i => ($"random-{i}", i % 11)).ToList(); // the climb's own eleven ascensions
        return Sweep(ctx, runs, true, RandomRunDecisions);
    }

    static readonly Dictionary<string, AgentTiming.Phase> headlessTiming = new Dictionary<string, AgentTiming.Phase>();
    static readonly Dictionary<string, AgentTiming.Span> headlessWaits = new Dictionary<string, AgentTiming.Span>();

    static readonly SortedDictionary<string, int> phasesPlayed = new SortedDictionary<string, int>(StringComparer.Ordinal);
    static readonly SortedSet<string> eventsPlayed = new SortedSet<string>(StringComparer.Ordinal);

    static int commandsSent, lookaheadsSent, lookupsSent;

    static IEnumerator Sweep(
        HarnessContext ctx, List<(string Seed, int Ascension)> runs, bool random, int maxDecisions)
    {
        var parted = new List<string>();
        eventsPlayed.Clear();
        phasesPlayed.Clear();
        headlessTiming.Clear();
        headlessWaits.Clear();
        lookupsSent = lookaheadsSent = commandsSent = 0;
        float screenSeconds = 0, headlessSeconds = 0;
        long screenFrames = 0, headlessFrames = 0;
        int replies = 0;

        foreach (var (seed, ascension) in runs)
        {
            var screens = new List<string>();
            var headless = new List<string>();
            yield return Play(ctx, false, seed, screens, ascension, null, maxDecisions, random);
            screenSeconds += lastSeconds;
            screenFrames += lastFrames;
            // Only the headless play's timings are collected, so the counters are reset after the
            // screens play.
            AgentTiming.Reset();
            yield return Play(ctx, true, seed, headless, ascension, null, maxDecisions, random);
            AddHeadlessTiming();
            headlessSeconds += lastSeconds;
            headlessFrames += lastFrames;
            replies += screens.Count;

            int at = 0;
            // at ends at the first reply that differs, or at the shorter list's length when one
            // list is a prefix of the other.
            while (at < screens.Count && at < headless.Count && screens[at] == headless[at])
            {
                at++;
            }

            // A headless run that ends on an unsupported decision counts as parted, even when
            // every reply before it agrees.
            string stopped = headless.Count > 0
                       && headless.Last().Contains("\"phase\":\"unsupported\"")
                ? headless.Last() : null;
            // Equal lengths and equal lines with no unsupported ending; any other result writes
            // both records out.
            if (at == screens.Count && at == headless.Count && stopped == null)
            {
                ctx.Log($"{seed} (A{ascension}): {screens.Count} replies the same");
                continue;
            }

            parted.Add(seed);
            File.WriteAllLines(Path.Combine(ctx.OutDir, $"parted-{seed}-screens.txt"), screens);
            File.WriteAllLines(Path.Combine(ctx.OutDir, $"parted-{seed}-headless.txt"), headless);
            // The headless side stopped on the unsupported decision right where the screens went
            // on, so this is logged as headless being unable to continue rather than as a
            // difference.
            if (stopped != null && at == headless.Count - 1)
            {
                ctx.Log($"{seed} (A{ascension}): the first {at} of {screens.Count} replies the same, then " +
                        $"headless can't go on:\n  {Excerpt(stopped)}");
            }
            else
            {
                ctx.Log($"{seed} (A{ascension}): reply {at + 1} of {screens.Count}/{headless.Count} " +
                        $"differs\n  screens:  {Side(screens, at)}\n  headless: {Side(headless, at)}");
            }
        }

        ctx.Notes.Add(
            $"{replies} replies over {runs.Count} runs: screens {screenSeconds:0.0}s / {screenFrames} frames, " +
            $"headless {headlessSeconds:0.0}s / {headlessFrames} frames");
        if (random)
        {
            ctx.Notes.Add(
                $"Free requests in each way's runs: {commandsSent} party commands, " +
                $"{lookaheadsSent} lookaheads, {lookupsSent} look-ups");
        }
        ctx.Notes.Add("Events played headless: " +
                      (eventsPlayed.Count > 0 ? string.Join(", ", eventsPlayed) : "none"));
        ctx.Notes.Add("Headless decisions by phase: " + string.Join(", ", phasesPlayed
            .Select(kv => $"{kv.Key} {kv.Value}")));
        ctx.Notes.Add(HeadlessTimingNote());

        ctx.Check(parted.Count == 0, "the headless runs decide as the screens do",
            parted.Count == 0
                ? $"{runs.Count} runs"
                : $"{parted.Count} of {runs.Count} parted: {string.Join(", ", parted)}");
    }

    /// <summary>
    /// Play each pending case on the screens and headless, check that the map opens the
    /// expected decision, and that both sides decide alike from there.
    /// </summary>
    public static IEnumerator Pending(HarnessContext ctx)
    {
        var parted = new List<string>();
        foreach (var (name, ascension, expect, setup) in PendingCases)
        {
            string seed = "pending-" + name;
            var screens = new List<string>();
            var headless = new List<string>();
            yield return Play(ctx, false, seed, screens, ascension, () => setup(ExpeditionState.Instance), PendingDecisions);
            yield return Play(ctx, true, seed, headless, ascension, () => setup(ExpeditionState.Instance), PendingDecisions);

            // The second line is the first observation after setup, so the expected decision must
            // already be open there.
            ctx.Check(screens.Count > 1 && screens[1].Contains(expect), $"{name}: the map opens it",
                screens.Count > 1 ? Excerpt(screens[1]) : "(no second decision)");

            int at = 0;
            while (at < screens.Count && at < headless.Count && screens[at] == headless[at])
            {
                at++;
            }

            if (at == screens.Count && at == headless.Count)
            {
                string phases = string.Join(" ", screens.Select(o => (string)JObject.Parse(o)["phase"]).Distinct());
                ctx.Log($"{name}: {screens.Count} decisions the same ({phases})");
            }
            else
            {
                parted.Add(name);
                ctx.Log($"{name}: decision {at + 1} of {screens.Count}/{headless.Count} " +
                        $"differs\n  screens:  {Side(screens, at)}\n  headless: {Side(headless, at)}");
            }
        }

        ctx.Check(parted.Count == 0, "the headless post-boss screens decide as the map's do",
            parted.Count == 0
                ? $"{PendingCases.Length} cases"
                : $"{parted.Count} parted: {string.Join(", ", parted)}");
    }

    static void AddHeadlessTiming()
    {
        foreach (var (phase, measured) in AgentTiming.Phases)
        {
            if (!headlessTiming.TryGetValue(phase, out var total))
            {
                headlessTiming[phase] = total = new AgentTiming.Phase();
            }
            total.Built += measured.Built;
            total.Answered += measured.Answered;
            total.SettleMs += measured.SettleMs;
            total.SettleFrames += measured.SettleFrames;
            total.BuildMs += measured.BuildMs;
            total.EstimatesMs += measured.EstimatesMs;
            total.ApplyMs += measured.ApplyMs;
            total.ApplyFrames += measured.ApplyFrames;
            total.RequestMs += measured.RequestMs;
            total.SimTicks += measured.SimTicks;
        }
        foreach (var (name, measured) in AgentTiming.Waits)
        {
            if (!headlessWaits.TryGetValue(name, out var total))
            {
                headlessWaits[name] = total = new AgentTiming.Span();
            }
            total.Ms += measured.Ms;
            total.Frames += measured.Frames;
            total.Times += measured.Times;
        }
    }

    static string HeadlessTimingNote()
    {
        var phases = headlessTiming.OrderByDescending(kv => kv.Value.SettleMs + kv.Value.BuildMs + kv.Value.ApplyMs)
            .Select(kv =>
            {
                var p = kv.Value;
                // Averages divide by at least 1, so a phase that was never built or answered shows
                // zero instead of a division by zero.
                double built = Math.Max(1, p.Built), answered = Math.Max(1, p.Answered);
                return $"  {kv.Key}: {p.Built} built; settle {p.SettleMs / built:0.00} ms ({p.SettleFrames / built:0.0} fr), " +
                       $"build {p.BuildMs / built:0.00} ms (estimates {p.EstimatesMs / built:0.00}), " +
                       $"apply {p.ApplyMs / answered:0.00} ms ({p.ApplyFrames / (double)answered:0.0} fr); " +
                       $"total {p.SettleMs + p.BuildMs + p.ApplyMs:0} ms";
            });
        // Only the eight longest waits are listed.
        var waits = headlessWaits.OrderByDescending(kv => kv.Value.Ms).Take(8)
            .Select(kv => $"  {kv.Key}: {kv.Value.Ms:0} ms, {kv.Value.Frames} fr over {kv.Value.Times}");
        return "Headless time by phase:\n" + string.Join("\n", phases) +
               "\nHeadless waits, worst first:\n" + string.Join("\n", waits);
    }

    static string Excerpt(string obs)
    {
        var read = JObject.Parse(obs);
        return $"{read["phase"]} {read["state"]?["event"]}";
    }

    static string Side(List<string> decisions, int at)
        => at < decisions.Count ? decisions[at] : "(no decision: the run had ended)";

    /// <summary>
    /// Play one seed's run through an AgentSession: a fresh run at the seed, then decisions
    /// until the run ends or maxDecisions is reached. Every decision point is recorded as the
    /// observation the last reply carried, with the draw counts of the run's streams and the
    /// reply's own flags added.
    /// </summary>
    static IEnumerator Play(
        HarnessContext ctx, bool headless, string seed, List<string> record, int ascension = 0,
        Action setup = null, int maxDecisions = RunDecisions, bool random = false)
    {
        string reply = null;
        AgentSession session = null;

        IEnumerator Send(string json)
        {
            reply = null;
            yield return session.Handle(json, r => reply = r);
        }

        // These globals are saved here and restored in the finally, so a run that stops early or
        // throws still leaves the next play, and the game, in its normal mode.
        bool savedAgent = AgentMode.Active, savedInstant = Wait.Instant, savedBattle = BattleSim.Active;
        HarnessHost.SkipCanvasRebuild = true;
        AgentMode.Active = true; Wait.Instant = true; BattleSim.Active = true; BattleSim.Clear();
        Application.targetFrameRate = -1;
        Time.timeScale = AgentMode.TimeScale;
        // Each run keeps its own agent directory under the output.
        string agentOut = Path.Combine(ctx.OutDir, "agent", (headless ? "headless-" : "screens-") + seed);
        Directory.CreateDirectory(agentOut);
        session = new AgentSession(null, agentOut, headless);
        // A string's GetHashCode can differ from one process to the next, so the seed is hashed
        // here by a fixed formula; both sides of a seed then start the same choice stream, and the
        // sweep repeats from run to run.
        var rng = new System.Random(StableHash(seed)); // a run's own choices, separate from the game's
        float beginSeconds = Time.realtimeSinceStartup;
        int beginFrames = Time.frameCount;
        try
        {
            if (headless)
            {
                // Headless must start with no screen raised; anything left over from the screens
                // play could answer a decision in its place. The two frames let the closing
                // finish.
                ScreenHost.CloseAll();
                GameOverWindow.Dismiss();
                yield return null;
                yield return null;
            }
            yield return Send("{\"cmd\":\"configure\",\"estimates\":true}");
            yield return Send($"{{\"cmd\":\"new_run\",\"seed\":\"{seed}\",\"ascension\":{ascension}}}");
            for (int done = 0; done < maxDecisions; done++)
            {
                var obs = reply != null ? JObject.Parse(reply) : null;
                var detail = obs?["obs"] as JObject;
                if (detail == null)
                {
                    break; // no observation: this run cannot decide
                }
                // The decision count is removed because the free requests a run sends can move it,
                // while the comparison should depend on the content only.
                var line = (JObject)detail.DeepClone();
                line.Remove("decision");
                var draws = new JObject();
                // Ordinal key order gives both sides the same JSON text for the same counts, and
                // the record is compared as strings.
                foreach (var kv in ExpeditionRNG.GetCallIndices().OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    // Visual draws depend on what the screens animate, so headless would always
                    // differ on them. Every other stream must match draw for draw.
                    if (kv.Key != "Visual") // a screen's own stream
                    {
                        draws[kv.Key] = kv.Value;
                    }
                }
                line["draws"] = draws;
                foreach (var key in new[] { "ok", "unchanged", "error", "message" })
                {
                    if (obs[key] != null)
                    {
                        line[$"reply_{key}"] = obs[key];
                    }
                }
                record.Add(Recorded(line));

                // A case under test lays its state down once, right after the run has been
                // built, and the run is observed afresh.
                if (done == 0 && setup != null)
                {
                    setup();
                    if (headless)
                    {
                        // Headless has no screen that notices the new state, so the pending
                        // decision is opened directly. The screens get two frames to raise theirs.
                        HeadlessRun.Current?.CheckPending();
                    }
                    else
                    {
                        yield return null;
                        yield return null;
                    }
                    yield return Send("{\"cmd\":\"observe\"}");
                    continue;
                }

                var phase = (string)detail["phase"];
                // These phases end a run, so no act is sent after them.
                if (phase == "game_over" || phase == "run_won" || phase == "stuck")
                {
                    break;
                }
                // Disabled options are left out, so a pick is always one that the game can act on;
                // with none left the run stops.
                var options = (detail["options"] as JArray)?.OfType<JObject>()
                                  .Where(o => o["disabled"]?.ToObject<bool?>() != true).ToList();
                if (options == null || options.Count == 0)
                {
                    break;
                }
                if (headless)
                {
                    phasesPlayed[phase] = phasesPlayed.TryGetValue(phase, out int earlier) ? earlier + 1 : 1;
                    if (phase == "event")
                    {
                        eventsPlayed.Add((string)detail["state"]?["event"] ?? "?");
                    }
                }
                // On the map, a fixed run keeps away from fights and the shop while another way is open.
                if (phase == "map" && !random)
                {
                    var corridor = options.Where(o => o["data"]?["type"]?.ToString() is not ("MinorEnemy" or "EliteEnemy" or "Boss")
                                  && o["label"]?.ToString() != "Reopen the shop here").ToList();
                    if (corridor.Count > 0)
                    {
                        options = corridor;
                    }
                }
                JObject pick = null;
                if (random)
                {
                    var commands = (detail["commands"] as JArray)?.Select(c => (string)c["name"]) ?? Enumerable.Empty<string>();
                    var supported = new HashSet<string>(commands);
                    // The roll is drawn on every decision, before any branch is known. Drawing it
                    // only in some branches would shift every later draw and part the two sides
                    // for no reason in the game.
                    double roll = rng.NextDouble(); // one formula, so a run follows the same path on screens or headless
                    if (roll < 0.35 && supported.Contains("equip"))
                    {
                        // A party command sent unsolicited; its reply is the next observation.
                        var extra = RandomPartyCommand(detail, rng);
                        if (extra != null)
                        {
                            record.Add("command " + Recorded(extra));
                            yield return Send(extra.ToString(Formatting.None));
                            if (headless)
                            {
                                commandsSent++;
                            }
                            // The command's reply becomes the next observation, so the loop
                            // records it as a fresh decision point. Each such command also uses up
                            // one of maxDecisions.
                            continue;
                        }
                    }
                    else if (roll < 0.4 && phase == "battle")
                    {
                        // A battle lookahead, recorded with its answer; the decision's own
                        // observation is kept for the pick below.
                        var request = RandomLookahead(detail, options, rng);
                        // The lookahead's reply would otherwise replace the decision's
                        // observation. Restoring it keeps the act below sent against the decision
                        // just recorded.
                        string saved = reply;
                        yield return Send(request.ToString(Formatting.None));
                        // Timing fields are stripped from the answer, since measured times differ
                        // between the two plays and would make every lookahead line differ.
                        record.Add("lookahead " + Recorded(request) + " -> " + Recorded(Untimed(JObject.Parse(reply))));
                        if (headless)
                        {
                            lookaheadsSent++;
                        }
                        reply = saved;
                    }
                    else if (roll < 0.5 && supported.Contains("inspect"))
                    {
                        // The same, but a look-up: an inspect, the party or an item.
                        var request = RandomLookup(detail, supported, rng);
                        string saved = reply;
                        yield return Send(request.ToString(Formatting.None));
                        var answer = JObject.Parse(reply);
                        // The answer's embedded observation is dropped, so only the look-up's own
                        // result is compared; the decision itself is already recorded.
                        answer.Remove("obs");
                        record.Add("lookup " + Recorded(request) + " -> " + Recorded(answer));
                        if (headless)
                        {
                            lookupsSent++;
                        }
                        reply = saved;
                    }
                    // Drawn whether or not the phase is battle or target, so the count of draws
                    // per decision stays the same on both sides.
                    bool steer = rng.NextDouble() < 0.5;
                    if (steer && phase == "battle")
                    {
                        pick = options.FirstOrDefault(o => o["label"]?.ToString() == "Attack"); // get into the fight
                    }
                    else if (steer && phase == "target")
                    {
                        var enemies = options.Where(o => o["data"]?["enemy"]?.ToObject<bool?>() == true).ToList();
                        if (enemies.Count > 0)
                        {
                            pick = enemies[rng.Next(enemies.Count)];
                        }
                    }
                }
                else if (phase == "battle")
                {
                    pick = options.FirstOrDefault(o => o["label"]?.ToString() == "Attack"); // get into the fight
                }
                else if (phase == "target")
                {
                    var enemies = options.Where(o => o["data"]?["enemy"]?.ToObject<bool?>() == true).ToList();
                    if (enemies.Count > 0)
                    {
                        pick = enemies[rng.Next(enemies.Count)];
                    }
                }
                // Any phase with no steered pick, or a steer that found nothing, chooses uniformly
                // among the options that remain.
                pick ??= options[rng.Next(options.Count)];
                yield return Send($"{{\"cmd\":\"act\",\"option\":\"{(string)pick["id"]}\",\"decision\":{(int)detail["decision"]}}}");
            }
        }
        finally
        {
            // Read by Sweep right after each Play yields. They are statics, so each value holds
            // only until the next Play.
            lastSeconds = Time.realtimeSinceStartup - beginSeconds;
            lastFrames = Time.frameCount - beginFrames;
            session.Dispose();
            if (headless)
            {
                // Each seed's headless lifetime is dropped so the next seed starts from nothing
                // rather than from pending state left over.
                HeadlessRun.Forget(); // drop this seed's lifetime before the next one
            }

            HarnessHost.SkipCanvasRebuild = false;
            AgentMode.Active = savedAgent;
            Wait.Instant = savedInstant;
            BattleSim.Clear();
            BattleSim.Active = savedBattle;
            Time.timeScale = 1f;
            Application.targetFrameRate = 60;
        }
    }

    static float lastSeconds;
    static int lastFrames;

    /// <summary>
    /// A line for the record: the given object without its decision count, and with any
    /// clock time shown in it masked.
    /// </summary>
    static string Recorded(JObject o)
    {
        var line = (JObject)o.DeepClone();
        line.Remove("decision");
        string json = line.ToString(Formatting.None);
        // Clock text such as "Time 12:07" becomes "Time m:ss", so wall-clock time shown in an
        // observation cannot part two otherwise equal lines.
        return Regex.Replace(json, @"Time \d+:\d\d", "Time m:ss");
    }

    static JObject Untimed(JObject o)
    {
        foreach (var prop in o.Descendants().OfType<JProperty>().Where(p => Timings.Contains(p.Name)).ToList())
        {
            prop.Remove();
        }

        return o;
    }

    static readonly string[] PartyCommands = { "equip", "unequip", "use", "sigil", "spend", "swap", "row" };

    // A sample of the stats a point can be spent on.
    static readonly string[] CoreStats = { "arms", "bones", "brains", "feet", "heart", "lungs" };

    internal static string MemberName(JObject m) => (string)m["name"];

    /// <summary>
    /// A party command for a random run to send, built from the run the observation carries.
    /// The commands are tried in a shuffled order; when none has anything to act on, no
    /// command is sent.
    /// </summary>
    static JObject RandomPartyCommand(JObject obs, System.Random rng)
    {
        var run = obs["state"]?["run"] as JObject;
        var party = (run?["party"] as JArray)?.OfType<JObject>().ToList();
        if (party == null || party.Count == 0)
        {
            return null;
        }
        var bag = (run?["inventory"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
        // The ToList pins the shuffled order before the commands are tried; the first command with
        // something to act on is sent.
        foreach (string name in PartyCommands.OrderBy(_ => rng.Next()).ToList())
        {
            var args = Command(name);
            if (args != null)
            {
                return new JObject { ["cmd"] = "command", ["name"] = name, ["args"] = args };
            }
        }
        return null;

        JObject Command(string name)
        {
            switch (name)
            {
                case "equip":
                {
                    var items = bag.Where(item => item["fitsSlots"] is JObject fit && fit.Count > 0).ToList();
                    if (items.Count == 0)
                    {
                        return null;
                    }
                    var item = items[rng.Next(items.Count)];
                    var fitting = ((JObject)item["fitsSlots"]).Properties().ToList();
                    var member = fitting[rng.Next(fitting.Count)];
                    var slots = ((JArray)member.Value).Select(slot => (string)slot).ToList();
                    // The member comes from the item's own fitsSlots, so the member and slot are
                    // ones the observation lists for that item.
                    return new JObject { ["member"] = member.Name, ["item"] = item["id"], ["slot"] = slots[rng.Next(slots.Count)] };
                }
                case "unequip":
                {
                    var member = party[rng.Next(party.Count)];
                    if (member["gear"] is not JObject gear)
                    {
                        return null;
                    }
                    var loaded = gear.Properties().Where(slot => slot.Value.Type != JTokenType.Null).ToList();
                    if (loaded.Count == 0)
                    {
                        return null;
                    }
                    return new JObject { ["member"] = MemberName(member), ["slot"] = loaded[rng.Next(loaded.Count)].Name };
                }
                case "use":
                {
                    var items = bag.Where(item => (bool?)item["field"] == true).ToList();
                    if (items.Count == 0)
                    {
                        return null;
                    }
                    return new JObject { ["item"] = items[rng.Next(items.Count)]["id"], ["member"] = MemberName(party[rng.Next(party.Count)]) };
                }
                case "sigil":
                {
                    var member = party[rng.Next(party.Count)];
                    if (member["sigils"] is not JArray owned)
                    {
                        return null;
                    }
                    var passives = owned.OfType<JObject>().Where(sigil => (string)sigil["type"] == "passive").ToList();
                    if (passives.Count == 0)
                    {
                        return null;
                    }
                    var pick = passives[rng.Next(passives.Count)];
                    // Flips the sigil's state; a sigil with no "on" flag counts as on, so the
                    // command turns it off.
                    return new JObject { ["member"] = MemberName(member), ["name"] = pick["id"], ["on"] = !((bool?)pick["on"] ?? true) };
                }
                case "spend":
                {
                    var left = party.Where(m => (int?)m["unspentStatPoints"] > 0).ToList();
                    if (left.Count == 0)
                    {
                        return null;
                    }
                    return new JObject { ["member"] = MemberName(left[rng.Next(left.Count)]), ["stat"] = CoreStats[rng.Next(CoreStats.Length)] };
                }
                case "swap":
                {
                    if (party.Count < 2)
                    {
                        return null;
                    }
                    // b is drawn from one fewer member and shifted past a, so a and b are always
                    // distinct. For 3 members and a = 1, b = 1 becomes 2.
                    int a = rng.Next(party.Count), b = rng.Next(party.Count - 1);
                    if (b >= a)
                    {
                        b++;
                    }
                    return new JObject { ["a"] = MemberName(party[a]), ["b"] = MemberName(party[b]) };
                }
                // row needs no data beyond a member, so it is always possible once the party is
                // non-empty.
                default: // row
                    return new JObject { ["member"] = MemberName(party[rng.Next(party.Count)]) };
            }
        }
    }

    /// <summary>
    /// A look-up a random run sends: an inspection of a member, the party, or an item.
    /// </summary>
    static JObject RandomLookup(JObject obs, HashSet<string> commands, System.Random rng)
    {
        var bag = (obs["state"]?["run"]?["inventory"] as JArray)?.OfType<JObject>().ToList();
        // Cases 1 and 2 fall to inspect when their command or the bag is missing, so a look-up is
        // always sent.
        switch (rng.Next(3))
        {
            case 1 when commands.Contains("party"):
                return new JObject { ["cmd"] = "command", ["name"] = "party", ["args"] = new JObject() };
            case 2 when commands.Contains("item") && bag != null && bag.Count > 0:
                return new JObject { ["cmd"] = "command", ["name"] = "item", ["args"] = new JObject { ["id"] = bag[rng.Next(bag.Count)]["id"] } };
            default:
                // Member indices 1 to 4 are sent whatever the party's size.
                return new JObject { ["cmd"] = "command", ["name"] = "inspect", ["args"] = new JObject { ["member"] = 1 + rng.Next(4) } };
        }
    }

    /// <summary>
    /// A battle lookahead: one to three options taken from the decision's own list, each
    /// paired with the unit of one of its estimates, or null where it has none.
    /// </summary>
    static JObject RandomLookahead(JObject obs, List<JObject> options, System.Random rng)
    {
        var pairs = new JArray();
        // One to three pairs; the same option can be drawn more than once.
        int count = 1 + rng.Next(3);
        for (int i = 0; i < count; i++)
        {
            var option = options[rng.Next(options.Count)];
            var estimates = option["data"]?["estimates"] as JArray;
            var units = estimates?.Select(e => (int?)e["unit"]).Where(u => u.HasValue).Select(u => u.Value).ToList();
            // An option with no estimate units is paired with null instead of being skipped.
            JToken unit = units is { Count: > 0 } ? new JValue((long)units[rng.Next(units.Count)]) : JValue.CreateNull();
            pairs.Add(new JArray(option["id"], unit));
        }
        return new JObject
        {
            ["cmd"] = "lookahead",
            ["decision"] = obs["decision"],
            ["pairs"] = pairs,
            ["samples"] = 1 + rng.Next(2),
            ["depth"] = rng.Next(2),
        };
    }

    /// <summary>
    /// FNV-1a over the UTF-16 chars, wrapping in unchecked arithmetic. The same text always gives
    /// the same int, so the screen and headless plays of one seed make the same picks.
    /// </summary>
    static int StableHash(string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16777619;
            }
            return hash;
        }
    }
}
