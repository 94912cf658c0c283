using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Job mastery: a job run up to the mastery level can be mastered. Mastering grants a bonus
/// to the character's base stats in the job's mastery stats and a further job, granted
/// permanently.
/// </summary>
public static class JobMastery
{
    /// <summary>The mastery level used when the balance settings don't set one.</summary>
    private const int DefaultLevel = 6;

    private const int DefaultStatBonus = 2;

    /// <summary>This session's choice, read while the dev tools are active.</summary>
    private static bool? session;

    /// <summary>Test override: when set, Enabled returns this instead of the option.</summary>
    public static bool? ForceEnabled;

    public static bool Enabled
    {
        get
        {
            // The test override comes first, ahead of batch mode.
            if (ForceEnabled.HasValue) return ForceEnabled.Value;

            // Headless reads as off; only an explicit force turns a batch-mode run into a JM run.
            if (Application.isBatchMode) return false;

            // With the dev tools active the session or profile choice wins; otherwise the game option.
            var chosen = DevTools.Enabled ? (session ?? ProfileService.JobMasteryEnabled) : null;
            return chosen ?? MasterSettings.Instance?.gameplayOptions?.jobMastery == true;
        }
    }

    /// <summary>Sets this session's choice and stores it in the profile.</summary>
    public static void SetEnabled(bool enabled)
    {
        session = enabled;
        ProfileService.SetJobMasteryEnabled(enabled);
    }

    public static int Level
    {
        get
        {
            var configured = MasterSettings.Instance?.gameBalance?.Leveling?.jobMasteryLevel ?? 0;
            // A configured level of 1 or below counts as unset and falls back to 6.
            return configured > 1 ? configured : DefaultLevel;
        }
    }

    public static int StatBonus
    {
        get
        {
            var configured = MasterSettings.Instance?.gameBalance?.Leveling?.jobMasteryStatBonus ?? 0;
            // Zero or negative falls back to +2, so mastery never gives a zero or negative bonus.
            return configured > 0 ? configured : DefaultStatBonus;
        }
    }

    /// <summary>A mastered job, while job mastery is on. It still holds its abilities and its
    /// level.</summary>
    public static bool IsClosed(JobInstance job)
    {
        return Enabled && job != null && job.mastered;
    }

    /// <summary>The job's mastery stats, lower-cased. Empty when the job or its list is
    /// missing.</summary>
    public static List<string> StatsFor(string jobId)
    {
        var job = string.IsNullOrEmpty(jobId)
            ? null
            : GameDatabase.Instance?.GetJob(jobId.ToLowerInvariant());

        return (job?.masteryStats ?? new List<string>())
            .Where(s => !string.IsNullOrEmpty(s)).Select(s => s.ToLowerInvariant()).ToList();
    }

    /// <summary>The reward in words: "+2 MAG, +2 SP".</summary>
    public static string RewardText(string jobId)
    {
        var bonus = StatBonus;
        return string.Join(", ", StatsFor(jobId).Select(s => $"+{bonus} {StatName(s)}"));
    }

    private static string StatName(string statId)
    {
        var stat = GameDatabase.Instance?.GetCoreStat(statId);
        if (!string.IsNullOrEmpty(stat?.displayName)) return stat.displayName;
        // Guards the empty id so that statId[0] cannot throw.
        if (statId.Length <= 0) return statId;
        return char.ToUpperInvariant(statId[0]) + statId.Substring(1);
    }

    /// <summary>Holds a job at or past the mastery level to that level's JP, so points beyond
    /// the cap are not banked. Does nothing when JM is off or the curve gives no JP.</summary>
    public static void CapJobPoints(PartyMember member, JobInstance job)
    {
        if (!Enabled || member == null || job == null) return;

        // The JP needed for the mastery level; for example with a cap of 600, a level-6 job
        // holding 650 is set back to 600.
        var floor = LuaLevelingRules.GetJpForLevel(member, Level);
        if (floor > 0 && job.jobPoints > floor && job.jobLevel >= Level)
            job.jobPoints = floor;
    }

    /// <summary>The recruit's starting JP, held to the JP of the level below mastery.</summary>
    public static int CapRecruitJp(PartyMember member, int jp)
    {
        if (!Enabled || member == null) return jp;

        // Level - 1 keeps a recruit below mastery, so it is not due the ceremony as soon as it
        // joins.
        var floor = LuaLevelingRules.GetJpForLevel(member, Level - 1);
        return floor > 0 ? Mathf.Min(jp, floor) : jp;
    }

    /// <summary>Whether this character is currently due the mastery ceremony.</summary>
    public static bool IsDue(PartyMember member)
    {
        return Enabled && member?.currentJob != null && !member.currentJob.mastered
            && member.currentJob.jobLevel >= Level;
    }

    /// <summary>Marks the job mastered and applies the stat reward, once. The announcement is
    /// queued (TakeAnnouncements) rather than shown here.</summary>
    public static void MasterJob(PartyMember member)
    {
        var job = member?.currentJob;
        // The mastered flag makes this a one-time call: a second call neither adds the stats again
        // nor grants another job.
        if (job == null || job.mastered) return;

        job.mastered = true;

        var bonus = StatBonus;
        foreach (var statId in StatsFor(job.jobId))
            member.SetBaseStat(statId, member.GetBaseStat(statId) + bonus);

        // Recalculated after every base stat is raised, so derived stats see the whole bonus.
        member.RecalculateDerivedStats();

        var rewardText = RewardText(job.jobId);
        pendingAnnouncements.Add(("Mastered_" + job.jobId,
            member.Name + " mastered " + job.GetDisplayName() + "!"));

        var granted = PickNewJob(member);
        if (granted != null) TeachJob(member, granted);
        // Stored even when null, which records that no job was left to grant.
        job.masteryNewJob = granted;

        Debug.Log($"[JobMastery] {member.Name} mastered {job.jobId} ({rewardText}); new job: {granted ?? "none left"}.");
    }

    /// <summary>The permanent job a mastery grants: one the character doesn't hold permanently
    /// and that is available this run, picked with the job RNG. Null when none is left; the
    /// mastery still counts.</summary>
    public static string PickNewJob(PartyMember member)
    {
        // Temporary jobs don't count as held, so a job the character holds only temporarily can
        // still be granted permanently.
        var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var instance in member?.AvailableJobs ?? new List<JobInstance>())
            if (instance != null && !instance.isTemporary && !string.IsNullOrEmpty(instance.jobId))
                have.Add(instance.jobId);

        var choices = GameDatabase.Instance.GetAll<JobJson>()
            .Select(j => j.id.ToLowerInvariant())
            .Where(id => !have.Contains(id) && MetaProgression.IsJobAvailableThisRun(id))
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();

        return choices.Count > 0 ? choices[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Job, 0, choices.Count)] : null;
    }

    /// <summary>Teaches the granted job and flags the instance as permanent and personal.</summary>
    private static void TeachJob(PartyMember member, string jobId)
    {
        // The memory limit is skipped, so the reward job is always added.
        member.UnlockJob(jobId);

        var instance = member.AvailableJobs.FirstOrDefault(j => string.Equals(j.jobId, jobId, StringComparison.OrdinalIgnoreCase));
        if (instance == null) return;

        instance.isTemporary = false;
        instance.personal = true;
    }

    /// <summary>Takes pending announcements to show. Draining - they are shown once.</summary>
    public static List<(string key, string text)> TakeAnnouncements()
    {
        var pending = new List<(string key, string text)>(pendingAnnouncements);
        pendingAnnouncements.Clear();
        return pending;
    }

    /// <summary>The member's jobs that are not mastered and could be taken up.</summary>
    public static List<JobInstance> ChoicesFor(PartyMember member)
    {
        return member?.AvailableJobs?.Where(j => j != null && !j.mastered && !string.IsNullOrEmpty(j.jobId)).ToList()
            ?? new List<JobInstance>();
    }

    /// <summary>A party member whose current job is mastered and who still has a job to take up,
    /// or null.</summary>
    public static PartyMember PendingMember()
    {
        if (!Enabled) return null;
        var members = ExpeditionState.Instance?.party?.PartyMembers;
        // Returns only the first such member; a caller has to resolve one member before the next
        // one is returned.
        return members?.FirstOrDefault(m => m?.currentJob != null && m.currentJob.mastered && ChoicesFor(m).Count > 0);
    }

    /// <summary>Makes one of ChoicesFor the member's current job.</summary>
    public static bool TakeUpJob(PartyMember member, string jobId)
    {
        var choice = ChoicesFor(member).FirstOrDefault(j => string.Equals(j.jobId, jobId, StringComparison.OrdinalIgnoreCase));
        if (choice == null) return false;
        // The mastered job stays in AvailableJobs; only the current job changes.
        member.currentJob = choice;
        Debug.Log($"[JobMastery] {member.Name} takes up {choice.jobId}.");
        return true;
    }

    /// <summary>Announcements queued by MasterJob as (key, text) pairs.</summary>
    private static readonly List<(string key, string text)> pendingAnnouncements = new();
}
