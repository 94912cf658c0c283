using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

/// <summary>The party menu's formation on the map: the reorder key moves a member between rows.</summary>
public class PartyMenuTests
{
    [Fact]
    public void ReorderKeyTwiceOnOneMemberMovesItToTheOtherRow()
    {
        GameRun.Boot();
        GameRun.Click("NewRunButton");
        GameRun.Frames(2);
        GameRun.Click("Level0");
        GameRun.Frames(60);
        PartyMember leader = ExpeditionState.Instance.party.PartyMembers[0];
        int row = leader.Position.Row;

        // The run opens on the leader's Jobs page; the menu key closes it and opens the main page.
        Press(KeyBindingManager.GameAction.FieldMenu);
        Press(KeyBindingManager.GameAction.FieldMenu);
        // The cursor rests on the leader's row; the first press marks it, the second on the same row flips it.
        EventSystem.current.SetSelectedGameObject(Object.FindObjectsByType<FieldMenuPartyEntry>(FindObjectsSortMode.None)
            .Single(e => e.gameObject.activeInHierarchy && e.partyMember == leader).gameObject);
        Press(KeyBindingManager.GameAction.ToggleFormation);
        Press(KeyBindingManager.GameAction.ToggleFormation);

        Assert.Equal(row == 1 ? 0 : 1, leader.Position.Row);
    }

    static void Press(KeyBindingManager.GameAction action)
    {
        KeyBindingManager.Instance.InjectPress(action);
        GameRun.Frames(30);
    }
}
