using System.Collections.Generic;

/// <summary>
/// Account-level data that persists across every save and run.
/// Lives in profile.json — never inside a save file.
/// </summary>
[System.Serializable]
public class ProfileData
{
    /// <summary>
    /// Schema version of profile.json, starting at 3 for new profiles.
    /// </summary>
    public int version = 3;
    public int runsPlayed;                      // runs that started the climb
    public int actClears;                       // Act 3 bosses cleared
    public int runsWon;                         // the true game end
    public int riftClears;                      // final assaults survived inside the rift
    public int riftsEntered;                    // first steps across its threshold
    /// <summary>Ascension unlocked THIS run. Drives the post-death banner and the
    /// title page's announcement strip.</summary>
    public int? ascensionUnlocked;
    public int deepestFloor;                    // deepest floor reached (all-time max)
    /// <summary>
    /// Starts at 1 because a fresh profile has already reached the first act.
    /// </summary>
    public int deepestAct = 1;                  // deepest act reached (all-time max)
    public int highestActCleared;               // highest act boss defeated
    public bool tutorialComplete;

    /// <summary>Leader of the last chosen character — preselects on the class screen.</summary>
    public string lastChosenLeader;
    /// <summary>Every encounter battle won, all-time.</summary>
    public int totalBattlesWon;
    /// <summary>Total seconds across every finished run, clears and defeats.</summary>
    public double totalRunTimeSeconds;

    /// <summary>
    /// Stored as display strings; values outside these lists are not rejected here, so readers
    /// should fall back to a default.
    /// </summary>
    public string battleHudStyle;                // "SNES" | "DS3" | "GBA" | "Game Boy" — battle HUD layout style
    public string smashFoeCharge;                // "Full Auto" | "BAR" | "Attack" | "Off" — how a held in-turn punch charges against a foe
    public string smashAbilityMenu;              // "Full Auto" | "Menu" | "Off" — whether an in-turn smash opens the ability wheel
    /// <summary>
    /// Nullable settings: null means the player never touched it and the default applies, distinct
    /// from an explicit false.
    /// </summary>
    public bool? backRowBars;                    // BACK row HP/atk bars visible (others off)
    public bool? rememberCursor;                 // jump to last-chosen foe on next turn
    public string uiBounce;                      // "Dialogs" | "All UI" | "Off" — targeting-popup bounce amount
    public string controllerIcons;               // "Auto" | "PlayStation" | "Xbox" | "Switch" | "Steam Deck" — which controller family's button icons show in menus
    /// <summary>
    /// Kept as text such as "30" or "60", so a reader must parse it before use.
    /// </summary>
    public string frameRate;                     // "30" | "60" — the 2D scenes' FPS cap
    public bool? batterySaver;                   // idle battle HUD dims
    public bool? vSync;                          // vertical sync
    /// <summary>
    /// Null until the player rebinds; each action may map to several key names.
    /// </summary>
    public Dictionary<string, string[]> keyBindings; // action key -> key names

    /// <summary>
    /// Null means unset rather than muted; an explicit 0 is silence.
    /// </summary>
    public float? soundVolume;                   // sound effects volume
    public float? menuSoundVolume;               // menu sound effects volume
    public float? musicVolume;                   // background music volume
    public bool? intentNumbersEnabled;           // show attack intent numbers on enemies
    public bool? intentEffectsEnabled;           // arrows + status glows that preview what enemies will use
    public bool? intentLinesEnabled;             // lines from foes to their current target
    public bool? advancedTooltipsEnabled;        // legacy: long status body copy
    public bool? jobMasteryEnabled;              // faint mastery-progress numbers on job rows
    public bool? clickToAttackEnabled;           // left-click an enemy panel in battle to strike / select for the follow-up
    public bool? screenShakeEnabled;             // full-screen shakes on hard hits
    public bool? experimentalArtEnabled;         // whole-program "experimental art" toggle
    public bool? swapEnemyBars;                  // opt-in: enemy HP white + ATK black
    /// <summary>
    /// Lists are initialised so a fresh profile never holds null; a deserialised file can still
    /// override them.
    /// </summary>
    public List<string> metaUnlocks = new List<string>();
    public List<string> unseenUnlocks = new List<string>();   // new unlocks not yet opened
    public Dictionary<string, int> jobMastery = new Dictionary<string, int>(); // jobId -> total use count
    /// <summary>
    /// Keys combine actor and verb with a colon, as in "actor:verb"; the value is the milestone
    /// count already awarded.
    /// </summary>
    public Dictionary<string, int> deeds = new Dictionary<string, int>(); // "actor:verb" -> awarded milestone count
    // Item-discovery memory: about the profile, so it survives clearing saves.
    public List<string> discoveredItemIds = new List<string>(); // items unveiled
    public List<string> discoveredEnemyIds = new List<string>(); // foes catalogued
    public List<string> seenTutorialTips = new List<string>(); // tutorial prompts already offered
    /// <summary>
    /// Counts how many times each story signature has been seen, not merely whether.
    /// </summary>
    public Dictionary<string, int> storySeen = new Dictionary<string, int>(); // story signature -> seen count
    public List<string> archive = new List<string>();     // codex fragment IDs unlocked in the Archive
    /// <summary>
    /// Holds recent summaries; no cap is applied in this class.
    /// </summary>
    public List<RunRecord> runHistory = new List<RunRecord>(); // recent run summaries
    public bool? storyEnabled;                   // show locked fragment titles in Archive
}
