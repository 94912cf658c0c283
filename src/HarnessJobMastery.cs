using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>
/// debug/harness.sh job_mastery - a job maxed out. New-run seed, six goblins for a
/// fight the party could half-ignore. Checks the leveling curve went flat at level 6
/// with the switch off as the control, the recruit cap, every job names its two
/// mastery stats (fails loud when one doesn't), mastering a job, its two stats'
/// growth, the new job landing as the member's own, the JP bar full and the
/// rewards' mastery line; that no two jobs share a mastery stat pair; the run save
/// keeping it; the pick screen with the pick having taken effect; the jobs page
/// with the tooltip staying plain; an inn's switch, Lua and a party sync not
/// handing the mastered or the taught job around; the sigil pick and level-up flow
/// not changing; and that the job_mastery and job_mastered tips come up the first
/// time. Sets enemy turns to instant first.
/// </summary>
public static class HarnessJobMastery
{
    private const string Seed = "harness-seed-1";
    private const string Formation = "six_goblins";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        JobMastery.ForceEnabled = true;
        TutorialTips.ForceEnabled = true;

        // The tips aren't what this scenario asserts, so every other tip is marked
        // seen (they otherwise pop on the first unfamiliar screen) and these two
        // run on a fresh shelf.
        TutorialTips.MarkSeenForTests(TutorialTips.AllIds.Where(
            id => id != "job_mastery"
                && id != "job_mastered").ToList());

        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // This scenario doesn't assert where the enemy turn lands.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        ExpeditionState state = ExpeditionState.Instance;
        PartyMember leader = state.party.PartyMembers[0];
        JobInstance job = leader.currentJob;
        ctx.Log($"leader {leader.Name}, job {job.jobId} JL {job.jobLevel} ({job.jobPoints} JP)");

        // --- every job earns it its own shape -----------------------------------
        var jobStats = GameDatabase.Instance.GetAll<JobJson>().ToList()
            .Select(j => (id: j.id, stats: JobMastery.StatsFor(j.id)))
            .ToList();
        // Pairs with the wrong count are listed in the failure detail so a job lacking mastery
        // stats is named rather than only counted.
        ctx.Check(jobStats.All(p => p.stats.Count == 2 && p.stats[0] != p.stats[1]),
            "every job names two different mastery stats",
            string.Join(", ", jobStats.Where(p => p.stats.Count != 2).Select(p => p.id)));

        // Stats are sorted before joining, so an A+B job and a B+A job land in the same group and
        // count as a shared pair.
        var duplicated = jobStats.GroupBy(p => string.Join("+", p.stats.OrderBy(s => s)))
            .Where(g => g.Count() > 1)
            .Select(g => g.Key + ": " + string.Join("/", g.Select(p => p.id)))
            .ToList();
        ctx.Check(duplicated.Count == 0,
            "no two jobs share a mastery stat pair", string.Join("; ", duplicated));

        // --- the curve: level 6 the top, flat past there, and off with the switch -
        ctx.Check(JobMastery.Level == 6 && JobMastery.StatBonus == 2,
            "mastery is at job level 6 for +2", $"level {JobMastery.Level}, +{JobMastery.StatBonus}");
        // 98 at level 5 and 213 at level 6 means the last step costs 213 - 98 = 115 JP.
        ctx.Check(LuaLevelingRules.GetJpForLevel(leader, 5) == 98,
            "job level 5 still takes 98 JP", LuaLevelingRules.GetJpForLevel(leader, 5).ToString());
        ctx.Check(LuaLevelingRules.GetJpForLevel(leader, 6) == 213,
            "job level 6 takes 213 JP (5->6 costs 115)",
            LuaLevelingRules.GetJpForLevel(leader, 6).ToString());
        ctx.Check(LuaLevelingRules.GetJpForNextLevel(leader, 6) == 0,
            "job level 6 has no next level", null);
        // A JP total far past 213 still reads as level 6, so the curve is flat beyond mastery
        // rather than extrapolated.
        ctx.Check(LuaLevelingRules.GetJlvlForJp(leader, 100000) == 6,
            "no JP total reaches past job level 6",
            LuaLevelingRules.GetJlvlForJp(leader, 100000).ToString());

        // The switch is flipped off only around the control checks and back on straight after;
        // leaving it off would run the rest of the scenario on the old 200/400 curve.
        JobMastery.ForceEnabled = false;
        ctx.Check(LuaLevelingRules.GetJpForLevel(leader, 6) == 200
                  && LuaLevelingRules.GetJpForLevel(leader, 7) == 400,
            "with the switch off the curve is the old one (200, then 400)",
            $"{LuaLevelingRules.GetJpForLevel(leader, 6)} / "
            + $"{LuaLevelingRules.GetJpForLevel(leader, 7)}");
        JobMastery.ForceEnabled = true;
        // 5000 JP would reach well past level 5; the cap stops a new recruit at 98, the level-5
        // total, so nobody joins already mastered.
        ctx.Check(JobMastery.CapRecruitJp(leader, 5000) == 98,
            "a recruit's starting JP stops at job level 5",
            JobMastery.CapRecruitJp(leader, 5000).ToString());
        if (!ctx.Passed) yield break;

        // --- master the worn job with one last sigil ----------------------------
        job.jobPoints = 212;
        // One JP short of the level-6 total of 213 at level 5, so the single fight's JP award
        // crosses into mastery; any award of at least 1 JP is enough, and the JP check below
        // expects the excess to be clipped at 213.
        job.jobLevel = 5;
        var stats = JobMastery.StatsFor(job.jobId);
        ctx.Check(stats.Count == 2, job.jobId + " names two mastery stats",
            string.Join(",", stats));
        if (!ctx.Passed) yield break;

        // Read before the fight so the growth check compares against the pre-mastery base; reading
        // it after would fold the +2 into the baseline.
        float stat0 = leader.GetBaseStat(stats[0]);
        float stat1 = leader.GetBaseStat(stats[1]);
        // Unlocks two jobs other than the worn one, so the later pick screen has more than the new
        // job to offer; Take(2) keeps the count at two whichever of the three the leader wears.
        foreach (string other in new[] { "guardian", "thief", "wizard" }
                                .Where(id => id != job.jobId).Take(2))
            state.UnlockJobForAll(other);

        // A second party member proves the mastery doesn't teach the taught job
        // to the whole party.
        PartyMember ally = PartyMemberGenerator.CreatePartyMemberWithDefaultStats(
            "monk", null, null);
        state.AddPartyMember(ally);

        // Snapshots taken before the fight; Except against them is how the one newly taught job is
        // found, and the ally's list shows whether it leaked to them.
        var jobsBefore = leader.AvailableJobs.Select(j => j.jobId).ToList();
        var allyJobsBefore = ally.AvailableJobs.Select(j => j.jobId).ToList();

        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        yield return HarnessAscension.WinFight(ctx);
        if (!ctx.Passed) yield break;

        // The rewards screen is where the JP lands and the mastery is announced.
        yield return ctx.WaitUntil(() => BattleView.Instance != null
                                         && BattleView.Instance.IsVictoryScreenShowing,
            30f, "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        // Lets the rewards screen finish animating before the screenshot and the mastery-line
        // lookup.
        yield return ctx.Wait(3f);
        yield return ctx.Screenshot("victory_mastery");

        ctx.Check(job.mastered, "the job mastered");
        ctx.Check(job.jobLevel == 6 && job.jobPoints == 213,
            "it's job level 6 with its JP capped at 213",
            $"JL {job.jobLevel}, {job.jobPoints} JP");

        ctx.Check(Mathf.Approximately(leader.GetBaseStat(stats[0]), stat0 + JobMastery.StatBonus)
                  && Mathf.Approximately(leader.GetBaseStat(stats[1]), stat1 + JobMastery.StatBonus),
            $"{stats[0]} and {stats[1]} rose by {JobMastery.StatBonus}",
            $"{stat0}->{leader.GetBaseStat(stats[0])}, {stat1}->{leader.GetBaseStat(stats[1])}");

        var newJobs = leader.AvailableJobs.Select(j => j.jobId).Except(jobsBefore).ToList();
        ctx.Check(newJobs.Count == 1, $"{leader.Name} learned one new job",
            string.Join(",", newJobs));
        // Guarded by the count so First never runs on an empty or ambiguous list.
        ctx.Check(newJobs.Count == 1
                  && leader.AvailableJobs.First(j => j.jobId == newJobs[0]).personal,
            "it's marked as theirs alone");
        ctx.Check(newJobs.All(id => !ally.AvailableJobs.Any(j => j.jobId == id)),
            "the ally didn't learn it",
            string.Join(",", ally.AvailableJobs.Select(j => j.jobId)));
        // A sync is how the shared job list spreads to the party - Continue, a
        // recruit, a rename.
        state.SyncJobsAcrossParty();
        ctx.Check(newJobs.All(id => !ally.AvailableJobs.Any(j => j.jobId == id)),
            "a party job sync (Continue, a recruit) doesn't share it",
            string.Join(",", ally.AvailableJobs.Select(j => j.jobId)
                                  .Except(allyJobsBefore)));
        // The celebration reads masteryNewJob later, so it has to match the job actually taught.
        ctx.Check(newJobs.Count == 1 && job.masteryNewJob == newJobs[0],
            "the mastered job remembers it for the celebration", job.masteryNewJob);

        ctx.Check(Mathf.Approximately(ProgressMath.GetJobLevelProgress(leader, job).fraction, 1f),
            "the job's bar is full");
        ctx.Check(GameObject.Find("Mastered_" + job.jobId) != null,
            "the rewards announce the mastery");
        if (!ctx.Passed) yield break;

        // --- save & reload ------------------------------------------------------
        string newJob = newJobs[0];
        RunSaveService.Save();
        RunSaveData save = RunSaveService.Load();
        // Null-conditional access lets a missing save or party list fail the check instead of
        // throwing.
        PartyMemberSaveData saved = save?.PartyMembers
            ?.FirstOrDefault(p => p.Name == leader.Name);
        ctx.Check(saved != null && saved.CurrentJobId == job.jobId
                  && saved.AvailableJobs.Any(j => j.jobId == job.jobId && j.mastered
                                                  && j.masteryNewJob == newJob)
                  && saved.AvailableJobs.Any(j => j.jobId == newJob && j.personal),
            "the run save keeps the mastered job, still worn, and the job it taught "
            + "(as theirs alone)");

        // --- the level-up flow is unchanged: sigil, stats bumps, then the pick --
        FieldMenu battleMenu = BattleController.Instance.fieldMenu;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => battleMenu.isActiveAndEnabled
                                         && battleMenu.IsVictoryFlowActive,
            15f, "the level-up screens come up");
        if (!ctx.Passed) yield break;

        // Mastery does not skip the sigil step; level 6 still goes through the usual level-up
        // order.
        ctx.Check(battleMenu.currentState == FieldMenu.FieldMenuState.PickSigil,
            "job level 6 still offers a sigil", battleMenu.currentState.ToString());

        // The sigil pick is where the new job's JP identity first shows, so it's
        // when that tip is taught too.
        yield return ctx.WaitUntil(() => TutorialTips.CurrentTipId
                                         == "job_mastery",
            10f, "a later job level-up's sigil pick brings the job_mastery tip");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.8f);
        yield return ctx.Screenshot("tip_job_mastery");

        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("tip_job_mastery_2");
        // At most four Cancels in case the tip has several pages; the loop stops as soon as it
        // closes so no extra Cancel reaches the screen beneath.
        for (int i = 0; i < 4 && TutorialTips.IsShowing; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.4f);
        }
        ctx.Check(!TutorialTips.IsShowing, "the tip closes");

        yield return HarnessAscension.AdvanceLevelUps(ctx, battleMenu);

        yield return ctx.WaitUntil(() => JobMasteryCelebration.IsShowing, 30f,
            "back on the map, the mastery celebration plays");
        if (!ctx.Passed) yield break;
        // The map must stay locked while the celebration plays, or the player could move under it.
        ctx.Check(Map.MapPlayerTracker.Instance.Locked, "the map is locked under it");

        yield return ctx.Wait(0.9f);
        yield return ctx.Screenshot("celebration_mid");
        yield return ctx.Wait(2.0f);                       // past the buildup
        yield return ctx.Screenshot("celebration");

        // --- confirm it: the pick opens with the job_mastered explainer, and the
        // pick screen comes after --------------------------------------------------
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => !JobMasteryCelebration.IsShowing, 5f,
            "Confirm closes it");
        yield return ctx.WaitUntil(() => EventScreenController.Instance != null
                                         && EventScreenController.Instance.IsTakingInput,
            10f, "the job_mastered pick opens");
        if (!ctx.Passed) yield break;

        yield return ctx.WaitUntil(() => TutorialTips.CurrentTipId
                                         == "job_mastered",
            10f, "with the job_mastered tip");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        yield return ctx.Screenshot("tip_job_mastered");
        for (int i = 0; i < 4 && TutorialTips.IsShowing; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.4f);
        }
        yield return ctx.Wait(0.5f);

        var picked = JobMastery.ChoicesFor(leader).Select(j => j.jobId).ToList();
        // The mastered job drops out and the new one takes its place, so the choice count equals
        // the pre-fight job count.
        ctx.Check(!picked.Contains(job.jobId) && picked.Contains(newJob)
                  && picked.Count == jobsBefore.Count,
            "the choices leave out the mastered job and hold the new one and the others",
            string.Join(",", picked));

        var pickTexts = HarnessAscension.EventTexts().ToList();
        ctx.Log("pick screen: " + string.Join(" | ", pickTexts));
        ctx.Check(pickTexts.Any(t => t.Contains("NEW")), "the new job is marked NEW");

        yield return ctx.Screenshot("mastery_pick");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(
            () => !EventScreenController.Instance.gameObject.activeInHierarchy, 10f,
            "the pick closes the screen");

        // The new job starts unmastered even though the old one was at level 6.
        ctx.Check(leader.currentJob?.jobId == newJob && !leader.currentJob.mastered,
            $"{leader.Name} is a {newJob} now", leader.currentJob?.jobId);
        // After one pick no member still waits on a mastery choice.
        ctx.Check(JobMastery.PendingMember() == null, "nobody is left to pick");

        yield return ctx.WaitUntil(() => HarnessFlows.MapReady()
                                         && !Map.MapPlayerTracker.Instance.Locked,
            10f, "the map takes input again");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        yield return ctx.Screenshot("map_after_pick");

        // --- the jobs page ------------------------------------------------------
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f,
            "the menu key opens the party menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);

        FieldMenu menu = FieldMenu.Instance;
        menu.EmulateClickPartyMember(leader);
        menu.OnMenuStateRequested(FieldMenu.FieldMenuState.Jobs, false);
        yield return ctx.Wait(1.2f);

        // The tooltip is built from the mastered job itself, so mastery text there would show up
        // as Master or Level.
        string tooltip = JobEntry.BuildJobInfo(job);
        ctx.Check(!tooltip.Contains("Master") && !tooltip.Contains("Level"),
            "the job tooltip stays plain (the tips teach mastery)", tooltip);

        yield return ctx.Screenshot("jobs_page");

        // A mastered job can't be slipped back on at an inn: the switch refuses, and
        // so does Lua - a custom job screen calls PartyMemberLua directly and never
        // reaches the menu's check.
        JobInstance before = leader.currentJob;
        // The inn path is exercised through a job switch session, the same route a player would
        // take.
        menu.BeginJobSwitchSession();
        menu.OnJobSelected(job);
        ctx.Check(leader.currentJob == before, "an inn's job switch refuses the mastered job",
            leader.currentJob?.jobId);

        // Calls Lua directly because custom job screens skip the menu's own refusal, so this path
        // must refuse on its own.
        new PartyMemberLua(leader).setCurrentJob(job.jobId);
        ctx.Check(leader.currentJob == before, "Lua can't put them back in it either");

        // With the switch off the mastered job is a normal one again.
        JobMastery.ForceEnabled = false;
        // IsClosed depends on the switch, so turning it off reopens the mastered job; it is turned
        // back on right after.
        ctx.Check(!JobMastery.IsClosed(job), "with the switch off the mastered job is open");
        JobMastery.ForceEnabled = true;

        // Up to eight Cancels back out of the nested menus, stopping once the field menu is
        // closed.
        for (int i = 0; i < 8 && HarnessFlows.FieldMenuOpen(); i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.4f);
        }
    }
}
