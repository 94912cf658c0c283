/*
 * Boots the game, checks the title screen and its buttons, and checks that Quit leaves
 * StandIn.ExitCode at zero.
 */
using UnityEngine;
using Xunit;

public class TitleTests
{
    [Fact]
    public void StartOpensTheTitleWithItsMenu()
    {
        GameRun.Boot();

        Assert.True(ScreenHost.IsFront(GameScreen.Title));
        // Without a HUD pack chosen the title is the game's own.
        Assert.Null(UiHost.Current);
        Assert.NotNull(Object.FindObjectOfType<StartScreen>());
        foreach (var button in new[] { "Slay Map", "CollectionButton", "OptionsButton", "QuitButton" })
            Assert.NotNull(GameRun.Find(button));
    }

    [Fact]
    public void QuitEndsTheProgramWithCodeZero()
    {
        GameRun.Boot();

        GameRun.Click("QuitButton");
        // A single frame is stepped before the exit code is read.
        GameRun.Frames(1);

        Assert.Equal(0, StandIn.ExitCode);
    }
}
