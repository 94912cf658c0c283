using System;

/// <summary>
/// Engine-side tuning the player never sees (MasterSettings.internalSettings), read from
/// Settings/internal_settings.json.
/// </summary>
[Serializable]
public class InternalSettings
{
    /// <summary>Readiness a unit needs to take its turn; every readiness bar and tick count is
    /// measured against it, so it must stay above 0.</summary>
    public float readinessMax = 100f;

    // The wiggle of an enemy's intent fingers when it starts charging.
    public float intentWiggleDuration = 2f;
    public float intentWiggleAmplitude = 0.05f;
    public float intentWiggleSpeed = 10f;

    /// <summary>Pins the battle command menu to a fixed screen position instead of its anchor
    /// on the acting unit.</summary>
    public bool useFixedCommandMenuX;
    public float fixedCommandMenuX;
    public float fixedCommandMenuY;
}
