using System.Collections.Generic;

/// <summary>
/// Per-run state that is ABOUT the profile (locked jobs, the leader)
/// but must die with the run, so it lives on the ExpeditionState.
/// </summary>
[System.Serializable]
public class MetaRunState
{
    /// <summary>
    /// Stored as a list for serialisation; the hash-set view below is the lookup path.
    /// </summary>
    public List<string> lockedJobs = new List<string>();
    public List<string> lockedSigils = new List<string>();
    public bool innJobsLocked;
    /// <summary>
    /// 1 means a first pass where the Act-1 boss ends the run.
    /// </summary>
    public bool riftLocked;
    /// <summary>This run's act window: 3 = the standard climb; 1 = a first pass
    /// where the Act-1 boss closes the run.</summary>
    public int finalAct;
    public bool autoBattleLocked;
    public bool tutorial;
    // Recruit offers made this run.
    public int recruitOffers = 0;
    // The chosen leader. Null = no leader chosen yet.
    public string chosenLeader;
    // Cached set view of lockedJobs, built on the first check.
    [Newtonsoft.Json.JsonIgnore]
    HashSet<string> jobSet;
    /// <summary>Membership checks run per-candidate during drafts, so the O(n)
    /// List.Contains scans get a hash-set view behind a small accessor.</summary>
    public bool IsJobLocked(string jobId)
    {
        // The set is built once and never rebuilt, so entries added to lockedJobs after the first
        // check are not seen. Matching ignores case.
        if (jobSet == null) jobSet = new HashSet<string>(lockedJobs ?? new List<string>(), System.StringComparer.OrdinalIgnoreCase);
        return jobSet.Contains(jobId);
    }
    [Newtonsoft.Json.JsonIgnore]
    HashSet<string> sigilSet;
    public bool IsSigilLocked(string sigilId)
    {
        // Same one-time snapshot as jobSet: later changes to lockedSigils go unseen, and matching
        // ignores case.
        if (sigilSet == null) sigilSet = new HashSet<string>(lockedSigils ?? new List<string>(), System.StringComparer.OrdinalIgnoreCase);
        return sigilSet.Contains(sigilId);
    }

    /// <summary>This run's earned mastery and diary ledgers: masteryEarned for run
    /// points, deedsEarned for diary pages.</summary>
    public Dictionary<string, int> masteryEarned = new Dictionary<string, int>();
    public Dictionary<string, int> deedsEarned = new Dictionary<string, int>();
}
