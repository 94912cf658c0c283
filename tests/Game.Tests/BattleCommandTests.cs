using System;
using System.Linq;
using UnityEngine;
using Xunit;
using static GameRun;
using Action = KeyBindingManager.GameAction;

public class BattleCommandTests
{
    [Fact]
    public void SpeedPauseLogAbilityAndAutoCommandsWorkInARunningFight()
    {
        StartRun();
        EnterFirstFight();
        int speed = BattleInputHandler.SpeedLevel;
        try
        {
            Assert.True(WaitForTurn());
            var bc = BattleController.Instance;

            Press(Action.ToggleBattleSpeed);
            Assert.Equal((speed + 1) % BattleInputHandler.SpeedLevelCount, BattleInputHandler.SpeedLevel);

            Press(Action.FieldMenu, 10);
            Assert.True(BattlePauseMenu.IsUp && BattlePauseMenu.Instance.IsShowing);
            Assert.Equal(0f, Time.timeScale);
            GameRun.Click("ResumeButton");
            Assert.True(Until(() => !BattlePauseMenu.IsUp));
            Assert.True(Time.timeScale > 0f && bc.battleInProgress && PlayerTurn);

            Press(Action.OpenCombatLog, 10);
            Assert.True(BattlePauseMenu.IsUp);
            Assert.Equal("Log", BattlePauseMenu.Instance.PageName);
            Press(Action.Cancel, 10);
            Assert.True(Until(() => !BattlePauseMenu.IsUp && PlayerTurn));

            // AUTO answers the waiting turn by itself, and a second press hands turns back.
            var hero = bc.currentUnit;
            Press(Action.ToggleAutoBattle, 1);
            Assert.True(AutoBattle.On);
            Assert.True(Until(() => !bc.AwaitingPlayerChoice, 600));
            Press(Action.ToggleAutoBattle, 1);
            Assert.False(AutoBattle.On);
            Assert.True(WaitForTurn());

            // The job's skill (Fighter: Power Strike, Guardian: Protect), through ABILITY, costs 3 MP.
            float mp = hero.CurrMP;
            Command("ABILITY");
            Command(((BattlePlayer)hero).partyMember.currentJob.jobId == "fighter" ? "POWER STRIKE" : "PROTECT");
            Assert.True(bc.IsTargetSelecting);
            Press(Action.Confirm);
            Assert.True(Until(() => !PlayerTurn));
            Assert.Equal(mp - 3, hero.CurrMP);
        }
        finally
        {
            AutoBattle.Set(false);
            BattleInputHandler.SetSpeedLevel(speed);
        }
    }

    // ---- as a player (as in BattleTests) ----

    static bool WaitForTurn()
    {
        Assert.True(Until(() => BattleOver || PlayerTurn));
        return !BattleOver;
    }

    static bool BattleOver => BattleController.Instance == null || !BattleController.Instance.battleInProgress;

    static bool PlayerTurn
    {
        get
        {
            var bc = BattleController.Instance;
            return bc != null && bc.isTakingTurn && bc.currentUnit != null && !bc.currentUnit.IsEnemy
                   && BattleView.Instance.IsCommandMenuShowing;
        }
    }

    static void Command(string label)
    {
        for (int i = 0; i < 10 && Hover() != label; i++) Press(Action.NavigateDown, 4);
        Assert.Equal(label, Hover());
        Press(Action.Confirm, 10);
    }

    static string Hover()
    {
        var hover = BattleCursorNavigator.Instance?.CurrentHover as MonoBehaviour;
        if (hover == null) return null;
        var label = hover.GetComponentInChildren<TMPro.TMP_Text>();
        return label != null ? label.text.Trim().ToUpperInvariant() : hover.gameObject.name.ToUpperInvariant();
    }
}
