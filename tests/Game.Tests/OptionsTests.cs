using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

/// The title's menus as a player uses them: OPTIONS with its pages, Controls rebinding,
/// ENCYCLOPEDIA and UNLOCKS, each opened by pressing its button.
public class OptionsTests : System.IDisposable
{
    static string profileDir;

    static void Boot()
    {
        // A player's game records the profile and keeps its locks; the stand-in runs in batch mode.
        ProfileService.ForceRecordInBatchMode = true;
        MetaProgression.ForceActive = true;
        GameRun.Boot();
        // The profile is cached for the process; each test starts from its own fresh folder.
        typeof(ProfileService).GetMethod("ReloadForTests", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, null);
        profileDir = ProfileService.DirectoryOverride;
    }

    public void Dispose()
    {
        ProfileService.ForceRecordInBatchMode = false;
        MetaProgression.ForceActive = false;
    }

    static string SavedProfile()
    {
        string path = Path.Combine(profileDir, "profile.json");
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
        Assert.Equal(!shake, BattleStage.ScreenShakeEnabled);
        Back();
        Assert.Contains("\"screenShakeEnabled\": " + (!shake).ToString().ToLowerInvariant(), SavedProfile());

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
        KeyCode before = keys.GetKey(action, KeyBindingManager.KeySlot);
        GameRun.Click("OptionsButton");
        GameRun.Frames(2);
        GameRun.Click("Controls");
        GameRun.Frames(2);

        GameRun.Click(action + "_Key");
        GameRun.Frames(1);
        Assert.True(KeyBindingManager.IsCapturing);
        Object.FindObjectOfType<ControlsPage>().InjectKey(KeyCode.F7);
        GameRun.Frames(2);

        Assert.Equal(KeyCode.F7, keys.GetKey(action, KeyBindingManager.KeySlot));
        Assert.True(keys.HasRebinds);
        Back();
        Assert.Contains("F7", SavedProfile());

        GameRun.Click("Controls");
        GameRun.Frames(2);
        GameRun.Click("ResetControls");
        Assert.Equal(before, keys.GetKey(action, KeyBindingManager.KeySlot));
        Assert.False(keys.HasRebinds);
        Back();
        Assert.DoesNotContain("F7", SavedProfile());
    }

    [Fact]
    public void EncyclopediaOpensTheCatalogueWithWhatThePlayerHasFound()
    {
        Boot();
        GameRun.Click("CollectionButton");
        GameRun.Frames(5);

        Assert.NotNull(Object.FindObjectOfType<CollectionLogScreen>());
        Assert.NotNull(GameRun.Find("GridContent"));
        GameRun.Click("CloseButton");
        GameRun.Frames(2);
        Assert.Null(Object.FindObjectOfType<CollectionLogScreen>());
    }

    [Fact]
    public void UnlocksOpensTheLedgerOfJobs()
    {
        Boot();
        GameRun.Click("LegacyButton");
        GameRun.Frames(5);

        Assert.True(LegacyScreen.IsOpen);
        Assert.NotNull(GameRun.Find("Progress"));
        Back();
        Assert.False(LegacyScreen.IsOpen);
    }
}
