/*
 * Runtime acceptance scenarios for the event screen, each a coroutine that takes a HarnessContext
 * and reports through ctx.Check. A scenario starts a run from a fixed seed, usually swaps in a
 * simulated party, then opens events with EventScreenController.Show while the map tracker is
 * locked, drives them with simulated key presses and reads party, gold, inventory, key items and
 * layout off the live objects. The helpers expect a fixed order: Open locks the map and waits for
 * input, PickRow or TakeGated choose a row, WaitForInput waits for the screen to accept keys
 * again, and CloseEvent confirms through the remaining pages until the tracker unlocks. NewEvents
 * plays events headless through HeadlessEvent, with no screen at all. The party helpers rewrite
 * the shared ExpeditionState party in place, so each section re-dresses the party before it acts,
 * and most steps end the scenario with yield break once ctx.Passed turns false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Runtime acceptance for event-driven content. Drives the real screen through
/// its own controls; every outcome is read off live objects.
/// </summary>
public static class HarnessEvents
{
    /// <summary>
    /// Passed to every StartNewRun call, so each scenario starts its run from the same seed string.
    /// </summary>
    private const string Seed = "harness-seed-1";
    /// <summary>
    /// Plain hands these out by position modulo their count, so a four-member party gets one each.
    /// None of them is a job EventGates opens a gated row with, which is what lets Plain serve as
    /// the shut state there.
    /// </summary>
    private static readonly string[] PlainJobs = { "warrior", "priest", "ranger", "conjurer" };
    /// <summary>
    /// The events NewEvents checks for loading and sweeps headless. Every id that also appears in
    /// NewEventActs is checked against the act mystery pools; an id with no entry in NewEventGates
    /// is swept with no gate job.
    /// </summary>
    private static readonly string[] NewEventIds =
    {
        "the_deserter", "mushroom_ring", "troll_bridge", "three_chests",
        "wandering_smith", "moneylender", "prize_fight", "traveling_troupe",
        "hidden_dojo", "the_collector", "the_ferryman", "hungry_statue",
        "ghost_inn", "forbidden_library", "siege_ballista", "the_stranger",
        "mask_maker", "the_duplicator", "the_bookie", "highwaymen", "strange_seed",
        "memory_game", "wounded_knight", "oath_stone", "bonfire_spirits",
        "locked_vault", "tattoo_parlor", "soul_surgeon", "the_leyline",
        "golden_idol", "phoenix_nest", "hero_graves", "dreaming_pool",
        "alchemist_lab", "clock_tower",
    };
    /// <summary>
    /// The job each gated event answers to.
    /// </summary>
    private static readonly Dictionary<string, string> NewEventGates =
        new Dictionary<string, string>
        {
            ["mushroom_ring"]   = "priest",
            ["the_deserter"]    = "warrior",
            ["troll_bridge"]    = "chronomancer",
            ["three_chests"]    = "ranger",
            ["wandering_smith"] = "guardian",
            ["moneylender"]     = "thief",
            ["traveling_troupe"]= "conjurer",
            ["hidden_dojo"]     = "monk",
            ["the_ferryman"]    = "dragoon",
            ["ghost_inn"]       = "priest",
            ["forbidden_library"] = "wizard",
            ["siege_ballista"]  = "ranger",
            ["highwaymen"]      = "blackguard",
            ["strange_seed"]    = "conjurer",
            ["wounded_knight"]  = "priest",
            ["tattoo_parlor"]   = "witch",
            ["soul_surgeon"]    = "priest",
            ["hero_graves"]     = "conjurer",
            ["clock_tower"]     = "chronomancer",
        };

    /// <summary>
    /// The acts each new event can turn up in.
    /// </summary>
    private static readonly Dictionary<string, int[]> NewEventActs = new Dictionary<string, int[]>
    {
        ["mushroom_ring"] = new[] { 1 }, ["the_deserter"] = new[] { 1 }, ["troll_bridge"] = new[] { 1 },
        ["three_chests"] = new[] { 1, 2 }, ["wandering_smith"] = new[] { 1, 2 }, ["moneylender"] = new[] { 1, 2 },
        ["prize_fight"] = new[] { 1, 2, 3 },
        ["traveling_troupe"] = new[] { 2 }, ["hidden_dojo"] = new[] { 2 },
        ["the_collector"] = new[] { 2, 3 }, ["the_ferryman"] = new[] { 2, 3 },
        ["hungry_statue"] = new[] { 3 }, ["ghost_inn"] = new[] { 3 }, ["forbidden_library"] = new[] { 3 },
        ["siege_ballista"] = new[] { 3 },
        ["the_stranger"] = new[] { 1, 2, 3 }, ["mask_maker"] = new[] { 1, 2, 3 },
        ["the_duplicator"] = new[] { 1, 2, 3 }, ["the_bookie"] = new[] { 1, 2, 3 },
        ["highwaymen"] = new[] { 1, 2 }, ["strange_seed"] = new[] { 2, 3 },
        ["memory_game"] = new[] { 1 }, ["wounded_knight"] = new[] { 1 },
        ["oath_stone"] = new[] { 1 }, ["bonfire_spirits"] = new[] { 1 },
        ["locked_vault"] = new[] { 1 },
        ["tattoo_parlor"] = new[] { 2 }, ["soul_surgeon"] = new[] { 2 },
        ["the_leyline"] = new[] { 2 }, ["golden_idol"] = new[] { 2 },
        ["phoenix_nest"] = new[] { 3 }, ["hero_graves"] = new[] { 3 },
        ["dreaming_pool"] = new[] { 3 }, ["alchemist_lab"] = new[] { 3 },
        ["clock_tower"] = new[] { 3 },
    };
    /// <summary>
    /// DressPlain takes the first two of these that differ from the gate job. Each of them is also
    /// a gate value in NewEventGates (witch, blackguard, monk, thief), which is why the gate job is
    /// filtered out before the party is dressed.
    /// </summary>
    private static readonly string[] NewEventPlainJobs = { "witch", "blackguard", "monk", "thief" };
    /// <summary>
    /// Key items granted before every sweep turn. Ballista Bolt and Betting
    /// Slip are one-offs and kept out.
    /// </summary>
    private static readonly string[] SweepKeyItems =
    {
        "canteen", "sages_token", "red_mask", "whetstone",
    };
    /// <summary>
    /// Key items only the event that promises them may hand out, taken away
    /// before every sweep turn so none is owned going in.
    /// </summary>
    private static readonly string[] OneOffKeyItems =
    {
        "ballista_bolt", "betting_slip", "sapphire_sprout", "gilded_idol", "phoenix_down",
    };
    /// <summary>
    /// Events gated as a whole rather than by one row. The gate loop checks their Lua condition
    /// instead of counting rows, and the sweep strips other jobs before playing them so it can log
    /// which Sigils they teach.
    /// </summary>
    private static readonly HashSet<string> JobEvents = new HashSet<string> { "the_deserter", "forbidden_library" };

    /// <summary>
    /// Reflection handle on the controller's private queuedFight field. It is read once; if the
    /// lookup returns null, the null-conditional SetValue calls below do nothing and a queued fight
    /// is left in place.
    /// </summary>
    private static readonly FieldInfo QueuedFightField =
        typeof(EventScreenController).GetField("queuedFight", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>
    /// The event screen with the keys: an act-one mystery event opens with its text, its rows and
    /// the card of the row under the cursor; Down walks the rows and the card follows; Confirm takes
    /// the bottom row, and Confirm through the result closes the screen and unlocks the map.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Every scenario starts here and stops at once if the run could not be started.
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;
        ExpeditionState state = ExpeditionState.Instance;
        // Replaces the run's party before any event opens, so event conditions and rows are
        // evaluated against this simulated party.
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(2, 4, null);
        Map.MapPlayerTracker tracker = Map.MapPlayerTracker.Instance;

        // Picks the first act-one mystery event whose Lua condition passes for this party;
        // FirstOrDefault yields null when none passes, which fails the next check and ends the
        // scenario.
        string eventId = EventPools.GetPoolEvents("act1_mystery").FirstOrDefault(PassesCondition);
        if (!ctx.Check(eventId != null, "act one has a mystery event to open", string.Join(", ", EventPools.GetPoolEvents("act1_mystery")))) yield break;
        yield return Open(ctx, tracker, eventId);
        if (!ctx.Passed) yield break;
        EventScreenController screen = EventScreenController.Instance;
        // Rows are captured before any navigation so the later checks can tell whether walking or
        // confirming changed them.
        List<string> rows = RowLabels(screen);
        ctx.Check(rows.Count >= 1 && RowTexts(screen).All(t => t.Length > 0), $"{eventId} offers its rows", string.Join(" | ", rows));
        // Any visible text longer than 20 characters is taken as the event's narration being
        // shown.
        ctx.Check(Texts(screen.transform).Any(t => t.text.Length > 20), $"{eventId} tells its story");
        yield return ctx.Screenshot("event_" + eventId);

        // Down walks the rows; the card shows the row under the cursor.
        string card = CardText(screen);
        // The card text at each row is collected only for the failure detail of the next check;
        // the check itself does not compare cards.
        var cards = new List<string> { card };
        // One Down per row after the first leaves the cursor on the bottom row: with three rows,
        // two presses.
        for (int i = 1; i < rows.Count; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
            yield return ctx.Wait(0.2f);
            cards.Add(CardText(screen));
        }
        // The same number of rows and a screen still taking input show that navigating chose
        // nothing.
        ctx.Check(Rows(screen) == rows.Count && screen.IsTakingInput, "walking the rows takes nothing", string.Join(" || ", cards));
        yield return ctx.Screenshot("event_last_row");

        // Confirm now lands on the bottom row, the one the cursor was walked to.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.Wait(0.6f);
        // Either outcome counts as the event moving on: the screen closed, or it now shows a
        // different set of rows.
        ctx.Check(!screen.gameObject.activeInHierarchy || !RowLabels(screen).SequenceEqual(rows),
            "Confirm takes the row: the event moves on", string.Join(" | ", RowLabels(screen)));
        yield return ctx.Screenshot("event_taken");
        // A row that starts a fight is left unfought: the fight is cleared before it can start.
        QueuedFightField?.SetValue(screen, null);
        // CloseEvent confirms through whatever pages remain and waits for the map tracker to
        // unlock.
        yield return CloseEvent(ctx, tracker);
        ctx.Check(!screen.gameObject.activeInHierarchy && HarnessFlows.MapReady(), "the event screen closes onto the map");
    }

    /// <summary>
    /// The new events: each loads and sits in the mystery pools of its own acts and no other; an
    /// event answering to a job asks for it; and every event, played headless from each of its
    /// opening rows with the first answers and again with the last, runs to its end without an
    /// error.
    /// </summary>
    public static IEnumerator NewEvents(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;
        ExpeditionState state = ExpeditionState.Instance;
        // A party simulated through floor 8; every gate and sweep below redresses these same four
        // members in place.
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(8, 4, null);
        // A live reference to the party list, so job and personality changes made through it are
        // what the events see.
        List<PartyMember> party = state.party.PartyMembers;

        // An event counts as missing when the database returns no header for its id.
        List<string> missing = NewEventIds.Where(id => GameDatabase.Instance.GetEvent(id) == null).ToList();
        ctx.Check(missing.Count == 0, "every new event loads", string.Join(", ", missing));
        var misplaced = new List<string>();
        // For each act from 1 to 3, pool membership must match the declared act list. For
        // three_chests, declared {1, 2}: if act 3's pool holds it the entry reads "also in act 3",
        // and if act 2's pool lacks it, "missing from act 2".
        foreach (KeyValuePair<string, int[]> entry in NewEventActs)
            for (int act = 1; act <= 3; act++)
                if (EventPools.GetPoolEvents($"act{act}_mystery").Contains(entry.Key) != entry.Value.Contains(act))
                    misplaced.Add($"{entry.Key} {(entry.Value.Contains(act) ? "missing from" : "also in")} act {act}");
        ctx.Check(misplaced.Count == 0, "each new event turns up in its own acts only", string.Join("; ", misplaced));
        // Gate and sweep checks are pointless if events failed to load or sit in the wrong pools,
        // so the scenario stops here.
        if (!ctx.Passed) yield break;

        // A gate shuts with the job out of the party and opens with it in: the whole event for the
        // job events, its gated row for the rest.
        foreach (KeyValuePair<string, string> gate in NewEventGates)
        {
            // Dressing the party with the gate job excluded gives the shut state: nobody holds the
            // job the gate answers to.
            DressPlain(party, gate.Value);
            bool shutPasses = PassesCondition(gate.Key);
            // Opened headless with a no-op close callback just to count its opening rows; a null
            // event counts as zero rows.
            int shutRows = HeadlessEvent.Open(gate.Key, _ => { })?.Entries.Count ?? 0;
            // Putting only the leader in the gate job gives the open state.
            SetJob(party[0], gate.Value);
            bool openPasses = PassesCondition(gate.Key);
            int openRows = HeadlessEvent.Open(gate.Key, _ => { })?.Entries.Count ?? 0;
            // Whole-event gates must fail the condition shut and pass it open; the others must
            // gain rows, for example 2 rows shut and 3 open.
            if (JobEvents.Contains(gate.Key))
                ctx.Check(!shutPasses && openPasses, $"{gate.Key} comes only with a {gate.Value}", $"without {shutPasses}, with {openPasses}");
            else
                ctx.Check(openRows > shutRows, $"{gate.Key}: a {gate.Value} opens another row", $"{shutRows} rows -> {openRows}");
        }

        // The sweep: every opening row, first answers and last answers, from a refilled party in
        // the gate's job.
        foreach (string eventId in NewEventIds)
        {
            // Ungated events leave gateJob null, so DressPlain keeps witch and blackguard and no
            // member is switched into a gate job.
            NewEventGates.TryGetValue(eventId, out string gateJob);
            // Each event is swept twice: once always taking the first answer, once always the
            // last.
            foreach (bool last in new[] { false, true })
            {
                // Rows are tried from 0 up to 7; PlayThrough reports false once the row index is
                // past the event's entries, and the break ends that pass. An event with three rows
                // plays rows 0 to 2 and stops on row 3.
                for (int row = 0; row < 8; row++)
                {
                    // Jobs, gold, gear, key items and HP/MP are reset before every turn, so one
                    // turn's spending or losses do not change the next turn's rows.
                    DressPlain(party, gateJob);
                    if (gateJob != null) SetJob(party[0], gateJob);
                    Refill(state);
                    List<string> unknown = null;
                    if (JobEvents.Contains(eventId))
                    {
                        // Only the current jobs are kept, so a sigil the event teaches reads as new.
                        ForgetJobs(state);
                        // The second member is in a plain job, so these are the gate job's Sigils
                        // they do not yet know before the event runs.
                        unknown = UnknownSigils(party[1], gateJob);
                        // Only logged: the gate job's Sigils the leader knows that the second
                        // member does not.
                        ctx.Log($"{eventId}: {party[0].Name} could pass on {string.Join(", ", SigilsToPassOn(party[0], party[1]).Select(SigilName))}");
                    }
                    bool played = false;
                    // The callback carries PlayThrough's result out of the nested coroutine.
                    yield return PlayThrough(ctx, eventId, row, last, ok => played = ok);
                    if (unknown != null)
                    {
                        // Sigils unknown before the event but known after it are the ones the
                        // event taught.
                        var taught = unknown.Except(UnknownSigils(party[1], gateJob)).Select(SigilName).ToList();
                        ctx.Log($"{eventId} #{row}: {party[1].Name} learned {(taught.Count == 0 ? "nothing" : string.Join(", ", taught))}");
                    }
                    // False means the event did not open headless or the row does not exist, so
                    // the remaining rows of this pass are skipped.
                    if (!played) break;
                }
            }
        }
    }

    /// <summary>
    /// Blood Pact from the screen: the first member is sacrificed, every survivor receives 3 stat
    /// points, and each survivor's stat screen opens in turn and refuses Cancel until the points
    /// are spent.
    /// </summary>
    public static IEnumerator BloodPactStats(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;

        ExpeditionState state = ExpeditionState.Instance;
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(8, 4, null);
        List<PartyMember> party = state.party.PartyMembers;
        // Zeroing unspent points first means exactly 3 afterwards can only come from the pact.
        foreach (PartyMember member in party) member.UnspentStatPoints = 0;
        PartyMember victim = party[0];
        // Survivors are captured before the pact removes the victim from the party list.
        List<PartyMember> survivors = party.Where(m => m != victim).ToList();
        Map.MapPlayerTracker tracker = Map.MapPlayerTracker.Instance;

        // Opened by hand rather than through Open, so the close callback can also record that the
        // event ended.
        tracker.Locked = true;
        bool ended = false;
        EventScreenController.Show("blood_pact", () => { tracker.Locked = false; ended = true; });
        yield return WaitForInput(ctx, "Blood Pact opens");
        if (!ctx.Passed) yield break;
        EventScreenController screen = EventScreenController.Instance;
        // The first Confirm takes the top row; the second picks the first member offered, expected
        // to be the victim, party[0].
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return WaitForInput(ctx, "the altar asks who to sacrifice");
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return WaitForInput(ctx, "the pact's result");
        if (!ctx.Passed) yield break;

        // All visible texts on the screen are joined so the result message can be searched for its
        // wording.
        string result = string.Join(" | ", Texts(screen.transform).Select(t => t.text));
        ctx.Check(!party.Contains(victim), $"{victim.Name} is gone", null);
        ctx.Check(survivors.All(m => m.UnspentStatPoints == 3), "every survivor has 3 stat points",
            string.Join(", ", survivors.Select(m => $"{m.Name} {m.UnspentStatPoints}")));
        ctx.Check(result.Contains("3 stat points each"), "the result says what they got", result);
        yield return ctx.Screenshot("pact_result");
        // Confirming past the result is what brings up the first survivor's stat screen.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);

        // Each survivor's stat screen follows the last: Cancel can't leave one
        // with points unspent, and leaves it once they are.
        FieldCursorNavigator nav = FieldCursorNavigator.Instance;
        // Screens are expected in survivor order, which is the party order with the victim left
        // out.
        for (int i = 0; i < survivors.Count; i++)
        {
            PartyMember s = survivors[i];
            // Each screen has 10 seconds to appear, and it must be the stat session showing this
            // survivor.
            yield return ctx.WaitUntil(() => StatScreenOpenFor(s), 10f,
                $"{s.Name}'s stat screen opens ({i + 1} of {survivors.Count})", true);
            if (!ctx.Passed)
            {
                // Logged on failure to show whether a field menu is open and whose stats it shows
                // instead.
                ctx.Log($"menu open {HarnessFlows.FieldMenuOpen()}, showing {StatScreenMember()?.Name ?? "nobody"}");
                yield return ctx.Screenshot("stat_screen_missing");
                yield break;
            }
            yield return ctx.Wait(1f);
            // The navigator's hover must be a core stat entry, not some other control on the
            // screen.
            ctx.Check(nav.CurrentHover is CoreStatEntry, $"{s.Name}'s opens with the cursor on a stat",
                (nav.CurrentHover as MonoBehaviour)?.name ?? "nothing");
            if (i == 0) yield return ctx.Screenshot("stat_screen_first");
            // Cancel with all 3 points unspent must leave the screen up.
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
            yield return ctx.Wait(0.5f);
            ctx.Check(StatScreenOpenFor(s), $"{s.Name}: Cancel with points left keeps the screen up", null);
            // Each Confirm spends one point on the hovered stat, so three presses spend all 3.
            for (int p = 0; p < 3; p++) yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            yield return ctx.Wait(0.3f);
            ctx.Check(s.UnspentStatPoints == 0, $"{s.Name}: three Confirms spend all 3", s.UnspentStatPoints.ToString());
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
            // With the points spent, Cancel must close the screen; the next loop turn then waits
            // for the next survivor's.
            yield return ctx.WaitUntil(() => !StatScreenOpenFor(s), 5f, $"{s.Name}: with them spent, Cancel closes it", true);
            if (!ctx.Passed) yield break;
        }
        // The event only ends after the last screen closes, which sets the flag through the close
        // callback.
        yield return CloseEvent(ctx, tracker);
        if (!ctx.Passed) yield break;
        ctx.Check(ended, "the event ends after the last survivor's screen", null);
        ctx.Check(!HarnessFlows.FieldMenuOpen(), "no stat screen is left open", null);
    }

    /// <summary>
    /// Gated rows on the act-three mystery events and four others: with a plain party none shows,
    /// then each gated row is taken with its job or personality and its outcome is read off gold,
    /// items, levels, stats, Sigils or the party.
    /// </summary>
    public static IEnumerator EventGates(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;

        ExpeditionState state = ExpeditionState.Instance;
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(8, 4, null);
        List<PartyMember> party = state.party.PartyMembers;
        Map.MapPlayerTracker tracker = Map.MapPlayerTracker.Instance;
        PartyMember hero = party[0];
        // Adds 300 gold on top of what the run starts with; the gold checks below compare against
        // snapshots, not this total.
        state.AddGold(300);

        List<string> pool = EventPools.GetPoolEvents("act3_mystery");
        // The five events this scenario expects act three's mystery pool to hold.
        string[] added = { "dealer_of_fates", "pawnshop", "headless_rider", "mirror_pool", "bomb_nursery" };
        ctx.Check(added.All(pool.Contains), "act3_mystery holds the five new events", string.Join(", ", pool));
        List<string> missing = pool.Where(id => GameDatabase.Instance.GetEvent(id) == null).ToList();
        ctx.Check(missing.Count == 0, "every act3_mystery event loads", string.Join(", ", missing));

        // --- Without the right job, no gated row shows at all ---
        Plain(party);
        // Each of these nine events is opened with the plain party. Gated rows carry a bracketed
        // qualifier such as "[Thief]", so no row may contain "[".
        foreach (string eventId in added.Concat(new[] { "abandoned_supplies", "sunken_cache", "carrion_altar", "wandering_mentor" }).ToArray())
        {
            yield return Open(ctx, tracker, eventId);
            if (!ctx.Passed) yield break;
            List<string> rows = RowLabels(EventScreenController.Instance);
            ctx.Check(rows.Count >= 2 && !rows.Any(r => r.Contains("[")), $"{eventId}: no hidden option without a qualifier",
                string.Join(" | ", rows));
            yield return ctx.Screenshot($"plain_{eventId}");
            // The bottom row is taken and the event closed, only to move on; its outcome is not
            // checked.
            yield return PickRow(ctx, rows.Count - 1);
            yield return CloseEvent(ctx, tracker);
            if (!ctx.Passed) yield break;
        }

        // --- Dealer of Fates ---
        Plain(party);
        int gold = state.Gold;
        yield return Open(ctx, tracker, "dealer_of_fates");
        if (!ctx.Passed) yield break;
        // The top row makes the first throw; a "Let it ride" row afterwards marks a win.
        yield return PickRow(ctx, 0);
        yield return WaitForInput(ctx, "the first throw");
        bool won = RowLabels(EventScreenController.Instance).Any(r => r.Contains("Let it ride"));
        if (won)
        {
            yield return ctx.Screenshot("dealer_ride_or_take");
            // On a win the second row cashes out.
            yield return PickRow(ctx, 1);
            yield return WaitForInput(ctx, "the cash-out");
        }
        yield return CloseEvent(ctx, tracker);
        // A won throw cashes out 100 over the stake and a lost one costs it: from 1000 gold, 1100
        // or 900.
        ctx.Check(state.Gold == gold + (won ? 100 : -100), "one throw, " + (won ? "won and cashed out" : "lost"),
            $"gold {gold}->{state.Gold}");

        Plain(party);
        SetJob(hero, "thief");
        gold = state.Gold;
        // TakeGated fails if the Thief's own-dice row is missing, with the hero as the only Thief.
        yield return TakeGated(ctx, tracker, "dealer_of_fates", $"[Thief] {hero.Name} plays with their own dice", "gate_dealer_thief");
        if (!ctx.Passed) yield break;
        yield return CloseEvent(ctx, tracker);
        // The gated throw nets 300: 400 back on a 100 stake.
        ctx.Check(state.Gold == gold + 300, "the loaded dice: 400 back on a 100 stake", $"gold {gold}->{state.Gold}");

        // ItemCount sums units, so 2 Ethers, 2 Revive Seeds and a hammer add 5. The hero is still
        // a Thief here, which is what the supplies' gated row asks for.
        int items = ItemCount(state);
        yield return TakeGated(ctx, tracker, "abandoned_supplies", $"[Thief] {hero.Name} finds the false bottom", "gate_supplies_thief");
        if (!ctx.Passed) yield break;
        yield return CloseEvent(ctx, tracker);
        ctx.Check(ItemCount(state) == items + 5, "the false bottom: 2 Ethers, 2 Revive Seeds and the hammer",
            $"items {items}->{ItemCount(state)}");

        // --- Pawnshop ---
        Plain(party);
        SetJob(hero, "witch");
        // Levels are snapshotted so each member can be checked for exactly one level gained.
        Dictionary<PartyMember, int> levels = party.ToDictionary(m => m, m => m.Level);
        yield return TakeGated(ctx, tracker, "pawnshop", $"[Witch] {hero.Name} reads the fine print", "gate_pawnshop_witch");
        if (!ctx.Passed) yield break;
        // Only the first call presses Confirm past the result; every later screen opens on its own
        // after the previous one closes.
        for (int i = 0; i < party.Count; i++)
        {
            yield return SpendStatScreen(ctx, party[i], i == 0);
            if (!ctx.Passed) yield break;
        }
        yield return CloseEvent(ctx, tracker);
        // The Witch's row must level everyone without granting the Pawned Future key item.
        ctx.Check(party.All(m => m.Level == levels[m] + 1) && !state.HasKeyItem("pawned_future"),
            "the Witch's loophole: everyone gains a level, no Pawned Future",
            string.Join(", ", party.Select(m => $"{m.Name} {levels[m]}->{m.Level}")));

        Plain(party);
        levels = party.ToDictionary(m => m, m => m.Level);
        yield return Open(ctx, tracker, "pawnshop");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.2f);
        // The card for the top row, under the cursor on opening, must show the key item that row
        // costs.
        ctx.Check(CardShows(EventScreenController.Instance, "Pawned Future"), "the option's card shows Pawned Future",
            CardText(EventScreenController.Instance));
        yield return ctx.Screenshot("pawnshop_future_card");
        yield return PickRow(ctx, 0);
        yield return WaitForInput(ctx, "the pawned future's result");
        for (int i = 0; i < party.Count; i++)
        {
            yield return SpendStatScreen(ctx, party[i], i == 0);
            if (!ctx.Passed) yield break;
        }
        yield return CloseEvent(ctx, tracker);
        ctx.Check(party.All(m => m.Level == levels[m] + 1) && state.HasKeyItem("pawned_future"),
            "pawning the future: everyone gains a level, and Pawned Future is owned",
            string.Join(", ", party.Select(m => $"{m.Name} {levels[m]}->{m.Level}")));
        // With Pawned Future owned: 100 battle EXP and 100 JP each come back as 50, while 100 EXP
        // with the battle flag false comes back unchanged as 100.
        int battleExp = LuaPassiveHooks.ModifyXpGain(hero, 100, true);
        int battleJp = LuaPassiveHooks.ModifyJpGain(hero, 100);
        int recruitExp = LuaPassiveHooks.ModifyXpGain(hero, 100, false);
        ctx.Check(battleExp == 50 && battleJp == 50 && recruitExp == 100,
            "Pawned Future halves battle EXP and JP, not a recruit's starting EXP",
            $"battle exp {battleExp}, jp {battleJp}, recruit exp {recruitExp}");
        KeyItemJson pawnedFuture = GameDatabase.Instance.Get<KeyItemJson>("pawned_future");
        ctx.Check(pawnedFuture != null && pawnedFuture.eventOnly, "Pawned Future is event-only (never an elite drop or boss reward)", null);

        // An extra iron sword guarantees spare gear to pawn.
        state.Inventory.Add("weapon:iron_sword", 1);
        Dictionary<string, int> invBefore = InventoryCounts(state);
        gold = state.Gold;
        yield return Open(ctx, tracker, "pawnshop");
        if (!ctx.Passed) yield break;
        List<string> pawnRows = RowLabels(EventScreenController.Instance);
        // Once Pawned Future is owned, its row must no longer be offered.
        ctx.Check(!pawnRows.Any(r => r.Contains("Pawn your future")), "a pawned future can't be pawned twice",
            string.Join(" | ", pawnRows));
        // If no row matches, FindIndex gives -1, PickRow presses no Down and the top row is
        // confirmed.
        yield return PickRow(ctx, pawnRows.FindIndex(r => r.Contains("Pawn spare gear")));
        yield return WaitForInput(ctx, "the gear list");
        ctx.Check(EventScreenController.Instance.IsListLayout, "spare gear lists as items", null);
        // Confirm takes the first gear entry in the list.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return WaitForInput(ctx, "the pawn's result");
        yield return CloseEvent(ctx, tracker);
        Dictionary<string, int> invAfter = InventoryCounts(state);
        // Exactly one item whose count fell by one is the pawned piece; the price is three times
        // its sell price, so a sell price of 20 means +60 gold. The -1 only marks the case where
        // one piece was not found.
        List<string> pawnedGear = invBefore.Keys.Where(id => invAfter.GetValueOrDefault(id) == invBefore[id] - 1).ToList();
        int price = pawnedGear.Count == 1 ? GameDatabase.Instance.Get<ItemJson>(pawnedGear[0]).sellPrice * 3 : -1;
        ctx.Check(pawnedGear.Count == 1 && state.Gold == gold + price, "one piece of gear pawned for 3x its sell price",
            $"{string.Join(", ", pawnedGear)}: gold {gold}->{state.Gold} (expected +{price})");

        // --- Mirror Pool: the shared stat is the one shown, Unarmed included ---
        Plain(party);
        // Stat ids in database order, which the stat rows are expected to follow.
        List<string> coreStats = GameDatabase.Instance.CoreStatDb.All.Select(s => s.id).ToList();
        int armsRow = coreStats.FindIndex(id => id.Equals("arms", StringComparison.OrdinalIgnoreCase));
        // Falls back to the first stat if none is called arms; armsRow stays -1 and fails the
        // checks that need it.
        string arms = armsRow >= 0 ? coreStats[armsRow] : coreStats[0];
        // A second stat that must come out unchanged on both members.
        string other = coreStats.First(id => id != arms);
        PartyMember receiver = party[1];
        SetJob(hero, "monk");
        Learn(hero, "unarmed");
        // Unarmed is learned and switched on and both hands emptied, so the shown Arms includes
        // its bonus.
        if (hero.AllKnownPassives.TryGetValue("unarmed", out PassiveInstance unarmed)) unarmed.isActive = true;
        hero.Mainhand = null;
        hero.Offhand = null;
        // Base values chosen so every expected result is distinct: hero 9/4, receiver 5/3.
        hero.SetBaseStat(arms, 9f);
        hero.SetBaseStat(other, 4f);
        receiver.SetBaseStat(arms, 5f);
        receiver.SetBaseStat(other, 3f);
        hero.RecalculateDerivedStats();
        receiver.RecalculateDerivedStats();
        // The shown value is the rounded final stat. The check expects it to be at least base plus
        // level; at level 8 that is 9 + 8 = 17.
        int shownArms = Mathf.RoundToInt(hero.GetFinalStat(arms));
        ctx.Check(armsRow >= 0 && shownArms >= 9 + hero.Level, $"{hero.Name}'s Arms carries Unarmed (9 base + Lv {hero.Level})",
            $"arms row {armsRow}, final Arms {shownArms}");
        yield return Open(ctx, tracker, "mirror_pool");
        if (!ctx.Passed) yield break;
        yield return PickRow(ctx, 0);
        yield return WaitForInput(ctx, "the giving member");
        // Confirm on the top member makes the hero, party[0], the giver.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return WaitForInput(ctx, "the giver's stat");
        List<string> statRows = RowLabels(EventScreenController.Instance);
        ctx.Check(statRows.Count == coreStats.Count, "every stat is offered", statRows.Count.ToString());
        string armsLabel = armsRow >= 0 && armsRow < statRows.Count ? statRows[armsRow] : "(missing)";
        // The Arms row must end in the shown value, Unarmed included, not the base 9.
        ctx.Check(armsLabel.Trim().EndsWith(" " + shownArms), $"the Arms option reads {shownArms}, Unarmed included", armsLabel);
        yield return ctx.Screenshot("mirror_stat_choice");
        yield return PickRow(ctx, Mathf.Max(0, armsRow));
        yield return WaitForInput(ctx, "the receiving member");
        // The giver is left out of the receivers, so a party of four offers three.
        ctx.Check(Rows(EventScreenController.Instance) == party.Count - 1, "the giver isn't offered again",
            Rows(EventScreenController.Instance).ToString());
        yield return ctx.Screenshot("mirror_receiver");
        // The top receiver is party[1], the member given 5 base Arms.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return WaitForInput(ctx, "the share's result");
        yield return CloseEvent(ctx, tracker);
        // The receiver's base Arms gains the shown value while the giver keeps its own: with a
        // shown 17, the receiver goes from 5 to 22, and the hero stays at 9/4 and the receiver's
        // other stat at 3.
        ctx.Check(Mathf.Approximately(receiver.GetBaseStat(arms), 5f + shownArms) && Mathf.Approximately(hero.GetBaseStat(arms), 9f)
            && Mathf.Approximately(hero.GetBaseStat(other), 4f) && Mathf.Approximately(receiver.GetBaseStat(other), 3f),
            $"{hero.Name}'s shown Arms ({shownArms}, Unarmed included) added to {receiver.Name}'s (5 -> {5 + shownArms}), the giver keeps theirs, nothing else moved",
            $"{hero.Name} {hero.GetBaseStat(arms)}/{hero.GetBaseStat(other)}, {receiver.Name} {receiver.GetBaseStat(arms)}/{receiver.GetBaseStat(other)}");
        // Unarmed is switched off again so later sections see the hero without it.
        if (unarmed != null) unarmed.isActive = false;

        // --- Mirror Pool: the Mimic's twin trades places with someone ---
        Plain(party);
        // The copycat personality is the Mimic's qualifier; equipping a hammer lets the twin's
        // empty hands be told apart from the hero's.
        SetPersonality(hero, "copycat");
        hero.Mainhand = GameDatabase.Instance.Get<EquipmentJson>("iron_hammer").GetScopedId();
        int partySize = party.Count;
        HashSet<string> heroSigils = Learned(hero);
        // party[1] is the top member offered, so it is the one who trades places on the Confirm
        // below.
        PartyMember replaced = party[1];
        List<string> replacedGear = Gear(replaced);
        // Pack copies of the replaced member's gear, counted before the event moves it.
        int gearOwned = replacedGear.Sum(id => Owned(state, id));
        // The twin's name is the hero's name lowercased, reversed and capitalized: "Bran" becomes
        // "narb", then "Narb".
        string reversed = new string(hero.Name.ToLowerInvariant().Reverse().ToArray());
        string twinName = char.ToUpper(reversed[0]) + reversed.Substring(1);
        yield return TakeGated(ctx, tracker, "mirror_pool", $"[Mimic] {hero.Name} stares back", "gate_mirror_mimic");
        if (!ctx.Passed) yield break;
        // With four members, the three rows are everyone but the Mimic.
        ctx.Check(partySize == 4 && Rows(EventScreenController.Instance) == 3, "a full party: pick who trades places (anyone but the Mimic)",
            Rows(EventScreenController.Instance).ToString());
        yield return ctx.Screenshot("mirror_trade_places");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return WaitForInput(ctx, "the reflection's result");
        yield return CloseEvent(ctx, tracker);
        // The twin is expected at the end of the list and the party size unchanged; otherwise twin
        // is null and the next check fails.
        PartyMember twin = party.Count == partySize ? party[party.Count - 1] : null;
        ctx.Check(twin != null && twin != hero && twin.Name == twinName && !party.Contains(replaced),
            $"{twinName} takes {replaced.Name}'s place, still four strong", string.Join(", ", party.Select(m => m.Name)));
        // Each of the replaced member's equipped pieces must come back to the pack, one extra copy
        // apiece.
        ctx.Check(replacedGear.Sum(id => Owned(state, id)) == gearOwned + replacedGear.Count,
            $"{replaced.Name}'s gear is left on the bank (back in the pack)", string.Join(", ", replacedGear));
        if (twin != null)
        {
            ctx.Check(twin.Level == hero.Level && Learned(twin).SetEquals(heroSigils) && twin.HasPersonality("copycat")
                && twin.currentJob?.jobId == hero.currentJob?.jobId, "the twin has the Mimic's level, Sigils, personality and Job", null);
            ctx.Check(string.IsNullOrEmpty(twin.Mainhand) && !string.IsNullOrEmpty(hero.Mainhand), "the twin brought none of the gear", null);
            // Adding 500 JP to the twin must leave the hero's JP untouched, showing they hold
            // separate job instances; the 500 is taken back afterwards.
            int heroJp = hero.currentJob.jobPoints;
            twin.currentJob.jobPoints += 500;
            ctx.Check(twin.currentJob != hero.currentJob && hero.currentJob.jobPoints == heroJp, "the twin's Job progress is its own",
                $"hero JP {heroJp}->{hero.currentJob.jobPoints}");
            ctx.Check(twin.Position.Column != hero.Position.Column, "the twin takes its own formation slot",
                $"{twin.Position.Column} vs {hero.Position.Column}");
            twin.currentJob.jobPoints -= 500;
        }

        // --- Bomb Nursery ---
        Plain(party);
        SetJob(hero, "wizard");
        // Five Grenades and three Molotovs are eight units over the snapshot.
        items = ItemCount(state);
        yield return TakeGated(ctx, tracker, "bomb_nursery", $"[Wizard] {hero.Name} freezes the nest solid", "gate_nursery_wizard");
        if (!ctx.Passed) yield break;
        yield return CloseEvent(ctx, tracker);
        ctx.Check(ItemCount(state) == items + 8, "the frozen nest: 5 Grenades and 3 Molotovs", $"items {items}->{ItemCount(state)}");

        // --- Sunken Cache ---
        Plain(party);
        SetJob(hero, "dragoon");
        // HP is snapshotted to show that nobody took damage from wading.
        Dictionary<PartyMember, float> hpBefore = party.ToDictionary(m => m, m => m.CurrHP);
        gold = state.Gold;
        yield return TakeGated(ctx, tracker, "sunken_cache", $"[Sky Knight] {hero.Name} spears it from the bank", "gate_bog_sky_knight");
        if (!ctx.Passed) yield break;
        yield return CloseEvent(ctx, tracker);
        ctx.Check(state.Gold >= gold + 60 && party.All(m => m.CurrHP == hpBefore[m]), "the spear: gold, and nobody wades",
            $"gold {gold}->{state.Gold}");

        // --- Carrion Altar ---
        Plain(party);
        SetJob(hero, "blackguard");
        // The Blackguard's altar offers every core stat but heart; Confirm on the top row then
        // takes offered[0].
        List<string> offered = coreStats.Where(id => id != "heart").ToList();
        float statBefore = hero.GetBaseStat(offered[0]);
        float heartBefore = hero.GetBaseStat("heart");
        yield return TakeGated(ctx, tracker, "carrion_altar", $"[Blackguard] {hero.Name} bleeds on the stone", "gate_altar_blackguard");
        if (!ctx.Passed) yield break;
        ctx.Check(Rows(EventScreenController.Instance) == offered.Count, "every core stat but Heart is offered",
            Rows(EventScreenController.Instance).ToString());
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return WaitForInput(ctx, "the Blackguard's result");
        yield return CloseEvent(ctx, tracker);
        // The chosen stat gains 2 and heart loses 1.
        ctx.Check(Mathf.Approximately(hero.GetBaseStat(offered[0]), statBefore + 2f), $"{hero.Name}: +2 {offered[0]}",
            $"{statBefore}->{hero.GetBaseStat(offered[0])}");
        ctx.Check(Mathf.Approximately(hero.GetBaseStat("heart"), heartBefore - 1f), $"{hero.Name} pays 1 Heart for it",
            $"{heartBefore}->{hero.GetBaseStat("heart")}");

        // --- Wandering Mentor ---
        Plain(party);
        SetJob(hero, "monk");
        // Sigils known before sparring; exactly one new one must appear afterwards.
        HashSet<string> known = Learned(hero);
        yield return TakeGated(ctx, tracker, "wandering_mentor", $"[Monk] {hero.Name} spars with the mentor", "gate_mentor_monk");
        if (!ctx.Passed) yield break;
        // Confirm takes the top Sigil the mentor offers.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return WaitForInput(ctx, "the Monk's result");
        yield return CloseEvent(ctx, tracker);
        List<string> taught = Learned(hero).Except(known).ToList();
        ctx.Check(taught.Count == 1, $"{hero.Name} learned one Sigil from the mentor", string.Join(", ", taught));

        // --- Headless Rider ---
        Plain(party);
        SetJob(hero, "guardian");
        items = ItemCount(state);
        yield return TakeGated(ctx, tracker, "headless_rider", $"[Guardian] {hero.Name} holds the road", "gate_rider_guardian");
        if (!ctx.Passed) yield break;
        yield return CloseEvent(ctx, tracker);
        // The Guardian's row adds one item, a relic, with no toll paid.
        ctx.Check(ItemCount(state) == items + 1, "the Guardian: a rare relic and no toll", $"items {items}->{ItemCount(state)}");

        Plain(party);
        // An iron sword is added so a weapon is always there to pay the toll with.
        state.Inventory.Add("weapon:iron_sword", 1);
        invBefore = InventoryCounts(state);
        yield return Open(ctx, tracker, "headless_rider");
        if (!ctx.Passed) yield break;
        List<string> tollRows = RowLabels(EventScreenController.Instance);
        yield return PickRow(ctx, tollRows.FindIndex(r => r.Contains("Pay the toll")));
        yield return WaitForInput(ctx, "the weapon list");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return WaitForInput(ctx, "the toll's result");
        yield return CloseEvent(ctx, tracker);
        invAfter = InventoryCounts(state);
        // Paid items are those whose count dropped and gained items those whose count rose;
        // GetValueOrDefault reads an item absent before or after as 0.
        List<string> paid = invBefore.Keys.Where(id => invAfter.GetValueOrDefault(id) < invBefore[id]).ToList();
        List<string> gained = invAfter.Keys.Where(id => invAfter[id] > invBefore.GetValueOrDefault(id)).ToList();
        ctx.Check(paid.Count == 1 && paid[0].StartsWith("weapon:") && gained.Count == 1 && gained[0].StartsWith("relic:"),
            "the toll: one weapon out, one rare relic in", $"out {string.Join(", ", paid)}; in {string.Join(", ", gained)}");

        Plain(party);
        yield return Open(ctx, tracker, "headless_rider");
        if (!ctx.Passed) yield break;
        // The top row is the duel; its result page is confirmed to start the fight.
        yield return PickRow(ctx, 0);
        yield return WaitForInput(ctx, "the duel's result");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(() => BattleController.Instance != null && BattleController.Instance.battleInProgress,
            60f, "the duel starts a fight", true);
        if (!ctx.Passed) yield break;
        List<string> enemies = BattleController.Instance.enemyUnits.Select(e => e.enemyMember.enemyHeader.Json.displayName).ToList();
        // The formation id must start with "rider_" and the fight count as an elite, with one
        // enemy named from each of the two listed groups.
        ctx.Check(state.currentFormation.StartsWith("rider_") && Ascension.EncounterKind() == "elite"
            && enemies.Any(n => n == "Stern Eagle" || n == "Sling Chameleon" || n == "Flambé Mammoth")
            && enemies.Any(n => n == "Phoenix" || n == "Wasp-Falcon" || n == "Alpha Rat"),
            "an Act 1 elite and an Act 2 elite together, fought as an elite",
            $"{state.currentFormation}, {Ascension.EncounterKind()}: {string.Join(", ", enemies)}");
        yield return ctx.Screenshot("rider_duel");
    }

    public static IEnumerator RoninDuel(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;

        ExpeditionState state = ExpeditionState.Instance;
        // A party simulated through floor 16.
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(16, 4, null);
        List<PartyMember> party = state.party.PartyMembers;
        Map.MapPlayerTracker tracker = Map.MapPlayerTracker.Instance;

        ctx.Check(EventPools.GetPoolEvents("act2_mystery").Contains("ronin_duel"),
            "the duel is in Act 2's mystery pool", null);

        // --- Refusing costs everyone 20% max HP ---
        foreach (PartyMember member in party) member.CurrHP = Mathf.Floor(member.GetFinalStat("maxhp"));
        // Expected HP is HP minus 20% of max HP, floored, never below 1: with 143 max HP, 143 - 28
        // = 115. The check allows 1 HP of difference.
        Dictionary<PartyMember, float> expectedHp = party.ToDictionary(
            member => member, member => Mathf.Max(1f, member.CurrHP - Mathf.Floor(member.GetFinalStat("maxhp") * 0.2f)));
        yield return Open(ctx, tracker, "ronin_duel");
        if (!ctx.Passed) yield break;
        List<string> rows = RowLabels(EventScreenController.Instance);
        ctx.Check(rows.Count == 2 && rows[0].Contains("Accept the duel") && rows[1].Contains("Refuse"),
            "accept or refuse", string.Join(" | ", rows));
        ctx.Check(CardShows(EventScreenController.Instance, "Nobody dies in a duel"),
            "the card says what's at stake", CardText(EventScreenController.Instance));
        yield return ctx.Screenshot("duel_options");
        // The second row refuses.
        yield return PickRow(ctx, 1);
        yield return WaitForInput(ctx, "the refusal");
        yield return CloseEvent(ctx, tracker);
        ctx.Check(party.All(member => Mathf.Abs(member.CurrHP - expectedHp[member]) <= 1f),
            "refusing costs everyone 20% of max HP",
            string.Join(", ", party.Select(member => $"{member.Name} {member.CurrHP}/{expectedHp[member]}")));

        // --- Any member can be the one left to the sword ---
        foreach (PartyMember member in party) member.CurrHP = Mathf.Floor(member.GetFinalStat("maxhp"));
        // The duelist is party[1], reached from the top member by the single Down pressed below.
        PartyMember duelist = party[1];
        Dictionary<PartyMember, int> exp = party.ToDictionary(member => member, member => member.Exp);
        int swords = Owned(state, "weapon:dawnfire_saber");
        yield return Open(ctx, tracker, "ronin_duel");
        if (!ctx.Passed) yield break;
        yield return PickRow(ctx, 0);
        yield return WaitForInput(ctx, "who duels");
        ctx.Check(Rows(EventScreenController.Instance) == party.Count, "any member can be picked",
            Rows(EventScreenController.Instance).ToString());
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
        yield return ctx.Wait(0.2f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return WaitForInput(ctx, "the duel's result");
        // The chosen member is recorded on the expedition state before the fight starts.
        ctx.Check(state.Duelist == duelist, $"{duelist.Name} is queued to duel", state.Duelist?.Name ?? "nobody");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(() => BattleController.Instance != null && BattleController.Instance.battleInProgress,
            60f, "the duel starts", true);
        if (!ctx.Passed) yield break;
        BattleController controller = BattleController.Instance;
        // Only the duelist takes the field.
        ctx.Check(controller.playerUnits.Count == 1 && controller.playerUnits[0].partyMember == duelist,
            $"only {duelist.Name} fights", string.Join(", ", controller.playerUnits.Select(p => p.partyMember.Name)));
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        ctx.Check(controller.enemyUnits.Count == 1
            && controller.enemyUnits[0].enemyMember.enemyHeader.Json.displayName == "Ronin"
            && controller.enemyUnits[0].member.HasStatus("en_garde"),
            "against the Ronin, En Garde showing",
            string.Join(", ", controller.enemyUnits.Select(e => e.enemyMember.enemyHeader.Json.displayName)));
        yield return ctx.Screenshot("duel_battle");
        // WinFight and FinishVictory take the fight through to the return to the map.
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessAscension.FinishVictory(ctx);
        if (!ctx.Passed) yield break;
        ctx.Check(state.Duelist == null, "the duel is over once the map is back", null);
        // EXP goes to the duelist alone; every other member's EXP must be unchanged.
        ctx.Check(duelist.Exp > exp[duelist] && party.Where(member => member != duelist).All(member => member.Exp == exp[member]),
            $"only {duelist.Name} earned EXP",
            string.Join(", ", party.Select(member => $"{member.Name} {exp[member]}->{member.Exp}")));
        ctx.Check(Owned(state, "weapon:dawnfire_saber") == swords + 1, "the Ronin's sword is the prize", null);

        // --- Losing isn't fatal: the loser yields at 1 HP and stays in the party ---
        PartyMember loser = party[0];
        int partyCount = party.Count;
        yield return Open(ctx, tracker, "ronin_duel");
        if (!ctx.Passed) yield break;
        yield return PickRow(ctx, 0);
        yield return WaitForInput(ctx, "who duels again");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return WaitForInput(ctx, "the second duel's result");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(() => BattleController.Instance != null && BattleController.Instance.battleInProgress,
            60f, "the second duel starts", true);
        if (!ctx.Passed) yield break;
        bool shotLoss = false;
        // At most four player turns: on each, the unit is set to 1 HP with no barrier before
        // attacking, so the Ronin's next hit ends the duel. The loop ends early once the battle is
        // over.
        for (int turn = 1; turn <= 4 && BattleController.Instance != null && BattleController.Instance.battleInProgress; turn++)
        {
            yield return ctx.WaitUntil(() => HarnessFlows.BattleOver() || HarnessFlows.IsPlayerTurn(), 60f, $"the loser's turn {turn}", true);
            if (!ctx.Passed || HarnessFlows.BattleOver()) break;
            controller = BattleController.Instance;
            controller.playerUnits[0].CurrHP = 1f;
            controller.playerUnits[0].barrier = 0f;
            yield return ctx.Wait(0.5f);
            yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK", true);
            if (!ctx.Passed) yield break;
            yield return ctx.WaitUntil(() => controller.IsTargetSelecting, 5f, "Attack asks for a target", true);
            if (!ctx.Passed) yield break;
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        }
        yield return ctx.WaitUntil(() => HarnessFlows.BattleOver(), 60f, "the Ronin wins", true);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.8f);
        // The loss banner is photographed only if the battle is still up after 0.8 seconds; the
        // log says which happened.
        if (BattleController.Instance != null) { yield return ctx.Screenshot("duel_lost"); shotLoss = true; }
        // A lost duel must return to an unlocked map with no battle controller left.
        yield return ctx.WaitUntil(() => BattleController.Instance == null && HarnessFlows.MapReady() && !tracker.Locked,
            30f, "a lost duel walks back onto the map", true);
        ctx.Log(shotLoss ? "loss banner captured" : "battle closed before the banner screenshot");
        if (!ctx.Passed) yield break;
        ctx.Check(!GameOverWindow.IsShowing, "a lost duel doesn't end the run", null);
        // The loser stays in the party at exactly 1 HP and the party size is unchanged.
        ctx.Check(Mathf.Approximately(loser.CurrHP, 1f) && party.Count == partyCount && party.Contains(loser),
            $"{loser.Name} yields at 1 HP, still in the party", $"{loser.CurrHP} HP");
        ctx.Check(state.Duelist == null, "and the duel is cleared", null);
        yield return ctx.Screenshot("duel_lost_map");
    }

    /// <summary>What's in the pack, grouped by item: a grant or a toll is a
    /// delta over this.</summary>
    private static Dictionary<string, int> InventoryCounts(ExpeditionState state)
    {
        // Slots are grouped because one item can occupy several slots; counts are summed per item
        // id.
        return state.Inventory.GetAll()
            .GroupBy(slot => slot.itemId)
            .ToDictionary(group => group.Key, group => group.Sum(slot => slot.count));
    }

    /// <summary>Everyone to a basic job and a plain personality: the state a
    /// gated event is checked against.</summary>
    private static void Plain(List<PartyMember> party)
    {
        // Jobs cycle through PlainJobs by position, and every member gets the same plain
        // personality.
        for (int i = 0; i < party.Count; i++)
        {
            SetJob(party[i], PlainJobs[i % PlainJobs.Length]);
            SetPersonality(party[i], "quick_tempered");
        }
    }

    private static void SetJob(PartyMember member, string jobId)
    {
        // The job is unlocked first so AvailableJobs contains it; First throws if it still does
        // not.
        member.UnlockJob(jobId, false, false);
        member.currentJob = member.AvailableJobs.First(j => j.jobId == jobId);
        // Recalculating lets final stats reflect the new job at once.
        member.RecalculateDerivedStats();
    }

    private static void SetPersonality(PartyMember member, string personalityId)
    {
        // A new active personality instance replaces the old one, owned by the member.
        member.Personality = new PassiveInstance { passiveId = personalityId, Owner = member, isActive = true };
    }

    /// <summary>
    /// Counts units across all slots, not distinct items: 5 Grenades and 3 Molotovs count as 8.
    /// </summary>
    private static int ItemCount(ExpeditionState state) => state.Inventory.GetAll().Sum(slot => slot.count);

    public static IEnumerator ActClear(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;

        Map.MapPlayerTracker tracker = Map.MapPlayerTracker.Instance;
        ExpeditionState state = ExpeditionState.Instance;
        // Large enough that every number is a realistic length to check
        // against the panel.
        state.BattlesCompleted = 14;
        state.TotalExpAwarded = 2480;
        state.TotalJpAwarded = 1365;
        state.Gold = 1250;
        // 3527 seconds is 58 minutes 47 seconds, which the message must show as "Time 58:47".
        state.RunTimeSeconds = 3527f;

        yield return Open(ctx, tracker, "act_clear");
        if (!ctx.Passed) yield break;
        EventScreenController screen = EventScreenController.Instance;
        yield return ctx.Wait(0.6f);
        // Any active text whose content overflows its box fails this check and is listed in the
        // detail.
        ctx.Check(NothingCut(screen), "nothing on the act-clear screen runs past its box", CutTexts(screen));
        TMP_Text message = Texts(screen.transform).FirstOrDefault(t => t.name == "Flavor Text");
        ctx.Check(message != null && message.text.Contains("Battles won 14") && message.text.Contains("Time 58:47"),
            "the message names the act's numbers", message != null ? message.text : null);
        // Passes when auto-sizing is off, or when the size is within 0.5 of the maximum, so text
        // shrunk to fit fails.
        ctx.Check(message != null && (!message.enableAutoSizing || message.fontSize >= message.fontSizeMax - 0.5f),
            "the message reads at full size, not shrunk to fit",
            message == null ? "no flavor text" : $"{message.fontSize:0.#} of {message.fontSizeMax:0.#}");
        yield return ctx.Screenshot("act_clear");

        yield return PickRow(ctx, 0);
        yield return WaitForInput(ctx, "the descent's result");
        yield return ctx.Wait(0.6f);
        ctx.Check(NothingCut(screen), "nothing on the descent's result runs past its box", CutTexts(screen));

        // The finger must sit just past the word it points at: measure where
        // "Continue" actually ends on screen and compare the finger's right
        // edge against that letter's.
        RectTransform finger = FieldMenuPointerManager.CurrentOwner;
        // The first active, enabled label whose text is exactly "Continue".
        TMP_Text continueLabel = Texts(screen.transform).FirstOrDefault(t => t.isActiveAndEnabled && t.text == "Continue");
        float gap = float.NaN;
        if (finger != null && continueLabel != null)
        {
            // Forcing a mesh update makes textBounds describe the text as currently laid out.
            continueLabel.ForceMeshUpdate();
            // The right edge of the rendered letters, carried into world space.
            float letterRight = continueLabel.rectTransform.TransformPoint(new Vector3(continueLabel.textBounds.max.x, 0f, 0f)).x;
            Vector3[] corners = new Vector3[4];
            finger.GetWorldCorners(corners);
            // corners[3] is the finger's bottom-right corner. The world gap is divided by the
            // label's scale to get local units: a gap of 16 at scale 2 is 8 units, just enough to
            // pass. The Max guards against a zero scale.
            gap = (corners[3].x - letterRight) / Mathf.Max(0.0001f, continueLabel.rectTransform.lossyScale.x);
        }
        // The pointer owner must be the finger anchor, at least 8 units clear of the last letter.
        ctx.Check(finger != null && finger.name == "Finger Anchor" && gap >= 8f,
            "the finger's tip sits just after Continue, clear of its last letter",
            $"on {(finger != null ? finger.name : "nothing")}, {gap:0.#} units after the word");
        yield return ctx.Screenshot("act_clear_result");
    }

    private static IEnumerable<TMP_Text> Overflowing(EventScreenController screen)
    {
        // Only active, enabled, non-empty texts are considered, using TextMesh Pro's own overflow
        // flag.
        return Texts(screen.transform).Where(t => t.isActiveAndEnabled && !string.IsNullOrEmpty(t.text) && t.isTextOverflowing);
    }

    private static bool NothingCut(EventScreenController screen) => !Overflowing(screen).Any();

    /// <summary>
    /// Newlines become slashes so each cut text fits on one line of the failure detail.
    /// </summary>
    private static string CutTexts(EventScreenController screen)
        => string.Join(" | ", Overflowing(screen).Select(t => $"{t.name}: {t.text.Replace('\n', '/')}"));

    public static IEnumerator KeywordBoxesOffChoices(HarnessContext ctx) => KeywordBoxesRun(ctx, handheld: false);

    public static IEnumerator KeywordBoxesOffChoicesHandheld(HarnessContext ctx) => KeywordBoxesRun(ctx, handheld: true);

    /// <summary>
    /// Shared body for the desktop and handheld runs: four Sigils are shown as detailed choices and
    /// the keyword boxes of each must stay off the choices and on screen. The try/finally puts the
    /// layout back even when the coroutine ends early.
    /// </summary>
    private static IEnumerator KeywordBoxesRun(HarnessContext ctx, bool handheld)
    {
        string layout = null;
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
            if (!ctx.Passed) yield break;
            GameplayOptions options = MasterSettings.Instance.gameplayOptions;
            // The original layout is saved so the finally block can restore it.
            layout = options.uiLayout;
            if (handheld) { options.uiLayout = "handheld"; ctx.Check(HandheldUi.Active, "the handheld layout is on", null); }
            Map.MapPlayerTracker tracker = Map.MapPlayerTracker.Instance;
            PartyMember hero = ExpeditionState.Instance.party.PartyMembers[0];
            yield return Open(ctx, tracker, "wandering_mentor");
            if (!ctx.Passed) { yield break; }
            EventScreenController screen = EventScreenController.Instance;

            // Four Sigils shown as choices; a label falls back from action name to passive name to
            // the raw id.
            string[] sigils = { "spellblade", "panic", "thorns", "consume" };
            List<EventScreenController.ChoiceEntryData> entries = sigils.Select(id => new EventScreenController.ChoiceEntryData
            {
                Label = GameDatabase.Instance.GetAction(id)?.Json.displayName
                    ?? GameDatabase.Instance.GetPassive(id)?.Json.displayName ?? id,
                SigilId = id,
                SigilLearner = hero,
            }).ToList();
            // The detailed choice is presented straight on the mentor's open screen; the choice
            // callback does nothing, since no row is ever confirmed.
            screen.StartCoroutine(screen.PresentDetailedChoiceRoutine("The mentor was a Blackguard. Which Sigil?", entries, _ => { }));
            yield return ctx.Wait(0.5f);
            // The private options frame is read by reflection; it is the area the boxes must
            // avoid.
            RectTransform viewport = typeof(EventScreenController).GetField("optionsFrame", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(screen) as RectTransform;
            FieldInfo boxesField = typeof(EventDetailCard).GetField("keywordBoxes", BindingFlags.NonPublic | BindingFlags.Instance);
            int checkedRows = 0;
            for (int row = 0; row < sigils.Length; row++)
            {
                // The first row is already under the cursor; each later row takes one Down.
                if (row > 0) yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
                // The boxes rebuild over real seconds: wait for them to settle,
                // then read them again.
                KeywordBoxStack stack = boxesField?.GetValue(screen.DetailCard) as KeywordBoxStack;
                // The stack is waited on until it shows or has nothing to show; a null stack ends
                // the wait at once.
                yield return ctx.WaitUntil(() => stack == null || stack.IsShowing || stack.Shown.Count == 0, 3f, $"{sigils[row]}'s boxes settle", true);
                yield return ctx.Wait(0.8f);
                // The stack is read again after the settle wait, since the card may hold a
                // different one by now.
                stack = boxesField?.GetValue(screen.DetailCard) as KeywordBoxStack;
                // A row without boxes is logged and skipped rather than failed; the check after
                // the loop needs at least one row that had boxes.
                if (stack == null || !stack.IsShowing) { ctx.Log($"{sigils[row]}: no keyword boxes ({stack?.DebugInfo ?? "no stack"})"); continue; }
                checkedRows++;
                // Two units of tolerance each side: touching the edge exactly
                // counts as staying off.
                Rect boxes = ScreenRectOf(stack.Container);
                Rect cardRow = ScreenRectOf(viewport);
                // Shrinking the boxes by 2 units on each side means merely touching the choices
                // does not count as overlap.
                Rect inset = new Rect(boxes.xMin + 2f, boxes.yMin + 2f, boxes.width - 4f, boxes.height - 4f);
                ctx.Check(!inset.Overlaps(cardRow), $"{sigils[row]}'s keyword boxes stay off the choices",
                    $"boxes {boxes}, choices {cardRow}; {string.Join(", ", stack.Shown.Select(k => k.name))}");
                // The boxes must lie within the screen, with 1 unit of tolerance on each edge.
                ctx.Check(boxes.xMin >= -1f && boxes.yMin >= -1f && boxes.xMax <= Screen.width + 1f && boxes.yMax <= Screen.height + 1f,
                    $"{sigils[row]}'s keyword boxes are on screen", boxes.ToString());
                yield return ctx.Screenshot($"keyword_boxes_{sigils[row]}");
            }
            ctx.Check(checkedRows > 0, "some sigil showed keyword boxes", checkedRows.ToString());
        }
        finally
        {
            // The layout is put back only when this run changed it.
            if (handheld && layout != null && MasterSettings.Instance != null) MasterSettings.Instance.gameplayOptions.uiLayout = layout;
        }
    }

    /// <summary>
    /// A rect transform's rectangle in screen space, from its world corners.
    /// </summary>
    private static Rect ScreenRectOf(RectTransform rt)
    {
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0 and 2
        // are opposite.
        Vector3[] corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        // A null camera converts as for a screen-space overlay canvas.
        Vector2 min = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
        Vector2 max = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
        // Min and max are taken per axis, so the rect stays positive even if the projection flips
        // an axis.
        return Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y),
            Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
    }


    public static IEnumerator MentorConsume(HarnessContext ctx) => MentorConsumeRun(ctx, handheld: false);
    public static IEnumerator MentorConsumeHandheld(HarnessContext ctx) => MentorConsumeRun(ctx, handheld: true);

    /// <summary>
    /// Teaches a Monk nearly every Sigil so the mentor offers Consume on the bottom row, then
    /// checks its keyword boxes against the list and the card and that Confirm learns it. Advanced
    /// tooltips are switched on for the run and restored in the finally block.
    /// </summary>
    private static IEnumerator MentorConsumeRun(HarnessContext ctx, bool handheld)
    {
        string layout = null;
        bool advanced = false;
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
            if (!ctx.Passed) yield break;
            GameplayOptions opts = MasterSettings.Instance.gameplayOptions;
            layout = opts.uiLayout;
            if (handheld) { opts.uiLayout = "handheld"; ctx.Check(HandheldUi.Active, "the handheld layout is on", null); }
            advanced = opts.advancedTooltips;
            opts.advancedTooltips = true;

            ExpeditionState state = ExpeditionState.Instance;
            state.party = PartyProgressionSimulator.CreatePartyThroughFloor(8, 4, null);
            List<PartyMember> party = state.party.PartyMembers;
            Map.MapPlayerTracker tracker = Map.MapPlayerTracker.Instance;

            JobJson blackguard = GameDatabase.Instance.GetJob("blackguard");
            // Blackguard Sigil ids, lowercased and deduplicated, limited to those available this
            // run.
            List<string> sigils = (blackguard.passives ?? new List<string>()).Concat(blackguard.actives ?? new List<string>())
                .Select(id => id.ToLowerInvariant()).Distinct().Where(MetaProgression.IsSigilAvailableThisRun).ToList();
            // Without the Blackguard or Consume available this run, the scenario stops.
            ctx.Check(MetaProgression.IsJobAvailableThisRun("blackguard") && sigils.Contains("consume"),
                "the Blackguard and Consume are available this run", string.Join(", ", sigils));
            if (!ctx.Passed) yield break;

            // Teach everything but Consume and two other Blackguard Sigils, and
            // try each member in turn until Consume is the last row offered.
            List<string> leftToTeach = new[] { "consume" }.Concat(sigils.Where(id => id != "consume").Take(2)).ToList();
            // Set once an attempt reaches the Consume checks; the loop ends then.
            bool tested = false;
            // Each attempt makes a different member the Monk, and stops after every member has
            // been tried.
            for (int attempt = 0; attempt < party.Count && !tested; attempt++)
            {
                Plain(party);
                PartyMember monk = party[attempt];
                SetJob(monk, "monk");
                // Every job's Sigils except the three left to teach are taught, as a passive when
                // one exists by that id, otherwise as an action.
                foreach (JobJson job in GameDatabase.Instance.JobDb.All)
                    foreach (string id in (job.passives ?? new List<string>()).Concat(job.actives ?? new List<string>()))
                    {
                        if (leftToTeach.Contains(id.ToLowerInvariant())) continue;
                        if (GameDatabase.Instance.GetPassive(id) != null) monk.LearnPassive(id);
                        else if (GameDatabase.Instance.GetAction(id) != null) monk.LearnActive(id);
                    }
                yield return TakeGated(ctx, tracker, "wandering_mentor", $"[Monk] {monk.Name} spars with the mentor", $"mentor_spar_{attempt}");
                if (!ctx.Passed) yield break;
                EventScreenController screen = EventScreenController.Instance;
                List<string> rows = RowLabels(screen);
                ctx.Log($"try {attempt}: rows {string.Join(" | ", rows)}");
                int consumeRow = rows.FindIndex(r => r.Contains("Consume"));
                bool consumeLast = consumeRow == rows.Count - 1;
                // An attempt is skipped when Consume is not offered, or when it is not the last
                // row and more members remain to try. On the final attempt, Consume in any row is
                // accepted.
                if (consumeRow < 0 || (!consumeLast && attempt < party.Count - 1))
                {
                    // Another row is taken so Consume is not learned on a skipped attempt: row 1
                    // when Consume is on top, otherwise row 0.
                    yield return PickRow(ctx, consumeRow == 0 ? 1 : 0);
                    yield return WaitForInput(ctx, "the spar's result");
                    yield return CloseEvent(ctx, tracker);
                    continue;
                }
                tested = true;
                ctx.Log($"Consume is row {consumeRow} of {rows.Count}");
                // One Down per row above Consume puts the cursor on it.
                for (int i = 0; i < consumeRow; i++) yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
                yield return ctx.Wait(1.5f);
                yield return ctx.Screenshot("mentor_consume");
                RectTransform viewport = typeof(EventScreenController).GetField("optionsFrame", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(screen) as RectTransform;
                KeywordBoxStack stack = typeof(EventDetailCard).GetField("keywordBoxes", BindingFlags.NonPublic | BindingFlags.Instance)
                    ?.GetValue(screen.DetailCard) as KeywordBoxStack;
                // Screen rects of the option rows, only for the log line below.
                List<Rect> optionRows = screen.GetComponentsInChildren<EventOptionEntry>(false)
                    .Select(e => ScreenRectOf(e.transform as RectTransform)).ToList();
                ctx.Log($"stack: {stack?.DebugInfo ?? "none"}; card {ScreenRectOf(screen.DetailCard.Rect)}; list {ScreenRectOf(viewport)}; rows {string.Join(" ", optionRows)}");
                // The overlap checks run only when the boxes are showing, since Check returns
                // whether it passed.
                if (ctx.Check(stack != null && stack.IsShowing, "Consume shows keyword boxes", stack?.DebugInfo))
                {
                    Rect boxes = ScreenRectOf(stack.Container);
                    Rect inset = new Rect(boxes.xMin + 2f, boxes.yMin + 2f, boxes.width - 4f, boxes.height - 4f);
                    ctx.Check(!inset.Overlaps(ScreenRectOf(viewport)), "Consume's keyword boxes stay off the choices",
                        $"boxes {boxes}, choices {ScreenRectOf(viewport)}");
                    ctx.Check(!inset.Overlaps(ScreenRectOf(screen.DetailCard.Rect)), "...and off the card",
                        $"boxes {boxes}, card {ScreenRectOf(screen.DetailCard.Rect)}");
                }
                // Sigils known before Confirm, so Consume must be new afterwards.
                HashSet<string> known = Learned(monk);
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
                yield return WaitForInput(ctx, "the spar's result");
                yield return ctx.Screenshot("mentor_consume_result");
                ctx.Check(Learned(monk).Contains("consume") && !known.Contains("consume"),
                    "Confirm on the bottom row learns Consume", string.Join(", ", Learned(monk).Except(known)));
                yield return CloseEvent(ctx, tracker);
            }
            ctx.Check(tested, "Consume came up in the mentor's list", null);
        }
        finally
        {
            if (handheld && layout != null && MasterSettings.Instance != null) MasterSettings.Instance.gameplayOptions.uiLayout = layout;
            if (MasterSettings.Instance != null) MasterSettings.Instance.gameplayOptions.advancedTooltips = advanced;
        }
    }

    private static IEnumerator Open(HarnessContext ctx, Map.MapPlayerTracker tracker, string eventId)
    {
        // The map is locked before the event shows, and the close callback unlocks it; CloseEvent
        // waits on that unlock.
        tracker.Locked = true;
        EventScreenController.Show(eventId, () => tracker.Locked = false);
        yield return WaitForInput(ctx, $"{eventId} opens");
    }

    private static IEnumerator PickRow(HarnessContext ctx, int index)
    {
        // Index Downs from the top row, then Confirm; an index of 0 or below confirms the top row.
        for (int i = 0; i < index; i++) yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
        yield return ctx.Wait(0.2f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
    }

    /// <summary>Opens an event, checks the row carrying `label` is offered,
    /// photographs it selected and takes it.</summary>
    private static IEnumerator TakeGated(HarnessContext ctx, Map.MapPlayerTracker tracker, string eventId, string label, string shot)
    {
        yield return Open(ctx, tracker, eventId);
        if (!ctx.Passed) yield break;
        List<string> rows = RowLabels(EventScreenController.Instance);
        // Rows are matched by containing the label, so a label may be part of a longer row text.
        int index = rows.FindIndex(r => r.Contains(label));
        ctx.Check(index >= 0, $"{eventId}: \"{label}\" is offered", string.Join(" | ", rows));
        // A missing row has already failed the check; callers stop on ctx.Passed.
        if (index < 0) yield break;
        for (int i = 0; i < index; i++) yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
        yield return ctx.Wait(0.2f);
        yield return ctx.Screenshot(shot);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return WaitForInput(ctx, $"{eventId}: after \"{label}\"");
    }

    private static IEnumerator SpendStatScreen(HarnessContext ctx, PartyMember member, bool continueFirst = true)
    {
        // Confirm past a result page when this is the first screen of a series; later screens open
        // once the previous one closes.
        if (continueFirst) yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(() => StatScreenOpenFor(member), 10f, $"{member.Name}'s stat screen opens", true);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);
        // Confirms until the points are gone, capped at 20 presses so a stuck screen cannot loop
        // forever.
        for (int i = 0; i < 20 && member.UnspentStatPoints > 0; i++) yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.Wait(0.3f);
        // Cancel closes the screen once nothing is left to spend.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
        yield return ctx.WaitUntil(() => !StatScreenOpenFor(member), 5f, $"{member.Name}'s stat screen closes", true);
    }

    private static bool StatScreenUp()
    {
        // Only a field menu in a stat allocation session on its Status page counts as the stat
        // screen.
        return HarnessFlows.FieldMenuOpen() && FieldMenu.Instance.IsStatAllocationSession
            && FieldMenu.Instance.currentState == FieldMenu.FieldMenuState.Status;
    }

    private static PartyMember StatScreenMember()
    {
        if (FieldMenu.Instance == null) return null;
        // The member whose entry the field menu has selected, or null with no menu or no
        // selection.
        return FieldMenu.Instance.selectedEntry?.partyMember;
    }

    private static bool StatScreenOpenFor(PartyMember member) => StatScreenUp() && StatScreenMember() == member;

    private static List<string> RowLabels(EventScreenController screen)
    {
        // Each active option entry becomes one label: its visible texts, trimmed and joined with
        // spaces.
        return screen.GetComponentsInChildren<EventOptionEntry>(false)
            .Select(e => string.Join(" ", Texts(e.transform).Select(t => t.text.Trim()))).ToList();
    }

    private static IEnumerator WaitForInput(HarnessContext ctx, string what)
    {
        // A short wait first gives the press just sent time to act before IsTakingInput is polled;
        // the poll then allows 10 seconds.
        yield return ctx.Wait(0.25f);
        yield return ctx.WaitUntil(() => EventScreenController.Instance != null && EventScreenController.Instance.IsTakingInput,
            10f, what, true);
        yield return ctx.Wait(0.3f);
    }

    private static IEnumerator CloseEvent(HarnessContext ctx, Map.MapPlayerTracker tracker)
    {
        // Up to six rounds of 0.6 seconds, confirming only when the screen takes input, so a
        // multi-page result is paged through; then up to 10 seconds for the map to unlock.
        for (int i = 0; i < 6 && EventScreenController.Instance.gameObject.activeInHierarchy; i++)
        {
            if (EventScreenController.Instance.IsTakingInput) yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            yield return ctx.Wait(0.6f);
        }
        yield return ctx.WaitUntil(() => !tracker.Locked, 10f, "the event closes and the map unlocks", true);
        yield return ctx.Wait(0.3f);
    }

    private static IEnumerable<TMP_Text> Texts(Transform root)
    {
        // Only active texts with visible content; whitespace-only texts are dropped.
        return root.GetComponentsInChildren<TMP_Text>(false).Where(t => !string.IsNullOrWhiteSpace(t.text));
    }

    private static int Rows(EventScreenController screen) => screen.GetComponentsInChildren<EventOptionEntry>(false).Length;

    private static string CardText(EventScreenController screen)
    {
        EventDetailCard card = screen.DetailCard;
        // A missing or hidden card reads as "(no card)", so text checks against it fail.
        if (card == null || !card.gameObject.activeInHierarchy) return "(no card)";
        return string.Join(" | ", Texts(card.transform).Select(t => t.text));
    }

    private static bool CardShows(EventScreenController screen, string text) => CardText(screen).Contains(text);

    private static List<string> Gear(PartyMember m)
    {
        // The six equipment slots, with empty ones left out.
        return new[] { m.Mainhand, m.Offhand, m.Chest, m.Helmet, m.RelicA, m.RelicB }
            .Where(id => !string.IsNullOrEmpty(id)).ToList();
    }

    private static int Owned(ExpeditionState state, string itemId)
    {
        // Sums every slot holding the item, so split stacks count as one total.
        return state.Inventory.GetAll().Where(slot => slot.itemId == itemId).Sum(slot => slot.count);
    }

    private static HashSet<string> Learned(PartyMember member)
    {
        // Passive and action ids are lowercased into one set, so comparisons against job lists
        // ignore case.
        return new HashSet<string>(member.GetAllLearnedPassives().Select(p => p.passiveId.ToLowerInvariant())
            .Concat(member.GetAllLearnedActions().Select(a => a.actionId.ToLowerInvariant())));
    }

    private static List<string> SigilsToPassOn(PartyMember from, PartyMember to)
    {
        HashSet<string> theirs = Learned(from);
        HashSet<string> known = Learned(to);
        // Sigils from any job's lists that the first member knows and the second does not, each
        // listed once.
        return GameDatabase.Instance.JobDb.All
            .SelectMany(job => (job.actives ?? new List<string>()).Concat(job.passives ?? new List<string>()))
            .Select(id => id.ToLowerInvariant())
            .Where(id => theirs.Contains(id) && !known.Contains(id))
            .Distinct().ToList();
    }

    private static void Learn(PartyMember member, string sigilId)
    {
        // A known passive id is learned as a passive; any other id is learned as an action.
        if (GameDatabase.Instance.GetPassive(sigilId) != null)
        {
            member.LearnPassive(sigilId);
            return;
        }
        member.LearnActive(sigilId);
    }

    private static string SigilName(string sigilId)
    {
        // The display name from the action, then the passive, then the raw id.
        return GameDatabase.Instance.GetAction(sigilId)?.Json.displayName
            ?? GameDatabase.Instance.GetPassive(sigilId)?.Json.displayName ?? sigilId;
    }

    private static HashSet<string> RowTexts(EventScreenController screen)
    {
        // Every trimmed visible text across the active option entries, duplicates collapsed.
        return new HashSet<string>(screen.GetComponentsInChildren<EventOptionEntry>(false)
            .SelectMany(e => Texts(e.transform)).Select(t => t.text.Trim()));
    }

    private static List<string> UnknownSigils(PartyMember member, string jobId)
    {
        // An unknown job gives an empty list rather than failing.
        JobJson job = GameDatabase.Instance.GetJob(jobId);
        if (job == null) return new List<string>();
        HashSet<string> learned = Learned(member);
        // The job's Sigils, lowercased and deduplicated, that the member has not learned.
        return (job.actives ?? new List<string>()).Concat(job.passives ?? new List<string>())
            .Select(id => id.ToLowerInvariant())
            .Where(id => !learned.Contains(id))
            .Distinct().ToList();
    }

    /// <summary>Everyone keeps only the job they are in, and only those jobs
    /// stay unlocked run-wide.</summary>
    private static void ForgetJobs(ExpeditionState state)
    {
        // Each member keeps only the job it is in, and the run-wide unlock list is rebuilt from
        // those jobs alone.
        foreach (PartyMember m in state.party.PartyMembers)
            m.AvailableJobs.RemoveAll(j => j != m.currentJob);
        state.GloballyUnlockedJobs.Clear();
        state.GloballyUnlockedJobs.AddRange(state.party.PartyMembers
            .Where(m => m.currentJob != null).Select(m => m.currentJob.jobId).Distinct());
    }

    private static void DressPlain(List<PartyMember> party, string gate = null)
    {
        // With the gate left out, the party alternates two jobs: gate monk or no gate gives witch
        // and blackguard, gate witch gives blackguard and monk.
        string[] jobs = NewEventPlainJobs.Where(j => j != gate).Take(2).ToArray();
        for (int i = 0; i < party.Count; i++)
        {
            SetJob(party[i], jobs[i % jobs.Length]);
            SetPersonality(party[i], "quick_tempered");
        }
    }

    /// <summary>Gold, spare gear, sweep key items, consumables and full HP/MP
    /// before each sweep turn.</summary>
    private static void Refill(ExpeditionState state)
    {
        // Gold is set, not added, so every sweep turn starts at 400.
        state.Gold = 400;
        // Two swords are added whenever fewer than two are owned, so owning one leaves three.
        if (Owned(state, "weapon:iron_sword") < 2) state.Inventory.Add("weapon:iron_sword", 2);
        if (Owned(state, "offhand:iron_shield") < 1) state.Inventory.Add("offhand:iron_shield", 1);
        // Sweep key items are granted and one-off key items taken away on every turn.
        foreach (string id in SweepKeyItems) state.AddKeyItem(id);
        foreach (string id in OneOffKeyItems) state.RemoveKeyItem(id);
        // Consumables are topped up to their count: owning 1 potion adds 2.
        foreach ((string itemId, int count) in new[] { ("consumable:potion", 3), ("consumable:ether", 2), ("consumable:elixir", 1) })
        {
            if (Owned(state, itemId) < count) state.Inventory.Add(itemId, count - Owned(state, itemId));
        }
        foreach (PartyMember member in state.party.PartyMembers)
        {
            // HP and MP are set to their floored maximums.
            member.CurrHP = Mathf.Floor(member.GetFinalStat("maxhp"));
            member.CurrMP = Mathf.Floor(member.GetFinalStat("maxmp"));
        }
    }

    private static bool PassesCondition(string eventId)
    {
        EventHeader header = GameDatabase.Instance.GetEvent(eventId);
        // No header, no table or no condition entry reads as Nil, and anything that is not a
        // function passes.
        DynValue condition = header?.Table?.Get("condition") ?? DynValue.Nil;
        if (condition.Type != DataType.Function) return true;
        // The Lua condition is called with the event's Lua wrapper, and MoonSharp's cast treats
        // only nil and false as false.
        return header.Script.Call(condition, DynValue.FromObject(header.Script, new EventLua(header))).CastToBool();
    }

    /// <summary>Plays an event headless from row `index`, then always the first
    /// (or last) answer, and reports whether it ran to its end without errors.</summary>
    private static IEnumerator PlayThrough(HarnessContext ctx, string eventId, int index, bool last, Action<bool> done)
    {
        ExpeditionState state = ExpeditionState.Instance;
        // The error count, gold and key items are recorded first, so only what this play adds is
        // checked or logged.
        int errors = ctx.Errors.Count;
        int gold = state.Gold;
        List<string> keyItems = state.GetOwnedKeyItems().Select(k => k.id).ToList();
        bool closed = false;
        // The close callback marks that the event reached its end.
        HeadlessEvent ev = HeadlessEvent.Open(eventId, _ => closed = true);
        if (!ctx.Check(ev != null, $"{eventId} opens headless", null))
        {
            done(false);
            yield break;
        }
        // A row past the event's entries reports false without a failed check; the sweep uses this
        // to stop its pass.
        if (index >= ev.Entries.Count)
        {
            done(false);
            yield break;
        }
        string label = ev.Entries[index].Label;
        List<string> picks = new List<string>();
        ev.Choose(index);
        // Up to 3000 frames, one step per frame: close any party menu that is open, otherwise
        // choose the first or last entry.
        for (int frame = 0; frame < 3000 && !closed; frame++)
        {
            if (ev.PartyMenu != null && !ev.PartyMenu.Closed)
            {
                // Job-change and stat menus are closed without acting and noted in the pick log.
                picks.Add(ev.PartyMenu.JobSwitch ? "(job change)" : $"(stat points: {ev.PartyMenu.StatMember?.Name})");
                ev.PartyMenu.Close();
            }
            else if (ev.Entries != null && ev.Entries.Count > 0)
            {
                int pick = last ? ev.Entries.Count - 1 : 0;
                picks.Add(ev.Entries[pick].Label);
                ev.Choose(pick);
            }
            yield return null;
        }
        string answers = last ? "last" : "first";
        List<string> keyItemsAfter = state.GetOwnedKeyItems().Select(k => k.id).ToList();
        // Key items gained are marked "+" and key items lost "-".
        string keyDelta = string.Join(" ", keyItemsAfter.Except(keyItems).Select(k => "+" + k)
            .Concat(keyItems.Except(keyItemsAfter).Select(k => "-" + k)));
        ctx.Log($"{eventId} #{index} \"{label}\" ({answers} answers): gold {gold}->{state.Gold}"
            + (ev.QueuedFight != null ? ", fight " + ev.QueuedFight : "")
            + (keyDelta.Length > 0 ? ", key items " + keyDelta : "")
            + "\n    picks: " + string.Join(" > ", picks.Select(p => p.Length > 60 ? p.Substring(0, 60) + "..." : p)));
        // An event that never closed within the frame limit fails here, with its last text as
        // detail.
        ctx.Check(closed, $"{eventId} #{index} ({answers} answers) plays to its end", ev.Text);
        ctx.Check(ctx.Errors.Count == errors && errors < 50, $"{eventId} #{index} ({answers} answers) logs no error",
            ctx.Errors.Count > errors ? ctx.Errors[errors] : null);
        // Reports true once the row was played, even if its checks failed, so the sweep goes on to
        // the next row.
        done(true);
    }

    /// <summary>Takes a row that walks away, clearing any fight the event
    /// queues, and waits for the map to unlock.</summary>
    private static IEnumerator LeaveNoFight(HarnessContext ctx, Map.MapPlayerTracker tracker, List<string> rows)
    {
        string[] ways =
        {
            "Leave", "Keep", "Don't", "Walk", "Wave", "No business", "Nothing today", "Stay", "Back away",
            "Not hiring", "Make no", "No time", "Step back", "Let them", "Look away", "Touch nothing",
        };
        int index = rows.FindIndex(r => ways.Any(w => r.StartsWith(w)));
        if (index < 0) index = rows.Count - 1;
        yield return PickRow(ctx, index);
        EventScreenController screen = EventScreenController.Instance;
        for (int i = 0; i < 10 && screen.gameObject.activeInHierarchy; i++)
        {
            yield return ctx.Wait(0.4f);
            QueuedFightField?.SetValue(screen, null);
            if (screen.IsTakingInput) yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        }
        yield return ctx.WaitUntil(() => !tracker.Locked, 10f, "the event closes and the map unlocks", true);
        yield return ctx.Wait(0.3f);
    }
}
