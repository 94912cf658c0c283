using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// HUD packs: a pack placed in StreamingAssets/Huds and chosen in Graphics options draws the
/// title from its XML and Lua.
public class UiPackTests : System.IDisposable
{
    const string PackId = "testtitle";
    static string PackDir => Path.Combine(HudPacks.Root, PackId);

    public UiPackTests()
    {
        HudPacks.SetChosen(null);
        Rescan();
    }

    public void Dispose()
    {
        if (Directory.Exists(PackDir)) Directory.Delete(PackDir, true);
        HudPacks.SetChosen(null);
        Rescan();
    }

    /// The packs are read once per process, as at the game's start.
    static void Rescan()
    {
        HudPacks.Reload();
        UiHost.ReloadAll();
    }

    static void WritePack()
    {
        Directory.CreateDirectory(Path.Combine(PackDir, "ui"));
        File.WriteAllText(Path.Combine(PackDir, "hud.json"),
            "{ \"id\": \"" + PackId + "\", \"name\": \"Test Title\", \"screens\": { \"title\": \"ui/title.xml\" } }");
        File.WriteAllText(Path.Combine(PackDir, "ui", "title.xml"), @"<Ui>
  <Script file=""title.lua""/>
  <Screen name=""title"">
    <Frames>
      <Frame name=""PackGreeting""><Layers><Layer><FontString name=""PackGreetingText""/></Layer></Layers></Frame>
      <Button name=""PackNewRun"" text=""NEW RUN"">
        <Size x=""200"" y=""60""/>
        <Scripts><OnClick>PackTitle_NewRun()</OnClick></Scripts>
      </Button>
    </Frames>
    <Scripts><OnLoad>PackTitle_Loaded()</OnLoad></Scripts>
  </Screen>
</Ui>");
        File.WriteAllText(Path.Combine(PackDir, "ui", "title.lua"), @"
function PackTitle_Loaded() PackGreetingText:SetText('from lua') end
function PackTitle_NewRun() Game.Title.NewRun() end
");
    }

    /// From the title: Options, Graphics, Battle HUD stepped (Classic, Smash, then the
    /// installed pack), and back out.
    static void ChoosePackInGraphics()
    {
        GameRun.Boot();
        GameRun.Click("OptionsButton");
        GameRun.Frames(2);
        GameRun.Click("Graphics");
        GameRun.Frames(2);
        for (int i = 0; i < 3 && HudPacks.Chosen != PackId; i++)
        {
            GameRun.Click("BattleHud");
            GameRun.Frames(5);
        }
        for (int i = 0; i < 2; i++)
        {
            KeyBindingManager.Instance.InjectPress(KeyBindingManager.GameAction.Cancel);
            GameRun.Frames(2);
        }
    }

    [Fact]
    public void APackChosenInGraphicsDrawsTheTitleAndItsButtonCallsTheGame()
    {
        WritePack();
        Rescan();
        ChoosePackInGraphics();
        Assert.False(OptionsScreen.IsOpen);

        Assert.Null(GameRun.Find("Slay Map"));
        Assert.Equal("from lua", GameRun.Find("PackGreetingText").GetComponent<TMPro.TextMeshProUGUI>().text);
        GameRun.Click("PackNewRun");
        GameRun.Frames(5);

        Assert.True(NewRunFlow.IsOpen);
    }

    /// The shipped pack's Equip page lists the bag's pieces of the slot's kind; Confirm on one wears it.
    [Fact]
    public void TheShippedPacksEquipPageWearsAPieceOfTheSlotsKindFromTheBag()
    {
        GameRun.StartRun();
        HudPacks.SetChosen("16bit");
        try
        {
            PartyMember leader = ExpeditionState.Instance.party.PartyMembers[0];
            ExpeditionState.Instance.Inventory.Add("relic:lucky_coin", 1);
            Assert.True(UiGame.OpenPage("equip", leader));
            GameRun.Frames(3);
            GameRun.Click(PageButton("slot:relicA"));
            GameRun.Frames(2);
            GameRun.Click(PageButton("cand:relic:lucky_coin"));
            GameRun.Frames(2);

            Assert.Equal("relic:lucky_coin", leader.RelicA);
        }
        finally
        {
            UiGame.ClosePages();
        }
    }

    static GameObject PageButton(string key) =>
        UiGame.PageScreen.Root.GetComponentsInChildren<UiFrame>().First(f => f.Lua.Get("key").CastToString() == key).gameObject;

    /// A shipped pack chosen in Graphics stays in the profile, and the title and the next battle
    /// open in it.
    [Fact]
    public void AShippedPackChosenInGraphicsIsKeptAndTheTitleAndBattleOpenInIt()
    {
        ProfileService.ForceRecordInBatchMode = true;
        try
        {
            GameRun.Boot();
            GameRun.Click("OptionsButton");
            GameRun.Frames(2);
            GameRun.Click("Graphics");
            GameRun.Frames(2);
            for (int i = 0; i < 4 && HudPacks.Chosen != "16bit"; i++)
            {
                GameRun.Click("BattleHud");
                GameRun.Frames(5);
            }
            Assert.Equal("16bit", ProfileService.BattleHudStyle);
            for (int i = 0; i < 2; i++) GameRun.Press(KeyBindingManager.GameAction.Cancel, 3);

            Assert.Equal("16bit", UiScreen.Opened("title")?.Host.PackId);
            GameRun.Click(UiScreen.Opened("title").Root.GetComponentsInChildren<UiFrame>().First(f => f.Text?.text == "NEW RUN").gameObject);
            // The pack's own Ascension picker opens once the databases are up.
            GameRun.Until(() => GameRun.Find("Level0") != null, 600);
            GameRun.Click("Level0");
            GameRun.Until(() => ScreenHost.IsFront(GameScreen.Map), 600);
            GameRun.Frames(30);
            var foe = Map.MapView.Instance.MapNodes.First(n => n.Node.point.y == 0 && n.Node.nodeType == Map.NodeType.MinorEnemy);
            Map.MapPlayerTracker.Instance.SelectNode(foe);
            GameRun.Until(() => BattleView.Instance != null);
            GameRun.Frames(5);

            Assert.Equal("16bit", PackBattleHud.Pack?.Id);
        }
        finally
        {
            HudPacks.SetChosen(null);
            ProfileService.ForceRecordInBatchMode = false;
        }
    }

    /// In a shipped pack the menu key opens the pack's own pause menu over the frozen fight, and
    /// its RESUME, where the cursor starts, lets the fight run on.
    [Fact]
    public void AShippedPacksPauseMenuFreezesTheFightAndResumeLetsItRunOn()
    {
        GameRun.StartRun();
        HudPacks.SetChosen("16bit");
        GameRun.EnterFirstFight();
        GameRun.WaitForTurn();

        GameRun.Press(KeyBindingManager.GameAction.FieldMenu, 10);
        Assert.Equal("pause", UiScreen.Top?.Id);
        Assert.Equal(0f, Time.timeScale);

        GameRun.Press(KeyBindingManager.GameAction.Confirm, 10);
        Assert.Null(UiScreen.Top);
        Assert.True(Time.timeScale > 0f);
    }
}
