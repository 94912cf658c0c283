/*
 * Runs the Power Saver scenario as a coroutine: it starts a run, forces the mode on, then steps
 * through default pacing, idle rendering, an input press, each frame-rate and vSync pairing and
 * Battery Saver, reading Unity's QualitySettings, Application.targetFrameRate and
 * OnDemandRendering after each change. Every change is followed by a two-frame wait before its
 * checks. The target frame rate read right after the run starts is kept for the last check. The
 * finally block clears the forced setting and resets the session however the coroutine ends.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Power Saver: forcing it on, the frame pacing, idle rendering and the
/// options, then turning it off again. Switching it off must not leave the
/// pacing behind: the harness's own frame-rate cap is back once off.
/// </summary>
public static class HarnessPowerSaver
{
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, "power-saver", 0);
            if (!ctx.Passed) yield break;
            // Read before any Power Saver change, so the final check has the value that was in
            // effect before the mode was forced on.
            int harnessRate = Application.targetFrameRate;

            ctx.Check(OnDemandRendering.renderFrameInterval == 1, "off: every frame draws");

            GameplayOptions options = MasterSettings.Instance.gameplayOptions;
            PowerSaver.ForceEnabled = true;
            // The checks read the settings only after two frames have passed since the change, and
            // each later step does the same.
            yield return ctx.Frames(2);
            ctx.Check(PowerSaver.FrameRate == PowerSaver.FrameRateCap.Fps60
                      && Paced(60), "on: frames hold nearest 60 by default", Pacing());
            ctx.Check(QualitySettings.antiAliasing == 0, "on: MSAA off");
            ctx.Check(QualitySettings.shadows == ShadowQuality.Disable, "on: shadows off");
            ctx.Check(PowerSaver.BatterySaver, "on: Battery Saver defaults on");

            // The wait allows the configured idle delay plus a two-second margin before it times
            // out.
            yield return ctx.WaitUntil(() => PowerSaver.Idle,
                options.idleAfterSeconds + 2f, "idle on the map after no input", fatalOnTimeout: true);
            // Requires both that the live interval matches the option and that the option is 2, so
            // changing the option's value also fails this check.
            ctx.Check(OnDemandRendering.renderFrameInterval == options.idleRenderInterval
                      && options.idleRenderInterval == 2, "idle: every second frame draws",
                $"renderFrameInterval {OnDemandRendering.renderFrameInterval}");

            KeyBindingManager.Instance.InjectPress(KeyBindingManager.GameAction.NavigateUp);
            yield return ctx.Frames(2);
            ctx.Check(!PowerSaver.Idle && OnDemandRendering.renderFrameInterval == 1,
                      "a press draws every frame again");

            PowerSaver.SetFrameRate(PowerSaver.FrameRateCap.Fps30);
            yield return ctx.Frames(2);
            ctx.Check(Paced(30), "Frame Rate 30 holds nearest 30", Pacing());

            PowerSaver.SetFrameRate(PowerSaver.FrameRateCap.Max);
            yield return ctx.Frames(2);
            ctx.Check(QualitySettings.vSyncCount == 1 && Application.targetFrameRate == -1,
                      "Frame Rate MAX is vSync at the refresh", Pacing());

            PowerSaver.SetVSync(false);
            yield return ctx.Frames(2);
            ctx.Check(QualitySettings.vSyncCount == 0 && Application.targetFrameRate == -1,
                      "VSync off at MAX: uncapped", Pacing());

            PowerSaver.SetFrameRate(PowerSaver.FrameRateCap.Fps30);
            yield return ctx.Frames(2);
            ctx.Check(QualitySettings.vSyncCount == 0 && Application.targetFrameRate == 30,
                      "VSync off at 30: a 30 fps cap", Pacing());
            // VSync goes back on right after its checks, so the Battery Saver and switch-off steps
            // run with it on.
            PowerSaver.SetVSync(true);

            PowerSaver.SetBatterySaver(false);
            // Waits one second past the idle delay, which the idle step showed is long enough to
            // go idle while Battery Saver is on.
            yield return ctx.Wait(options.idleAfterSeconds + 1f);
            ctx.Check(!PowerSaver.Idle && OnDemandRendering.renderFrameInterval == 1,
                      "Battery Saver off: never idles");

            PowerSaver.ForceEnabled = false;
            yield return ctx.Frames(2);
            ctx.Check(Application.targetFrameRate == harnessRate,
                      "off again: the harness's pacing is back",
                      $"targetFrameRate {Application.targetFrameRate}, expected {harnessRate}");
        }
        finally
        {
            // Runs whether the scenario passes, fails or stops early; it sets null here, unlike
            // the false used in the switch-off step.
            PowerSaver.ForceEnabled = null;
            PowerSaver.ResetSession();
        }
    }

    /// <summary>
    /// True when vSync matches the interval PowerSaver gives for fps and targetFrameRate is -1, so
    /// pacing comes from vSync alone with no explicit frame cap.
    /// </summary>
    private static bool Paced(int fps)
    {
        return QualitySettings.vSyncCount == PowerSaver.VSyncInterval(fps)
               && Application.targetFrameRate == -1;
    }

    /// <summary>
    /// Builds the detail text for pacing checks; the refresh rate prints with at most two decimals,
    /// such as 59.94 Hz or 60 Hz.
    /// </summary>
    private static string Pacing()
    {
        return $"vSync {QualitySettings.vSyncCount}, targetFrameRate {Application.targetFrameRate}, " +
               $"refresh {Screen.currentResolution.refreshRateRatio.value:0.##} Hz";
    }
}
