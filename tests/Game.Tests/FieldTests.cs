using System.Linq;
using UnityEngine;
using Xunit;
using static GameRun;

/// <summary>
/// The map's stops as a player reaches them in a new run: an event, the store, the recruit camp.
/// </summary>
public class FieldTests
{
    [Fact]
    public void EventChoiceRunsItsLuaAndClosesBackToTheMap()
    {
        StartRun();
        var state = ExpeditionState.Instance;
        int gold = state.Gold;
        bool closed = false;

        EventScreenController.Show("shrine", () => closed = true);
        GameRun.Frames(60);
        var options = Live<EventOptionEntry>();
        Assert.Equal(2, options.Length);
        GameRun.Click(options[0].Button.gameObject);   // "Take 10 gold"
        GameRun.Frames(60);

        Assert.Equal(gold + 10, state.Gold);
        Assert.True(closed);
        Assert.False(EventScreenController.Instance.gameObject.activeSelf);
    }

    [Fact]
    public void HeadlessTheRestSitesChangeJobsWaitsOnTheJobChange()
    {
        StartRun();
        bool closed = false;
        var ev = HeadlessEvent.Open("rest_site", _ => closed = true);
        ev.Choose(ev.Entries.FindIndex(e => e.Label == "Change jobs"));
        Assert.True(GameRun.Until(() => ev.PartyMenu != null));
        Assert.True(ev.PartyMenu.JobSwitch);
        GameRun.Frames(10);
        Assert.False(closed);                          // the event holds while the job change is open
        ev.PartyMenu.Close();
        Assert.True(GameRun.Until(() => closed));
    }

    [Fact]
    public void WithStoryOnTheChestHandsTheNextDocumentToTheArchive()
    {
        StartRun();
        Story.ForceEnabled = true;
        ProfileService.ForceRecordInBatchMode = true;   // as in the plain game: the archive is kept
        try
        {
            var doc = Story.NextDocument(1);
            string found = Story.SeriesInfo(doc.series).found;
            bool closed = false;
            Map.MapPlayerTracker.Instance.Locked = true;   // as the map does while an event is up
            EventScreenController.Show("treasure_chest", () => closed = true);
            GameRun.Frames(60);
            GameRun.Click(Live<EventOptionEntry>().First(o => o.Label.text == "Open it").Button.gameObject);
            // The potion's line, then the document under its series' line; taking it ends the chest.
            Assert.True(GameRun.Until(() =>
            {
                if (Live<TMPro.TMP_Text>().Any(t => t.text.Contains(found))) return true;
                if (EventScreenController.Instance.IsTakingInput)   // past the potion's line
                    KeyBindingManager.Instance.InjectPress(KeyBindingManager.GameAction.Confirm);
                return false;
            }));
            GameRun.Frames(5);                              // let go of Confirm, then take the document
            Assert.True(GameRun.Until(() =>
            {
                if (EventScreenController.Instance.IsTakingInput)
                    KeyBindingManager.Instance.InjectPress(KeyBindingManager.GameAction.Confirm);
                return closed;
            }));

            Assert.True(ProfileService.HasDocument(doc.id));
            Assert.Equal(1, Held("consumable:potion"));
        }
        finally { Story.ForceEnabled = null; ProfileService.ForceRecordInBatchMode = false; }
    }

    [Fact]
    public void ShopRefusesWhatCantBePaidThenBuysSellsAndLeaves()
    {
        StartRun(seed: Seed);   // a drawn seed changes the leader and the stock
        var state = ExpeditionState.Instance;
        bool hidden = false;
        ShopMenu.Instance.Hidden += () => hidden = true;
        ShopMenu.Instance.ShowForPool("act1_shop");
        GameRun.Frames(5);
        // The stock is drawn from the pool's items: the first consumable stocked is bought and sold.
        ShopRow Row(string itemId) => Live<ShopRow>().First(r => r.ItemId == itemId);
        string id = Live<ShopRow>().First(r => r.ItemId.StartsWith("consumable:")).ItemId;
        int price = Row(id).Price;

        GameRun.Click(Row(id).gameObject);
        Assert.Equal(0, Held(id));

        state.AddGold(price + 5);
        GameRun.Click(Row(id).gameObject);
        Assert.Equal(5, state.Gold);
        Assert.Equal(1, Held(id));

        GameRun.Click("SELL");
        GameRun.Frames(2);
        int sellPrice = Row(id).Price;
        GameRun.Click(Row(id).gameObject);
        Assert.Equal(5 + sellPrice, state.Gold);
        Assert.Equal(0, Held(id));
        // The last one gone, selling it again pays nothing.
        ShopMenu.Instance.TrySellItem(id);
        Assert.Equal(5 + sellPrice, state.Gold);

        GameRun.Click("EXIT");
        Assert.True(hidden);
        Assert.False(ShopMenu.Instance.IsShowing);
    }

    [Fact]
    public void HiringAtTheRecruitCampAddsTheMemberAndReturnsToTheMap()
    {
        StartRun();
        var party = ExpeditionState.Instance.party.PartyMembers;

        GameFlowController.Instance.EnterSlayRecruit();
        GameRun.Frames(120);
        Assert.True(ScreenHost.IsFront(GameScreen.Recruit));
        PartyMember offered = Live<RecruitSlayMenu>()[0].CurrentRecruit;
        GameRun.Click("RecruitButton");
        GameRun.Frames(60);

        Assert.Equal(2, party.Count);
        Assert.Equal(offered.Name, party[1].Name);
        Assert.True(ScreenHost.IsFront(GameScreen.Map));
    }

    [Fact]
    public void TheRecruitRoomsRecruitIsTalkedToAndDeclinedThenTakenAndJoinsTheParty()
    {
        StartRun();
        var party = ExpeditionState.Instance.party.PartyMembers;
        Console("loadroom recruit_room");
        Assert.True(GameRun.Until(() => FieldSceneLoader.Instance != null && FieldSceneLoader.Instance.IsReady));
        var recruit = FloorController.Instance.roomObjects.Single(o => o.Header.Id == "recruit");

        // Up from the spawn (6, 5): one step, then the recruit at (6, 7) stands in the way; Confirm talks.
        Input.HeldAxes["Vertical"] = 1;
        GameRun.Frames(60);
        Input.HeldAxes.Clear();
        GameRun.Frames(10);
        Press(KeyBindingManager.GameAction.Confirm, 30);
        Assert.True(RecruitMenuController.Instance.IsShowing);
        string offered = RecruitMenu.Instance.GetComponentsInChildren<TMPro.TMP_Text>().First(t => t.name == "Name").text;

        // Declined, the recruit stays; talked to again and taken, the one offered joins and leaves the room.
        Press(KeyBindingManager.GameAction.Cancel, 30);
        Assert.Single(party);
        Assert.Contains(recruit, FloorController.Instance.roomObjects);
        Press(KeyBindingManager.GameAction.Confirm, 30);
        Press(KeyBindingManager.GameAction.Confirm, 30);
        Assert.Equal(2, party.Count);
        Assert.Equal((offered, (string)recruit.Data["jobId"]), (party[1].Name, party[1].currentJob.jobId));
        Assert.DoesNotContain(recruit, FloorController.Instance.roomObjects);
    }

    [Fact]
    public void ABandFollowingOneThatIsHeldBackStaysOffItsCell()
    {
        StartRun();
        Console("loadroom recruit_room");
        Assert.True(GameRun.Until(() => FieldSceneLoader.Instance != null && FieldSceneLoader.Instance.IsReady));
        var field = FloorController.Instance;
        string formation = GameDatabase.Instance.FormationDb.All.First().Id;

        // West of the spawn (6, 5) on its row: a crate at (4, 5) holds back the band at (3, 5); the
        // band at (2, 5) steps toward it and the one at (1, 5) toward that one, listed first.
        var last = field.SpawnFormation(formation, 1, 5, fieldMovementOverride: "chaser");
        var middle = field.SpawnFormation(formation, 2, 5, fieldMovementOverride: "chaser");
        var front = field.SpawnFormation(formation, 3, 5, fieldMovementOverride: "chaser");
        field.SpawnFieldObject(new FieldObjectSpawnJson { fieldObjectId = "crate", x = 4, y = 5 });
        field.OnPlayerStep(new Vector2Int(6, 5));

        Assert.Equal(new[] { (1, 5), (2, 5), (3, 5) }, new[] { (last.x, last.y), (middle.x, middle.y), (front.x, front.y) });
    }

    static int Held(string id) =>
        ExpeditionState.Instance.Inventory.GetAll().Where(s => s.itemId == id).Sum(s => s.count);
}
