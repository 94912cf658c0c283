using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Every battle the game can play, forked at every decision and at every sample.
///
/// A party on a fixed seed fights every included formation twice, once plain and once forked at each of its
/// first party turns, and these things are counted:
///
///   * whether forking changed anything - the log, the seed draws and the end of every battle are compared
///     with a plain run of the same formation;
///   * whether a restore puts the fight back into exactly the state it was forked at;
///   * whether a fork played again on the same rolls says the same thing twice; and
///   * whether the trial of the pick that is then played predicts what playing it does.
///
/// Every draw from the game's generator is logged as well, with the unit whose turn it is.
///
/// The sweep plays twice, once on Unity frames and once with BattleSim active.
/// Set RJ_FORK_MODES=frames or =sim to run one pass.
/// </summary>
public static class HarnessForkSweep
{
    const string Seed = "harness-seed-1";
    const string FightSeed = "fork-sweep";
    /// <summary>
    /// Party turns a fight is played for before it is stopped.
    /// </summary>
    const int MaxPartyTurns = 20;
    const int ForkedTurns = 6;
    /// <summary>
    /// Pairs a decision trials beyond the action that is coming, taken round-robin across the other
    /// castable abilities.
    /// </summary>
    const int PairsPerDecision = 6;
    const int DecisionFrames = 60000;

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) { yield break; }

        BattleController.PresenterOverride = new HeadlessBattlePresenter();

        // Every formation the sweep includes, in ordinal order of id.
        List<string> formations = GameDatabase.Instance.GetAll<FormationJson>()
            .Select(f => f.id)
            .Where(id => !string.IsNullOrEmpty(id) && HarnessFlows.SweepIncludes(id))
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();

        // The earlier settings are saved here so the finally below can put them back even if the
        // sweep stops part way.
        bool wasInstant = Wait.Instant;
        bool wasSim = BattleSim.Active;
        try {
            Wait.Instant = true;
            Application.targetFrameRate = -1;

            foreach (bool sim in Modes) {
                Stats stats = new Stats();
                List<string> diverged = new List<string>();
                BattleSim.Active = sim;
                string mode = ModeName;

                foreach (string formation in formations) {
                    List<string> plain = new List<string>();
                    List<string> forked = new List<string>();
                    yield return Fight(ctx, formation, sim, plain, null);
                    int trialsBefore = stats.Trials;
                    yield return Fight(ctx, formation, sim, forked, stats);

                    // The first line where the two runs' logs disagree is the divergence.
                    int first = -1;
                    // A log that ends early counts as diverging at the first line the other log
                    // still has.
                    for (int i = 0; i < Mathf.Max(plain.Count, forked.Count) && first < 0; i++) {
                        if (i >= plain.Count || i >= forked.Count || plain[i] != forked[i]) { first = i; }
                    }

                    if (first >= 0) {
                        diverged.Add(formation);
                        string was = Line(plain, first);
                        string got = Line(forked, first);
                        // A field diff is given only when both lines are turn lines for the same
                        // turn number. Otherwise the two lines are shown as they are.
                        string why = TurnPrefix(was) != null && TurnPrefix(was) == TurnPrefix(got)
                            ? "\n  differs: " + BattleLookahead.FingerprintDiff(was.Substring(TurnPrefix(was).Length),
                                                                               got.Substring(TurnPrefix(got).Length))
                            : "";
                        ctx.Log(string.Format("[{0}] {1} diverged at line {2} of {3}/{4}:{5}\n  plain:  {6}\n  forked: {7}\n",
                            mode, formation, first, plain.Count, forked.Count, why, OneLine(was), OneLine(got)) +
                            "  before: " + string.Join(" / ", plain.Skip(Mathf.Max(0, first - 4)).Take(Mathf.Min(4, first)).Select(OneLine)));
                    } else {
                        ctx.Log(string.Format("[{0}] {1}: {2} draws, {3} trials, {4}", mode, formation,
                            plain.Count(l => l.StartsWith("draw")), stats.Trials - trialsBefore,
                            plain.LastOrDefault() ?? "nothing logged"));
                    }
                }

                Report(ctx, mode, formations.Count, stats, diverged);
            }
        } finally {
            BattleController.PresenterOverride = null;
            // These are cleared in case a fight stopped inside a simulation.
            BattleController.SimulationActive = false;
            BattleController.SimulatedEnd = 0;
            Wait.Instant = wasInstant;
            BattleSim.Clear();
            BattleSim.Active = wasSim;
            Time.timeScale = 1f;
            Application.targetFrameRate = 60;
        }
    }

    static string ModeName { get { return BattleSim.Active ? "BattleSim" : "Unity frames"; } }

    /// <summary>
    /// Both passes by default; RJ_FORK_MODES=frames or =sim restricts the run to one of them.
    /// </summary>
    static IEnumerable<bool> Modes
    {
        get {
            string only = Environment.GetEnvironmentVariable("RJ_FORK_MODES") ?? "";
            // Any value other than "sim" or "frames", an empty one included, runs both passes,
            // frames first.
            if (only != "sim") { yield return false; }
            if (only != "frames") { yield return true; }
        }
    }

    static void Report(HarnessContext ctx, string mode, int formations, Stats stats, List<string> diverged)
    {
        ctx.Notes.Add(mode + ": " + stats.Describe());
        ctx.Check(diverged.Count == 0, mode + ": forking at every decision changes nothing",
            diverged.Count == 0 ? string.Format("{0} formations", formations)
                                : string.Format("{0} of {1} diverged: {2}", diverged.Count, formations, string.Join(", ", diverged)));
        ctx.Check(stats.Trials > 0, mode + ": trials were played", stats.Describe());
        ctx.Check(stats.RestoreMismatches == 0, mode + ": every restore puts the fight back to the last bit",
            string.Format("{0} of {1} differed", stats.RestoreMismatches, stats.RestoreChecks));
        // This fails when no restore was ever checked field by field, as well as when one left a
        // field changed.
        ctx.Check(stats.FieldChecks > 0 && stats.FieldMismatches == 0, mode + ": after every restore each field the fork saved holds its saved value",
            string.Format("{0} of {1} restores left fields changed", stats.FieldMismatches, stats.FieldChecks));
        ctx.Check(stats.RepeatMismatches == 0, mode + ": a trial played again on the same rolls ends the same",
            string.Format("{0} of {1} differed", stats.RepeatMismatches, stats.RepeatChecks));
        ctx.Check(stats.PredictionChecks > 0 && stats.PredictionMisses == 0, mode + ": a trial on the fight's own rolls predicts exactly what playing it does",
            string.Format("{0} of {1} missed", stats.PredictionMisses, stats.PredictionChecks));
        ctx.Check(stats.Timeouts == 0, mode + ": no trial timed out", string.Format("{0}", stats.Timeouts));
    }

    static string Line(List<string> l, int i) { return i < l.Count ? l[i] : "(ended)"; }

    /// <summary>
    /// The part of a log entry a turn's number belongs to - "turn 2: " - or null if this is not one.
    /// </summary>
    static string TurnPrefix(string line)
    {
        if (!line.StartsWith("turn ", StringComparison.Ordinal)) { return null; }
        int sep = line.IndexOf(": ", StringComparison.Ordinal);
        // A "turn" line with no ": " after its first character is not treated as a turn.
        return sep > 0 ? line.Substring(0, sep + 2) : null;
    }

    static string OneLine(string s) { return s.Replace("\n  ", " / "); }

    /// <summary>
    /// One formation from a fresh run on the fight seed to its end, forking at each of the first party turns
    /// when stats is set. log receives every entry of the fight, every seed draw included.
    /// </summary>
    static IEnumerator Fight(HarnessContext ctx, string formation, bool sim, List<string> log, Stats stats)
    {
        // A fresh run on a seed of its own, so every fight is the same fight whatever ran before it.
        ExpeditionState st = ExpeditionState.Instance;
        // The order matters here. The run state is reset first, then the seed is set and the
        // generator initialised, and only then is the party created, so the party comes from the
        // fight seed every time.
        st.ResetRunState();
        st.seed = FightSeed;
        ExpeditionRNG.Initialize(st.seed);
        st.party = PartyProgressionSimulator.CreatePartyThroughFloor(9, 4, null);
        st.currentFormation = formation;

        // The policy rng is derived from the formation, so the plain and forked runs of a
        // formation make the same choices.
        var rng = new ReplayableRandom(ExpeditionRNG.DeriveSeed(st.seed, formation));
        var policy = new RandomBattlePolicy(rng);

        // Every draw of the game's generator goes into the log, bar visual draws and those a simulation makes.
        BattleController before = BattleController.Instance;
        Action<ExpeditionRNG.RNGType, long> drawn = (type, index) => {
            // Draws made during a simulation are left out, because trials draw only on the forked
            // run and would otherwise show up as a divergence.
            if (type == ExpeditionRNG.RNGType.Visual || BattleController.SimulationActive) { return; }
            log.Add(string.Format("draw {0}#{1} {2}", type, index, BattleController.Instance?.currentUnit?.UnitName));
        };
        ExpeditionRNG.Drawn += drawn;

        BattleSim.Active = sim;
        BattleSim.Clear();

        try {
            BootstrapSettings.DisableBootstraps = true;
            BattleSceneLoader.LoadBattle(false);
            yield return ctx.WaitUntil(() => BattleController.Instance != null && BattleController.Instance != before,
                20f, formation + ": the battle loads");
            if (!ctx.Passed) { yield break; }

            BattleController bc = BattleController.Instance;
            bool resolved = false; bool victory = false;
            Action<bool> onResolved = v => { resolved = true; victory = v; };
            bc.OnBattleResolved += onResolved;
            yield return ctx.WaitUntil(() => bc.battleInProgress, 30f, formation + ": the battle starts");
            if (!ctx.Passed) { yield break; }

            log.Add("fighting " + formation + ": "
                + string.Join(",", bc.enemyUnits.Select(e => e.enemyMember?.EnemyID))
                + " vs "
                + string.Join(",", bc.playerUnits.Select(p => p.UnitName)));

            // Time is sped up only for the fight, and the finally below sets it back.
            Time.timeScale = 20f;
            string predicted = null; // the outcome of the trial of the pick that was forked

            // ---- and then every party turn is played: fork, apply the pick, let that run, repeat
            for (int partyTurns = 1; ; partyTurns++) {
                if (sim) { yield return null; }

                bool atDecision = false;
                yield return BattleLookahead.WaitForQuiet(bc, DecisionFrames, q => atDecision = q);
                if (!bc.battleInProgress) { break; }
                if (!atDecision) { log.Add("stuck"); ctx.Check(false, formation + ": the fight keeps moving", HarnessDiagnostics.DescribeBattle()); break; }

                // The trial of the last pick must have played exactly the state the fight is now in.
                string state = BattleLookahead.Fingerprint(bc);
                // A trial's prediction is checked at the next decision, once the pick has played
                // out. It is cleared after one check, so each prediction is compared once only.
                if (predicted != null) {
                    stats.PredictionChecks++;
                    if (predicted != state) {
                        stats.PredictionMisses++;
                        ctx.Log(string.Format("[{0}] {1} turn {2}: the trial of the pick played mispredicted: {3} (predicted, then got)\n  predicted: {4}",
                            ModeName, formation, partyTurns, BattleLookahead.FingerprintDiff(predicted, state), predicted));
                    }
                    predicted = null;
                }
                // The turn limit is tested after the prediction check, so the pick played on the
                // last allowed turn is still checked. With 20, the fight stops at the decision of
                // turn 21.
                if (partyTurns > MaxPartyTurns) {
                    log.Add(string.Format("stopped after {0} party turns", MaxPartyTurns));
                    break;
                }
                log.Add(string.Format("turn {0}: {1}", partyTurns, state));

                // The action the lookahead would be asking about is needed for its target settings, so it
                // is chosen first; the policy's later choice runs on an unforked rng either way.
                Dictionary<string, string> trialEnds = null;
                // stats is null on the plain run, so only the forked run forks, and only on its
                // first ForkedTurns party turns.
                if (stats != null && partyTurns <= ForkedTurns) {
                    // The coming pick is found on a copy of the policy's rng, so forking here
                    // leaves the draws of the choice below just as they are in the plain run.
                    yield return Fork(ctx, bc, formation, partyTurns, stats, ComingPick(bc, rng), ends => trialEnds = ends);
                    if (!ctx.Passed) { yield break; }
                }

                ActionInstance action = null;
                yield return policy.ChooseAction(bc, null, a => action = a);
                if (action == null) { log.Add("no action"); break; }

                string refused = null; int? aimed = null;
                BattleLookahead.Choice pick = new BattleLookahead.Choice {
                    Id = "pick",
                    Action = action,
                    PickTarget = c => { BattleUnit u = null; IEnumerator it = policy.ChooseTarget(c, null, x => u = x); while (it.MoveNext()) { } return u; }
                };
                yield return BattleLookahead.Apply(bc, pick, r => refused = r, a => aimed = a);
                if (refused != null) { log.Add("refused: " + refused); break; }
                // predicted stays null when no trial of this action and aim ended on a turn, and
                // then the next decision checks nothing.
                if (trialEnds != null) { trialEnds.TryGetValue(PairKey(action, aimed), out predicted); }
            }

            if (!bc.battleInProgress) {
                yield return ctx.WaitUntil(() => resolved, 60f, formation + ": the battle resolves", false);
            }
            bc.OnBattleResolved -= onResolved;
            var inv = CultureInfo.InvariantCulture;
            // HP is written with "R" so that any difference in value shows up in the comparison.
            log.Add((bc.battleInProgress ? "unfinished" : resolved ? (victory ? "won" : "lost") : "unresolved") + " | "
                + string.Join(" | ", bc.playerUnits.Cast<BattleUnit>().Concat(bc.enemyUnits).Select(u => u.UnitName + " " + u.CurrHP.ToString("R", inv))));

        } finally {
            // The handler is removed even if the fight breaks off early, so it never writes into
            // the next fight's log.
            ExpeditionRNG.Drawn -= drawn;
            Time.timeScale = 1f;
            BattleSim.Clear();
        }

        if (BattleSceneLoader.Instance != null) { BattleSceneLoader.Instance.UnloadBattle(); }
        else { ScreenHost.Close(GameScreen.Battle); }
        yield return ctx.WaitUntil(() => BattleController.Instance == null && !ScreenHost.IsOpen(GameScreen.Battle), 20f, formation + ": the battle unloads");
    }

    /// <summary>
    /// The key a trial's outcome is kept under: the action's identity and the unit aimed at, or "-" for none.
    /// </summary>
    static string PairKey(ActionInstance action, int? aimed)
    {
        // The key uses the object's identity hash, not its Equals, so a trial and the played pick
        // match only when they hold the same ActionInstance.
        return string.Format("{0}@{1}", RuntimeHelpers.GetHashCode(action), aimed.HasValue ? aimed.Value.ToString() : "-");
    }

    /// <summary>
    /// The pairs a decision's forks are played under: the coming action's targets first, then up to
    /// PairsPerDecision more taken round-robin across the other castable actions.
    /// </summary>
    static List<BattleLookahead.Choice> Pairs(BattleController bc, ActionInstance coming)
    {
        BattlePlayer player = (BattlePlayer)bc.currentUnit;
        var out_pairs = coming != null ? Targets(bc, player, coming) : new List<BattleLookahead.Choice>();
        var others = new List<List<BattleLookahead.Choice>>();
        foreach (ActionInstance a in player.ActiveActions.Values.ToList()) {
            if (a == coming || a.currentCooldown > 0 || !BattleAbilityListMenuEntry.IsCastable(player, a)) { continue; }
            List<BattleLookahead.Choice> ts = Targets(bc, player, a);
            if (ts.Count > 0) { others.Add(ts); }
        }
        int cap = out_pairs.Count + PairsPerDecision;
        // Each round takes the round'th target of every other action until cap is reached. For
        // example, with lists of 3, 1 and 4 targets and a cap of 6 extra, round 0 adds 3, round 1
        // adds 2 and round 2 adds 1.
        for (int round = 0; out_pairs.Count < cap && others.Any(l => l.Count > round); round++) {
            foreach (List<BattleLookahead.Choice> l in others) {
                if (round < l.Count && out_pairs.Count < cap) { out_pairs.Add(l[round]); }
            }
        }
        return out_pairs;
    }

    static List<BattleLookahead.Choice> Targets(BattleController bc, BattlePlayer player, ActionInstance a)
    {
        var result = new List<BattleLookahead.Choice>();
        // A targeting of 0 is treated the same as None: one choice with no target.
        if (a.Targeting == 0 || a.Targeting == TargetingRule.None) { result.Add(new BattleLookahead.Choice { Id = a.Id, Action = a }); return result; }
        foreach (BattleUnit t in bc.GetTargetCandidates(a).Where(u => BattleTargeting.IsValidHoverTarget(u, a.Targeting, player))) {
            result.Add(new BattleLookahead.Choice { Id = a.Id, Action = a, TargetId = t.UnitID });
        }
        // An action with no valid target still gets one untargeted choice, so it is never dropped
        // from the pairs.
        if (result.Count == 0) { result.Add(new BattleLookahead.Choice { Id = a.Id, Action = a }); }
        return result;
    }

    /// <summary>
    /// The action the caller's policy is coming to: a policy is asked on a copy of the rng, so the caller's
    /// own generator is left where it was.
    /// </summary>
    static ActionInstance ComingPick(BattleController bc, ReplayableRandom copy)
    {
        ActionInstance pick = null;
        IEnumerator it = new RandomBattlePolicy(copy.Copy()).ChooseAction(bc, null, a => pick = a);
        // The policy's enumerator is drained in one go, without giving Unity a frame.
        do { } while (it.MoveNext());
        return pick;
    }

    /// <summary>
    /// Forks the fight at its next decision, plays the trials through and restores, recording what a fork
    /// cost, whether every trial restored exactly, and whether a trial played again on the same rolls ends
    /// the same way. done gets each pair's outcome, keyed as PairKey says.
    /// </summary>
    static IEnumerator Fork(HarnessContext ctx, BattleController bc, string formation, int turn, Stats stats, ActionInstance coming,
                            Action<Dictionary<string, string>> done)
    {
        Func<string, string> tag = what => string.Format("[{0}] {1} turn {2} ({3})", ModeName, formation, turn, what);
        var ends = new Dictionary<string, string>();
        var firstEnd = new Dictionary<int, string>(); // per pair, the first trial played
        List<BattleLookahead.Choice> pairs = Pairs(bc, coming);
        // With nothing castable there are no trials, so ends is empty and the played pick is not
        // predicted.
        if (pairs.Count == 0) { done(ends); yield break; }

        // One fingerprint is taken before any trial. Each of the four runs below must restore to
        // it.
        string before = BattleLookahead.Fingerprint(bc);

        Action<JObject, string> account = (reply, what) => {
            // A failed or missing reply fails a check and adds nothing to the counts.
            if (reply == null || (bool?)reply["ok"] != true) {
                ctx.Check(false, tag(what) + ": the lookahead runs", reply?["error"]?.ToString() ?? "no reply");
                return;
            }
            stats.Forks++;
            stats.ForkMs += (double)reply["forkMs"];
            stats.ForkSize = Mathf.Max(stats.ForkSize, (int)reply["forkSize"]);

            foreach (JObject res in ((JArray)reply["results"]).OfType<JObject>()) {
                foreach (JObject t in ((JArray)res["trials"]).OfType<JObject>()) {
                    stats.Trials++;

                    stats.FieldChecks++;
                    var fieldDiffs = t["restoreDiffs"] as JArray;
                    if (fieldDiffs != null && fieldDiffs.Count > 0) {
                        stats.FieldMismatches++;
                        ctx.Log(string.Format("{0}: after the trial of {1} (sample {2}) the restore left fields changed:\n  ",
                            tag(what), res["option"], t["sample"]) + string.Join("\n  ", fieldDiffs.Select(f => (string)f)));
                    }

                    stats.TrialMs += (double)t["ms"];
                    stats.TrialFrames += (long)t["frames"];
                    // ticks may be absent from a trial, and then it counts as zero.
                    stats.TrialTicks += (long?)t["ticks"] ?? 0;
                    if ((double)t["ms"] > stats.SlowestMs) { stats.SlowestMs = (double)t["ms"]; stats.Slowest = string.Format("{0} {1}, ended {2}", tag(what), res["option"], t["end"]); }

                    switch ((string)t["end"]) {
                        case "won": stats.Won++; break;
                        case "lost": stats.Lost++; break;
                        case "refused": stats.Refused++; break;
                        case "timeout": stats.Timeouts++; ctx.Log(string.Format("{0}: a trial of {1} timed out", tag(what), res["option"])); break;
                    }
                }
            }
            // restoreMs is taken as per trial and multiplied by trialCount, so Describe can divide
            // by Trials. For example, 0.5 ms over 4 trials adds 2 ms.
            stats.RestoreMs += (double)reply["restoreMs"] * (int)reply["trialCount"];

            stats.RestoreChecks++;
            string after = BattleLookahead.Fingerprint(bc);
            if (after != before) {
                stats.RestoreMismatches++;
                ctx.Log(tag(what) + ": after the restore the fight differs: " + BattleLookahead.FingerprintDiff(before, after) + "\n  before: " + before);
            }
        };
        Action<BattleLookahead.Choice, int, JObject> collect = (choice, sample, outcome) => {
            // A trial that reaches the next turn is recorded as the live controller's fingerprint
            // at that moment, which is then comparable with the fight's state. Any other end is
            // kept as its end word.
            string end = (string)outcome["end"] == "turn" ? BattleLookahead.Fingerprint(BattleController.Instance) : (string)outcome["end"];
            int pair = pairs.IndexOf(choice);
            // Only the first trial of each pair is kept, and that one is what the repeat below is
            // compared against.
            if (pair >= 0 && !firstEnd.ContainsKey(pair)) { firstEnd[pair] = end; }
            if ((string)outcome["end"] == "turn") {
                // aimed counts only if it is an integer token. Anything else keys the pair with
                // "-".
                int? aimed = outcome["aimed"] is JToken a && a.Type == JTokenType.Integer ? (int?)(int)outcome["aimed"] : (int?)null;
                // Only trials that reach a turn go into ends. They are keyed by the aim the trial
                // reports, so the played pick is looked up by the aim Apply reports.
                ends[PairKey(choice.Action, aimed)] = end;
            }
        };

        JObject reply = null;
        yield return BattleLookahead.Run(bc, pairs, new BattleLookahead.Settings { TrueSeed = true, Verify = true, Inspect = collect }, r => reply = r);
        account(reply, "every pair, own rolls");

        // The first pair played again on the fight's own rolls must end the same way.
        string again = null;
        reply = null;
        yield return BattleLookahead.Run(bc, pairs.Take(1).ToList(),
            new BattleLookahead.Settings { TrueSeed = true, Verify = true, Inspect = (choice, sample, outcome) => { again = (string)outcome["end"] == "turn" ? BattleLookahead.Fingerprint(BattleController.Instance) : (string)outcome["end"]; } },
            r => reply = r);
        account(reply, "first pair again");

        string first;
        // The repeat is counted only when both the first trial of pair 0 and the replay reported
        // an end.
        if (firstEnd.TryGetValue(0, out first) && again != null) {
            stats.RepeatChecks++;
            if (first != again) {
                stats.RepeatMismatches++;
                ctx.Log(tag("first pair again") + ": played again it ended differently: " + BattleLookahead.FingerprintDiff(first, again) + " (first, then again)\n  first: " + first);
            }
        }

        // The first pair on two samples of its own seed, then two turns deep.
        reply = null;
        yield return BattleLookahead.Run(bc, pairs.Take(1).ToList(),
            new BattleLookahead.Settings { Samples = 2, Verify = true },
            r => reply = r);
        account(reply, "own seed, two samples");
        reply = null;
        yield return BattleLookahead.Run(bc, pairs.Take(1).ToList(),
            new BattleLookahead.Settings { Depth = 2, Verify = true },
            r => reply = r);
        account(reply, "two turns deep");

        done(ends);
    }

    /// <summary>
    /// Counts and timings gathered over one pass. Only the forked runs add to them.
    /// </summary>
    sealed class Stats
    {
        public int Forks, Trials, Refused, Won, Lost, Timeouts;
        public double TrialMs, ForkMs, RestoreMs;
        public long TrialFrames, TrialTicks;
        public double SlowestMs;
        public string Slowest;
        public int RestoreChecks, RestoreMismatches;
        public int FieldChecks, FieldMismatches;
        public int RepeatChecks, RepeatMismatches;
        public int PredictionChecks, PredictionMisses;
        public int ForkSize;

        public string Describe()
        {
            return string.Format("{0} forks, {1} trials ({2} won, {3} lost, {4} refused, {5} timed out): ", Forks, Trials, Won, Lost, Refused, Timeouts)
                + string.Format("a trial {0:0.0} ms / {1:0.0} frames / ", Trials > 0 ? TrialMs / Trials : 0,
                                                                     Trials > 0 ? (double)TrialFrames / Trials : 0)
                + string.Format("{0:0} sim ticks (slowest {1:0} ms: {2}), ", Trials > 0 ? (double)TrialTicks / Trials : 0, SlowestMs, Slowest ?? "-")
                + string.Format("a capture {0:0.00} ms ({1} objects at most), a restore {2:0.00} ms; ", Forks > 0 ? ForkMs / Forks : 0, ForkSize, Trials > 0 ? RestoreMs / Trials : 0)
                + string.Format("restores {0}/{1} exact ({2}/{3} field by field), ", RestoreChecks - RestoreMismatches, RestoreChecks,
                                FieldChecks - FieldMismatches, FieldChecks)
                + string.Format("repeats {0}/{1} the same, ", RepeatChecks - RepeatMismatches, RepeatChecks)
                + string.Format("predictions {0}/{1} right", PredictionChecks - PredictionMisses, PredictionChecks);
        }
    }

    /// <summary>A System.Random that counts its draws, so a copy can be brought to the same state.</summary>
    sealed class ReplayableRandom : System.Random
    {
        readonly int seed;
        int draws;
        public ReplayableRandom(int seed) : base(seed) { this.seed = seed; }
        public override int Next() { draws++; return base.Next(); }
        public override int Next(int maxValue) { draws++; return base.Next(maxValue); }
        public override int Next(int minValue, int maxValue) { draws++; return base.Next(minValue, maxValue); }
        public override double NextDouble() { draws++; return base.NextDouble(); }
        /// <summary>
        /// The copy replays as many Next calls as draws were counted on this generator.
        /// </summary>
        public ReplayableRandom Copy() { var c = new ReplayableRandom(seed); for (int i = 0; i < draws; i++) { c.Next(); } return c; }
    }
}
