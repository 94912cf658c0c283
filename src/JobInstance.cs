using System.Linq;
using UnityEngine;

/// <summary>
/// A character's runtime instance of a job. Stores the catalog ID, level, JP and mastery
/// state, and resolves the template from GameDatabase on demand.
/// </summary>
[System.Serializable]
public class JobInstance
{
    public string jobId;
    public int jobLevel;
    public int jobPoints;
    public bool isTemporary;

    /// <summary>True once the character has mastered this job. A mastered instance keeps its
    /// abilities and its level.</summary>
    public bool mastered;

    /// <summary>The job granted as the mastery reward, or null when none was left.</summary>
    public string masteryNewJob;

    /// <summary>True for a job granted permanently as a mastery reward.</summary>
    public bool personal;

    public JobJson GetHeader()
    {
        if (string.IsNullOrEmpty(jobId)) return null;
        // Ids are lower-cased before the lookup, so a job id stored in any case still resolves.
        return GameDatabase.Instance.GetJob(jobId.ToLowerInvariant());
    }

    public string GetDisplayName()
    {
        var header = GetHeader();
        // A missing template shows up as a visible marker naming the id, instead of a null.
        return header?.displayName ?? $"[Missing Job: {jobId}]";
    }
}
