/// <summary>
/// What the next run starts with, set by RunLauncher before the run's scenes and state are built
/// and read when the expedition resets for it. Cleared again when a save is resumed instead.
/// </summary>
public static class BootstrapSettings
{
    /// <summary>Set once the game has taken over the flow (a run launched, a screen entered), so
    /// scene-level bootstraps that would stand up a test run of their own stay idle.</summary>
    public static bool DisableBootstraps;

    /// <summary>The run being launched opens on the slay map.</summary>
    public static bool LaunchSlayMap;

    /// <summary>A forced run seed; null gives the run a fresh random seed.</summary>
    public static string PendingSeed;

    /// <summary>The ascension level the next run plays at, already clamped.</summary>
    public static int PendingAscension;

    /// <summary>The next run is the tutorial.</summary>
    public static bool PendingTutorial;

    /// <summary>The job the next run's leader starts in; null lets the run pick.</summary>
    public static string PendingLeaderJob;
}
