using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MoonSharp.Interpreter;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary> Looking before acting.
///
/// Each candidate move is played on a fork of the live fight (`BattleFork`). A trial plays the
/// candidate like any other turn, optionally plays a few more party turns with a simple policy,
/// and stops when the fight ends, stalls or reaches the depth limit. `BattleFork.Restore` then
/// puts the fight back, and the fight's fingerprint is compared before and after to catch
/// anything a restore left changed. </summary>
public static class BattleLookahead
{
    /// <summary> One candidate move and where to aim it. </summary>
    public sealed class Choice
    {
        public string Id;
        /// <summary> The acting member's own move. </summary>
        public ActionInstance Action;
        /// <summary> Or an item to use. </summary>
        public InventorySlot Item;
        public int? TargetId;
        /// <summary> A picker evaluated on the fight once the target cursor is open. </summary>
        public Func<BattleController, BattleUnit> PickTarget;
    }

    public sealed class Settings
    {
        public int Samples = 1;
        /// <summary> How many further party turns the rollout policy plays after the candidate.
        /// 0 plays only the candidate and stops at the next party decision. </summary>
        public int Depth;
        public int MaxFrames = 20000;
        /// <summary> Called with every trial's choice, sample index and outcome. </summary>
        public Action<Choice, int, JObject> Inspect;
        /// <summary> Verify the fork after every restore and report the fields it found changed. </summary>
        public bool Verify;
        /// <summary> Play each trial from the expedition's own seed instead of a per-trial seed;
        /// this allows only a single sample. </summary>
        public bool TrueSeed;
    }

    /// <summary> Identical consecutive signatures required before a party decision counts as settled. </summary>
    public const int StableFrames = 3;

    const int EndSettleFrames = 3;

    /// <summary> Evaluate each choice from the live fight's own state. Must start at a settled party
    /// decision; otherwise the call refuses. </summary>
    public static IEnumerator Run(BattleController bc, IReadOnlyList<Choice> choices, Settings settings,
        Action<JObject> done)
    {
        if (settings == null) settings = new Settings();
        // Trials set this static flag and restore the fight under it, so a second lookahead
        // running alongside would restore over the first one's trial.
        if (BattleController.SimulationActive)
        {
            done(Error("a lookahead is already running"));
            yield break;
        }
        // A frame is yielded when the frameless sim is active, presumably so the sim's work can go
        // on between steps.
        if (BattleSim.Active) yield return null;
        var quiet = false;
        yield return WaitForQuiet(bc, 600, ok => quiet = ok);
        if (!quiet)
        {
            done(Error("not at a party decision with the fight settled"));
            yield break;
        }

        var wallStart = Time.realtimeSinceStartup;
        var frameStart = Time.frameCount;
        var actor = bc.currentUnit;
        var before = Summary(bc);
        // Taken before the first trial, to check every restore against.
        var fpBefore = Fingerprint(bc);
        var fork = BattleFork.Capture(bc);

        var runSeed = ExpeditionRNG.Seed;
        // TrueSeed forces a single sample, because every sample would replay the same seed and
        // give the same outcome.
        var samples = settings.TrueSeed ? 1 : Mathf.Max(1, settings.Samples);

        var results = new JArray();
        float restoreMs = 0; int trials = 0;
        string restoreDiff = null;
        foreach (var choice in choices)
        {
            var outcomes = new JArray();
            for (var sample = 0; sample < samples; sample++)
            {
                var seed = settings.TrueSeed
                    ? runSeed
                    : string.Format("{0}|lookahead|{1}:{2}:{3}|{4}", runSeed, actor?.UnitID, actor?.TurnNumber,
                        bc.BattleClock.ToString("R", CultureInfo.InvariantCulture), sample);
                JObject outcome = null;
                yield return Trial(bc, fork, choice, sample, seed, settings, o => outcome = o);
                restoreMs += fork.RestoreMs;
                trials++;
                outcomes.Add(outcome);
                // Only the first differing fingerprint is kept, since later trials start from the
                // same restored state and would repeat it. Comparison is against fpBefore, taken
                // once before any trial.
                if (restoreDiff == null) restoreDiff = FingerprintDiff(fpBefore, Fingerprint(bc));
            }
            var entry = new JObject
            {
                ["option"] = choice.Id,
                ["target"] = choice.TargetId.HasValue ? (JToken)choice.TargetId.Value : JValue.CreateNull(),
                ["trials"] = outcomes,
                ["mean"] = Mean(outcomes),
            };
            results.Add(entry);
        }

        var result = new JObject
        {
            ["ok"] = true,
            ["actor"] = actor?.UnitID,
            ["before"] = before,
            ["results"] = results,
            ["trueSeed"] = settings.TrueSeed,
            ["samples"] = samples,
            ["depth"] = settings.Depth,
            ["trialCount"] = trials,
            ["frames"] = Time.frameCount - frameStart,
            ["ms"] = Math.Round((Time.realtimeSinceStartup - wallStart) * 1000f, 1),
            ["forkMs"] = Math.Round(fork.CaptureMs, 2),
            ["restoreMs"] = trials > 0 ? Math.Round(restoreMs / trials, 2) : 0,
            ["forkSize"] = fork.Size,
            ["verified"] = settings.Verify,
        };
        if (restoreDiff != null)
        {
            result["warning"] = "the fight differed after a restore";
            result["restoreDiff"] = restoreDiff;
            Debug.LogError($"[Lookahead] The fight differs after a restore: {restoreDiff}\n  before: {fpBefore}");
        }
        done(result);
    }

    /// <summary> One trial: the candidate, then up to `Depth` party turns chosen by `Rollout`, until the
    /// fight ends, stalls or reaches the depth limit. The fork is restored afterwards. </summary>
    static IEnumerator Trial(BattleController bc, BattleFork fork, Choice choice, int sample, string seed,
        Settings settings, Action<JObject> done)
    {
        var wallStart = Time.realtimeSinceStartup;
        var frameStart = Time.frameCount;
        var tickStart = BattleSim.Ticks;
        string end = null, error = null;
        int? aimed = null;
        var partyTurns = 0;
        List<string> restoreDiffs = null;

        // SimulatedEnd's sign tells what the trial found without re-reading the roster.
        BattleController.SimulatedEnd = 0;
        BattleController.SimulationActive = true;
        ProfileService.BeginSuppressDiscovery();
        // Every trial reseeds the random streams while their draw counts are kept. With TrueSeed
        // all trials share the run seed. Otherwise the seed is built from the actor, turn, clock
        // and sample index, so the same sample of the same decision always draws the same rolls.
        ExpeditionRNG.SetSeedKeepingCounts(seed);
        JObject outcome;
        try
        {
            var move = choice;
            while (true)
            {
                string refused = null;
                yield return Apply(bc, move, r => refused = r, a => { if (!aimed.HasValue) aimed = a; });
                if (refused != null)
                {
                    end = "refused";
                    error = refused;
                    break;
                }
                var atDecision = false;
                yield return WaitForQuiet(bc, settings.MaxFrames, ok => atDecision = ok);
                if (BattleController.SimulatedEnd != 0)
                {
                    end = BattleController.SimulatedEnd > 0 ? "won" : "lost";
                    yield return SettleFrames(bc, EndSettleFrames, 120);
                    break;
                }
                if (!atDecision)
                {
                    end = "timeout";
                    break;
                }
                // With Depth 0 the loop stops at the first settled decision after the candidate.
                // Depth n lets the rollout play n more party turns.
                if (partyTurns >= settings.Depth)
                {
                    end = "turn";
                    break;
                }
                // The rollout attacks the lowest-HP valid enemy, breaking ties by lowest id, so it
                // always picks the same target. It defends when no attack is possible and returns
                // null when neither move exists.
                move = Rollout(bc);
                if (move == null)
                {
                    end = "turn";
                    break;
                }
                partyTurns++;
            }
            // A frame is yielded before reading the outcome when the frameless sim is active.
            if (BattleSim.Active) yield return null;
            outcome = Outcome(bc, end, error);
            outcome["sample"] = sample;
            outcome["partyTurns"] = partyTurns;
            if (aimed.HasValue) outcome["aimed"] = aimed.Value;
            outcome["frames"] = Time.frameCount - frameStart;
            outcome["ticks"] = BattleSim.Ticks - tickStart;
            outcome["ms"] = Math.Round((Time.realtimeSinceStartup - wallStart) * 1000f, 1);
            settings.Inspect?.Invoke(choice, sample, outcome);
        }
        finally
        {
            // A timed-out trial may still have coroutines running: stop them before the restore.
            var abandoned = end == "timeout";
            // Restoring while a trial's coroutines are still running would let them keep writing
            // into the restored fight, so the controller's own coroutines, the script executors'
            // coroutines and the sim's routines are all stopped first.
            if (abandoned) StopTrialCoroutines(bc);
            fork.Restore();
            if (settings.Verify) restoreDiffs = fork.Verify(12);
            BattleController.SimulatedEnd = 0;
            BattleController.SimulationActive = false;
            ProfileService.EndSuppressDiscovery();
            // An abandoned trial stopped the battle loop mid-step along with everything else, so
            // the loop must be restarted, and only after the state is back, or it would resume
            // from trial state.
            if (abandoned)
                // After fork.Restore(): the loop restarts from the restored state.
                bc.RestartBattleLoopAfterFork();
            // Runs after every trial, abandoned or not, once the static flags are cleared.
            bc.RefreshAfterFork();
        }
        // outcome is always assigned here: an exception thrown inside the try would pass through
        // the finally block and never reach this line.
        if (restoreDiffs != null && restoreDiffs.Count > 0)
        {
            outcome["restoreDiffs"] = new JArray(restoreDiffs);
            Debug.LogError($"[Lookahead] After the trial of {choice.Id} the restore left these fields changed:\n  {string.Join("\n  ", restoreDiffs)}");
        }
        if (BattleSim.Active) yield return null;
        done(outcome);
    }

    /// <summary> Stop the coroutines an abandoned trial left running on the controller and the script executors. </summary>
    static void StopTrialCoroutines(BattleController bc)
    {
        bc.StopAllCoroutines();
        if (LuaExecutor.Instance != null) LuaExecutor.Instance.StopAllCoroutines();
        if (LuaActionExecutor.Instance != null) LuaActionExecutor.Instance.StopAllCoroutines();
        if (LuaEnemyBehaviorExecutor.Instance != null) LuaEnemyBehaviorExecutor.Instance.StopAllCoroutines();
        BattleSim.Clear();
    }

    /// <summary> Put one move on the fight the way the player would: open the move, wait for the
    /// target cursor, then confirm a target. Reports the refusal when the move cannot be made, and
    /// the unit the cursor was confirmed on. </summary>
    public static IEnumerator Apply(BattleController bc, Choice choice,
        Action<string> refuse, Action<int?> aimed)
    {
        var actor = bc.currentUnit;
        if (!(actor is BattlePlayer player))
        {
            refuse("no party member is choosing");
            yield break;
        }
        var turn = player.TurnNumber;

        if (choice.Item != null) bc.BeginItemTargeting(choice.Item);
        else if (choice.Action != null) bc.BeginActionSelection(choice.Action);
        else { refuse("nothing to play"); yield break; }
        var cursor = false;
        // Wait for the target cursor to open; the first step may be a frameless pump.
        for (var waited = 0; waited < 600; waited++)
        {
            // Under the frameless sim the first wait pumps the sim instead of yielding a frame, so
            // a cursor that opens without waiting for a frame is seen at once. Later iterations
            // yield real frames.
            var frameless = BattleSim.Active && waited == 0;
            if (frameless) BattleSim.PumpUntilQuiet(100000);
            else yield return null;
            if (!bc.battleInProgress || BattleController.SimulatedEnd != 0) break;
            if (bc.IsTargetSelecting && bc.TargetSelector != null && bc.TargetSelector.IsSelecting)
            {
                cursor = true;
                break;
            }
            // The turn passed to someone else, or the move started resolving without a cursor, as
            // with a move that needs no target. The move counts as played and reports no aimed
            // unit.
            if (!ReferenceEquals(bc.currentUnit, player) || player.TurnNumber != turn
                || bc.isActionInProgress || bc.isEndingTurn)
                break;
            // The choice menu is still up after several frames, or after a quiet pump, with no
            // cursor; this is read as the move having no valid target.
            if (bc.AwaitingPlayerChoice && (waited > 2 || (frameless && BattleSim.Quiet)))
            {
                refuse("no valid target right now");
                yield break;
            }
        }
        if (!cursor) { aimed(null); yield break; }

        // The cursor is open: let its hover logic settle before picking a target.
        if (BattleSim.Active)
            for (var f = 0; f < 600; f++)
            {
                BattleSim.PumpUntilQuiet(100000);
                if (BattleSim.Quiet
                    && bc.IsTargetSelecting && bc.currentAction != null
                    && bc.TargetSelector != null && bc.TargetSelector.IsSelecting
                    && AgentBattleView.BattleSettled(bc))
                    break;
                yield return null;
            }
        else
            for (var f = 0; f < 3; f++) yield return null;

        var action = bc.currentAction;
        if (action == null || !bc.IsTargetSelecting)
        {
            refuse("the target cursor closed");
            yield break;
        }
        var target = choice.PickTarget != null
            ? choice.PickTarget(bc)
            : choice.TargetId.HasValue
                ? bc.Roster.FirstOrDefault(u => u.UnitID == choice.TargetId.Value)
                : (bc.TargetSelector.CurrentHoveredUnit
                    ?? bc.GetTargetCandidates(action).FirstOrDefault(u => bc.IsValidHoverTarget(u, action.Targeting)));
        if (target == null || !bc.IsValidHoverTarget(target, action.Targeting))
        {
            refuse(choice.TargetId.HasValue ? $"unit {choice.TargetId} isn't a valid target" : "no valid target");
            yield break;
        }
        bc.ConfirmSelectedTarget(target);
        if (BattleSim.Active) BattleSim.PumpUntilQuiet(100000);
        else yield return null;
        // The cursor is still open on the same action after confirming, which means the confirm
        // was rejected.
        if (bc.IsTargetSelecting && ReferenceEquals(bc.currentAction, action) && bc.TargetSelector.IsSelecting)
        {
            refuse($"{target.UnitName} isn't a valid target");
            yield break;
        }
        aimed(target.UnitID);
    }

    /// <summary> A simple policy for further party turns: attack the weakest valid enemy, otherwise defend. </summary>
    public static Choice Rollout(BattleController bc)
    {
        if (!(bc.currentUnit is BattlePlayer player)) return null;
        var attack = player.GetOrCreateActionInstance("attack");
        if (attack != null && BattleAbilityListMenuEntry.IsCastable(player, attack))
        {
            var target = bc.GetTargetCandidates(attack)
                .Where(u => u.IsEnemy && u.IsAlive() && bc.IsValidHoverTarget(u, attack.Targeting))
                .OrderBy(u => u.CurrHP).ThenBy(u => u.UnitID)
                .FirstOrDefault();
            if (target != null)
                return new Choice { Id = "rollout", Action = attack, TargetId = target.UnitID };
        }
        var defend = player.GetOrCreateActionInstance("defend");
        return defend == null ? null : new Choice { Id = "rollout", Action = defend };
    }

    /// <summary> Step frames until a party decision has settled: the same signature for StableFrames
    /// frames in a row, or a quiet frameless pump. Reports false when the fight ends or maxFrames pass. </summary>
    public static IEnumerator WaitForQuiet(BattleController bc, int maxFrames, Action<bool> done)
    {
        string last = null;
        var stable = 0;
        // The bound is inclusive, so maxFrames = 600 checks up to 601 frames.
        for (var frame = 0; frame <= maxFrames; frame++)
        {
            if (BattleSim.Active) BattleSim.PumpUntilQuiet(100000);
            // Ends and stalls both report false. The caller tells them apart through SimulatedEnd.
            if (bc == null || !bc.battleInProgress || BattleController.SimulatedEnd != 0)
            {
                done(false);
                yield break;
            }
            if (AgentBattleView.PlayerChoosing(bc) && AgentBattleView.BattleSettled(bc))
            {
                var signature = Signature(bc);
                stable = signature == last ? stable + 1 : 1;
                last = signature;
                // Under the frameless sim a quiet pump counts as settled at once. With real
                // frames, StableFrames (3) identical signatures in a row are needed, for example
                // signatures A, A, A on frames 4 to 6.
                if (stable >= StableFrames || (BattleSim.Active && BattleSim.Quiet))
                {
                    done(true);
                    yield break;
                }
            }
            else
            {
                // Any frame that is not a settled choice restarts the count, so the stable frames
                // have to be consecutive.
                stable = 0;
                last = null;
            }
            yield return null;
        }
        done(false);
    }

    /// <summary> Frames until the same signature holds for the given number of frames in a row. </summary>
    static IEnumerator SettleFrames(BattleController bc, int frames, int maxFrames)
    {
        string last = null;
        var stable = 0;
        // Stops after maxFrames even when the signature never holds steady, so an animating end
        // screen cannot hang the trial.
        for (var frame = 0; frame < maxFrames && stable < frames; frame++)
        {
            yield return null;
            var signature = Signature(bc);
            stable = signature == last ? stable + 1 : 1;
            last = signature;
        }
    }

    /// <summary> A lightweight state signature for the settle checks. </summary>
    static string Signature(BattleController bc)
    {
        var sb = new StringBuilder();
        sb.Append(bc.currentUnit?.UnitID).Append('|').Append(bc.currentUnit?.TurnNumber).Append('|')
          .Append(bc.BattleClock.ToString("R", CultureInfo.InvariantCulture)).Append('|')
          .Append(BattleLog.Entries.Count).Append('|').Append(RngDraws()).Append('|')
          .Append(bc.readyQueue.Count).Append('|').Append(bc.chargeQueue.Count).Append('|')
          .Append(bc.isActionInProgress).Append(bc.isEndingTurn).Append(bc.IsTargetSelecting);
        foreach (var u in bc.Roster)
            sb.Append('|').Append(u.CurrHP.ToString("R", CultureInfo.InvariantCulture))
              .Append(',').Append(u.CurrMP.ToString("R", CultureInfo.InvariantCulture))
              .Append(',').Append(u.Rp.ToString("R", CultureInfo.InvariantCulture))
              .Append(',').Append(u.Cp.ToString("R", CultureInfo.InvariantCulture))
              .Append(',').Append(u.member.AllStatuses.Count)
              .Append(',').Append(u.PendingCharge?.Id);
        return sb.ToString();
    }

    static long RngDraws()
    {
        long n = 0;
        // The total of all stream call counts; any draw on any stream changes it.
        foreach (var count in ExpeditionRNG.GetCallIndices().Values) n += count;
        return n;
    }

    /// <summary> The fight's full state as text: one line for the fight, then one line per unit.
    /// Compared before and after the trials to catch anything a restore left changed. </summary>
    public static string Fingerprint(BattleController bc)
    {
        var sb = new StringBuilder();
        sb.Append("acting ").Append(bc.currentUnit != null ? bc.currentUnit.UnitID.ToString(CultureInfo.InvariantCulture) : "-")
          .Append(" turn ").Append(bc.currentUnit != null ? bc.currentUnit.TurnNumber.ToString(CultureInfo.InvariantCulture) : "-")
          .Append(" clock ").Append(R(bc.BattleClock))
          .Append(" log ").Append(BattleLog.Entries.Count)
          .Append(" ready [").Append(string.Join(",", bc.readyQueue.Select(u => u.UnitID))).Append(']')
          .Append(" charges [").Append(string.Join(",", bc.chargeQueue.Select(a => $"{a?.caster?.UnitID}:{a?.Id}"))).Append(']')
          .Append(" rng [").Append(string.Join(",", ExpeditionRNG.GetCallIndices().Where(p => p.Value != 0)
              .OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + p.Value))).Append(']')
          .Append(" seed ").Append(ExpeditionRNG.Seed)
          .Append(" pseudo [").Append(string.Join(",", PseudoChance.Totals
              .OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + R(p.Value)))).Append(']')
          .Append(" simRoutines ").Append(BattleSim.LiveCount);
        foreach (var u in bc.Roster)
        {
            var flags = new List<string>();
            if (u.IsDefending) flags.Add("defending");
            if (u.IsStalling) flags.Add("stalling");
            if (u.IsRemovedFromBattle) flags.Add("removed");
            if (u.HasRemains) flags.Add("remains");
            sb.Append("\n  #").Append(u.UnitID).Append(' ').Append(u.UnitName)
              .Append(" hp ").Append(R(u.CurrHP)).Append(" mp ").Append(R(u.CurrMP))
              .Append(" barrier ").Append(R(u.barrier)).Append(" rp ").Append(R(u.Rp))
              .Append(" cp ").Append(R(u.Cp)).Append(" turn ").Append(u.TurnNumber)
              .Append(" flags ").Append(flags.Count > 0 ? string.Join(",", flags) : "-")
              .Append(" row ").Append(u.Position != null ? u.Position.Row.ToString(CultureInfo.InvariantCulture) : "-")
              .Append(" col ").Append(u.Position != null ? u.Position.Column.ToString(CultureInfo.InvariantCulture) : "-")
              .Append(" charge ").Append(u.PendingCharge?.Id ?? "-")
              .Append(" mods ").Append(u.battleModifiers.Count)
              .Append(" statuses [").Append(string.Join(",", u.member.AllStatuses.Values.Select(
                  s => s.Key + ":" + (s.RemainingTurns.HasValue ? s.RemainingTurns.Value.ToString(CultureInfo.InvariantCulture) : "-")))).Append(']')
              .Append(" vars [").Append(Vars(u.member.battleVariables, null)).Append(']')
              .Append(" statusVars [").Append(string.Join(",", u.member.AllStatuses.Values.Where(s => s.battleVariables.Count > 0)
                  .Select(s => Vars(s.battleVariables, s.Key + ".")))).Append(']');
        }
        return sb.ToString();
    }

    static string R(float v) => v.ToString("R", CultureInfo.InvariantCulture);
    static string R(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    static string Vars(Dictionary<string, DynValue> vars, string prefix)
        => string.Join(",", vars.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => prefix + p.Key + "=" + Show(p.Value)));

    static string Show(DynValue v)
    {
        if (v == null) return "null";
        switch (v.Type)
        {
            case DataType.Nil: case DataType.Void: return "nil";
            case DataType.Number: return R(v.Number);
            case DataType.Boolean: return v.Boolean ? "true" : "false";
            // Spaces and commas are replaced so a string value cannot break the fingerprint's
            // space and comma splitting.
            case DataType.String: return "'" + v.String.Replace(' ', '_').Replace(',', ';') + "'";
            case DataType.Table: return "table(" + v.Table.Pairs.Count() + ")";
            default: return v.Type.ToString();
        }
    }

    /// <summary> What separates two fingerprints, named line by line and field by field. </summary>
    public static string FingerprintDiff(string before, string after)
    {
        if (before == after) return null;
        if (before == null || after == null) return (before ?? "(none)") + " -> " + (after ?? "(none)");
        var b = FingerprintLines(before);
        var a = FingerprintLines(after);

        var diffs = new List<string>();
        foreach (var (key, was) in b)
        {
            var now = a.FirstOrDefault(p => p.Key == key).Line;
            if (now == null) diffs.Add(key + ": only before");
            else if (now != was) diffs.Add(key + ": " + LineDiff(was, now));
        }
        foreach (var (key, _) in a)
            if (!b.Any(p => p.Key == key)) diffs.Add(key + ": only after");
        // Every line matched, but the order differed.
        if (diffs.Count == 0) diffs.Add("the same units in another order");
        return string.Join("; ", diffs);
    }

    static List<(string Key, string Line)> FingerprintLines(string fingerprint)
    {
        var lines = new List<(string, string)>();
        foreach (var raw in fingerprint.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line[0] == '#')
            {
                var cut = line.IndexOf(" hp ", StringComparison.Ordinal);
                // A unit line is keyed by "#id name", the text before " hp ", so units are matched
                // by identity even when their order changes.
                lines.Add((cut > 0 ? line.Substring(0, cut) : line.Split(' ')[0], line));
            }
            else lines.Add(("fight", line));
        }
        return lines;
    }

    /// <summary> Two fingerprint lines compared token by token; a bracketed list is compared element
    /// by element. </summary>
    static string LineDiff(string before, string after)
    {
        var tb = before.Split(' ');
        var ta = after.Split(' ');
        var diffs = new List<string>();
        if (tb.Length == ta.Length)
        {
            for (var i = 0; i < tb.Length; i++)
                if (tb[i] != ta[i])
                    diffs.Add((i > 0 && IsLabel(tb[i - 1]) ? tb[i - 1] + " " : "") + ValueDiff(tb[i], ta[i]));
        }
        else
        {
            // Tokens were added or removed: name what lies between the common prefix and suffix.
            var p = 0;
            while (p < tb.Length && p < ta.Length && tb[p] == ta[p]) p++;
            var s = 0;
            while (s < tb.Length - p && s < ta.Length - p && tb[tb.Length - 1 - s] == ta[ta.Length - 1 - s]) s++;
            diffs.Add((p > 0 && IsLabel(tb[p - 1]) ? tb[p - 1] + " " : "")
                + string.Join(" ", tb.Skip(p).Take(tb.Length - p - s)) + " -> "
                + string.Join(" ", ta.Skip(p).Take(ta.Length - p - s)));
        }
        return string.Join(", ", diffs);
    }

    static bool IsLabel(string token) => token.Length > 0 && char.IsLetter(token[0])
        && token.IndexOfAny(new[] { ':', '=', ',', '[', '\'' }) < 0;

    static string ValueDiff(string was, string now)
    {
        var e1 = Elements(was);
        var e2 = Elements(now);
        if (e1 != null && e2 != null)
        {
            var diffs = new List<string>();
            foreach (var (key, v) in e1)
            {
                var other = e2.FirstOrDefault(e => e.Key == key).Value;
                if (other == null) diffs.Add(key + " " + v + " -> (none)");
                else if (other != v) diffs.Add(key + " " + v + " -> " + other);
            }
            foreach (var (key, v) in e2)
                if (!e1.Any(e => e.Key == key)) diffs.Add(key + " (none) -> " + v);
            if (diffs.Count > 0) return string.Join(", ", diffs);
        }
        return was + " -> " + now;
    }

    static List<(string Key, string Value)> Elements(string list)
    {
        if (list.Length < 2 || list[0] != '[' || list[list.Length - 1] != ']') return null;
        var result = new List<(string, string)>();
        var inner = list.Substring(1, list.Length - 2);
        if (inner.Length == 0) return result;
        var keys = new HashSet<string>();
        foreach (var part in inner.Split(','))
        {
            var split = part.IndexOf('=');
            // Split on '=' first, since var values may contain ':'.
            if (split < 0) split = part.IndexOf(':');            // statuses and rng counts are key:n, pseudo totals and vars key=value
            // A pair with no key, or a key a list holds twice, reads no better than the flat diff.
            if (split <= 0 || !keys.Add(part.Substring(0, split))) return null;
            result.Add((part.Substring(0, split), part.Substring(split + 1)));
        }
        return result;
    }

    static JObject Outcome(BattleController bc, string end, string error)
    {
        var outcome = new JObject { ["end"] = end };
        if (error != null) outcome["error"] = error;
        outcome["clock"] = Math.Round(bc.BattleClock, 2);
        if (bc.currentUnit != null) outcome["next"] = bc.currentUnit.UnitID;
        outcome["party"] = new JArray(bc.playerUnits.Select(UnitState));
        outcome["enemies"] = new JArray(bc.enemyUnits.Select(UnitState));
        outcome["summary"] = Summary(bc);
        return outcome;
    }

    static JObject UnitState(BattleUnit u)
    {
        var standing = u.IsAlive() && !u.IsRemovedFromBattle;
        var state = new JObject
        {
            ["id"] = u.UnitID,
            ["name"] = u.UnitName,
            ["alive"] = standing,
            ["hp"] = u.CurrHP,
            ["maxHp"] = u.MaxHP,
            ["mp"] = u.CurrMP,
            ["maxMp"] = u.MaxMP,
            ["barrier"] = u.barrier,
            ["statuses"] = new JArray(u.member.GetAllActiveStatuses().Select(s => s.Header?.Json?.id)),
        };
        if (u.PendingCharge != null) state["charging"] = u.PendingCharge.Id;
        return state;
    }

    public static JObject Summary(BattleController bc)
    {
        float partyHp = 0, partyMax = 0, partyMp = 0, partyMpMax = 0; var partyDown = 0;
        foreach (var u in bc.playerUnits)
        {
            partyMax += u.MaxHP;
            partyMpMax += u.MaxMP;
            var standing = u.IsAlive() && !u.IsRemovedFromBattle;
            // Fallen or removed members still count toward the maximums but not toward current HP
            // or MP.
            if (standing) { partyHp += u.CurrHP; partyMp += u.CurrMP; }
            else partyDown++;
        }
        float enemyHp = 0, enemyMax = 0; var enemiesDown = 0; var enemiesAlive = 0;
        foreach (var u in bc.enemyUnits)
        {
            enemyMax += u.MaxHP;
            if (u.IsAlive() && !u.IsRemovedFromBattle) { enemyHp += u.CurrHP; enemiesAlive++; }
            else enemiesDown++;
        }
        return new JObject
        {
            ["partyHp"] = partyHp, ["partyMaxHp"] = partyMax,
            ["partyHpFrac"] = partyMax > 0 ? partyHp / partyMax : 0,
            ["partyMp"] = partyMp, ["partyMpFrac"] = partyMpMax > 0 ? partyMp / partyMpMax : 1,
            ["partyDown"] = partyDown, ["partyCount"] = bc.playerUnits.Count,
            ["enemyHp"] = enemyHp, ["enemyMaxHp"] = enemyMax,
            ["enemyHpFrac"] = enemyMax > 0 ? enemyHp / enemyMax : 0,
            ["enemiesAlive"] = enemiesAlive, ["enemiesDown"] = enemiesDown,
        };
    }

    static JObject Mean(JArray outcomes)
    {
        var mean = new JObject();
        // Refused trials are left out of the averages. When every trial was refused, only the
        // "refused" flag is reported.
        var played = outcomes.OfType<JObject>().Where(o => (string)o["end"] != "refused").ToList();
        if (played.Count == 0) { mean["refused"] = true; return mean; }
        // Averages the fields of the first played summary, so every summary must carry the same
        // numeric fields.
        foreach (var field in ((JObject)played[0]["summary"]).Properties())
            mean[field.Name] = Math.Round(played.Average(o => (double)o["summary"][field.Name]), 4);
        mean["won"] = Math.Round(played.Count(o => (string)o["end"] == "won") / (double)played.Count, 4);
        mean["lost"] = Math.Round(played.Count(o => (string)o["end"] == "lost") / (double)played.Count, 4);
        mean["timeout"] = Math.Round(played.Count(o => (string)o["end"] == "timeout") / (double)played.Count, 4);
        return mean;
    }

    static JObject Error(string error) => new JObject { ["ok"] = false, ["error"] = error };
}
