using UnityEngine;

/// <summary>
/// Sunglasses — hides the foes' intent glyphs while worn. Pure UI: no
/// signals, so it's a static convenience check, not a passive.
/// </summary>
public static class Sunglasses
{
    public const string Id = "sunglasses";
    public const string HiddenName = "???";

    static bool cachedHeld;

    static int cachedFrame = -1;
    /// <summary>Are the glasses being worn? Cached per frame — this sits on the
    /// intent-draw path and must never hit the inventory per enemy.</summary>
    public static bool Held
    {
        get
        {
            // Time.frameCount changes once per frame, so the first call in a frame refreshes the
            // value and every later call that frame reuses it.
            if (cachedFrame != Time.frameCount)
            {
                cachedFrame = Time.frameCount;
                // With no live ExpeditionState the glasses count as not held, so intents show
                // outside a run.
                cachedHeld = ExpeditionState.Instance != null
                             && ExpeditionState.Instance.HasKeyItem(Id);
            }
            return cachedHeld;
        }
    }

    /// <summary>True when the player shouldn't see this foe's intent: it's an enemy
    /// and we're wearing the glasses. Enemy-only by design — an ally's glyph never
    /// hides.</summary>
    public static bool HidesIntentOf(BattleUnit unit)
        => unit != null && unit.IsEnemy && Held;
}
