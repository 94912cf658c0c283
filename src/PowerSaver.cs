using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Power Saver, for handhelds: while it is on, the game paces its frames (a frame-rate cap held
/// through vSync at the display's refresh), drops MSAA and shadows, and, with Battery Saver on,
/// draws only every few frames once nobody has touched the controls for a while. It is on with
/// the handheld layout, or when forced. Turning it off puts back the pacing and quality it found.
/// The three choices (VSync, Frame Rate, Battery Saver) follow the usual order: this session's
/// choice, then the profile, then the default for the device (desktop: MAX, VSync on, Battery
/// Saver off; Power Saver: 60, VSync on, Battery Saver on).
/// </summary>
public static class PowerSaver
{
    public enum FrameRateCap
    {
        Max,
        Fps30,
        Fps60,
    }

    /// <summary>Overrides whether Power Saver is on; null follows the layout.</summary>
    public static bool? ForceEnabled;

    private static bool? sessionVSync;
    private static FrameRateCap? sessionFrameRate;
    private static bool? sessionBatterySaver;

    private static bool Active => ForceEnabled ?? HandheldUi.Active;

    public static bool VSync => sessionVSync ?? ProfileService.VSync ?? true;

    public static FrameRateCap FrameRate =>
        sessionFrameRate ?? ParseFrameRate(ProfileService.FrameRate) ?? (Active ? FrameRateCap.Fps60 : FrameRateCap.Max);

    public static bool BatterySaver => sessionBatterySaver ?? ProfileService.BatterySaver ?? Active;

    /// <summary>Battery Saver has idled the rendering for want of input.</summary>
    public static bool Idle { get; private set; }

    public static void SetVSync(bool on)
    {
        sessionVSync = on;
        ProfileService.SetVSync(on);
    }

    public static void SetFrameRate(FrameRateCap cap)
    {
        sessionFrameRate = cap;
        ProfileService.SetFrameRate(FrameRateId(cap));
    }

    public static void SetBatterySaver(bool on)
    {
        sessionBatterySaver = on;
        ProfileService.SetBatterySaver(on);
    }

    /// <summary>Forgets this session's choices, so the profile and the defaults apply again.</summary>
    public static void ResetSession()
    {
        sessionVSync = null;
        sessionFrameRate = null;
        sessionBatterySaver = null;
    }

    /// <summary>The id a cap is stored and shown as: "max", "30" or "60".</summary>
    public static string FrameRateId(FrameRateCap cap) => cap switch
    {
        FrameRateCap.Fps30 => "30",
        FrameRateCap.Fps60 => "60",
        _ => "max",
    };

    private static FrameRateCap? ParseFrameRate(string id) => id?.Trim().ToLowerInvariant() switch
    {
        "max" => FrameRateCap.Max,
        "30" => FrameRateCap.Fps30,
        "60" => FrameRateCap.Fps60,
        _ => null,
    };

    /// <summary>The vSync count that holds the nearest rate to fps at the display's refresh
    /// (2 for 30 at 60 Hz, 1 for 60 at 60 Hz), never below 1.</summary>
    public static int VSyncInterval(int fps)
    {
        double refresh = Screen.currentResolution.refreshRateRatio.value;
        if (fps <= 0 || refresh <= 0) return 1;
        return Mathf.Max(1, (int)System.Math.Round(refresh / fps));
    }

    // ---- the pacing ----

    // What the process had before Power Saver took over, put back when it lets go.
    private static bool pacing;
    private static int savedVSyncCount;
    private static int savedTargetFrameRate;
    private static int savedAntiAliasing;
    private static ShadowQuality savedShadows;

    private static float lastInputTime;
    private static Vector3 lastMousePosition;

    private static void Tick()
    {
        if (!Active)
        {
            if (pacing) Release();
            return;
        }
        if (!pacing) TakeOver();

        ApplyPacing();
        QualitySettings.antiAliasing = 0;
        QualitySettings.shadows = ShadowQuality.Disable;

        float now = Time.unscaledTime;
        if (HadInput()) lastInputTime = now;
        GameplayOptions options = MasterSettings.Instance?.gameplayOptions;
        Idle = BatterySaver && options != null && now - lastInputTime >= options.idleAfterSeconds;
        OnDemandRendering.renderFrameInterval = Idle ? Mathf.Max(1, options.idleRenderInterval) : 1;
    }

    private static void ApplyPacing()
    {
        FrameRateCap cap = FrameRate;
        int fps = cap == FrameRateCap.Fps30 ? 30 : cap == FrameRateCap.Fps60 ? 60 : 0;
        if (VSync)
        {
            // Capped rates are held by vSync intervals, never by a target frame rate.
            QualitySettings.vSyncCount = fps > 0 ? VSyncInterval(fps) : 1;
            Application.targetFrameRate = -1;
        }
        else
        {
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = fps > 0 ? fps : -1;
        }
    }

    private static bool HadInput()
    {
        bool moved = Input.mousePosition != lastMousePosition;
        lastMousePosition = Input.mousePosition;
        return moved || Input.anyKey || (KeyBindingManager.Instance?.HasInjectedInput ?? false);
    }

    private static void TakeOver()
    {
        pacing = true;
        savedVSyncCount = QualitySettings.vSyncCount;
        savedTargetFrameRate = Application.targetFrameRate;
        savedAntiAliasing = QualitySettings.antiAliasing;
        savedShadows = QualitySettings.shadows;
        lastInputTime = Time.unscaledTime;
    }

    private static void Release()
    {
        pacing = false;
        Idle = false;
        QualitySettings.vSyncCount = savedVSyncCount;
        Application.targetFrameRate = savedTargetFrameRate;
        QualitySettings.antiAliasing = savedAntiAliasing;
        QualitySettings.shadows = savedShadows;
        OnDemandRendering.renderFrameInterval = 1;
    }

    /// <summary>Runs Power Saver once a frame for the whole session.</summary>
    private sealed class Runner : MonoBehaviour
    {
        private void Update() => Tick();
    }

    private static Runner runner;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        if (runner != null) return;
        var go = new GameObject("PowerSaver");
        Object.DontDestroyOnLoad(go);
        runner = go.AddComponent<Runner>();
    }
}
