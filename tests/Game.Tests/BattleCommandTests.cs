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
        foreach (var member in ExpeditionState.Instance.party.PartyMembers) member.LearnActive("power_strike");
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
            // The turn AUTO already took up plays out first: its pick waits a frame on its hooks.
            Assert.True(Until(() => PlayerTurn && bc.AwaitingPlayerChoice));

            // A learned skill (Power Strike), through ABILITY, costs 3 MP.
            float mp = hero.CurrMP;
            Command("ABILITY");
            Command("POWER STRIKE");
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

    [Fact]
    public void ItemDefendInspectAndMapPeekWorkInARunningFight()
    {
        StartRun();
        // As the party would stand after a potion was picked up.
        ExpeditionState.Instance.Inventory.Add("consumable:potion", 1);
        ExpeditionState.Instance.AddKeyItem("packed_breakfast");
        EnterFirstFight();
        Assert.True(WaitForTurn());
        var bc = BattleController.Instance;
        var hero = bc.currentUnit;

        // INSPECT: a right click on a unit opens its inspect panel; a second one closes it.
        var slime = (MonoBehaviour)BattleStage.ViewFor(bc.enemyUnits[0]);
        RightClick(slime.gameObject);
        Assert.True(BattleInspectMenu.Instance.gameObject.activeSelf && UnitStatusDisplay.Instance.CurrentUnit == bc.enemyUnits[0]);
        RightClick(slime.gameObject);
        Assert.True(Until(() => !UnitStatusDisplay.Instance.IsVisible, 120));

        // The pause menu's MAP shows the run's map; Cancel goes back to the menu, RESUME to the fight.
        Press(Action.FieldMenu, 10);
        GameRun.Click("MapButton");
        Frames(5);
        Assert.Equal("Map", BattlePauseMenu.Instance.PageName);
        Assert.NotNull(Find("MapPage"));
        Press(Action.Cancel, 10);
        Assert.Equal("Main", BattlePauseMenu.Instance.PageName);
        GameRun.Click("ResumeButton");
        Assert.True(Until(() => !BattlePauseMenu.IsUp && PlayerTurn));

        // ITEM: the potion heals the hero and leaves the bag; with the Packed Breakfast the first item
        // takes no turn, so the hero goes again before the slime that is ready with it.
        bc.enemyUnits[0].Rp = MasterSettings.Instance.internalSettings.readinessMax;
        bc.readyQueue.Enqueue(bc.enemyUnits[0]);
        hero.CurrHP -= 5;
        float hp = hero.CurrHP;
        Command("ITEM");
        Command("POTION");
        Assert.True(bc.IsTargetSelecting);
        Press(Action.Confirm);
        Assert.True(Until(() => !ExpeditionState.Instance.Inventory.GetAll().Any(s => s.itemId == "consumable:potion")));
        Assert.Equal(hp + 5, hero.CurrHP);   // capped at max HP

        // DEF: the hero guards until its next turn.
        Assert.True(WaitForTurn());
        Assert.Equal(hero, bc.currentUnit);
        Assert.Contains(bc.enemyUnits[0], bc.readyQueue);
        Command("DEF");
        Assert.True(Until(() => !PlayerTurn));
        Assert.True(Until(() => hero.IsDefending));
    }

    [Fact]
    public void PauseMenuPartyPageAndQuit()
    {
        StartRun();
        EnterFirstFight();
        Assert.True(WaitForTurn());

        // PARTY shows the party over the board; Cancel comes back to the menu.
        Press(Action.FieldMenu, 10);
        GameRun.Click("PartyButton");
        Frames(10);
        Assert.Equal("Party", BattlePauseMenu.Instance.PageName);
        Assert.True(FieldMenuInspectOverlay.Instance.IsOpen);
        Press(Action.Cancel, 30);
        Assert.True(Until(() => BattlePauseMenu.Instance.PageName == "Main"));

        // QUIT GAME, confirmed, ends the program's loop with exit code 0.
        GameRun.Click("QuitButton");
        Frames(2);
        GameRun.Click("ConfirmButton");
        Assert.Equal(0, StandIn.ExitCode);
    }

    // ---- as a player ----

    static void RightClick(GameObject go) =>
        UnityEngine.EventSystems.ExecuteEvents.Execute(go, new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current)
            { button = UnityEngine.EventSystems.PointerEventData.InputButton.Right }, UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
}
