using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static GameRun;

/// <summary>
/// The party menu as a player uses it in a run: the formation key, a job change (refused on the
/// map, allowed at a rest site and the inn), a rename, a potion used on the Items page, the tip the menu raises, the equip lesson it hosts
/// with the gear put on and taken off, and the
/// battle's interrupt lesson.
/// </summary>
public class PartyMenuTests
{
    [Fact]
    public void ReorderKeyTwiceOnOneMemberMovesItToTheOtherRow()
    {
        StartRun();
        PartyMember leader = ExpeditionState.Instance.party.PartyMembers[0];
        int row = leader.Position.Row;

        Press(KeyBindingManager.GameAction.FieldMenu, 30);
        // The cursor rests on the leader's row; the first press marks it, the second on the same row flips it.
        EventSystem.current.SetSelectedGameObject(Live<FieldMenuPartyEntry>().Single(e => e.partyMember == leader).gameObject);
        Press(KeyBindingManager.GameAction.ToggleFormation, 30);
        Press(KeyBindingManager.GameAction.ToggleFormation, 30);

        Assert.Equal(row == 1 ? 0 : 1, leader.Position.Row);
    }

    [Fact]
    public void AJobIsChangedOnTheJobsPageOnlyAtARestSiteOrTheInn()
    {
        StartRun();
        PartyMember leader = ExpeditionState.Instance.party.PartyMembers[0];
        string first = leader.currentJob.jobId;
        string other = first == "warrior" ? "guardian" : "warrior";
        leader.UnlockJob(other);

        PickJob(other);             // on the map: the inn-only notice, no change
        Assert.Equal(first, leader.currentJob.jobId);
        Press(KeyBindingManager.GameAction.FieldMenu, 30);

        // The rest site's Change jobs opens the Jobs page for the change.
        EventScreenController.Show("rest_site", () => { });
        Frames(60);
        Click(Live<EventOptionEntry>().Single(o => o.Label.text == "Change jobs").Button.gameObject);
        Assert.True(Until(() => FieldMenu.Instance?.IsJobSwitchSession == true
                                && FieldMenu.Instance.currentState == FieldMenu.FieldMenuState.Jobs));
        Frames(30);
        Click(Live<JobEntry>().Single(e => e.Job?.jobId == other).gameObject);
        Frames(10);
        Assert.Equal(other, leader.currentJob.jobId);
        Press(KeyBindingManager.GameAction.Cancel, 30);
        Assert.False(FieldMenu.Instance?.IsJobSwitchSession == true);

        GameFlowController.Instance.EnterInnRoom();
        Assert.True(Until(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Field"));
        Frames(30);
        PickJob(first);
        Assert.Equal(first, leader.currentJob.jobId);
    }

    [Fact]
    public void ANameTypedOnTheMembersNameLandsOnTheMember()
    {
        StartRun();
        PartyMember leader = ExpeditionState.Instance.party.PartyMembers[0];
        Press(KeyBindingManager.GameAction.FieldMenu, 30);
        Click("Status");
        Frames(30);

        Click(FieldMenu.Instance.NameButton.gameObject);
        Frames(5);
        // The window takes one press a frame: rub the old name out, type the new one, DONE.
        var presses = Enumerable.Repeat(NameEntryWindow.BackButton, NameEntryWindow.CurrentText.Length)
            .Concat("Bo".Select(NameEntryWindow.CellFor)).Append(NameEntryWindow.DoneButton);
        foreach (GameObject key in presses.ToList()) { Click(key); Frames(1); }

        Assert.False(NameEntryWindow.IsOpen);
        Assert.Equal("Bo", leader.Name);
    }

    [Fact]
    public void APotionPickedOnTheItemsPageHealsTheMemberPickedAndLeavesTheBag()
    {
        StartRun();
        PartyMember leader = ExpeditionState.Instance.party.PartyMembers[0];
        ExpeditionState.Instance.Inventory.Add("consumable:potion", 1);
        leader.CurrHP = 1;

        Press(KeyBindingManager.GameAction.FieldMenu, 30);
        Click("Items");
        Frames(30);
        Click(Live<ConsumableListEntry>().Single(e => e.ItemSlot.itemId == "consumable:potion").gameObject);
        Frames(5);
        Click(Live<ConsumablePartyEntry>().Single(e => e.Member == leader).gameObject);
        Frames(30);

        Assert.Equal(11, leader.CurrHP);
        Assert.Equal(0, ExpeditionState.Instance.Inventory.GetAll().Where(s => s.itemId == "consumable:potion").Sum(s => s.count));
    }

    [Fact]
    public void ADoubleClickOnTheMemberPickedUsesOnePotion()
    {
        StartRun();
        PartyMember leader = ExpeditionState.Instance.party.PartyMembers[0];
        ExpeditionState.Instance.Inventory.Add("consumable:potion", 2);
        leader.CurrHP = 1;

        Press(KeyBindingManager.GameAction.FieldMenu, 30);
        Click("Items");
        Frames(30);
        Click(Live<ConsumableListEntry>().Single(e => e.ItemSlot.itemId == "consumable:potion").gameObject);
        Frames(5);
        GameObject member = Live<ConsumablePartyEntry>().Single(e => e.Member == leader).gameObject;
        Click(member);
        Click(member);
        Frames(30);

        Assert.Equal(11, leader.CurrHP);
        Assert.Equal(1, ExpeditionState.Instance.Inventory.GetAll().Where(s => s.itemId == "consumable:potion").Sum(s => s.count));
    }

    [Fact]
    public void ThePartyMenuTipShowsOnTheMainPageOnceAndIsClosedByThePlayer()
    {
        // Tips on, and the profile kept, as in the plain game.
        TutorialTips.ForceEnabled = true;
        ProfileService.ForceRecordInBatchMode = true;
        try
        {
            Boot();
            NewRun();
            // The run opens the party menu on the leader's Jobs page: the party tip comes first.
            Assert.True(Until(() => TutorialTips.CurrentTipId == "party"));
            for (int page = 0; page < 3; page++) { Click("NextButton"); Frames(10); }   // its pages, then GOT IT
            Frames(30);
            Press(KeyBindingManager.GameAction.FieldMenu, 30);      // closed
            Press(KeyBindingManager.GameAction.FieldMenu, 30);      // the main page
            Assert.True(Until(() => TutorialTips.CurrentTipId == "party_menu", 120));
            Press(KeyBindingManager.GameAction.Cancel, 30);         // puts the tip away
            Assert.False(TutorialTips.IsShowing);
            Assert.True(FieldMenu.Instance.gameObject.activeInHierarchy);
            Assert.True(ProfileService.HasSeenTutorialTip("party_menu"));

            Press(KeyBindingManager.GameAction.FieldMenu, 30);
            Press(KeyBindingManager.GameAction.FieldMenu, 30);
            Assert.False(Until(() => TutorialTips.IsShowing, 120));
        }
        finally
        {
            TutorialTips.ResetSeen();
            TutorialTips.ForceEnabled = null;
            ProfileService.ForceRecordInBatchMode = false;
        }
    }

    [Fact]
    public void TheEquipLessonHoldsTheMenuOpenUntilTheBoughtGearIsWornAndTheGearComesOffAgain() => InARunWithTips(() =>
    {
        PartyMember leader = ExpeditionState.Instance.party.PartyMembers[0];
        float maxHp = leader.GetFinalStat("maxhp");
        ExpeditionState.Instance.AddGold(10);
        ShopMenu.Instance.ShowForPool("act1_shop");
        Frames(2);
        Click("Row chest:padded_vest");
        Click("EXIT");

        // Gear someone can wear is in the bag: the lesson's tip, then its guide points at the menu.
        Dismiss("equip");
        Assert.Equal("field_menu_button", LessonGuide.CurrentTarget);
        Press(KeyBindingManager.GameAction.FieldMenu, 30);
        Dismiss("party_menu");
        Press(KeyBindingManager.GameAction.FieldMenu, 30);     // held open while the lesson runs
        Assert.True(FieldMenu.Instance.gameObject.activeInHierarchy);
        Click("Equip");
        Frames(30);
        Click(EquipmentPanel.Instance.chestDisplay.gameObject);
        Frames(30);
        Click(Live<UnequippedEquipmentEntry>().Single(e => e.Equipment?.GetScopedId() == "chest:padded_vest").gameObject);
        Frames(30);

        Assert.Equal("chest:padded_vest", leader.Chest);
        Assert.Equal((0, maxHp + 5), (Held("chest:padded_vest"), leader.GetFinalStat("maxhp")));
        Assert.True(ProfileService.HasSeenTutorialTip("equip"));
        Assert.Null(LessonGuide.CurrentTarget);
        Dismiss("equip_done");

        // The slot's Remove puts the vest back in the bag.
        Click(EquipmentPanel.Instance.chestDisplay.gameObject);
        Frames(30);
        Click(Live<UnequippedEquipmentEntry>().Single().gameObject);
        Frames(30);
        Assert.Null(leader.Chest);
        Assert.Equal((1, maxHp), (Held("chest:padded_vest"), leader.GetFinalStat("maxhp")));
    });

    [Fact]
    public void TheInterruptLessonPointsAtAbilityBashAndTheCasterAndEndsWhenTheChargeIsBrokenOff() => InARunWithTips(() =>
    {
        ExpeditionState.Instance.party.PartyMembers[0].LearnActive("bash");   // as a sigil pick teaches it
        Assert.True(Map.MapPlayerTracker.EnterBattle("hexer"));
        Assert.True(Until(() => BattleController.Instance != null && BattleController.Instance.battleInProgress));
        var bc = BattleController.Instance;
        BattleUnit hexer = bc.enemyUnits.Single();

        // Other tips are put away and party turns pass on DEF until a party turn finds the Fireball charging.
        for (int i = 0; i < 40 && TutorialTips.CurrentTipId != "interrupts"; i++)
        {
            Frames(30);
            if (TutorialTips.IsShowing && TutorialTips.CurrentTipId != "interrupts") Press(KeyBindingManager.GameAction.Cancel, 30);
            else if (PlayerTurn && !TutorialTips.HasPending && !InterruptLesson.IsCastingSpell(hexer))
            {
                BattleView.Instance.CommandMenuRoot.GetComponent<CommandMenu>().FocusCommandButton("defend");
                Press(KeyBindingManager.GameAction.Confirm, 10);
            }
        }
        Assert.True(InterruptLesson.IsCastingSpell(hexer) && bc.currentUnit is BattlePlayer);
        Dismiss("interrupts");

        // Its close starts the lesson: the guide points at ABILITY, the Bash row, then the caster.
        Frames(30);
        Assert.Equal("command_ability@left", LessonGuide.CurrentTarget);
        Press(KeyBindingManager.GameAction.Confirm, 30);
        Assert.Equal("interrupt_rows@left", LessonGuide.CurrentTarget);     // the list's own tip waits
        Press(KeyBindingManager.GameAction.Confirm, 30);
        Assert.Equal("spell_casters@up", LessonGuide.CurrentTarget);
        Press(KeyBindingManager.GameAction.Confirm);

        // Bash breaks the charge off: the lesson lets go, counted done, and its follow-up tip comes.
        Assert.True(Until(() => !InterruptLesson.Active, 600));
        Assert.Null(hexer.PendingCharge);
        Assert.Null(LessonGuide.CurrentTarget);
        Assert.True(ProfileService.HasSeenTutorialTip("interrupts"));
        Dismiss("interrupt_done");
    });

    static bool PlayerTurn => BattleController.Instance is { isTakingTurn: true, currentUnit: BattlePlayer }
                              && BattleView.Instance.IsCommandMenuShowing;

    /// Tips on and the profile kept, as in the plain game; a new run past its first two tips, then the body.
    static void InARunWithTips(System.Action body)
    {
        TutorialTips.ForceEnabled = true;
        ProfileService.ForceRecordInBatchMode = true;
        try
        {
            Boot();
            NewRun();
            Dismiss("party");
            Press(KeyBindingManager.GameAction.FieldMenu, 30);
            Dismiss("map");
            body();
        }
        finally
        {
            TutorialTips.ResetSeen();
            TutorialTips.ForceEnabled = null;
            ProfileService.ForceRecordInBatchMode = false;
        }
    }

    /// Waits for the tip and puts it away with Cancel.
    static void Dismiss(string tipId)
    {
        Assert.True(Until(() => TutorialTips.CurrentTipId == tipId, 600), "tip " + tipId + " (showing " + TutorialTips.CurrentTipId + ")");
        Press(KeyBindingManager.GameAction.Cancel, 30);
        Assert.NotEqual(tipId, TutorialTips.CurrentTipId);   // the next tip may already be up
    }

    /// Opens the party menu, its Jobs page on the leader, and clicks the job's card.
    static void PickJob(string jobId)
    {
        Press(KeyBindingManager.GameAction.FieldMenu, 30);
        Click("Jobs");
        Frames(30);
        Click(Live<JobEntry>().Single(e => e.Job?.jobId == jobId).gameObject);
        Frames(10);
    }

    static int Held(string id) =>
        ExpeditionState.Instance.Inventory.GetAll().Where(s => s.itemId == id).Sum(s => s.count);
}
