using UnityEngine;

/// <summary>
/// Session flag for the experimental drawings; off until set.
/// </summary>
public static class ExperimentalArt {
    static bool? sessionEnabled;
    /// <summary>
    /// Unset reads as false; the flag lives only in memory for the session.
    /// </summary>
    public static bool Enabled => sessionEnabled ?? default;

    public static void SetEnabled(bool on) => sessionEnabled = on;
}
