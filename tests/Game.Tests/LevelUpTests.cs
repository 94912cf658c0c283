using System;
using System.Linq;
using UnityEngine;
using Xunit;
using static GameRun;
using Action = KeyBindingManager.GameAction;

public class LevelUpTests
{
    [Fact]
    public void AVictoryThatLevelsAMemberOpensTheStatStepAndAPointSpentThereRaisesTheStat()
    {
        StartRun();
        // As the lead would stand after one earlier slime: 10 EXP, level 2 comes at 20.
        var hero = ExpeditionState.Instance.party.PartyMembers.First();
        hero.Exp = 10;
        EnterFirstFight();
        while (WaitForTurn()) { Command("ATTACK"); Press(Action.Confirm); Until(() => !PlayerTurn); }

        // Continue on the rewards: the lead's stat step opens on the Status page, cursor on a core stat.
        Assert.True(Until(() => BattleOver));
        Assert.Equal(2, hero.Level);
        Assert.Equal(1, hero.UnspentStatPoints);
        for (int i = 0; i < 10 && FieldMenu.Instance?.IsLevelUpPanelActive != true; i++) Press(Action.Confirm, 20);
        Assert.Equal(FieldMenu.FieldMenuState.Status, FieldMenu.Instance.currentState);
        var stat = Assert.IsType<CoreStatEntry>(FieldCursorNavigator.Instance.CurrentHover);
        float before = hero.GetBaseStat(stat.BaseStatKey);
        Assert.True(Until(() => !FieldMenu.Instance.IsAnimating));   // the player presses once the menu has settled
        Press(Action.Confirm, 20);
        Assert.Equal(0, hero.UnspentStatPoints);
        Assert.Equal(before + 1, hero.GetBaseStat(stat.BaseStatKey));
        Assert.False(FieldMenu.Instance.IsLevelUpPanelActive);

        // All points in: the cursor moves to Continue, which takes the run back to the map.
        Assert.IsType<PostVictoryContinueButton>(FieldCursorNavigator.Instance.CurrentHover);
        Press(Action.Confirm, 20);
        Assert.True(Until(() => ScreenHost.IsFront(GameScreen.Map) && BattleController.Instance == null));
        Assert.Equal(before + 1, hero.GetBaseStat(stat.BaseStatKey));
    }
}
