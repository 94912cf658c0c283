using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static GameRun;
using Action = KeyBindingManager.GameAction;

/// <summary>
/// How a run ends and is left: the party wipe's game-over window, save and quit from the party
/// menu, the developer console's commands, and the story's opening scene.
/// </summary>
public class RunEndTests
{
    [Fact]
    public void APartyWipeEndsTheRunDeletesTheSaveAndTheMainMenuButtonLeadsToTheTitle()
    {
        StartRun();
        Assert.True(RunSaveService.HasSave());
        EnterFirstFight();

        Console("killmember 0");

        Assert.True(Until(() => GameOverWindow.IsShowing));
        Assert.False(RunSaveService.HasSave());
        GameRun.Frames(60);
        GameRun.Click("MainMenuButton");
        Assert.True(Until(() => ScreenHost.IsFront(GameScreen.Title) && !GameOverWindow.IsShowing));
        Assert.Null(GameRun.Find("ContinueButton"));
    }

    [Fact]
    public void SaveAndQuitFromThePartyMenuReturnsToTheTitleAndContinueRestoresTheRun()
    {
        StartRun();
        ExpeditionState.Instance.AddGold(7);
        string seed = ExpeditionState.Instance.seed;
        int gold = ExpeditionState.Instance.Gold;

        Press(Action.FieldMenu, 30);
        for (int i = 0; i < 12 && Highlighted() != "Exit"; i++) Press(Action.NavigateDown);
        Assert.Equal("Exit", Highlighted());
        Press(Action.Confirm);          // armed
        Press(Action.Confirm);
        Assert.True(Until(() => ScreenHost.IsFront(GameScreen.Title)));

        GameRun.Click("ContinueButton");
        Assert.True(Until(() => ScreenHost.IsFront(GameScreen.Map) && Map.MapPlayerTracker.Instance != null));
        Assert.Equal(seed, ExpeditionState.Instance.seed);
        Assert.Equal(gold, ExpeditionState.Instance.Gold);
    }

    [Fact]
    public void TheConsoleLoadroomCommandOpensTheFieldSceneWithThatRoom()
    {
        StartRun();

        Console("loadroom dungeon_hall");

        // The room's ground layer is laid from its file's first tile at (0, 0).
        Assert.True(Until(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Field"
            && UnityEngine.Object.FindObjectsByType<UnityEngine.Tilemaps.Tilemap>(FindObjectsSortMode.None)
                .Any(t => t.HasTile(Vector3Int.zero))));
    }

    [Fact]
    public void WithStoryOnANewRunOpensWithTheOpeningScene()
    {
        Story.ForceEnabled = true;
        try
        {
            GameRun.Boot();
            GameRun.Click("NewRunButton");
            GameRun.Frames(2);
            GameRun.Click("Level0");
            Assert.True(Until(() => ScenePlayer.CurrentScene == "opening"));
        }
        finally { Story.ForceEnabled = null; }
    }

    // ---- as a player ----

    /// Runs one line in the developer console, as its start-command list does.
    static void Console(string line)
    {
        var console = DebugConsole.Instance;
        typeof(DebugConsole).GetField("startCommands", System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic).SetValue(console, new List<string> { line });
        console.RunStartCommands();
    }

    static string Highlighted() =>
        ((typeof(FieldMenu).GetField("cursorNavigator", System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic).GetValue(FieldMenu.Instance) as FieldCursorNavigator)
            ?.CurrentHighlight as Component)?.name;

}
