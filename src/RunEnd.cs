using UnityEngine;

/// <summary>
/// The shared run-ending epilogue for both end paths, defeat and victory: ends the meta-progression
/// run, records the run history and career, deletes the run save and captures the run summary.
/// </summary>
public static class RunEnd
{
    /// <summary>Defeat. A dead run has nothing to resume, so its save is deleted.</summary>
    public static RunSummaryReport Lose()
    {
        MetaProgression.EndRun();
        RunHistory.Finish(Rift.InRift(ExpeditionState.Instance), false,
                          DefeatSnapshot.Latest, StoryBattle.LastFall);
        ProfileService.RecordRunEnd();
        RunSaveService.DeleteSave();
        var report = RunSummaryReport.Capture();
        // Overrides whatever Capture put in this field with the current rift state.
        report.lostInRift = Rift.InRift(ExpeditionState.Instance);
        Narrator.OnRunEnd(false);
        return report;
    }

    /// <summary>Victory.</summary>
    public static RunSummaryReport Win()
    {
        RunSaveService.DeleteSave();
        // With no expedition state, the run counts as full length.
        bool fullLength = ExpeditionState.Instance == null || ExpeditionState.Instance.IsFullLengthRun;
        bool inRift = Rift.InRift(ExpeditionState.Instance);
        // The cleared act is never reported below 1, even when there is no state or CurrentAct is
        // 0.
        ProfileService.NotifyActCleared(ExpeditionState.Instance != null
            ? Mathf.Max(1, ExpeditionState.Instance.CurrentAct) : 1);
        int wonTier = ExpeditionState.Instance != null ? ExpeditionState.Instance.AscensionLevel : 0;
        int unlockedTier = 0;
        // A rift win takes precedence. Its unlocked tier comes from the run state, and
        // NotifyRunWon is skipped.
        if (inRift)
        {
            ProfileService.NotifyRiftCleared();
            unlockedTier = ExpeditionState.Instance.RiftUnlockedAscension;
        }
        else if (fullLength)
        {
            ProfileService.NotifyRunWon();
            // Only a win that NotifyAscensionWon reports as new unlocks the next tier, clamped, so
            // tier 3 gives Clamp(4). Otherwise the result is 0.
            unlockedTier = ProfileService.NotifyAscensionWon(wonTier) ? Ascension.Clamp(wonTier + 1) : 0;
        }
        // Career and history are recorded only after the clear notifications above.
        MetaProgression.EndRun();
        RunHistory.Finish(true, inRift, null, null);
        ProfileService.RecordRunEnd();
        // The report fields below are set after capture, so they replace any captured values.
        var report = RunSummaryReport.CaptureVictory();
        report.wonRun = fullLength;
        report.trueEnding = inRift;
        report.unlockedAscension = unlockedTier;
        Narrator.OnRunEnd(true);
        return report;
    }
}
