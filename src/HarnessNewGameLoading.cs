using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// New Game on a cold boot, for a returning player, end to end: the title
/// screen, then the run opening under the loading screen, through the leader
/// picker, until the map is ready.
///
/// NEW RUN opens the leader picker to a returning player; the harness confirms
/// it once it has been up for a moment.
///
/// Every frame over SlowSeconds is logged. One over StallSeconds with the
/// loading screen down is a stall; one over FrozenLoadingSeconds with it up
/// is a freeze.
/// </summary>
public static class HarnessNewGameLoading
{
    const float StallSeconds = 0.25f;
    const float SlowSeconds = 0.1f;
    const float FrozenLoadingSeconds = 0.4f;

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Forced on only for this scenario; the finally block below clears both flags even when
        // the run fails or is stopped.
        MetaProgression.ForceActive = true;
        // Record profile changes on a batch-mode run too
        ProfileService.ForceRecordInBatchMode = true;

        try
        {
            yield return Run(ctx);
        }
        finally
        {
            MetaProgression.ForceActive = false;
            ProfileService.ForceRecordInBatchMode = false;
        }
    }

    static IEnumerator Run(HarnessContext ctx)
    {
        StartScreen title = null;
        yield return ctx.WaitUntil(() => (title = Object.FindAnyObjectByType<StartScreen>()) != null, 60f,
            "title screen loads");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);

        // Make the profile a returning player's, who picks the leader
        CursorModeService.RequestKeyboardMode();
        ProfileService.MarkTutorialComplete();
        ProfileService.AddMetaUnlocks(new[] { "feature:chosen_leader" }, reveal: false);
        // Checked before the press, so later frame times include the content load from nothing.
        ctx.Check(GameDatabase.Instance == null,
            "a cold boot: the content isn't loaded yet");
        ctx.Check(!MetaProgression.TutorialDue && MetaProgression.CanChooseLeader,
            "a returning player, who picks the leader");

        GameDatabase.LogLoadTiming = true;

        float pressAt = Time.realtimeSinceStartup;
        title.StartSlayMapRun();

        var slowFrames = new List<string>();
        var stallFrames = new List<string>();
        var frozenFrames = new List<string>();
        bool loadingUp = LoadingUp();
        string showing = Showing();
        float frameStart = Time.realtimeSinceStartup;
        float pickerSince = -1f;
        float readyAt = -1f;
        bool pickerSeen = false;
        bool confirmed = false;

        // The loop gives up 40 seconds after the press; the map check below then reports how far
        // it got.
        while (Time.realtimeSinceStartup - pressAt < 40f)
        {
            yield return null;

            // How long the last frame ran, and what was showing during it
            float now = Time.realtimeSinceStartup;
            // Each iteration yields once, so this is the real time of the frame just finished, not
            // the time since the press.
            float frame = now - frameStart;
            frameStart = now;
            if (frame > SlowSeconds)
            {
                string stretch = $"{now - pressAt:F2}s: {frame * 1000f:F0} ms frame, " +
                                 $"showing {showing}{(loadingUp ? " under LOADING" : "")}";
                slowFrames.Add(stretch);
                // A frame over StallSeconds is also over SlowSeconds, so it lands in both lists;
                // the stall and freeze checks read only their own list.
                if (frame > StallSeconds && !loadingUp) stallFrames.Add(stretch);
                if (frame > FrozenLoadingSeconds && loadingUp) frozenFrames.Add(stretch);
            }
            // What's up now is what the next frame is measured against
            loadingUp = LoadingUp();
            showing = Showing();

            // The picker only counts once content is loaded and the loading screen is down, so a
            // picker open beneath the loading screen never starts the 0.8 second timer.
            bool pickerNow = LeaderPicker.IsOpen && !loadingUp &&
                             GameDatabase.Instance != null;
            pickerSeen |= pickerNow;

            // Once the picker has been up for 0.8 seconds, the player confirms it
            if (!pickerNow)
            {
                // Any frame without the picker resets the timer, so the 0.8 seconds must be
                // unbroken.
                pickerSince = -1f;
            }
            else if (pickerSince < 0f)
            {
                pickerSince = now;
            }
            else if (!confirmed && now - pickerSince > 0.8f)
            {
                // Set before the press, so the confirm is injected at most once even if the picker
                // stays open.
                confirmed = true;
                KeyBindingManager.Instance?.InjectPress(KeyBindingManager.GameAction.Confirm);
            }

            // The run is ready three seconds after the map is ready and the
            // loading screen has gone
            if (!HarnessFlows.MapReady() || loadingUp) readyAt = -1f;
            else if (readyAt < 0f) readyAt = now;
            else if (now - readyAt > 3f) break;
        }

        // Slow frames are logged only after the loop, so logging doesn't lengthen the frames being
        // timed.
        foreach (var stretch in slowFrames) ctx.Log("slow frame " + stretch);

        ctx.Check(pickerSeen && confirmed, "NEW RUN opens the leader picker, and a leader is picked");
        ctx.Check(HarnessFlows.MapReady(),
            "the run reaches the map",
            $"{Time.realtimeSinceStartup - pressAt:F1}s after the press");
        ctx.Check(stallFrames.Count == 0,
            $"no frame over {StallSeconds * 1000f:F0} ms without the loading screen up",
            stallFrames.Count == 0
                ? $"{slowFrames.Count} slow frame(s), all covered"
                : string.Join(" | ", stallFrames));
        ctx.Check(frozenFrames.Count == 0,
            $"the loading screen never freezes past {FrozenLoadingSeconds * 1000f:F0} ms",
            string.Join(" | ", frozenFrames));
    }

    /// <summary>
    /// True if any loading screen is active, so overlapping ones count as up.
    /// </summary>
    static bool LoadingUp() =>
        Object.FindObjectsByType<LoadingScreen>(FindObjectsSortMode.None)
            .Any(l => l != null && l.isActiveAndEnabled);

    static string Showing()
    {
        var parts = new List<string> { ScreenHost.Front?.ToString() ?? "no screen" };
        if (LeaderPicker.IsOpen) parts.Add("leader picker");
        if (HarnessFlows.FieldMenuOpen()) parts.Add("field menu");
        if (EventScreenController.Instance != null &&
            EventScreenController.Instance.IsShowing) parts.Add("event");
        if (TutorialTips.BlocksInput) parts.Add("tip");
        return string.Join(" + ", parts);
    }
}
