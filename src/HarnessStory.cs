/*
 * Drives two harness scenarios through the live game as coroutines. NarratorScenario first checks
 * the narrator's data files and text rules. It then plays a seeded run through the map, fights, a
 * close call, a member's fall and a loss, then two more new runs, and finally checks that the
 * narrator stays silent in batch mode. TitleCardsScenario checks act title cards on a new run, on
 * an act change, on a repeat visit and where the story is off. Both set static story and profile
 * switches on entry and restore them in a finally block. Their steps share the live singletons
 * (ExpeditionState, Narrator, NarratorStrip, RunHistory) and must run in order, each relying on
 * the run and history the one before left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MapView = Map.MapView;
using MapPlayerTracker = Map.MapPlayerTracker;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using static KeyBindingManager;

/// <summary>
/// The story's harness scenarios: the narrator over a run, from its data to the lines it says, and the
/// acts' title cards. The story is forced on here, so each scenario stands on its own.
/// </summary>
public static class HarnessStory
{
    /// <summary>
    /// Seed for the first run of both scenarios, so its map and first fight repeat between harness
    /// runs; the later runs in NextRuns pass their own seed strings.
    /// </summary>
    const string Seed = "harness-seed-1";

    /// <summary>
    /// The step order is load-bearing: RunAndWatch leaves a lost run on the death screen, NextRuns
    /// launches from that screen, and NobodyWatching goes last because it hands Story.ForceEnabled
    /// back to the game's own rule.
    /// </summary>
    public static IEnumerator NarratorScenario(HarnessContext ctx)
    {
        // Batch mode keeps the story off, as NobodyWatching checks, so the narrator and epithets
        // are forced on for everything before it.
        Story.ForceEnabled = true;
        Epithets.ForceEnabled = true;
        // Interludes are skipped here so title cards don't sit between runs; TitleCardsScenario is
        // where they are checked.
        StoryInterludes.HarnessSkip = true;                // the title cards are the other scenario's
        // The previous value is kept so the finally block restores it rather than assuming it was
        // false.
        bool recorded = ProfileService.ForceRecordInBatchMode;
        // Forces the profile to record while in batch mode; the run-record, seen-count and history
        // checks in RunAndWatch and NextRuns read what gets recorded.
        ProfileService.ForceRecordInBatchMode = true;      //   ...the run history is what this records into
        try
        {
            // ---- the game comes up -------------------------------------------------------------
            yield return ctx.WaitUntil(() => UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null,
                timeout: 60f, name: "title screen loads", failHard: true);
            // failHard on the title-screen wait: without the game up nothing below can run, so the
            // scenario ends here.
            if (!ctx.Passed) yield break;

            // ---- the data is the game's, and intact --------------------------------------------
            CheckData(ctx);
            // CheckText needs no game state and yields nothing, so it runs between the data checks
            // and the first run.
            CheckText(ctx);
            // Leaves the game on the death screen of run 43, which NextRuns starts from.
            yield return RunAndWatch(ctx);                 // the new run: run number + last run, record, lines story-side + game-side
            if (!ctx.Passed) yield break;
            yield return NextRuns(ctx);                    // two more new runs; the record across them
            if (!ctx.Passed) yield break;
            // Runs last: it sets Story.ForceEnabled back to null itself and fights headless, which
            // needs no narrator afterwards.
            yield return NobodyWatching(ctx);              // nobody watching, and the narrator says nothing
        }
        finally
        {
            // The finally runs on every exit, including the early yield breaks after a failed
            // check, so no static switch leaks into the next scenario.
            StoryInterludes.HarnessSkip = false;
            // Null rather than false hands Story and Epithets back to their own enabled rule
            // instead of forcing them off.
            Story.ForceEnabled = null;
            Epithets.ForceEnabled = null;
            // Reset in case a HoldAndShoot was cut off between setting the hold and clearing it.
            NarratorStrip.HarnessHold = false;
            // Puts back the value captured before the scenario started.
            ProfileService.ForceRecordInBatchMode = recorded;
        }
    }

    // ------------------------------------------------------------------------------------------
    // the data file, against the game

    // the moments the game raises
    static readonly HashSet<string> Moments = new HashSet<string> {
        "run_start", "act_start", "near_last_fall", "boss_ahead", "enemy_first",
        "fight_start", "member_fell", "victory", "run_lost", "run_won" };
    /// <summary>
    /// The only keys a line's `when` object may use; CheckData reports the id of any line with
    /// another key.
    /// </summary>
    static readonly HashSet<string> WhenKeys = new HashSet<string> {
        "act", "actAtLeast", "formation", "enemy", "boss", "elite", "closeCall", "flawless",
        "partySize", "partySizeAtLeast", "personality", "race", "leader", "ascensionAtLeast",
        "historyAtLeast", "lastResult", "lastEndedAct", "lastKilledBy", "nearLastFall" };
    /// <summary>
    /// Anchored whole-token pattern: {last.leader} and {lastWon.place} match, {last.foo} and
    /// {leader.x} don't. race.x and personality.x match by shape only; CheckData then looks the
    /// name up in the data files.
    /// </summary>
    static readonly Regex KnownToken = new Regex(
        @"^(runNumber|runOrdinal|runsBefore|runsWon|act|actName|floor|place|friend|leader|leaderFull|party|here|name|fullName|titled|epithet|species|foe|foeName|foeLatin|(last|lastWon)\.(number|ordinal|leader|leaderName|party|fallen|fallenName|killer|actName|place|result)|race\.[a-z_]+|personality\.[a-z_]+)$");

    /// <summary>
    /// Cross-checks the narrator's lines against the game's data without a run. Each check passes
    /// its offenders as detail instead of stopping, so one pass lists every bad line at once.
    /// </summary>
    static void CheckData(HarnessContext ctx)
    {
        var lines = Story.Lines;
        // A lower bound, not an exact count: adding lines keeps this passing, while an empty or
        // short list fails and shows the count.
        ctx.Check(lines.Count >= 40, "narrator.json loads its lines", lines.Count.ToString());
        // Ids must be unique because seen counts on the profile are kept by line id (MarkStorySeen
        // and StorySeenCount below).
        ctx.Check(lines.Select(l => l.id).Distinct().Count() == lines.Count, "every line id is unique");

        // every moment and every `when` key is one a moment can fill
        var unknownMoment = lines.Where(l => !Moments.Contains(l.moment)).Select(l => l.id).ToList();
        ctx.Check(unknownMoment.Count == 0, "every line's moment is one the game raises", string.Join(", ", unknownMoment));
        // Lines with no `when` object carry no conditions and pass.
        var unknownKey = lines.Where(l => l.when != null && l.when.Keys.Any(k => !WhenKeys.Contains(k))).Select(l => l.id).ToList();
        ctx.Check(unknownKey.Count == 0, "every `when` condition is known", string.Join(", ", unknownKey));

        // every milestone a line names exists (the game's own list)
        var milestones = JObject.Parse(File.ReadAllText(Path.Combine(Story.Folder, "milestones.json")));
        var named = new List<string>();
        foreach (var l in lines) CollectNames(l.requires, named);
        // A leading '!' is stripped before lookup, so '!x' must name milestone x as well; Distinct
        // reports a name once however many lines use it.
        var missing = named.Where(n => milestones[n.TrimStart('!')] == null).Distinct().ToList();
        ctx.Check(missing.Count == 0, "every milestone a line names exists", string.Join(", ", missing));

        // every token a line uses is one the game can fill, and every race/personality exists
        var races = JObject.Parse(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "Data", "races.json")));
        // personalities.json is an array of names, unlike races.json, which is an object keyed by
        // race id.
        var personalities = new HashSet<string>(JArray.Parse(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "Data", "personalities.json"))).Values<string>());
        var unfilled = new List<string>();
        foreach (var l in lines)
        foreach (var token in new[] { l.text, l.first }.Concat(l.after ?? Enumerable.Empty<string>()).SelectMany(StoryText.Tokens))
        {
            // Substring(5) and Substring(12) drop the "race." and "personality." prefixes:
            // race.turtle is found when races.json has a "turtle" key.
            bool found = KnownToken.IsMatch(token)
                         && (!token.StartsWith("race.") || races[token.Substring(5)] != null)
                         && (!token.StartsWith("personality.") || personalities.Contains(token.Substring(12)));
            // Recorded as id:token, so a line with two bad tokens gives two entries.
            if (!found) unfilled.Add(l.id + ":" + token);
        }
        ctx.Check(unfilled.Count == 0, "every {token} in the lines is one a moment can fill", string.Join(", ", unfilled));

        // the acts and the friend the story names
        ctx.Check(Story.ActInfo(1)?.name == "Eden" && Story.ActInfo(2)?.name == "Babel", "acts.json names the acts");
        ctx.Check(!string.IsNullOrEmpty(Story.TheFriend?.name), "friend.json gives the friend a (placeholder) name", Story.TheFriend?.name);
    }

    /// <summary>Every creature the story names must be one the game has; every game enemy with lore should get one too.</summary>
    static void CheckCreatures(HarnessContext ctx)
    {
        // A when.enemy is either one id or an array of ids; both shapes flatten into one list, and
        // lines without it add nothing.
        var lined = Story.Lines.SelectMany(l => l.@when != null && l.@when.TryGetValue("enemy", out var v)
                       ? (v.Type == JTokenType.Array ? v.Values<string>() : new[] { v.Value<string>() }) : Enumerable.Empty<string>()).ToList();
        // An id is reported if either side lacks it: the story's creature info or the game's enemy
        // table.
        var notFound = lined.Where(e => Story.CreatureInfo(e) == null || GameDatabase.Instance.GetEnemy(e) == null).ToList();
        ctx.Check(notFound.Count == 0, "every creature a line meets is a real enemy with a story identity", string.Join(", ", notFound));
        // the ones without a story identity yet
        var unvoiced = GameDatabase.Instance.GetAll<EnemyJson>().Where(e => !string.IsNullOrEmpty(e.lore) && Story.CreatureInfo(e.id) == null && !e.id.StartsWith("eb_")).Select(e => e.id).ToList();
        ctx.Log("enemies with a bestiary entry but no story identity yet: " + string.Join(", ", unvoiced));
    }

    /// <summary>A `requires` is a string, or an array of strings and arrays.</summary>
    static void CollectNames(JToken requires, List<string> names)
    {
        // A line without requires contributes no names.
        if (requires == null) return;
        if (requires.Type == JTokenType.String) { names.Add(requires.Value<string>()); return; }
        if (requires.Type == JTokenType.Array)
            foreach (var item in requires) CollectNames(item, names);
    }

    // ------------------------------------------------------------------------------------------
    // the words and the assembly rules, against themselves

    static void CheckText(HarnessContext ctx)
    {
        // ordinals and cardinals
        ctx.Check(StoryText.Ordinal(43) == "forty-third" && StoryText.Cardinal(42) == "forty-two",
            "43 is the forty-third, after forty-two", StoryText.Ordinal(43) + " / " + StoryText.Cardinal(42));
        // The inputs cover irregular forms (first, second, third, fifth, twelfth), a round ten, a
        // hyphenated compound, the "and" in 101 and a round thousand.
        var ord = new[] { 1, 2, 3, 5, 12, 20, 21, 101, 1000 }.Select(StoryText.Ordinal).ToList();
        ctx.Check(string.Join(",", ord) == "first,second,third,fifth,twelfth,twentieth,twenty-first,one hundred and first,one thousandth",
            "ordinals spell out", string.Join(",", ord));

        // tokens: the line starts with a capital, a token left unfilled drops the line
        var vals = new Dictionary<string, string> { ["name"] = "biscuit" };
        // The value is lowercase "biscuit", so the capital in the result comes from Fill, not from
        // the input.
        ctx.Check(StoryText.Fill("{name} has stopped.", vals) == "Biscuit has stopped.", "tokens fill and the line starts with a capital");
        // vals has no "foe", so Fill returns null and the narrator drops the line instead of
        // showing a raw brace.
        ctx.Check(StoryText.Fill("{name} fell to {foe}.", vals) == null, "a line with a token the moment can't fill isn't said");

        var parts = new[] { "A", "B", "C" };
        ctx.Check(StoryText.List(parts) == "A, B and C", "lists read A, B and C");
    }

    // ------------------------------------------------------------------------------------------
    // the run, watched: every kind of line, on the map, in a fight, and at its end

    static IEnumerator RunAndWatch(HarnessContext ctx)
    {
        // the run before this one ended in a defeat, with its leader named and its death recorded (v4):
        // the run about to start must see it in {last.*}
        ProfileService.Profile.runsPlayed = 42;
        ProfileService.MarkTutorialComplete();
        // The planted record ended lost on act 1, and its leader carries an epithet and fell on a
        // later floor than the other member; the last.* checks below expect what this record
        // yields.
        ProfileService.EditRunHistory().Add(new RunRecord {
            runId = "r42-test", number = 42, seed = "old", result = "lost",
            act = 1, floor = 3, mapLayer = 1,
            killedByFormation = "bulldog", killedByEnemy = "goblin",
            party = new List<MemberRecord> {
                new MemberRecord { name = "Gerald", race = "turtle", leader = true, shownEpithet = "twice_revived", falls = 2, fellAct = 1, fellFloor = 3, fellBy = "goblin" },
                new MemberRecord { name = "Mo", race = "frog", falls = 1, fellAct = 1, fellFloor = 2 } } });

        // Baseline for the closing log of how many lines this whole run said.
        int said = Narrator.LinesSaid;
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        CheckCreatures(ctx);

        // the run's own record (v4), the moment it begins
        var record = RunHistory.Current;
        // The first party member is the one the checks below expect to be the record's leader.
        var first = ExpeditionState.Instance.party.PartyMembers[0];
        // "inProgress" marks an open record; it becomes "lost" when the run ends below, and
        // NextRuns expects "abandoned" for a run replaced by a new one.
        ctx.Check(record != null && record.number == 43 && record.result == "inProgress", "the new run's record opens as run 43",
            record == null ? "none" : $"{record.number} {record.result}");
        ctx.Check(record != null && record.party.Count == 1 && record.party[0].name == first.Name && record.party[0].leader,
            "with its leader", record == null ? "" : string.Join(", ", record.party.Select(p => p.name)));
        // The open run doesn't count as Last: Last is still the planted run 42.
        ctx.Check(RunHistory.Last?.number == 42 && RunHistory.Last.result == "lost", "the recorded loss is still the last finished run");

        // {runNumber}, {runOrdinal}, {runsBefore}, {last.*}
        var c = StoryContext.ForRun();
        ctx.Check(V(c, "runOrdinal") == "forty-third" && V(c, "runsBefore") == "forty-two", "the run is the forty-third, after forty-two", V(c, "runOrdinal") + " / " + V(c, "runsBefore"));
        // The leader's name carries the shown epithet's suffix, built from the twice_revived id in
        // the planted record.
        ctx.Check(V(c, "last.leader") == "Gerald the Twice-Revived", "{last.leader} is the last run's leader, with epithet", V(c, "last.leader"));
        // The leader fell on floor 3 and the other member on floor 2, so the leader is the one who
        // fell deepest.
        ctx.Check(V(c, "last.fallen") == "Gerald the Twice-Revived", "{last.fallen} is who fell deepest", V(c, "last.fallen"));
        ctx.Check(V(c, "last.killer") == "a petting-zoo goat", "{last.killer} is the creature that ended it", V(c, "last.killer"));
        ctx.Check(V(c, "last.place") == "the second enclosure of Eden", "{last.place} names where it ended", V(c, "last.place"));
        // Passes when the context has no race.turtle or when the party does have a turtle, so the
        // token can't appear for a party without one.
        ctx.Check(V(c, "race.turtle") == null || ExpeditionState.Instance.party.PartyMembers.Any(m => PartyRaces.Of(m)?.id == "turtle"),
            "{race.x} is only there for a party with one");

        // The strip's IsShowing is the signal that a line was said; six seconds bounds the wait.
        yield return ctx.WaitUntil(() => NarratorStrip.IsShowing, timeout: 6f, name: "the narrator speaks as the map opens");
        if (!ctx.Passed) yield break;
        ctx.Check(Narrator.LastLineId != null && Narrator.LastLineId.StartsWith("run_start."), "with a run_start line", Narrator.LastLineId);
        ctx.Log("said: " + NarratorStrip.Text);
        CheckLine(ctx, "the run's first line");
        CheckTop(ctx, "on the map");
        yield return HoldAndShoot(ctx, "narrator_map");

        // ---- the first fight: the first meeting with a creature
        NarratorStrip.Clear();
        int beforeFight = Narrator.LinesSaid;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        string formation = ExpeditionState.Instance.currentFormation;
        ctx.Log("first fight: " + formation);
        yield return ctx.WaitUntil(() => NarratorStrip.IsShowing, timeout: 6f, name: "the narrator meets the first creature");
        if (!ctx.Passed) yield break;
        // Exactly one line since the clear, and it's the first-meeting one: entering the fight
        // said nothing else.
        ctx.Check(Narrator.LinesSaid == beforeFight + 1 && Narrator.LastLineId.StartsWith("enemy_first."), "with its first-meeting line", Narrator.LastLineId);
        CheckLine(ctx, "the first-meeting line");
        CheckTop(ctx, "in a fight");
        string firstId = Narrator.LastLineId;
        // A count of exactly 1 shows the line was marked seen once, not on every show.
        ctx.Check(ProfileService.StorySeenCount(firstId) == 1, "it's counted seen on the profile");
        // Matches on the line's first 24 characters (see Fragment), so the log entry only needs to
        // contain that opening.
        bool logged = BattleLog.Entries.Any(e => e.Kind == BattleLog.Kind.Info && e.Text.Contains(Fragment(NarratorStrip.Text)));
        ctx.Check(logged, "the combat log keeps the line");

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        yield return HoldAndShoot(ctx, "narrator_fight");

        // picking lines never draws from the run's RNG
        int draws = 0;
        // Counts every draw from the expedition RNG while lines are picked; a draw here would
        // shift the seeded run's later outcomes.
        Action<ExpeditionRNG.RNGType, long> countDraw = (type, index) => draws++;
        ExpeditionRNG.Drawn += countDraw;
        try
        {
            // A close call and a named foe let `when` conditions that need them be evaluated as
            // well.
            var ctxProbe = StoryContext.ForRun().About(first).Facing("goblin"); ctxProbe.CloseCall = true;
            // Every known moment is picked once, so any moment's selection path that drew RNG
            // would show.
            foreach (var moment in Moments) Story.Pick(moment, ctxProbe);
            // Showing a line is covered too, not just picking one.
            NarratorStrip.Show("A probe line.", Narrator.Spot.Top, 0f);
        }
        finally { ExpeditionRNG.Drawn -= countDraw; }
        ctx.Check(draws == 0, "picking lines draws no RNG", draws.ToString());
        NarratorStrip.Clear();

        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return FinishVictory(ctx);
        if (!ctx.Passed) yield break;
        // Marks every first-meeting line seen, so no later fight can introduce a creature; lines
        // already seen are left alone, which keeps firstId's count at 1.
        foreach (var l in Story.Lines.Where(l => l.moment == "enemy_first"))  // every first meeting counts as seen from here on
        { if (ProfileService.StorySeenCount(l.id) == 0) ProfileService.MarkStorySeen(l.id); }
        NarratorStrip.Clear();

        // ---- the same creature again, and a close call
        yield return HarnessFlows.EnterFormation(ctx, formation);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);      // the fight is up
        if (!ctx.Passed) yield break;
        // IsBusy false means nothing was shown or queued for the fight's start.
        ctx.Check(!NarratorStrip.IsBusy, "a creature already met gets no second introduction", NarratorStrip.Text);
        // A 1 HP unit going into the win is what makes this a close call.
        BattleController.Instance.playerUnits[0].CurrHP = 1;   // close: the rewards screen is the line's
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
            timeout: 30f, name: "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        // The victory line for a close call is placed at the StageRight spot, beside the rewards
        // window.
        yield return ctx.WaitUntil(() => NarratorStrip.IsShowing && NarratorStrip.CurrentSpot == Narrator.Spot.StageRight,
            timeout: 6f, name: "a close call gets a line, beside the rewards window");
        if (!ctx.Passed) yield break;
        ctx.Check(Narrator.LastLineId.StartsWith("victory."), "a victory line", Narrator.LastLineId);
        CheckLine(ctx, "the close-call line");
        var corners = new Vector3[4];
        NarratorStrip.TextRect.GetWorldCorners(corners);
        // The text's lower-left corner must sit past mid-screen: on a 1920-wide screen, x above
        // 960.
        ctx.Check(corners[0].x > Screen.width * 0.5f, "it sits right of the rewards window, over the stage",
            $"{corners[0].x:0} of {Screen.width}");
        yield return HoldAndShoot(ctx, "narrator_rewards");
        yield return FinishVictory(ctx);
        if (!ctx.Passed) yield break;
        NarratorStrip.Clear();

        // ---- a member joins, then falls: one line a fight
        var state = ExpeditionState.Instance;
        var ally = PartyMemberGenerator.CreatePartyMemberWithDefaultStats("wizard");
        // A second member, so the party's fall has someone to name while the leader survives.
        state.AddPartyMember(ally);
        foreach (var m in state.party.PartyMembers)
        { if (m.AllKnownPassives.TryGetValue("berserker", out var bk) && bk.isActive) bk.isActive = false; }
        yield return HarnessFlows.EnterFormation(ctx, formation);
        if (!ctx.Passed) yield break;
        // Matched by party-member reference, since that's what links a battle unit to the member
        // just added.
        var allyUnit = BattleController.Instance.playerUnits.FirstOrDefault(p => p.partyMember == ally);
        if (!ctx.Check(allyUnit != null, "the new member fights")) yield break;
        // Kills the unit directly rather than waiting for enemies, so the fall happens at a known
        // moment.
        BattleController.Instance.KillUnit(allyUnit);
        yield return ctx.WaitUntil(() => NarratorStrip.IsShowing, timeout: 6f, name: "a member's fall gets a line");
        if (!ctx.Passed) yield break;
        ctx.Check(Narrator.LastLineId.StartsWith("member_fell.") && NarratorStrip.Text.Contains(ally.Name), "naming the fallen", NarratorStrip.Text);
        CheckLine(ctx, "the fall line");
        yield return HoldAndShoot(ctx, "narrator_fall");
        // Baseline after the fall line: the win below must add nothing to it.
        int beforeLegs = Narrator.LinesSaid;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        BattleController.Instance.playerUnits[0].CurrHP = 1;
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        // A fixed wait, since the check is for something not happening.
        yield return ctx.Wait(1.5f);                       // the victory line would have come by now
        ctx.Check(Narrator.LinesSaid == beforeLegs, "one line a fight: no victory line after the fall's");
        // the member's run record carries the fall (v4)
        var runW = RunHistory.Current; var rm = runW?.party.FirstOrDefault(p => p.name == ally.Name);
        ctx.Check(rm != null && rm.falls == 1 && rm.fellFloor == state.currentFloorNumber, "the run's record keeps the fall, once the fight is won",
            rm == null ? "none" : $"{rm.falls} at {rm.fellFloor}");
        yield return FinishVictory(ctx);
        if (!ctx.Passed) yield break;

        // ---- the run ends in the next fight
        NarratorStrip.Clear();
        // Taken before the fight so the closed record's floor can be compared with it.
        int floor = state.currentFloorNumber;
        yield return HarnessFlows.EnterFormation(ctx, formation);
        if (!ctx.Passed) yield break;
        // ToList takes a snapshot of the living units before any is killed.
        foreach (var unit in BattleController.Instance.playerUnits.Where(p => p.IsAlive()).ToList())
            BattleController.Instance.KillUnit(unit);
        yield return ctx.WaitUntil(() => GameOverWindow.IsShowing, timeout: 30f, name: "the death screen comes up");
        if (!ctx.Passed) yield break;

        // the run record (v4): the run closes as lost at the floor and by the formation of this fight
        var run = RunHistory.Last;
        ctx.Check(RunHistory.Current == null && run != null && run.number == 43 && run.result == "lost",
            "the run's record closes as lost", run == null ? "none" : $"{run.number} {run.result}");
        ctx.Check(run?.killedByFormation == formation && run.floor == floor, "with the fight that ended it and where",
            run == null ? "" : $"{run.killedByFormation} on {run.floor}");
        // Two members: the leader and the wizard, both down by the end.
        ctx.Check(run != null && run.party.Count == 2 && run.party.All(p => !p.alive), "and its party, all down",
            run == null ? "" : string.Join(", ", run.party.Select(p => $"{p.name} alive={p.alive} falls={p.falls}")));
        // the leader's epithet from the 1-HP win before this one (v4)
        ctx.Check(run?.party.FirstOrDefault(p => p.leader)?.shownEpithet == "mostly_fine", "the leader's epithet from the 1-HP win is on the record",
            run?.party.FirstOrDefault(p => p.leader)?.shownEpithet);

        yield return ctx.WaitUntil(() => NarratorStrip.IsShowing, timeout: 8f, name: "the narrator closes the run");
        if (!ctx.Passed) yield break;
        // On a loss the line sits over the run summary, at the Summary spot.
        ctx.Check(Narrator.LastLineId.StartsWith("run_lost.") && NarratorStrip.CurrentSpot == Narrator.Spot.Summary,
                  "with a run_lost line over the summary", $"{Narrator.LastLineId} at {NarratorStrip.CurrentSpot}");
        CheckLine(ctx, "the closing line");
        yield return HoldAndShoot(ctx, "narrator_run_lost");

        ctx.Log($"lines said this run: {Narrator.LinesSaid - said}");
    }

    /// <summary>
    /// After the run is over: the death screen's play-again goes straight into a new run, and what the run
    /// before left is what the narrator refers to now — including its leader's epithet.
    /// </summary>
    static IEnumerator NextRuns(HarnessContext ctx)
    {
        NarratorStrip.Clear();
        Time.timeScale = 1f;
        // what the run before knew about itself
        var lost = RunHistory.Last;
        var lostLeader = lost?.party.FirstOrDefault(p => p.leader);

        var deathWindow = UnityEngine.Object.FindAnyObjectByType<GameOverWindow>();
        // Kept to tell the new run's map from the death screen's, since MapReady alone would
        // already be true.
        var deathMap = MapView.Instance;

        // the death screen's own play-again
        typeof(GameOverWindow).GetMethod("Launch", BindingFlags.Instance | BindingFlags.NonPublic)
            ?.Invoke(deathWindow, new object[] { "harness-seed-1-b", 0, null, null });
        // The new run counts as arrived only when the death screen is gone, the map is ready and
        // it's a different MapView instance.
        yield return ctx.WaitUntil(
            () => !GameOverWindow.IsShowing && HarnessFlows.MapReady() && MapView.Instance != deathMap,
            timeout: 60f, name: "a new run from the death screen reaches the map");
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.CloseOpeningFieldMenu(ctx);
        var c = StoryContext.ForRun();
        // The expected text is built from the record: name plus the epithet's suffix, or just the
        // name when Epithets.Get gives null.
        var leaderWas = lostLeader == null ? null : lostLeader.name + Epithets.Get(lostLeader.shownEpithet)?.Suffix;
        ctx.Check(leaderWas != null && V(c, "last.leader") == leaderWas, "the next run's {last.leader} is the lost run's leader, epithet and all", V(c, "last.leader") + " (expected " + leaderWas + ")");
        // The planted run 42 and the lost run 43 came before, so this is the forty-fourth.
        ctx.Check(V(c, "runOrdinal") == "forty-fourth", "and it's the forty-fourth", V(c, "runOrdinal"));

        // one more new run
        NarratorStrip.Clear();
        var mapAgain = MapView.Instance;
        // Starts another run while run 44 is still in progress.
        RunLauncher.BeginRun(true, "harness-seed-1-c");
        yield return ctx.WaitUntil(() => HarnessFlows.MapReady() && MapView.Instance != mapAgain, timeout: 60f,
                                   name: "another new run reaches the map");
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.CloseOpeningFieldMenu(ctx);

        // the run record across them (v4): each new run abandons the one before it
        var records = ProfileService.RunHistoryRecords;
        // Run 44 never finished, so starting run 45 closes it as abandoned with an end time.
        var abandoned = records.FirstOrDefault(r => r.number == 44);   // the run the latest new run abandoned
        ctx.Check(abandoned?.result == "abandoned" && abandoned.endedAt != null, "starting again marks the unfinished run abandoned", abandoned?.result);
        // Four records in order: the planted 42 (lost), 43 (lost), 44 (abandoned) and 45 (open),
        // with the newest last.
        ctx.Check(records.Count == 4 && records.Last().number == 45 && records.Last().result == "inProgress",
            "history keeps every run in order", string.Join(", ", records.Select(r => $"{r.number}:{r.result}")));
    }

    /// <summary>Batch mode keeps the story off even with the player's switch on; a headless fight says nothing even with the story forced on.</summary>
    static IEnumerator NobodyWatching(HarnessContext ctx)
    {
        NarratorStrip.Clear();
        Story.ForceEnabled = null;
        StorySwitch.SetEnabled(true);
        ctx.Check(!Story.Enabled, "batch mode keeps the story off even with the switch on");
        int said = Narrator.LinesSaid;
        var ctxProbe = StoryContext.ForRun();
        // Say must return false and leave the counter alone; a true with no new line would also
        // fail.
        ctx.Check(!Narrator.Say("run_start", ctxProbe) && Narrator.LinesSaid == said, "so the narrator says nothing");
        // The player's switch is turned back off so the profile isn't left with it on.
        StorySwitch.SetEnabled(false);
        Story.ForceEnabled = true;
        var fightLines = new List<string>();
        // Headless as the game's own runner fights: the headless presenter stands in for the
        // display. Without it the fight is on the battle screen, where a fall or a win is told.
        BattleController.PresenterOverride = new HeadlessBattlePresenter();
        try { yield return HarnessFlows.FightHeadless(ctx, "four_soldiers_two_bulldogs", 20f, fightLines); }
        finally { BattleController.PresenterOverride = null; }
        // Even with the story forced on, the counter stays at its earlier value and the strip is
        // idle after the headless fight.
        ctx.Check(Narrator.LinesSaid == said && !NarratorStrip.IsBusy, "a headless fight says nothing, even with the story forced on", Narrator.LastLineId);
        Story.ForceEnabled = null;
    }

    // ------------------------------------------------------------------------------------------
    // the title cards (v4): a new run's card, the Act 2 continuation, and where nobody watches

    public static IEnumerator TitleCardsScenario(HarnessContext ctx)
    {
        Story.ForceEnabled = true;
        bool recorded = ProfileService.ForceRecordInBatchMode;
        ProfileService.ForceRecordInBatchMode = true;
        try
        {
            // ---- a new run opens on its act's card ----------------------------------------------
            yield return ctx.WaitUntil(() => UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null, 60f, "title screen loads", failHard: true);
            if (!ctx.Passed) yield break;
            // Baseline for counting how many cards are shown across the early close.
            int shownBefore = ActTitleCard.Shown;
            RunLauncher.BeginRun(true, Seed);
            // Presses through the opening scenes until the card is up, so the check doesn't depend
            // on how long they run.
            yield return PressThroughScenes(ctx, () => ActTitleCard.IsUp, timeout: 90f, name: "a new run opens on Act 1's title card (after the opening)");
            if (!ctx.Passed) yield break;
            var eden = Story.ActInfo(1);
            ctx.Check(ActTitleCard.Title == eden.title && ActTitleCard.Subtitle == eden.subtitle, "it reads EDEN and the act's own subtitle", ActTitleCard.Title + " / " + ActTitleCard.Subtitle);
            // The first visit holds for 3.2 seconds; the repeat visit below expects 1.6.
            ctx.Check(Mathf.Approximately(ActTitleCard.HoldSeconds, 3.2f), "the first visit holds long", ActTitleCard.HoldSeconds.ToString());
            ctx.Check(!HarnessFlows.FieldMenuOpen(), "the opening field menu waits for it");

            yield return ctx.WaitUntil(() => ActTitleCard.Alpha >= 0.99f, 3f, "the card fades in");
            // The hold keeps the card from fading out while the screenshot is taken, and it is
            // cleared right after.
            ActTitleCard.HarnessHold = true;                    //   ...and stays up, to be seen
            yield return ctx.Wait(0.2f);
            ctx.Check(ActTitleCard.BlocksInput && MapPlayerTracker.Instance != null && MapPlayerTracker.Instance.Locked,
                      "while it's up, key bindings and the map stand down");
            yield return ctx.Screenshot("title_eden");
            ActTitleCard.HarnessHold = false;

            // Unscaled time, so the measure of the early close doesn't depend on the game's time
            // scale.
            float pressedAt = Time.unscaledTime;
            yield return PressThroughCard(ctx);                //   ...a key says "get on with it"
            yield return ctx.WaitUntil(() => !ActTitleCard.IsUp, 3f, "Confirm closes it early");
            if (!ctx.Passed) yield break;
            // Closing within 1.5 s of the press shows Confirm cut the hold short instead of the
            // card timing out.
            ctx.Check(Time.unscaledTime - pressedAt < 1.5f, "within the fade", $"{Time.unscaledTime - pressedAt:0.00}s");
            ctx.Check(ActTitleCard.Shown == shownBefore + 1, "one card");
            yield return HarnessFlows.CloseOpeningFieldMenu(ctx);
            if (!ctx.Passed) yield break;
            ctx.Check(MapPlayerTracker.Instance.Locked == false, "the map is handed back");

            // ---- an act's result screen, then the next act's card --------------------------------
            NarratorStrip.Clear();
            // Setting the pending act clear is what brings up the act-clear screen on the map.
            ExpeditionState.Instance.PendingActClear = true;
            yield return ctx.WaitUntil(() => EventScreenController.Instance != null && EventScreenController.Instance.IsTakingInput, 15f, "the act-clear screen comes up");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.5f);
            // Up to six Confirm presses, a second apart, stop as soon as a card is up;
            // PressThroughScenes then covers any scenes still playing.
            for (int i = 0; i < 6 && !ActTitleCard.IsUp; i++) { yield return ctx.Press(GameAction.Confirm, frames: 3); yield return ctx.Wait(1f); }
            yield return PressThroughScenes(ctx, () => ActTitleCard.IsUp, timeout: 90f, name: "descending shows BABEL's card (after Leaving Eden)");
            if (!ctx.Passed) yield break;
            var babel = Story.ActInfo(2);
            ctx.Check(ActTitleCard.Title == babel.title && ActTitleCard.Subtitle == babel.subtitle && ExpeditionState.Instance.CurrentAct == 2,
                      "BABEL, with its subtitle, as Act 2 begins", $"{ActTitleCard.Title} / {ActTitleCard.Subtitle} (act {ExpeditionState.Instance.CurrentAct})");
            ctx.Check(MapPlayerTracker.Instance.Locked, "the new map waits under it");
            yield return ctx.WaitUntil(() => ActTitleCard.Alpha >= 0.99f, 3f, "the card fades in");
            ActTitleCard.HarnessHold = true;
            yield return ctx.Wait(0.2f);
            yield return ctx.Screenshot("title_babel");
            ActTitleCard.HarnessHold = false;

            // ---- closing on its own, and a second visit ------------------------------------------
            yield return ctx.WaitUntil(() => !ActTitleCard.IsUp, 8f, "the card goes by itself");
            if (!ctx.Passed) yield break;
            yield return ctx.WaitUntil(() => !MapPlayerTracker.Instance.Locked, 3f, "then the map is handed back");

            bool closed = false;
            // A second visit to act 2 in the same session, shown directly; the callback marks its
            // close.
            ActTitleCard.Show(2, () => closed = true);
            // A repeat visit uses the act's first alternate subtitle and the shorter 1.6 s hold.
            ctx.Check(ActTitleCard.Subtitle == babel.alternates[0] && Mathf.Approximately(ActTitleCard.HoldSeconds, 1.6f),
                      "a second visit holds shorter and says an alternate", $"{ActTitleCard.Subtitle} / {ActTitleCard.HoldSeconds}");
            yield return ctx.WaitUntil(() => closed, 6f, "and closes by itself");

            // ---- where nobody watches, the cards finish at once ----------------------------------
            Story.ForceEnabled = null;
            bool done = false;
            StoryInterludes.ActChanged(3, () => done = true);
            var fresh = StoryInterludes.RunStart();
            // ActChanged must have called back already, no card is up, and the run-start interlude
            // yields nothing.
            ctx.Check(done && !ActTitleCard.IsUp && !fresh.MoveNext(), "where nobody watches, the cards finish at once");
        }
        finally
        {
            // Reset here too, so neither scenario leaves the skip set whichever order they run in.
            StoryInterludes.HarnessSkip = false;
            Story.ForceEnabled = null;
            ActTitleCard.HarnessHold = false;
            ProfileService.ForceRecordInBatchMode = recorded;
        }
    }

    /// <summary>Confirm, once, to close the card early.</summary>
    static IEnumerator PressThroughCard(HarnessContext ctx)
    {
        yield return ctx.Press(GameAction.Confirm, frames: 3);
    }

    /// <summary>Press Confirm through any scene that plays until the predicate holds, or the time runs out.</summary>
    public static IEnumerator PressThroughScenes(HarnessContext ctx, Func<bool> until, float timeout, string name)
    {
        // Unscaled time, so a changed time scale doesn't stretch or shrink the timeout.
        float end = Time.unscaledTime + timeout;
        while (!until() && Time.unscaledTime < end)
        {
            if (ScenePlayer.IsPlaying) yield return ctx.Press(GameAction.Confirm, frames: 3);
            yield return ctx.Wait(0.35f);
        }
        ctx.Check(until(), name);
    }

    // ------------------------------------------------------------------------------------------
    // small things

    static string V(StoryContext ctx, string token) => ctx.Values.TryGetValue(token, out string v) ? v : null;
    /// <summary>
    /// Empty text gives "\0", which no log entry contains; an empty string would match every entry
    /// through Contains.
    /// </summary>
    static string Fragment(string text) => string.IsNullOrEmpty(text) ? "\0" : text.Substring(0, Mathf.Min(24, text.Length));

    /// <summary>The active line reads as a line, fits its strip, and wears its italic.</summary>
    static void CheckLine(HarnessContext ctx, string what)
    {
        string said = NarratorStrip.Text ?? string.Empty;
        // Fails on empty text, on a brace left by an unfilled token, or on a lowercase first
        // letter; leading quote marks and '<' characters are trimmed before the letter is tested.
        ctx.Check(said.Length > 0 && !said.Contains("{") && char.IsUpper(said.TrimStart('"', '<')[0]), $"{what} is filled and reads as a sentence", said);
        var rt = NarratorStrip.TextRect;
        var text = rt != null ? rt.GetComponent<TMP_Text>() : null;
        if (text != null)
        {
            // Forces TextMesh Pro to lay out the text now, so textInfo's line count matches what
            // is on screen.
            text.ForceMeshUpdate();
            // The stage-right spot beside the rewards window allows three lines; every other spot
            // allows two.
            int limit = NarratorStrip.CurrentSpot == Narrator.Spot.StageRight ? 3 : 2;
            ctx.Check(text.textInfo.lineCount <= limit, $"{what} fits on {limit} lines", text.textInfo.lineCount.ToString());
            ctx.Check((text.fontStyle & FontStyles.Italic) != 0 && text.font != null && text.font.name.Contains("Pixel Operator"),
                      what + " is the narrator's italic Pixel Operator", text.font?.name);
        }
    }

    /// <summary>
    /// Margins are scaled from a 1080-high layout: at 1080 high, k is 1, so the text's top must be
    /// within 40 px of the screen top, its left past 270 px and its right more than 130 px from the
    /// right edge. At 2160 high every margin doubles.
    /// </summary>
    static void CheckTop(HarnessContext ctx, string where)
    {
        var corners = new Vector3[4];
        NarratorStrip.TextRect.GetWorldCorners(corners);
        float k = Screen.height / 1080f;
        ctx.Check(NarratorStrip.CurrentSpot == Narrator.Spot.Top && corners[1].y >= Screen.height - 40f * k
               && corners[0].x > 270f * k && corners[2].x < Screen.width - 130f * k,
               where + " it sits at the top, between TURNS and the corner buttons",
               $"x {corners[0].x:0}-{corners[2].x:0}, top {corners[1].y:0} of {Screen.width}x{Screen.height}");
    }

    /// <summary>
    /// Waits for the line to fade in, holds it, screenshots it and releases it. failHard false lets
    /// a slow fade still get a picture.
    /// </summary>
    static IEnumerator HoldAndShoot(HarnessContext ctx, string name)
    {
        yield return ctx.WaitUntil(() => NarratorStrip.Alpha >= 0.99f, timeout: 2f, name: "the line has faded in", failHard: false);
        // The hold keeps the strip from fading while the screenshot is taken.
        NarratorStrip.HarnessHold = true;
        yield return ctx.Wait(0.2f);
        yield return ctx.Screenshot(name);
        NarratorStrip.HarnessHold = false;
    }

    /// <summary>From a fight's win screen to the map again.</summary>
    static IEnumerator FinishVictory(HarnessContext ctx)
    {
        yield return ctx.WaitUntil(() => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
                                   timeout: 30f, name: "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        yield return ctx.Press(GameAction.Confirm, frames: 3);
        // The field menu is captured once, before the loop; a destroyed battle controller ends the
        // loop through the null check.
        var menu = BattleController.Instance != null ? BattleController.Instance.fieldMenu : null;
        for (int i = 0; i < 24; i++)
        {
            yield return ctx.Wait(1f);
            if (BattleController.Instance == null || menu == null || !menu.isActiveAndEnabled || !menu.IsVictoryFlowActive) break;
            // Zeroes the selected member's unspent points and reports all stats put in, which
            // moves the flow past the panel.
            if (menu.IsLevelUpPanelActive)          // the mandatory stat allocation
            {
                var m = menu.GetSelectedEntry()?.partyMember;
                if (m != null) m.UnspentStatPoints = 0;
                menu.OnAllStatsPutIn();
            }
            else yield return ctx.Press(GameAction.Confirm, frames: 3);
        }

        // Back on the map only when the battle controller is gone, the map is ready and the player
        // tracker is unlocked.
        yield return ctx.WaitUntil(() => BattleController.Instance == null && HarnessFlows.MapReady()
                                      && !MapPlayerTracker.Instance.Locked,
                                   timeout: 30f, name: "back on the map");
        // A short settle before the caller's next step.
        yield return ctx.Wait(0.5f);
    }
}
