/*
 * Runs a scripted, coroutine-driven check of the Holdover passive across four battles of one run.
 * Scenario applies statuses through Apply and Run, wins through HarnessFlows, then compares each
 * member's HeldOverBuffs, the run save and the next battle's opening statuses (CheckLanded) with
 * what was applied. BattleController.Instance changes with every battle and with Retry, so the
 * controller, the roster and the Conjurer's unit are looked up again after each battle begins.
 * Every step is followed by a ctx.Passed check, because later steps rely on the earlier ones
 * having succeeded. KeepPartyStanding runs beside all of it on the host, keeping living party
 * members at full HP.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using static ExpeditionState;
using static HarnessAscension;
using static HarnessFlows;

/// <summary>
/// The holdover passive: a party member's buffs survive the battle's end, and
/// start the next battle with it.
///
/// Fight 1: the Conjurer holds Haste 7, Protect 5, Regenerate 2 and Vanished 1,
/// plus Blessed (until used) and Rejuvenate 4 cast by an ally; the ally holds
/// Shell 6.
///
/// Won: the Conjurer keeps Haste 7, Blessed until it is used, Protect 5,
/// Regenerate 2, and the ally's Rejuvenate with the ally as its caster - and
/// nothing else: not Vanished, and none of the ally's Shell. The run save
/// records it. Fight 2 opens with that, and so does a Retry of that battle.
/// Fight 2 won with Shell 6 added: the Shell and the Haste are kept and open
/// fight 3. Won with Holdover disabled: nothing is kept. Won with the Conjurer
/// fallen: nothing is kept.
/// </summary>
public static class HarnessHoldover
{
    private const string Seed = "harness-seed-1";
    private const string Formation = "six_goblins";
    /// <summary>
    /// Roster slot of the member who learns Holdover; it also indexes the run save's PartyMembers,
    /// so that list has to be in the same order as the roster.
    /// </summary>
    private const int ConjIndex = 0;

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // Set on the shared settings so that the waits for party turns below aren't held up by
        // enemy turns.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        GameDatabase db = GameDatabase.Instance;
        // The null-conditional makes a missing passive fail this check instead of throwing.
        ctx.Check(db.GetPassive("holdover")?.Table != null, "Holdover loads with its script");
        ctx.Check(db.GetPassive("holdover")?.Json.description ==
                  "Your buffs aren't removed when a battle ends: they carry into the next one.",
                  "Holdover's text", db.GetPassive("holdover")?.Json.description);
        if (!ctx.Passed) yield break;

        // Stripped and topped up; every member learns Head Start and Temporal Ward.
        ExpeditionState state = ExpeditionState.Instance;
        // Replaces the run's party with a freshly built one; roster is a copied list, so it is
        // read again from ExpeditionState after Retry and after each new battle.
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        List<PartyMember> roster = state.party.PartyMembers.ToList();
        foreach (PartyMember member in roster)
        {
            // The chained assignment empties all six equipment slots; HP and MP are then filled
            // from the final stats of the stripped member.
            member.Mainhand = member.Offhand = member.Chest = member.Helmet = member.RelicA = member.RelicB = null;
            // Head Start and Temporal Ward give every member known sources of Haste and Resist,
            // which CheckLanded's "echo" values account for.
            member.AllKnownPassives.Clear();
            member.LearnPassive("head_start");
            member.LearnPassive("temporal_ward");
            member.CurrHP = member.GetFinalStat("maxhp");
            member.CurrMP = member.GetFinalStat("maxmp");
        }
        // Only the Conjurer carries it.
        roster[ConjIndex].LearnPassive("holdover");

        // The class is static and can't start coroutines itself, so the keeper runs on the scene's
        // host until the StopCoroutine at the end.
        HarnessHost host = Object.FindAnyObjectByType<HarnessHost>();
        Coroutine standing = host.StartCoroutine(KeepPartyStanding());

        yield return EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        // When the statuses are applied, the current unit is another member, and other has to
        // differ from both that unit and the Conjurer.
        yield return ToAnotherMembersTurn(ctx, roster[ConjIndex]);
        if (!ctx.Passed) yield break;

        BattleController bc = BattleController.Instance;
        BattlePlayer conj = UnitOf(bc, roster[ConjIndex]);
        BattlePlayer other = bc.playerUnits.FirstOrDefault(u => u != bc.currentUnit && u != conj && u.IsAlive());
        if (!ctx.Check(other != null, "an ally besides the one whose turn it is")) yield break;
        // Slot of the ally in the roster; it is later compared with the caster slot in the save
        // and used to find the ally in fight 2.
        int otherIndex = roster.IndexOf(other.partyMember);

        // Blessed (turns null, so until used) and Rejuvenate are cast by the ally, so the caster
        // that is carried over can be checked; Vanished and the ally's Shell are the statuses
        // expected to be dropped.
        yield return Apply(ctx, bc, conj, "haste", turns: 7, caster: conj);
        yield return Apply(ctx, bc, conj, "blessed", turns: null, caster: other);
        yield return Apply(ctx, bc, conj, "protect", turns: 5, caster: conj);
        yield return Apply(ctx, bc, conj, "rejuvenate", turns: 4, caster: other);
        yield return Apply(ctx, bc, conj, "regenerate", turns: 2, caster: conj);
        yield return Apply(ctx, bc, conj, "vanished", turns: 1, caster: conj);
        yield return Apply(ctx, bc, other, "shell", turns: 6, caster: other);
        if (!ctx.Passed) yield break;
        // Turns gives null both for a missing status and for an until-used one, so Blessed is
        // checked with Has as well.
        ctx.Check(Turns(conj, "haste") == 7 && Has(conj, "blessed") && Turns(conj, "blessed") == null &&
                  Turns(conj, "protect") == 5 && Has(conj, "rejuvenate") &&
                  Turns(conj, "regenerate") == 2 && Has(conj, "vanished") &&
                  Turns(other, "shell") == 6,
                  "fight 1's buffs are up",
                  "Conjurer: " + Describe(conj) + " | ally: " + Describe(other));

        // Win fight 1 and read back what was kept.
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        PartyMember conjMember = roster[ConjIndex];
        ctx.Log("kept after fight 1:\n" + string.Join("\n", roster.Select(m => "  " + m.Name + ": " + Describe(m))));
        // HeldTurns returns false when there is no record, so a missing Blessed fails even though
        // its expected turns are null.
        ctx.Check(HeldTurns(conjMember, "haste", out int? hasteT) && hasteT == 7 &&
                  HeldTurns(conjMember, "blessed", out int? blessedT) && blessedT == null &&
                  HeldTurns(conjMember, "protect", out int? protectT) && protectT == 5 &&
                  HeldTurns(conjMember, "regenerate", out int? regenT) && regenT == 2,
                  "the win keeps the Conjurer's Haste 7, Blessed (until used), Protect 5 and Regenerate 2", Describe(conjMember));
        // The count check comes first, so First runs only when there is exactly one Rejuvenate
        // record.
        ctx.Check(conjMember.HeldOverBuffs.Count(h => h.statusId == "rejuvenate") == 1 &&
                  conjMember.HeldOverBuffs.First(h => h.statusId == "rejuvenate").caster == roster[otherIndex],
                  "...and the ally's Rejuvenate on them, with the ally as its caster", Describe(conjMember));
        ctx.Check(!conjMember.HeldOverBuffs.Any(h => h.statusId == "vanished"),
                  "...but not Vanished (a battle state)", Describe(conjMember));
        // Fails if any status id appears in more than one record.
        ctx.Check(conjMember.HeldOverBuffs.GroupBy(h => h.statusId).All(g => g.Count() == 1), "one record per buff",
                  Describe(conjMember));
        ctx.Check(roster.Where(m => m != conjMember).All(m => m.HeldOverBuffs.Count == 0),
                  "nobody else keeps anything (the ally's Shell 6 ends)",
                  string.Join(" | ", roster.Select(m => m.Name + ": " + Describe(m))));

        // A plain snapshot of ids and turns, taken before FinishVictory; it is the expected value
        // for fight 2 and again after Retry.
        List<(string id, int? turns)> kept =
            conjMember.HeldOverBuffs.Select(h => (h.statusId, h.turns)).ToList();

        yield return FinishVictory(ctx);
        if (!ctx.Passed) yield break;

        // Snapshots the run and rebuilds save data from it, so the check reads what a save would
        // restore; any missing link in the chain gives null and fails the check.
        RunSaveData runSave = RunSaveService.FromSnapshot(RunSaveService.Snapshot());
        List<HeldOverBuffSaveData> savedConj = runSave?.PartyMembers?[ConjIndex]?.HeldOverBuffs;
        List<HeldOverBuffSaveData> savedOther = runSave?.PartyMembers?[otherIndex]?.HeldOverBuffs;
        ctx.Check(savedConj != null &&
                  savedConj.Any(h => h.statusId == "haste" && h.turns == 7) &&
                  savedConj.Any(h => h.statusId == "blessed" && h.turns == null) &&
                  savedConj.Any(h => h.statusId == "protect" && h.turns == 5) &&
                  savedConj.Any(h => h.statusId == "regenerate" && h.turns == 2) &&
                  savedConj.Any(h => h.statusId == "rejuvenate" && h.casterSlot == otherIndex) &&
                  !savedConj.Any(h => h.statusId == "vanished") && (savedOther?.Count ?? 0) == 0,
                  "the run save writes the record, Rejuvenate's caster as a party slot",
                  savedConj == null ? "no save" : string.Join(", ", savedConj.Select(h => $"{h.statusId} {(h.turns?.ToString() ?? "-")} slot {h.casterSlot}")));

        // Fight 2 opens with the Conjurer's record; the ally's Shell stayed behind.
        yield return EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        CheckLanded(ctx, "fight 2", kept, otherIndex);

        // Retrying fight 2 lands the same record again.
        ctx.Check(RunLauncher.CanRetryBattle, "fight 2 can be retried");
        // The old controller is kept so the wait only ends when Retry has made a new controller
        // with a battle in progress, not on the one still alive.
        BattleController before = BattleController.Instance;
        RunLauncher.RetryBattle();
        yield return ctx.WaitUntil(
            () => BattleController.Instance != null && BattleController.Instance != before &&
                  BattleController.Instance.battleInProgress, 90f, "Retry restarts fight 2", failOnTimeout: true);
        if (!ctx.Passed) yield break;
        CheckLanded(ctx, "after Retry", kept, otherIndex);
        roster = ExpeditionState.Instance.party.PartyMembers.ToList();
        conjMember = roster[ConjIndex];

        // Fight 2 goes on: on another member's turn the Conjurer gets Shell 6
        // and that member Protect 3; what is kept reads off the record.
        yield return ToAnotherMembersTurn(ctx, conjMember);
        if (!ctx.Passed) yield break;
        bc = BattleController.Instance;
        conj = UnitOf(bc, conjMember);
        // First rather than FirstOrDefault: this throws if no third living member is fielded.
        BattlePlayer another = bc.playerUnits.First(u => u != bc.currentUnit && u != conj && u.IsAlive());
        yield return Apply(ctx, bc, conj, "shell", turns: 6, caster: conj);
        yield return Apply(ctx, bc, another, "protect", turns: 3, caster: another);
        // Has(conj, "haste") shows the Haste carried from fight 1 is still up after the Shell is
        // added.
        ctx.Check(Turns(conj, "shell") == 6 && Turns(another, "protect") == 3 && Has(conj, "haste"),
                  "the Conjurer has Shell 6 and its carried Haste; another member Protect 3",
                  "Conjurer: " + Describe(conj) + " | other: " + Describe(another));
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        // shellTurns is kept as the expected Shell duration at the start of fight 3.
        bool keptShell = HeldTurns(conjMember, "shell", out int? shellTurns);
        // Haste has been ticking through fight 2, so only a positive count is required; a null
        // count compares false.
        ctx.Check(keptShell && shellTurns == 6 && HeldTurns(conjMember, "haste", out int? hasteHeld) && hasteHeld > 0,
                  "won again, the Conjurer keeps the Shell and the Haste carried from fight 1",
                  Describe(conjMember));
        ctx.Check(roster.Where(m => m != conjMember).All(m => m.HeldOverBuffs.Count == 0),
                  "...and nobody else keeps anything",
                  string.Join(" | ", roster.Select(m => m.Name + ": " + Describe(m))));

        // Fight 3 opens with the Shell kept from fight 2.
        yield return FinishVictory(ctx);
        if (!ctx.Passed) yield break;
        yield return EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        bc = BattleController.Instance;
        roster = ExpeditionState.Instance.party.PartyMembers.ToList();
        conjMember = roster[ConjIndex];
        BattlePlayer c3 = UnitOf(bc, conjMember);
        // Requires the duration carried over and exactly one live Shell, not two.
        ctx.Check(c3 != null && Turns(c3, "shell") == shellTurns &&
                  c3.member.AllStatuses.Values.Count(s => s.Header.Json.id == "shell" && !s.IsExpiring) == 1,
                  "fight 3 opens with that Shell",
                  c3 == null ? "not fielded" : Describe(c3));
        // Holdover disabled: winning fight 3 keeps nothing.
        conjMember.AllKnownPassives["holdover"].isActive = false;
        yield return WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        yield return Apply(ctx, bc, c3, "protect", turns: 3, caster: c3);
        ctx.Check(Turns(c3, "protect") == 3, "Protect 3 is up", Describe(c3));
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        // Checks every member, so the record carried from fight 2 also has to have been cleared by
        // this win.
        ctx.Check(roster.All(m => m.HeldOverBuffs.Count == 0),
                  "won without Holdover: nothing is kept, and the record from before is gone",
                  string.Join(" | ", roster.Select(m => m.Name + ": " + Describe(m))));

        yield return FinishVictory(ctx);
        if (!ctx.Passed) yield break;
        yield return EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        bc = BattleController.Instance;
        roster = ExpeditionState.Instance.party.PartyMembers.ToList();
        conjMember = roster[ConjIndex];
        BattlePlayer c4 = UnitOf(bc, conjMember);
        string log4 = Log();
        // No log line may mention Holdover, which shows the passive did not trigger at the start.
        ctx.Check(c4 != null && !Has(c4, "protect") && !Has(c4, "shell") && !log4.Contains("Holdover"),
                  "fight 4 opens with nothing carried",
                  c4 == null ? "not fielded" : Describe(c4));
        yield return ctx.Screenshot("holdover_fight4");

        // Holdover back on: the Conjurer falls with Shell 6 up, and that win
        // carries nothing.
        conjMember.AllKnownPassives["holdover"].isActive = true;
        yield return ToAnotherMembersTurn(ctx, conjMember);
        if (!ctx.Passed) yield break;
        yield return Apply(ctx, bc, c4, "shell", turns: 6, caster: c4);
        // KeepPartyStanding skips units that aren't alive, so the kill stands; the one-second wait
        // lets the death settle before it is checked.
        bc.KillUnit(c4);
        yield return ctx.Wait(1f);
        ctx.Check(!c4.IsAlive(), "the Conjurer falls with Shell 6 up", $"Conjurer HP {c4.CurrHP}");
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        ctx.Check(roster.All(m => m.HeldOverBuffs.Count == 0),
                  "won with the Conjurer fallen, nothing is kept",
                  string.Join(" | ", roster.Select(m => m.Name + ": " + Describe(m))));

        host.StopCoroutine(standing);
    }

    /// <summary>
    /// The Conjurer's fight-2 opening: one copy of each held status at what it
    /// was carried with, the carried Haste holding over Head Start's, Blessed
    /// until it is used, and none of the ally's Shell.
    /// </summary>
    private static void CheckLanded(HarnessContext ctx, string when,
                                    List<(string id, int? turns)> kept, int otherIndex)
    {
        // Everything is read from the live instances, which Retry may have replaced.
        BattleController bc = BattleController.Instance;
        List<PartyMember> roster = ExpeditionState.Instance.party.PartyMembers;
        BattlePlayer conj = UnitOf(bc, roster[ConjIndex]);
        BattlePlayer other = UnitOf(bc, roster[otherIndex]);
        string log = Log();
        ctx.Log($"{when}, party at the start:\n" + string.Join("\n",
            bc.playerUnits.Select(u => $"  {u.UnitName} (turn {u.TurnNumber}): {Describe(u)}")));
        if (!ctx.Check(conj != null && other != null, $"{when}: the Conjurer and the ally fight")) return;
        // Durations are compared only before the Conjurer's first turn; after that, ticking would
        // change them, so only the single copy is checked.
        bool begin = conj.TurnNumber == 0;
        foreach ((string id, int? turns) in kept)
        {
            // Durations other sources also grant at battle start: Resist 2 and Haste 4. The
            // expected value is the larger of that and the carried value, e.g. Haste carried at 7
            // gives Max(7, 4) = 7; Blessed (null) stays null.
            int? echo = id switch { "resist" => 2, "haste" => 4, _ => null };
            int? want = turns != null && echo != null ? Mathf.Max(turns.Value, echo.Value) : turns;
            List<StatusInstance> lives = conj.member.AllStatuses.Values.Where(s => s.Header.Json.id == id && !s.IsExpiring).ToList();
            // Comparing int? with == treats null == null as true, so an until-used status passes
            // when it also has no count.
            bool ok = lives.Count == 1 && (!begin || (lives[0].RemainingTurns == want));
            ctx.Check(ok, $"{when}: the Conjurer's {id} lands, one copy, at {(want != null ? want.ToString() : "until used")}", $"{lives.Count} copies: {string.Join(", ", lives.Select(s => s.RemainingTurns?.ToString() ?? "-"))}; turn {conj.TurnNumber}");
        }
        // Accepts Haste of 6 or more, which is above Head Start's 4 alone.
        ctx.Check(Turns(conj, "haste") >= 6 && Has(conj, "blessed"), $"{when}: Haste 7 over Head Start's 4, and Blessed", Describe(conj));
        List<StatusInstance> rejuv = conj.member.AllStatuses.Values.Where(s => s.Header.Json.id == "rejuvenate" && !s.IsExpiring).ToList();
        // The key holds the caster's unit id, so a match shows the saved caster slot was turned
        // back into the ally's unit in this battle.
        ctx.Check(rejuv.Count == 1 && rejuv[0].Applier == other && rejuv[0].Key == $"rejuvenate#{other.UnitID}",
                  $"{when}: Rejuvenate is the ally's again", string.Join(", ", rejuv.Select(s => s.Key + " by " + s.Applier?.UnitName)));
        ctx.Check(!Has(conj, "vanished"), $"{when}: no Vanished");
        ctx.Check(!Has(other, "shell"), $"{when}: the ally's Shell didn't carry", Describe(other));
        // Fallen units are skipped; each living unit must have exactly one Resist, at 2 turns or
        // fewer.
        ctx.Check(bc.playerUnits.All(u => !u.IsAlive() || (Copies(u, "resist") == 1 && Turns(u, "resist") <= 2)),
                  $"{when}: Resist merges with Temporal Ward's, never stacked past 2",
                  string.Join(", ", bc.playerUnits.Select(u => $"{u.UnitName} {Copies(u, "resist")}x{Turns(u, "resist")}")));
        // Text is matched after Scrub has removed the markup.
        ctx.Check(log.Contains("Holdover triggers") && log.Contains("gains Protect (5)"),
                  $"{when}: the combat log shows Holdover landing them");
    }

    /// <summary>
    /// Waits for a party turn and, while it is the Conjurer's, attacks through
    /// up to six turns until another member's turn comes.
    /// </summary>
    private static IEnumerator ToAnotherMembersTurn(HarnessContext ctx, PartyMember conjurer)
    {
        yield return WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        BattleController bc = BattleController.Instance;
        // Attacks through at most six of the Conjurer's turns; if it is still the Conjurer's turn,
        // or the battle has ended, the check below fails.
        for (int turn = 0; turn < 6 && ConjurersTurn(); turn++)
        {
            yield return AttackOnce(ctx);
            if (!ctx.Passed) yield break;
            yield return ctx.WaitUntil(() => BattleOver() || IsPlayerTurn(), 60f,
                                       "the next party turn", failOnTimeout: true);
            if (!ctx.Passed) yield break;
        }
        ctx.Check(!BattleOver() && !ConjurersTurn(),
                  "a party turn that isn't the Conjurer's");

        // A local function over the bc captured above; the current unit counts only if it is a
        // BattlePlayer with this party member.
        bool ConjurersTurn() => (bc.currentUnit as BattlePlayer)?.partyMember == conjurer;
    }

    /// <summary>The battle's log with its markup stripped.</summary>
    private static string Log() => string.Join("\n", BattleLog.Entries.Select(e => Scrub(e.Text)));
    /// <summary>
    /// The non-greedy pattern removes each &lt;...&gt; tag on its own, e.g. "gains
    /// &lt;b&gt;Protect&lt;/b&gt; (5)" becomes "gains Protect (5)".
    /// </summary>
    internal static string Scrub(string text) => Regex.Replace(text, "<.*?>", string.Empty);

    /// <summary>
    /// Null when the member has no unit in this battle; the callers report that as "not fielded" or
    /// fail a check.
    /// </summary>
    private static BattlePlayer UnitOf(BattleController bc, PartyMember m) =>
        bc.playerUnits.FirstOrDefault(u => u.partyMember == m);

    /// <summary>
    /// Puts one status on a unit by routine, the way a scripted attack does, at
    /// an exact duration and from the given caster.
    /// </summary>
    private static IEnumerator Apply(HarnessContext ctx, BattleController bc, BattleUnit target, string id,
                                     int? turns, BattleUnit caster)
    {
        // A fresh instance from the database entry; null turns gives an until-used status, as for
        // Blessed. The application routine is run through Run with a ten-second limit.
        StatusInstance status = new(GameDatabase.Instance.GetStatus(id)) { RemainingTurns = turns, ExactTurns = true };
        yield return Run(ctx, bc, target.member.BattleApplyStatus(status, target, caster), target.UnitName + " gets " + id, 10f);
    }

    /// <summary>Runs a routine on the battle controller and waits for it to finish.</summary>
    private static IEnumerator Run(HarnessContext ctx, BattleController bc, IEnumerator routine, string name, float seconds = 10f)
    {
        // Captured by Track; if the routine never finishes, done stays false and the wait fails
        // when it times out.
        bool done = false;
        // Started on the battle controller, so the routine stops if that controller's object is
        // destroyed.
        bc.StartCoroutine(Track());
        yield return ctx.WaitUntil(() => done, seconds, name, failOnTimeout: true);

        IEnumerator Track()
        {
            yield return routine;
            done = true;
        }
    }

    /// <summary>
    /// Has and Turns read active statuses, while Copies counts every entry in AllStatuses; all
    /// three ignore expiring statuses.
    /// </summary>
    private static bool Has(BattleUnit u, string status) => u.member.GetAllActiveStatuses().Any(s => s.Header.Json.id == status && !s.IsExpiring);
    private static int? Turns(BattleUnit u, string status) => u.member.GetAllActiveStatuses().FirstOrDefault(s => s.Header.Json.id == status && !s.IsExpiring)?.RemainingTurns;
    private static int Copies(BattleUnit u, string status) => u.member.AllStatuses.Values.Count(s => s.Header.Json.id == status && !s.IsExpiring);

    /// <summary>
    /// Returns whether a record exists, so an until-used record (turns null) can be told apart from
    /// no record.
    /// </summary>
    private static bool HeldTurns(PartyMember m, string status, out int? turns)
    {
        HeldOverBuff buff = m.HeldOverBuffs.FirstOrDefault(h => h.statusId == status);
        turns = buff?.turns;
        return buff != null;
    }

    private static string Describe(BattleUnit u) => string.Join(", ",
        u.member.GetAllActiveStatuses().Select(s => $"{s.Header.Json.id} {(s.RemainingTurns?.ToString() ?? "-")}"));

    /// <summary>
    /// Shows "self" when the caster is the member and "?" when the caster is null.
    /// </summary>
    private static string Describe(PartyMember m) => m.HeldOverBuffs.Count == 0 ? "nothing kept" : string.Join(", ",
        m.HeldOverBuffs.Select(h => $"{h.statusId} {(h.turns?.ToString() ?? "-")} by {(h.caster != m ? h.caster?.Name ?? "?" : "self")}"));

    /// <summary>Holds every living party member at full HP, past the bolts.</summary>
    private static IEnumerator KeepPartyStanding()
    {
        // Last HP seen for each unit. A unit whose HP has not fallen since the previous frame is
        // left alone. A drop, or the first time a unit is seen, resets it to MaxHP, e.g. 480 after
        // 500 goes back to MaxHP.
        Dictionary<BattleUnit, float> lastHp = new();
        while (true)
        {
            // Between battles there is no controller, and the loop just walks an empty sequence.
            foreach (BattlePlayer unit in (BattleController.Instance != null ? BattleController.Instance.playerUnits : null) ?? Enumerable.Empty<BattlePlayer>())
            {
                if (unit == null || !unit.IsAlive() || unit.IsRemovedFromBattle) continue;
                // Barrier is kept at 99999 or more each frame, on top of the HP reset.
                unit.barrier = Mathf.Max(unit.barrier, 99999f);
                if (lastHp.TryGetValue(unit, out float last) && unit.CurrHP >= last) { lastHp[unit] = unit.CurrHP; continue; }
                unit.CurrHP = unit.MaxHP;
                lastHp[unit] = unit.CurrHP;
            }
            yield return null;
        }
    }
}
