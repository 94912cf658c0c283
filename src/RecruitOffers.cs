/*
 * Builds the tavern's list of recruit candidates and adds a chosen one to the party. Generate
 * takes the run's available job templates, places a due scripted recruit first, then rolls jobs
 * without repeats from a pool that favours jobs nobody has unlocked, refilling the pool when it
 * empties. UnlockedJobIds collects those unlocked ids from the expedition's global list and each
 * non-temporary job held by party members. Preview and Accept serve the window that compares and
 * takes a candidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Candidate generation and recruitment for the Tavern's recruit board.
/// </summary>
public static class RecruitOffers
{
    /// How many candidates the recruit board offers this run.
    public static int Count => MetaProgression.RecruitOffersThisRun;

    /// <summary>
    /// Can return fewer than count: the loop stops after totalAttempts tries or when no templates
    /// exist, and a null from the generator uses up an attempt. Example: count 3 with 4 jobs allows
    /// max(3*4*2, 3) = 24 attempts.
    /// </summary>
    public static List<PartyMember> Generate(int count)
    {
        List<PartyMember> candidates =
            new List<PartyMember>(count);

        List<JobJson> availableJobTemplates =
            GameDatabase.Instance.GetAll<JobJson>()
                .Where(job => job != null
                    && !string.IsNullOrEmpty(job.id))

                // Preserve authoring order while removing accidental id duplication.
                .GroupBy(job => job.id,
                         StringComparer.OrdinalIgnoreCase)

                .Select(group => group.First())

                // Only jobs available this run can be rolled.
                .Where(job => MetaProgression
                    .IsJobAvailableThisRun(job.id))
                .ToList();

        // A due scripted recruit is claimed first and consumes its job from the random
        // pool below, so it is not rolled twice into one board.
        MetaProgression.ScriptedMember scripted =
            MetaProgression.NextTutorialRecruit(ExpeditionState.Instance?.party);
        if (scripted != null)
        {
            PartyMember scriptedMember =
                PartyMemberGenerator.CreateRecruitAtCurrentProgress(
                    scripted.job, scripted.sigil, scripted.personality);
            // If the scripted recruit can't be built, its job stays in the pool and can be rolled
            // normally.
            if (scriptedMember != null)
            {
                candidates.Add(scriptedMember);
                availableJobTemplates.RemoveAll(job =>
                    string.Equals(job.id, scripted.job,
                        StringComparison.OrdinalIgnoreCase));
            }
        }

        // Each roll removes its job from the pool; once the pool is empty it refills.
        // Jobs nobody has unlocked yet are preferred.
        List<JobJson> originalJobTemplates =
            new List<JobJson>(availableJobTemplates);

        HashSet<string> unlockedJobIds = UnlockedJobIds();

        // While this list is non-empty it is the pool, so already-unlocked jobs are rolled only
        // after every unlearned job in the current cycle has been used.
        List<JobJson> unlearnedJobTemplates =
            availableJobTemplates
                .Where(job => !unlockedJobIds.Contains(job.id))
                .ToList();

        // Counts attempts made; it is incremented inside the loop condition.
        int attemptsRemaining = 0;
        int totalAttempts =
            Math.Max(count * originalJobTemplates.Count * 2, count);

        while (candidates.Count < count &&
               originalJobTemplates.Count > 0 &&
               attemptsRemaining++ < totalAttempts)
        {
            // Refill: with 2 jobs and count 5, both jobs become rollable again after each pair of
            // rolls.
            if (availableJobTemplates.Count == 0)
            {
                availableJobTemplates =
                    new List<JobJson>(originalJobTemplates);

                unlearnedJobTemplates =
                    availableJobTemplates
                        .Where(job => !unlockedJobIds.Contains(job.id))
                        .ToList();
            }

            List<JobJson> jobPool =
                unlearnedJobTemplates.Count > 0
                    ? unlearnedJobTemplates
                    : availableJobTemplates;

            int jobIndex =
                ExpeditionRNG.NextInt(
                    ExpeditionRNG.RNGType.Job,
                    0,
                    jobPool.Count);

            JobJson selectedJob = jobPool[jobIndex];

            // The rolled job is removed from both lists by id, ignoring case, even when building
            // its candidate fails.
            unlearnedJobTemplates.RemoveAll(job =>
                string.Equals(
                    job.id,
                    selectedJob.id,
                    StringComparison.OrdinalIgnoreCase));

            availableJobTemplates.RemoveAll(job =>
                string.Equals(
                    job.id,
                    selectedJob.id,
                    StringComparison.OrdinalIgnoreCase));

            PartyMember candidate =
                PartyMemberGenerator.CreateRecruitAtCurrentProgress(
                    selectedJob.id,
                    alsoAvoid: candidates);

            if (candidate != null)
            {
                // On a name clash with an earlier candidate, NameManager picks a name not used by
                // any candidate so far.
                if (candidates.Any(other => string.Equals(
                        other.Name,
                        candidate.Name,
                        StringComparison.OrdinalIgnoreCase)))
                {
                    candidate.Name = NameManager.Instance.GetUniqueName(
                        false,
                        candidates.Select(other => other.Name));
                }

                candidates.Add(candidate);
            }
        }

        return candidates;
    }

    static HashSet<string> UnlockedJobIds()
    {
        HashSet<string> jobIds = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);

        ExpeditionState expeditionState = ExpeditionState.Instance;

        if (expeditionState?.GloballyUnlockedJobs != null)
        {
            foreach (string jobId in expeditionState.GloballyUnlockedJobs)
            {
                if (!string.IsNullOrEmpty(jobId))
                    jobIds.Add(jobId);
            }
        }

        if (expeditionState?.party?.PartyMembers == null)
            return jobIds;

        foreach (PartyMember member in expeditionState.party.PartyMembers)
        {
            // Temporary jobs, current or available, are not counted as unlocked.
            if (member?.currentJob != null
                && !member.currentJob.isTemporary
                && !string.IsNullOrEmpty(member.currentJob.jobId))
            {
                jobIds.Add(member.currentJob.jobId);
            }

            if (member?.AvailableJobs == null)
                continue;

            foreach (JobInstance job in member.AvailableJobs)
            {
                if (job != null
                    && !job.isTemporary
                    && !string.IsNullOrEmpty(job.jobId))
                {
                    jobIds.Add(job.jobId);
                }
            }
        }

        return jobIds;
    }

    /// <summary>
    /// What the window shows while comparing a candidate: the candidate copied onto (or into
    /// a fresh) member, with its stats re-derived.
    /// </summary>
    public static PartyMember Preview(PartyMember recruit, PartyMember into = null)
    {
        // A caller can pass the same into object each time to reuse one preview member.
        if (into == null) into = new PartyMember();
        recruit.CopyTo(into);
        into.InitializeStats();
        into.RecalculateDerivedStats();
        return into;
    }

    /// <summary>
    /// Add a recruit to the run's standing party.
    /// </summary>
    public static void Accept(PartyMember recruit)
    {
        ExpeditionState state = ExpeditionState.Instance;
        // Creates the party and its member list when either is missing, before AddPartyMember.
        if (state.party == null)
            state.party = new Party { PartyMembers = new List<PartyMember>() };
        if (state.party.PartyMembers == null)
            state.party.PartyMembers = new List<PartyMember>();

        state.AddPartyMember(recruit);
        // MetaProgression is notified only after the member has been added.
        MetaProgression.OnRecruited();
    }
}
