using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pure data describing one finished run, ready for the run-end screen to draw.
///
/// Capture() has to run BEFORE anything resets the run, since the counters it reads are
/// cleared with the session.
/// </summary>
public class RunSummaryReport
{
    // Run numbers.
    public int floor, battlesWon, gold, totalExp, totalJp;
    public int act = 1;
    /// <summary>
    /// A value of -1 means no map layer was read, because ExpeditionState was absent.
    /// </summary>
    public int mapLayer = -1, bossLayer = -1;
    public string runTimeText = "00:00";
    public string seed;
    public int runsPlayed;

    // What the run added to the player (kept off the death headline on purpose).
    public int newDiscoveries;
    public int previousBestFloor;
    public bool isDeepestRunYet;

    // Defeat detail.
    public string causeOfDeath = "an unknown foe";
    public bool nearMiss;
    public float enemyHpRemaining;
    public int enemyHpRemainingPercent;
    public bool hasFinalFightRecord;

    // Victory detail.
    public bool wonRun = true;
    public bool victory;
    public string finalBossName = "the final foe";
    public int runsWon;

    // Ascension wager result line.
    public int ascension;
    public int unlockedAscension;

    // Ending tier.
    public bool trueEnding;

    // Milestone trailer line; it never replaces the cause-of-death headline.
    public bool lostInRift;

    // Set for tutorial runs.
    public bool tutorialRun;

    public readonly List<MetaProgression.MasteryGain> masteryGains = new List<MetaProgression.MasteryGain>();
    public readonly List<(string deed, int count)> deedGains = new List<(string deed, int count)>();
    public readonly List<MetaProgression.UnlockInfo> unlocks = new List<MetaProgression.UnlockInfo>();
    public readonly List<EnemyLine> enemies = new List<EnemyLine>();
    public readonly List<MemberLine> members = new List<MemberLine>();

    public class MemberLine
    {
        public string name;
        public string jobName;
        public string personalityName;
        public int level;
        public int jobLevel;
        public bool aliveAtWipe;
        public bool wasInBattle;
        // Job-level progress, sourced from ProgressMath.GetJobLevelProgress.
        public int jpCurrent;
        public int jpNeeded;
        public float jpFraction;
        public int nextJobLevel;
        // The member's epithet, pre-resolved (Def or null); epithetIsNew marks one earned in
        // the last fight.
        public Epithets.Def epithet;
        public bool epithetIsNew;
        // Live PartyMember behind the row (null when the snapshot holds none).
        public PartyMember member;
    }

    public class EnemyLine
    {
        public string name;
        public float currHp, maxHp, fraction;
    }

    /// <summary>Capture the run that just ended. Nothing here may throw - the defeat screen
    /// failing to draw hides the outcome, so a lookup failure degrades to a partial summary
    /// instead.</summary>
    public static RunSummaryReport Capture()
    {
        RunSummaryReport report = new RunSummaryReport();
        try
        {
            // Fill runs FillRun then FillDefeat, so a throw in the run half also skips the whole
            // defeat half. Fields keep their defaults in that case.
            report.Fill();
        }
        catch (System.Exception e)
        {
            UnityEngine.Debug.LogError($"[RunSummaryReport] Capture failed, showing a partial summary: {e}");
        }
        return report;
    }

    /// <summary>Victory-road capture: run lines plus the victory details. Must run before
    /// the run state is reset.</summary>
    public static RunSummaryReport CaptureVictory()
    {
        RunSummaryReport report = new RunSummaryReport { victory = true };
        try
        {
            // A throw in FillRun skips FillVictory, so finalBossName stays at its default and
            // members stays empty.
            report.FillRun();
            report.FillVictory();
        }
        catch (System.Exception e)
        {
            UnityEngine.Debug.LogError($"[RunSummaryReport] Victory capture failed, showing a partial summary: {e}");
        }
        return report;
    }

    private void Fill()
    {
        FillRun();
        FillDefeat();
    }

    /// <summary>The run half of the report: floor, gold, names, deeds, mastery, unlocks.</summary>
    private void FillRun()
    {
        ExpeditionState e = ExpeditionState.Instance;
        if (e != null)
        {
            act = e.CurrentAct;
            ascension = e.AscensionLevel;
            floor = e.currentFloorNumber;
            battlesWon = e.BattlesCompleted;
            gold = e.Gold;
            totalExp = e.TotalExpAwarded;
            totalJp = e.TotalJpAwarded;
            runTimeText = RunTimerUI.FormatTime(e.RunTimeSeconds);
            seed = e.seed;
            mapLayer = ProgressMath.GetCurrentMapLayer(e.currentSlayMap);
            bossLayer = ProgressMath.GetBossLayer(e.currentSlayMap);

            previousBestFloor = e.BestFloorAtRunStart;
            newDiscoveries = e.NewDiscoveriesThisRun;
            // Strictly greater, so tying the previous best floor does not count as the deepest
            // run.
            isDeepestRunYet = e.currentFloorNumber > e.BestFloorAtRunStart;
        }
        // This is read even when ExpeditionState.Instance is null, so a run-less capture still
        // reports the profile count.
        runsPlayed = ProfileService.RunsPlayed;

        // FillMeta catches its own errors, so a failure there never stops FillDefeat from running.
        FillMeta();
    }

    private void FillMeta()
    {
        // Unlock lines must survive this screen - it is where most of them surface - so a
        // failure here only drops the meta lines.
        try
        {
            tutorialRun = MetaProgression.IsTutorialRun;

            masteryGains.AddRange(MetaProgression.MasteryGainsThisRun());

            // Iteration follows AllDeeds rather than the dictionary, so lines appear in a fixed
            // order. Keys not in AllDeeds are never listed, and zero or negative counts are
            // skipped.
            Dictionary<string, int> deeds = MetaProgression.Run?.deedsEarned;
            if (deeds != null)
            {
                foreach (string key in MetaProgression.AllDeeds)
                {
                    if (deeds.TryGetValue(key, out int count) && count > 0)
                        deedGains.Add((MetaProgression.DeedName(key), count));
                }
            }

            // A throw partway through keeps whatever lines were already added to these lists.
            foreach (string id in ProfileService.UnseenUnlocks)
                unlocks.Add(MetaProgression.Describe(id));
        }
        catch (System.Exception e)
        {
            UnityEngine.Debug.LogError($"[RunSummaryReport] Unlock summary unavailable: {e}");
        }
    }

    /// <summary>The defeat half: cause of death, final enemy state, and the party roster.</summary>
    private void FillDefeat()
    {
        DefeatSnapshot snapshot = DefeatSnapshot.Latest;
        hasFinalFightRecord = snapshot != null;

        // A null snapshot or empty formation name both leave the default headline text.
        causeOfDeath = string.IsNullOrEmpty(snapshot?.formationDisplayName)
            ? "an unknown foe"
            : snapshot.formationDisplayName;
        enemyHpRemaining = Mathf.Clamp01(snapshot?.enemyHpRemainingFraction ?? 0f);
        // CeilToInt rounds up so a foe with any health left never shows 0%: a fraction of 0.004
        // gives 1, and 0.999 gives 100. The clamp keeps the value inside 0..100.
        enemyHpRemainingPercent = Mathf.Clamp(Mathf.CeilToInt(enemyHpRemaining * 100f), 0, 100);
        nearMiss = snapshot?.wasNearMiss ?? false;

        if (snapshot != null)
        {
            if (snapshot.enemies != null)
            {
                foreach (DefeatSnapshot.EnemyState enemy in snapshot.enemies)
                {
                    // Null entries are skipped rather than shown as "???". The "???" name is used
                    // only for an entry with an empty name.
                    if (enemy == null) continue;
                    enemies.Add(new EnemyLine
                    {
                        name = string.IsNullOrEmpty(enemy.name) ? "???" : enemy.name,
                        currHp = enemy.currHp,
                        maxHp = enemy.maxHp,
                        fraction = enemy.Fraction
                    });
                }
            }

            if (snapshot.party != null)
            {
                foreach (DefeatSnapshot.MemberState state in snapshot.party)
                {
                    if (state == null) continue;
                    members.Add(BuildMemberLine(state));
                }
            }
        }

        // No captured roster: fall back to the live party, with no record of who was in the
        // battle.
        if (members.Count == 0)
        {
            List<PartyMember> live = ExpeditionState.Instance?.party?.PartyMembers;
            // With no live party either, the roster stays empty and the screen gets run numbers
            // and cause of death only.
            if (live == null) return;

            foreach (PartyMember member in live)
            {
                if (member == null) continue;
                members.Add(BuildMemberLine(new DefeatSnapshot.MemberState
                {
                    member = member,
                    name = member.Name,
                    aliveAtWipe = member.isAlive,
                    wasInBattle = false
                }));
            }
        }
    }

    private void FillVictory()
    {
        runsWon = ProfileService.RunsWon;

        // In a twin finale the boss credited is looked up through the twin map.
        ExpeditionState e = ExpeditionState.Instance;
        string bossFormationId = e?.currentSlayMap?.bossFormationId;
        // The twin lookup only applies while no rift stage is active. A null result keeps the
        // map's own boss id instead of blanking it.
        if (e != null && e.TwinFinaleStage > 0 && e.RiftStage == 0)
            bossFormationId = Ascension.TwinFinaleBossId(bossFormationId) ?? bossFormationId;
        // With no id from the map, the last boss formation recorded by FormationPools is used. If
        // that is empty too, finalBossName keeps its default.
        if (string.IsNullOrEmpty(bossFormationId)) bossFormationId = FormationPools.LastBossFormationId;

        FormationHeader boss = string.IsNullOrEmpty(bossFormationId)
            ? null
            : GameDatabase.Instance?.GetFormation(bossFormationId);
        if (!string.IsNullOrEmpty(boss?.Json?.displayName)) finalBossName = boss.Json.displayName;

        List<PartyMember> party = e?.party?.PartyMembers;
        if (party == null) return;
        for (int i = 0; i < party.Count; i++)
        {
            PartyMember member = party[i];
            if (member == null) continue;
            members.Add(BuildMemberLine(new DefeatSnapshot.MemberState
            {
                member = member,
                name = member.Name,
                aliveAtWipe = member.isAlive,
                wasInBattle = i < 4
            }));
        }
    }

    // A throw while resolving an epithet degrades to the no-epithet line instead of hiding
    // the panel.
    private static Epithets.Def SafeEpithet(PartyMember member)
    {
        try { return Epithets.Shown(member); }
        catch (System.Exception e)
        {
            UnityEngine.Debug.LogError($"[RunSummaryReport] epithet unavailable: {e}");
            return null;
        }
    }

    private static Epithets.Def SafeNewEpithet(PartyMember member)
    {
        try { return Epithets.NewestThisFight(member); }
        catch (System.Exception e)
        {
            UnityEngine.Debug.LogError($"[RunSummaryReport] epithet unavailable: {e}");
            return null;
        }
    }

    private static MemberLine BuildMemberLine(DefeatSnapshot.MemberState state)
    {
        PartyMember m = state.member;
        // The new epithet is resolved first because it wins over the shown one. epithetIsNew is
        // true only when a fight-earned epithet was found.
        ProgressMath.LevelProgress jp = SafeJobProgress(m);
        Epithets.Def newEpithet = SafeNewEpithet(m);
        return new MemberLine
        {
            epithet = newEpithet ?? SafeEpithet(m),
            epithetIsNew = newEpithet != null,
            name = !string.IsNullOrEmpty(state.name) ? state.name : m?.Name ?? "???",
            jobName = SafeJobName(m),
            personalityName = SafePersonalityName(m),
            level = m?.Level ?? 0,
            jobLevel = m?.currentJob?.jobLevel ?? 0,
            aliveAtWipe = state.aliveAtWipe,
            wasInBattle = state.wasInBattle,
            // The equipped job's progress toward its next level.
            jpCurrent = jp.current,
            jpNeeded = jp.needed,
            jpFraction = jp.fraction,
            nextJobLevel = jp.nextLevel,
            member = m
        };
    }

    // A failure in ProgressMath degrades to a bare next-level line.
    private static ProgressMath.LevelProgress SafeJobProgress(PartyMember member)
    {
        // Returning default gives zero progress and nextLevel 0 when there is no job. Only a
        // throwing lookup produces the bare next-level line.
        if (member?.currentJob == null) return default;
        try
        {
            return ProgressMath.GetJobLevelProgress(member);
        }
        catch (System.Exception e)
        {
            UnityEngine.Debug.LogWarning($"[RunSummaryReport] Job progress unavailable for {member.Name}: {e.Message}");
            return new ProgressMath.LevelProgress
            {
                nextLevel = member.currentJob.jobLevel + 1
            };
        }
    }

    // Without a live GameDatabase, or when the lookup fails, fall back to the raw id.
    private static string SafeJobName(PartyMember member)
    {
        JobInstance job = member?.currentJob;
        if (job == null) return "-";
        // Without a database, GetDisplayName is not attempted. The raw jobId is shown, or "-" when
        // it is empty.
        if (GameDatabase.Instance == null) return string.IsNullOrEmpty(job.jobId) ? "-" : job.jobId;

        try
        {
            return job.GetDisplayName();
        }
        catch (System.Exception)
        {
            return string.IsNullOrEmpty(job.jobId) ? "-" : job.jobId;
        }
    }

    // The personality's display name lives on its header json; fall back to the raw id.
    private static string SafePersonalityName(PartyMember member)
    {
        PassiveInstance personality = member?.Personality;
        // Unlike the job name, a missing database gives "-" rather than the raw passiveId.
        if (personality == null || GameDatabase.Instance == null) return "-";

        try
        {
            string displayName = personality.GetHeader()?.Json?.displayName;
            if (!string.IsNullOrEmpty(displayName)) return displayName;
            return string.IsNullOrEmpty(personality.passiveId) ? "-" : personality.passiveId;
        }
        catch (System.Exception)
        {
            // A throw gives "-" even when a passiveId exists.
            return "-";
        }
    }
}
