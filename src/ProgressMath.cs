using UnityEngine;

/// <summary>
/// Pure progress computations the UI's presentation layer consumes. Kept free
/// of MonoBehaviours, so the math is exercisable in plain tests.
/// </summary>
public static class ProgressMath
{
    /// <summary>A bar fill segment: the member's progress toward the NEXT level.</summary>
    public struct LevelProgress
    {
        public int current;
        public int needed;
        public float fraction;
        public int nextLevel;
    }

    /// <summary>Progress toward the job's next level, against the Lua JP curve.</summary>
    public static LevelProgress GetJobLevelProgress(PartyMember member)
    {
        // A null member falls through to the job check and yields an empty default result.
        return GetJobLevelProgress(member, member?.currentJob);
    }

    public static LevelProgress GetJobLevelProgress(PartyMember member, JobInstance job)
    {
        if (job == null)
            return default;

        int levelStart;
        int levelNext;
        try
        {
            levelStart = LuaLevelingRules.GetJpForLevel(member, job.jobLevel);
            levelNext = LuaLevelingRules.GetJpForNextLevel(member, job.jobLevel);
        }
        catch (System.Exception e)
        {
            // No curve available: an empty bar, never a crash.
            Debug.LogWarning($"[ProgressMath] JP curve lookup failed: {e.Message}");
            return default;
        }

        // Progress is measured from the start of the current level. For example, 150 JP at a level
        // starting at 100 gives current 50; if 200 is needed, fraction is 0.25.
        int current = Mathf.Max(0, job.jobPoints - levelStart);
        return new LevelProgress
        {
            current = current,
            needed = levelNext,
            fraction = levelNext > 0 ? Mathf.Clamp01((float)current / levelNext) : 1f,
            nextLevel = job.jobLevel + 1
        };
    }

    /// <summary>
    /// Progress toward the character's next level, against the Lua EXP curve.
    /// </summary>
    public static LevelProgress GetCharacterLevelProgress(PartyMember member)
    {
        if (member == null)
            return default;

        int levelStart;
        int levelNext;
        try
        {
            levelStart = LuaLevelingRules.GetExpForLevel(member, member.Level);
            levelNext = LuaLevelingRules.GetExpForNextLevel(member, member.Level);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[ProgressMath] EXP curve lookup failed: {e.Message}");
            return default;
        }

        // For example, 1200 EXP with the level starting at 1000 and 500 needed gives current 200
        // and fraction 0.4. Negative excess is clamped to 0.
        int current = Mathf.Max(0, member.Exp - levelStart);
        return new LevelProgress
        {
            current = current,
            needed = levelNext,
            fraction = levelNext > 0 ? Mathf.Clamp01((float)current / levelNext) : 1f,
            nextLevel = member.Level + 1
        };
    }

    /// <summary>
    /// The layer the party currently stands on -- the last node in the walked
    /// path -- or -1 with nothing walked.
    /// </summary>
    public static int GetCurrentMapLayer(Map.Map map)
    {
        if (map?.path == null || map.path.Count == 0)
            return -1;
        // Depth is the node's y coordinate, so layers are counted along y.
        return map.path[map.path.Count - 1].y;
    }

    /// <summary>The boss node's layer, falling back to the deepest generated
    /// layer when no boss node exists. -1 when the map has no nodes at all.</summary>
    public static int GetBossLayer(Map.Map map)
    {
        if (map?.nodes == null || map.nodes.Count == 0)
            return -1;

        Map.Node boss = map.GetBossNode();
        if (boss != null)
            return boss.point.y;

        int deepest = -1;
        foreach (Map.Node node in map.nodes)
        {
            // Null nodes are skipped; if every node is null, -1 is returned.
            if (node != null && node.point.y > deepest)
                deepest = node.point.y;
        }
        return deepest;
    }
}
