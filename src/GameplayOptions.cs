using System;

/// <summary>
/// Gameplay and presentation options (MasterSettings.gameplayOptions). Where the player can
/// change an option, the session and the profile come first and these are the defaults behind
/// them; the defaults below are the ones those fallbacks assume.
/// </summary>
[Serializable]
public class GameplayOptions
{
    // ---- battle pacing ----
    /// <summary>Battle clock ticks per second; 0 jumps straight to the next event.</summary>
    public float barSpeed = 10f;
    /// <summary>Speed multiplier for battle animations and combat numbers.</summary>
    public float animationSpeed = 1f;
    /// <summary>Enemy turns resolve without waiting on their presentation.</summary>
    public bool instantEnemyTurns;
    /// <summary>Seconds a hit reaction plays.</summary>
    public float hitSeconds = 0.5f;
    /// <summary>Seconds a scripted enemy attack clip plays when it has no length of its own.</summary>
    public float enemyActionSeconds = 1f;
    /// <summary>Speed-up applied to every enemy one-shot animation.</summary>
    public float enemyAnimationSpeed = 1.5f;

    // ---- battle display ----
    public bool showTickValues = true;
    public bool showIntentNumbers = true;
    public bool showIntentEffects;
    public bool showIntentLines = true;
    public bool swapEnemyHpRp = true;
    public bool screenShake = true;
    public bool advancedTooltips;
    public bool clickToAttack = true;
    public bool rememberCursor;

    // ---- menus and layout ----
    /// <summary>"handheld" sizes the UI up for small screens (HandheldUi).</summary>
    public string uiLayout = "desktop";
    /// <summary>Menu bounce: "full", "less" or "off".</summary>
    public string uiBounce = "full";
    /// <summary>Controller prompts: "auto" or a <see cref="GamepadInput.IconStyle"/> name, lower case.</summary>
    public string controllerIcons = "auto";
    public bool showStepCounter = true;
    public bool showProgressBars = true;

    // ---- run rules ----
    public bool jobMastery;
    public bool preferUniqueEncounters;
    public bool nonLethalFieldDamage;
    /// <summary>Stitched field floors place each room at its own offset rather than on one shared grid.</summary>
    public bool offsetRooms = true;
    /// <summary>Field fog: "none", "discover" or "strict".</summary>
    public string fogOfWar = "none";

    // ---- power saver ----
    /// <summary>Seconds without input before the battery saver idles the rendering.</summary>
    public float idleAfterSeconds = 5f;
    /// <summary>While idle, only every Nth frame is drawn.</summary>
    public int idleRenderInterval = 2;
}
