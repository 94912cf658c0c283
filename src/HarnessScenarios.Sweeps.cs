using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Map;
using UnityEngine;

/// <summary>
/// The headless sweeps, the battle replay, and a few single-screen walks.
/// </summary>
public static partial class HarnessScenarios
{
    // ======================================================================
    // Headless sweeps
    // ======================================================================

    // Each sweep fights every formation the sweep includes (RJ_SWEEP_ONLY narrows them) twice, from
    // the same party and seed, two ways, and checks that both ways play the same fight: the same
    // draws of the same streams on the same units' turns, and the same end.

    // The same fight twice over: a replay is exact.
    static IEnumerator ReplaySweep(HarnessContext ctx) => FormationSweep(ctx, "replayed",
        (formation, log) => HarnessFlows.FightHeadless(ctx, formation, 20f, log),
        (formation, log) => HarnessFlows.FightHeadless(ctx, formation, 20f, log));

    // Instant waits change how long a fight takes, not how it goes.
    static IEnumerator InstantSweep(HarnessContext ctx) => FormationSweep(ctx, "instant",
        (formation, log) => HarnessFlows.FightHeadless(ctx, formation, 20f, log),
        (formation, log) => HarnessFlows.FightHeadless(ctx, formation, 20f, log, instant: true));

    // The battle sim plays the fight the engine's frames play.
    static IEnumerator SimSweep(HarnessContext ctx) => FormationSweep(ctx, "sim",
        (formation, log) => HarnessFlows.FightHeadless(ctx, formation, 20f, log, instant: true),
        (formation, log) => HarnessFlows.FightHeadless(ctx, formation, 20f, log, instant: true, sim: true));

    // The sim, and the engine's frames watched by the sim with each choice made only once every
    // routine has come to rest, write the same battle log and the same HP at every draw.
    static IEnumerator SimTrace(HarnessContext ctx) => FormationSweep(ctx, "settled",
        (formation, log) => HarnessFlows.FightHeadless(ctx, formation, 20f, log, instant: true, sim: true),
        (formation, log) => HarnessFlows.FightHeadless(ctx, formation, 20f, log, instant: true, settled: true),
        traced: true);

    // The headless host (no battle screen at all) plays the fight the battle screen plays, traced
    // the same way.
    static IEnumerator HostTrace(HarnessContext ctx) => FormationSweep(ctx, "hosted",
        (formation, log) => HarnessFlows.FightHeadless(ctx, formation, 20f, log, instant: true, sim: true),
        (formation, log) => HarnessFlows.FightHeadless(ctx, formation, 20f, log, instant: true, sim: true, host: true),
        traced: true);

    /// <summary>
    /// Fights each included formation the first way and the second, and compares the two logs line
    /// for line. Traced sweeps put each draw's HP and the fight's battle log into what is compared.
    /// </summary>
    static IEnumerator FormationSweep(HarnessContext ctx, string second,
        Func<string, List<string>, IEnumerator> first, Func<string, List<string>, IEnumerator> other, bool traced = false)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        List<string> formations = GameDatabase.Instance.GetAll<FormationJson>()
            .Select(f => f.id)
            .Where(id => !string.IsNullOrEmpty(id) && HarnessFlows.SweepIncludes(id))
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        if (!ctx.Check(formations.Count > 0, "the sweep has formations to fight")) yield break;

        BattleController.PresenterOverride = new HeadlessBattlePresenter();
        List<string> diverged = new List<string>();
        float seconds = 0f;
        try
        {
            Application.targetFrameRate = -1;
            HarnessFlows.DrawHp = traced;
            foreach (string formation in formations)
            {
                List<string> a = new List<string>();
                List<string> b = new List<string>();
                yield return first(formation, a);
                if (traced) a.AddRange(HarnessFlows.LastFightLog.Select(l => "log " + l));
                yield return other(formation, b);
                if (traced) b.AddRange(HarnessFlows.LastFightLog.Select(l => "log " + l));
                seconds += HarnessFlows.LastFightSeconds;

                int divergence = -1;
                // To the longer log, so a log that stops early parts at its end.
                for (int i = 0; i < Mathf.Max(a.Count, b.Count) && divergence < 0; i++)
                    if (i >= a.Count || i >= b.Count || a[i] != b[i]) divergence = i;
                if (divergence >= 0)
                {
                    diverged.Add(formation);
                    ctx.Log($"{formation} parted at line {divergence} of {a.Count}/{b.Count}:\n  first:  {Line(a, divergence)}\n  {second}: {Line(b, divergence)}");
                }
                else
                {
                    ctx.Log($"{formation}: {a.Count(l => l.StartsWith("draw"))} draws both ways, {a.FirstOrDefault(l => !l.StartsWith("draw") && !l.StartsWith("fighting") && !l.StartsWith("log")) ?? "no outcome"}");
                }
            }
        }
        finally
        {
            BattleController.PresenterOverride = null;
            HarnessFlows.DrawHp = false;
            Time.timeScale = 1f;
            Application.targetFrameRate = 60;
        }

        ctx.Notes.Add($"{formations.Count} formations, the {second} fights took {seconds:0.#}s in all");
        ctx.Check(diverged.Count == 0, $"every fight plays out the same {second}",
            diverged.Count == 0
                ? $"{formations.Count} formations"
                : $"{diverged.Count} of {formations.Count} parted: {string.Join(", ", diverged)}");
    }

    // ======================================================================
    // Replaying a battle
    // ======================================================================

    /// <summary>
    /// The first fight is played for three Attack turns, then retried from its start and played
    /// again - this time with the pause menu opened around every turn. The replay must follow the
    /// first play line for line: pausing changes nothing about the fight.
    /// </summary>
    static IEnumerator BattleReplay(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        var firstLog = new HarnessFlows.BattleRecorder();
        using (firstLog)
        {
            yield return HarnessFlows.EnterFirstBattle(ctx);
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.PlayAttackScript(ctx, firstLog, attacks: 3);
        }
        if (!ctx.Passed) yield break;
        if (!ctx.Check(RunLauncher.CanRetryBattle && !HarnessFlows.BattleOver(), "the fight can be replayed from its start")) yield break;

        var secondLog = new HarnessFlows.BattleRecorder();
        using (secondLog)
        {
            var played = BattleController.Instance;
            RunLauncher.RetryBattle();
            yield return ctx.WaitUntil(() => BattleController.Instance != null && BattleController.Instance != played
                && BattleController.Instance.battleInProgress, 90f, "the fight starts again");
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.PlayAttackScript(ctx, secondLog, attacks: 3, meddle: true);
        }
        if (!ctx.Passed) yield break;

        var first = firstLog.Lines;
        var second = secondLog.Lines;
        int divergence = -1;
        for (int i = 0; i < Mathf.Max(first.Count, second.Count) && divergence < 0; i++)
            if (i >= first.Count || i >= second.Count || first[i] != second[i]) divergence = i;
        ctx.Check(first.Count(l => l.StartsWith("draw")) > 0, "the script played a real fight", $"{first.Count} lines");
        ctx.Check(divergence == -1, "the replay, paused around every turn, follows the first play exactly",
            divergence == -1 ? $"{first.Count} lines"
                             : $"line {divergence}:\n  first:  {Line(first, divergence)}\n  replay: {Line(second, divergence)}");
        yield return ctx.Screenshot("replayed");
    }

    // ======================================================================
    // Levelling an Autodidactic member
    // ======================================================================

    /// <summary>
    /// The lead, Autodidactic by nature, wins the first fight one EXP short of a level: the
    /// level-up screens come up, the stat points screen offers the lead the level's points, and
    /// putting them in raises the lead's stats by as many points.
    /// </summary>
    static IEnumerator AutodidacticLevelUp(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        PartyMember lead = Lead();
        lead.Personality = new PassiveInstance { passiveId = "autodidactic", Owner = lead, isActive = true };
        ctx.Check(lead.HasPersonality("autodidactic"), "the lead is Autodidactic");
        int level = lead.Level;
        int pointsBefore = lead.UnspentStatPoints;
        int investedBefore = lead.StatPointInvestments.Values.Sum();

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        lead.Exp = Mathf.Max(lead.Exp, LuaLevelingRules.GetExpForLevel(lead, lead.Level + 1) - 1);
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => BattleView.Instance.IsVictoryScreenShowing, 30f, "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(2.5f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        FieldMenu menu = BattleController.Instance.fieldMenu;
        yield return ctx.WaitUntil(() => menu.isActiveAndEnabled && menu.IsVictoryFlowActive, 15f, "the level-up screens come up");
        if (!ctx.Passed) yield break;
        ctx.Check(lead.Level > level, "the lead levels up", $"{level} -> {lead.Level}");

        yield return AdvanceLevelUps(ctx, menu,
            () => menu.IsLevelUpPanelActive && menu.GetSelectedEntry()?.partyMember == lead);
        if (!ctx.Check(menu.IsLevelUpPanelActive && menu.GetSelectedEntry()?.partyMember == lead,
                "the stat points screen comes up for the lead", LevelUpScreen(menu))) yield break;
        int offered = lead.UnspentStatPoints;
        ctx.Check(offered > pointsBefore, "the level brings stat points to put in", $"{pointsBefore} -> {offered}");
        yield return ctx.Screenshot("autodidactic_stat_points");

        // Put in as the stat screen does, a point at a time, each to the next stat that takes one.
        var stats = GameDatabase.Instance.CoreStatDb.All.Select(s => s.id).ToList();
        for (int i = 0; lead.UnspentStatPoints > 0 && i < offered * stats.Count; i++)
            lead.SpendStatPoint(stats[i % stats.Count]);
        int invested = lead.StatPointInvestments.Values.Sum() - investedBefore;
        ctx.Check(lead.UnspentStatPoints == 0 && invested == offered, "every point goes in",
            $"{invested} of {offered} in, {lead.UnspentStatPoints} left");
        menu.OnAllStatsPutIn();

        yield return AdvanceLevelUps(ctx, menu, () => false);
        yield return ctx.WaitUntil(() => BattleController.Instance == null && HarnessFlows.MapReady(), 30f,
            "the level-ups finish and the map comes back");
    }

    // ======================================================================
    // The Jobs page with the keys
    // ======================================================================

    /// <summary>
    /// On the Jobs page, Down walks the job rows one at a time and the sigils shown follow the row
    /// under the cursor; Up walks back to the first row.
    /// </summary>
    static IEnumerator JobsNav(HarnessContext ctx)
    {
        yield return ctx.WaitUntil(() => UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null, 60f, "title screen loads");
        if (!ctx.Passed) yield break;
        RunLauncher.BeginRun(true, Seed);
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 60f, "new run reaches the map");
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(
            () => HarnessFlows.FieldMenuOpen() && FieldMenu.Instance.currentState == FieldMenu.FieldMenuState.Jobs,
            10f, "the run opens on the party menu's Jobs page");
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => !FieldMenu.Instance.IsAnimating, 5f, "the page stops sliding");

        FieldMenu menu = FieldMenu.Instance;
        JobsPanel panel = menu.GetPanel<JobsPanel>(FieldMenu.FieldMenuState.Jobs);
        PartyMember member = menu.selectedEntry.partyMember;
        foreach (string id in new[] { "witch", "wizard" })
            if (!member.AvailableJobs.Any(j => j.jobId == id))
                member.AvailableJobs.Add(new JobInstance { jobId = id, jobLevel = 1, jobPoints = 0 });
        panel.ShowJobs(member);
        CursorModeService.RequestKeyboardMode(true);
        yield return ctx.Frames(3);

        FieldInfo sigilJobField = typeof(JobsPanel).GetField("currentSigilJob", BindingFlags.NonPublic | BindingFlags.Instance);
        string ShownSigils() => (sigilJobField?.GetValue(panel) as JobInstance)?.jobId;
        string Hovered() => (FieldCursorNavigator.Instance.CurrentHover as JobEntry)?.Job?.jobId;

        List<JobEntry> rows = panel.GetComponentsInChildren<JobEntry>()
            .OrderBy(e => e.transform.GetSiblingIndex()).ToList();
        if (!ctx.Check(rows.Count >= 3, "the page lists the jobs", string.Join(", ", rows.Select(r => r.Job?.jobId)))) yield break;

        FieldCursorNavigator.Instance.ForceHover(rows[0], true);
        yield return ctx.Frames(2);
        ctx.Check(Hovered() == rows[0].Job.jobId, "the cursor starts on the first job", Hovered());

        var walked = new List<string> { Hovered() };
        var mismatched = new List<string>();
        for (int i = 1; i < rows.Count; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
            walked.Add(Hovered());
            if (ShownSigils() != Hovered()) mismatched.Add($"{Hovered()} shows {ShownSigils() ?? "nothing"}");
        }
        ctx.Check(walked.SequenceEqual(rows.Select(r => r.Job.jobId)), "Down walks every job in order", string.Join(" > ", walked));
        ctx.Check(mismatched.Count == 0, "the sigils follow the job under the cursor", string.Join("; ", mismatched));
        yield return ctx.Screenshot("jobs_last_row");

        for (int i = 1; i < rows.Count; i++)
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp);
        ctx.Check(Hovered() == rows[0].Job.jobId && ShownSigils() == Hovered(), "Up walks back to the first job",
            $"on {Hovered()}, sigils of {ShownSigils()}");
        yield return ctx.Screenshot("jobs_first_row");
    }

    // ======================================================================
    // Formation lanes
    // ======================================================================

    /// <summary>
    /// Every formation sets its enemies out in the lanes it names: each enemy on its slot's column
    /// and row, inside the formation's grid, no two in one cell. Then one fight on screen draws its
    /// enemies where the layout puts them.
    /// </summary>
    static IEnumerator FormationLanes(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        var state = ExpeditionState.Instance;
        string kept = state.currentFormation;
        var misplaced = new List<string>();
        int checkedCount = 0;
        try
        {
            foreach (FormationJson formation in GameDatabase.Instance.GetAll<FormationJson>()
                         .Where(f => !string.IsNullOrEmpty(f.id) && HarnessFlows.SweepIncludes(f.id)))
            {
                state.currentFormation = formation.id;
                var setup = BattleSetup.Build();
                var slots = (formation.enemySlots ?? new List<EnemySlotJson>()).Where(s => GameDatabase.Instance.GetEnemy(s.enemyId) != null).ToList();
                checkedCount++;
                if (setup.Enemies.Count != slots.Count)
                {
                    misplaced.Add($"{formation.id}: {setup.Enemies.Count} enemies for {slots.Count} slots");
                    continue;
                }
                for (int i = 0; i < slots.Count; i++)
                {
                    var position = setup.Enemies[i].Position;
                    if (position.Column != slots[i].column || position.Row != slots[i].row)
                        misplaced.Add($"{formation.id}: {slots[i].enemyId} at {position.Column},{position.Row}, slot {slots[i].column},{slots[i].row}");
                    else if ((formation.enemyColumns > 0 && position.Column >= formation.enemyColumns)
                             || (formation.enemyRows > 0 && position.Row >= formation.enemyRows))
                        misplaced.Add($"{formation.id}: {slots[i].enemyId} at {position.Column},{position.Row} outside {formation.enemyColumns}x{formation.enemyRows}");
                }
                var shared = slots.Where(s => s.customX == float.MinValue)
                    .GroupBy(s => (s.column, s.row)).Where(g => g.Count() > 1).Select(g => $"{formation.id}: {g.Count()} in {g.Key.column},{g.Key.row}");
                misplaced.AddRange(shared);
            }
        }
        finally
        {
            state.currentFormation = kept;
        }
        ctx.Check(checkedCount > 0 && misplaced.Count == 0, "every enemy stands in its own lane",
            misplaced.Count == 0 ? $"{checkedCount} formations" : string.Join("; ", misplaced.Take(20)));

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        var unviewed = BattleController.Instance.enemyUnits
            .Where(e => e.IsAlive() && BattleStage.ViewFor(e) == null).Select(e => e.UnitName).ToList();
        ctx.Check(unviewed.Count == 0, "every enemy of the fight is drawn in its lane", string.Join(", ", unviewed));
        ctx.Log("lanes: " + string.Join(", ", BattleController.Instance.enemyUnits
            .Select(e => $"{e.UnitName} {e.Position.Column},{e.Position.Row}")));
        yield return ctx.Screenshot("formation_lanes");
    }

    // ======================================================================
    // Experimental art
    // ======================================================================

    /// <summary>Runs a scenario with the experimental drawings switched on for its length.</summary>
    static IEnumerator WithExperimentalArt(HarnessContext ctx, Func<HarnessContext, IEnumerator> scenario)
    {
        bool was = ExperimentalArt.Enabled;
        ExperimentalArt.SetEnabled(true);
        try
        {
            yield return scenario(ctx);
        }
        finally
        {
            ExperimentalArt.SetEnabled(was);
        }
    }
}
