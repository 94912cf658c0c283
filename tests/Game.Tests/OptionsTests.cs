/*
 * Drives the title's Options, Controls, Encyclopedia and Unlocks screens through GameRun clicks,
 * injected key presses and frame steps, then checks the screens and the saved profile. Boot sets
 * two static flags, and Dispose clears them after every test. Back is the player's Cancel followed
 * by two frames. SavedProfile reads profile.json from the directory Boot noted.
 */
using System.IO;
using UnityEngine;
using Xunit;

/// The title's menus as a player uses them: OPTIONS with its pages, Controls rebinding,
/// ENCYCLOPEDIA and UNLOCKS, each opened by pressing its button.
public class OptionsTests : System.IDisposable
{
    /// <summary>
    /// Set only by Boot, so SavedProfile works only after Boot has run in the same test.
    /// </summary>
    static string profileDir;

    static void Boot()
    {
        // A player's game records the profile and keeps its locks; the stand-in runs in batch mode.
        ProfileService.ForceRecordInBatchMode = true;
        MetaProgression.ForceActive = true;
        GameRun.Boot();
        profileDir = ProfileService.DirectoryOverride;
    }

    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so the static flags
    /// never carry over into the next test.
    /// </summary>
    public void Dispose()
    {
        ProfileService.ForceRecordInBatchMode = false;
        MetaProgression.ForceActive = false;
    }

    static string SavedProfile()
    {
        string path = Path.Combine(profileDir, "profile.json");
        // An empty string when no file exists, so Contains fails with the text shown, while
        // DoesNotContain passes.
        return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
    }

    static void Back()
    {
        KeyBindingManager.Instance.InjectPress(KeyBindingManager.GameAction.Cancel);
        GameRun.Frames(2);
    }

    [Fact]
    public void OptionsOpensEachPageAndAChangedSettingIsKeptInTheProfile()
    {
        Boot();
        GameRun.Click("OptionsButton");
        GameRun.Frames(2);
        Assert.True(OptionsScreen.IsOpen);

        // The Gameplay page is the only one not backed out of, so the ScreenShake click below
        // lands while it is open.
        foreach (var (row, page) in new[] { ("Audio", "AudioPage"), ("Graphics", "GraphicsPage"),
                     ("Controls", "ControlsPage"), ("Gameplay", "GameplayPage") })
        {
            GameRun.Click(row);
            GameRun.Frames(2);
            Assert.NotNull(GameRun.Find(page));
            if (page != "GameplayPage") Back();
        }

        bool shake = BattleStage.ScreenShakeEnabled;
        GameRun.Click("ScreenShake");
        // No frame is stepped between the click and the check, so the setting must change within
        // the click itself.
        Assert.Equal(!shake, BattleStage.ScreenShakeEnabled);
        Back();
        // Boolean.ToString gives "True" or "False", lowered to match JSON. If shake started true,
        // the profile must contain "screenShakeEnabled":false.
        Assert.Contains("\"screenShakeEnabled\":" + (!shake).ToString().ToLowerInvariant(), SavedProfile());

        // The first Back left the Gameplay page; this one closes Options from its list and brings
        // back the title's button.
        Back();
        Assert.False(OptionsScreen.IsOpen);
        Assert.NotNull(GameRun.Find("OptionsButton"));
    }

    [Fact]
    public void ControlsRebindsAnActionAndResetsToDefaults()
    {
        Boot();
        var keys = KeyBindingManager.Instance;
        var action = KeyBindingManager.GameAction.ViewMap;
        // Read before anything is rebound, so the reset below can be compared with the default.
        KeyCode before = keys.GetKey(action, KeyBindingManager.KeySlot);
        GameRun.Click("OptionsButton");
        GameRun.Frames(2);
        GameRun.Click("Controls");
        GameRun.Frames(2);

        // Each key button is named after the enum value plus "_Key", here "ViewMap_Key".
        GameRun.Click(action + "_Key");
        GameRun.Frames(1);
        Assert.True(KeyBindingManager.IsCapturing);
        Object.FindObjectOfType<ControlsPage>().InjectKey(KeyCode.F7);
        GameRun.Frames(2);

        Assert.Equal(KeyCode.F7, keys.GetKey(action, KeyBindingManager.KeySlot));
        Assert.True(keys.HasRebinds);
        Back();
        // The new key must be written to the profile by the time the Controls page is left.
        Assert.Contains("F7", SavedProfile());

        GameRun.Click("Controls");
        GameRun.Frames(2);
        GameRun.Click("ResetControls");
        Assert.Equal(before, keys.GetKey(action, KeyBindingManager.KeySlot));
        Assert.False(keys.HasRebinds);
        Back();
        // The empty string from SavedProfile would also pass here, so this relies on the earlier
        // F7 check having found a file.
        Assert.DoesNotContain("F7", SavedProfile());
    }

    [Fact]
    public void EncyclopediaOpensTheCatalogueWithWhatThePlayerHasFound()
    {
        Boot();
        GameRun.Click("CollectionButton");
        // Until's result is asserted so that a screen that never builds its grid fails here
        // instead of at Find.
        Assert.True(GameRun.Until(() => GameRun.Find("GridContent") != null));   // the databases come up over frames
        // A cell's "Unknown" child marks an entry the player has not found yet.
        Assert.NotNull(GameRun.Find("Cell_consumable:potion").transform.Find("Unknown"));
        GameRun.Click("CloseButton");
        GameRun.Frames(2);

        // Found on a later run: the next visit shows it.
        ProfileService.NotifyItemAcquired("consumable:potion");
        GameRun.Click("CollectionButton");
        Assert.True(GameRun.Until(() => GameRun.Find("GridContent") != null));
        // The acquisition made between visits must clear the potion's mark. The slime stays
        // unknown, which shows that not every cell is cleared.
        Assert.Null(GameRun.Find("Cell_consumable:potion").transform.Find("Unknown"));
        Assert.NotNull(GameRun.Find("Cell_enemy:slime").transform.Find("Unknown"));
        GameRun.Click("CloseButton");
        GameRun.Frames(2);
        Assert.Null(Object.FindObjectOfType<CollectionLogScreen>());
    }

    [Fact]
    public void UnlocksShowsAMilestoneTheProfileEarnedAndMarksItSeen()
    {
        Boot();
        // A run was played; the title, opened again as after a run, evaluates the goals.
        ProfileService.NotifyRunStarted();
        // Closing and reopening the title, one frame apart, is what makes it evaluate the goals
        // again after the run start was recorded.
        ScreenHost.Close(GameScreen.Title);
        GameRun.Frames(1);
        ScreenHost.Open(GameScreen.Title);
        GameRun.Frames(2);
        // The button's label carries NEW while an earned milestone is unseen.
        Assert.Contains("NEW", GameRun.Find("LegacyButton").GetComponent<CodeUIButton>().Label.text);

        GameRun.Click("LegacyButton");
        Assert.True(GameRun.Until(() => GameRun.Find("Progress") != null));
        Assert.True(LegacyScreen.IsOpen);
        // The cursor goes down the jobs onto Acts & Features.
        var header = GameRun.Find("Header").GetComponent<TMPro.TextMeshProUGUI>();
        // At most 16 presses. The loop stops early once the header reads ACTS & FEATURES; if it
        // never does, the Matches check below fails.
        for (int i = 0; i < 16 && header.text != "ACTS & FEATURES"; i++)
        {
            KeyBindingManager.Instance.InjectPress(KeyBindingManager.GameAction.NavigateDown);
            GameRun.Frames(2);
        }
        string list = GameRun.Find("Sigils").GetComponent<TMPro.TextMeshProUGUI>().text;
        // In .NET the dot does not match a newline, so NEW must follow the name on the same line
        // of the list.
        Assert.Matches("Second Opinion</color>.*NEW", list);

        Back();
        Assert.False(LegacyScreen.IsOpen);
        // After the visit the label loses its NEW mark, which shows that the milestone was marked
        // seen.
        Assert.Equal("UNLOCKS", GameRun.Find("LegacyButton").GetComponent<CodeUIButton>().Label.text);
    }
}
