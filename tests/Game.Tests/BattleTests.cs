using System;
using System.Linq;
using UnityEngine;
using Xunit;
using static GameRun;
using Action = KeyBindingManager.GameAction;

public class BattleTests
{
    [Fact]
    public void FirstMapFightIsWonThroughTheScreenAndPaysThePartyItsLootALevelAndASigil()
    {
        StartRun();
        VictoryLootPicker.ForceGate = true;
        BattleController.ExtraDropsForTest = new System.Collections.Generic.List<string> { "consumable:potion", "chest:padded_vest" };
        try
        {
            // As the lead would stand after one earlier slime: level 2 comes at 20 EXP; job level 3 is 5 JP away.
            var hero = ExpeditionState.Instance.party.PartyMembers.First();
            hero.Exp = 10;
            Assert.Equal(2, hero.currentJob.jobLevel);
            // A passive's stat modifier that doesn't ask for silence is shown in the log.
            foreach (var m in ExpeditionState.Instance.party.PartyMembers) m.LearnPassive("raging_momentum");
            EnterFirstFight();
            var party = ExpeditionState.Instance.party.PartyMembers.ToList();
            int gold = ExpeditionState.Instance.Gold;
            var exp = party.Select(m => m.Exp).ToList();
            var jp = party.Select(m => m.currentJob.jobPoints).ToList();

            while (WaitForTurn())
            {
                Command("ATTACK");
                Assert.True(BattleController.Instance.IsTargetSelecting);
                Press(Action.Confirm);
                Until(() => !PlayerTurn);
            }
            // A slime pays 10 EXP, 10 JP and 10 gold; the drop waits in the loot picker.
            Assert.True(Until(() => VictoryLootPicker.Active != null));
            Assert.Contains(BattleLog.Entries, e => e.Kind == BattleLog.Kind.Status && e.Text.Contains(" gets +1 "));
            Assert.Equal(exp.Select(e => e + 10), party.Select(m => m.Exp));
            Assert.Equal(jp.Select(p => p + 10), party.Select(m => m.currentJob.jobPoints));
            Assert.Equal(gold + 10, ExpeditionState.Instance.Gold);
            Assert.Equal((2, 1, 3), (hero.Level, hero.UnspentStatPoints, hero.currentJob.jobLevel));

            var rows = VictoryLootPicker.Active.Rows;
            Assert.True(Until(() => rows.Count == 2));
            GameRun.Click(rows[0].gameObject);  // a row clicked is taken; the other waits for TAKE ALL
            Assert.True(rows[0].Taken && !rows[1].Taken);
            Press(Action.TakeAll);
            Assert.True(rows[1].Taken && ScreenHost.IsFront(GameScreen.Battle));
            Press(Action.Confirm);

            // The job level offers the job's unlearned sigils; the one clicked is learned.
            Assert.True(Until(() => FieldMenu.Instance?.currentState == FieldMenu.FieldMenuState.PickSigil && !FieldMenu.Instance.IsAnimating));
            var pick = Live<SigilEntry>().First(e => e.isActiveAndEnabled);
            bool Learned() => hero.GetAllLearnedPassives().Any(p => p.passiveId == pick.SigilId)
                              || hero.GetAllLearnedActions().Any(a => a.actionId == pick.SigilId);
            Assert.False(Learned());
            GameRun.Click(pick.gameObject);
            Frames(20);
            Assert.True(Learned());

            // The level's stat step opens on the Status page, cursor on a core stat; a point spent raises it.
            Assert.True(Until(() => FieldMenu.Instance.IsLevelUpPanelActive && !FieldMenu.Instance.IsAnimating));
            Assert.Equal(FieldMenu.FieldMenuState.Status, FieldMenu.Instance.currentState);
            var stat = Assert.IsType<CoreStatEntry>(FieldCursorNavigator.Instance.CurrentHover);
            float before = hero.GetBaseStat(stat.BaseStatKey);
            Press(Action.Confirm, 20);
            Assert.Equal((0, before + 1), (hero.UnspentStatPoints, hero.GetBaseStat(stat.BaseStatKey)));
            Assert.False(FieldMenu.Instance.IsLevelUpPanelActive);

            // All points in: the cursor moves to Continue, which takes the run back to the map.
            Assert.IsType<PostVictoryContinueButton>(FieldCursorNavigator.Instance.CurrentHover);
            Press(Action.Confirm, 20);
            Assert.True(Until(() => ScreenHost.IsFront(GameScreen.Map) && BattleController.Instance == null));
            Assert.Equal(before + 1, hero.GetBaseStat(stat.BaseStatKey));
            Assert.Contains(ExpeditionState.Instance.Inventory.GetAll(), s => s.itemId == "consumable:potion" && s.count == 1);
            Assert.Contains(ExpeditionState.Instance.Inventory.GetAll(), s => s.itemId == "chest:padded_vest" && s.count == 1);
        }
        finally { VictoryLootPicker.ForceGate = null; }
    }

    [Fact]
    public void AFightWonAtTheLevelCapShowsItsVictoryWithTheExpBarFull()
    {
        StartRun();
        var core = LuaEnvironment.Instance.CoreScript.Globals.Get("core").Table;
        var next = core.Get("getExpForNextLevel");
        try
        {
            // A curve whose first level is its last: no EXP leads anywhere.
            LuaEnvironment.Instance.CoreScript.DoString("core.getExpForNextLevel = function() return 0 end");
            EnterFirstFight();
            while (WaitForTurn()) Attack();

            Assert.True(Until(() => BattleView.Instance.IsVictoryScreenShowing));
            Frames(180);   // past the bars' fill
            var row = UnityEngine.Object.FindObjectsByType<VictoryPartyEntry>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single();
            Assert.Contains(row.GetComponentsInChildren<TMPro.TMP_Text>(true), t => t.text == "MAX");
        }
        finally { core.Set("getExpForNextLevel", next); }
    }

    [Fact]
    public void RetryFromThePauseMenuRestartsTheFightAsItWasEntered()
    {
        StartRun();
        EnterFirstFight();
        WaitForTurn();
        var first = BattleController.Instance;
        for (int i = 0; i < 3 && first.enemyUnits[0].CurrHP == first.enemyUnits[0].MaxHP; i++) Attack();
        Assert.True(first.enemyUnits[0].CurrHP < first.enemyUnits[0].MaxHP);
        first.playerUnits[0].CurrHP -= 3;   // as a blow taken

        Press(Action.FieldMenu, 10);
        GameRun.Click("RetryButton");
        GameRun.Frames(5);
        GameRun.Click("ConfirmButton");

        Assert.True(Until(() => BattleController.Instance != null && BattleController.Instance != first
                                && BattleController.Instance.battleInProgress));
        var again = BattleController.Instance;
        Assert.Equal(again.enemyUnits[0].MaxHP, again.enemyUnits[0].CurrHP);
        Assert.All(again.playerUnits, p => Assert.Equal(p.MaxHP, p.CurrHP));
    }

    [Fact]
    public void TheFirstMapFightOutlastsTwoAttacksAndItsFoeStrikesBack()
    {
        StartRun();
        EnterFirstFight();
        WaitForTurn();
        Attack();
        Attack();

        Assert.False(BattleOver);
        var foe = BattleController.Instance.enemyUnits[0];
        Assert.Contains(BattleLog.Entries, e => e.Kind == BattleLog.Kind.Action
            && System.Text.RegularExpressions.Regex.Replace(e.Text, "<.*?>", "").StartsWith(foe.UnitName));
    }

    [Fact]
    public void AStrikeLandsOnlyWhenTheCoreHitRuleSaysSoACritMultipliesItsPowerAndMagicEvadeDodgesSpells()
    {
        StartRun(seed: Seed);   // a drawn leader's sigil may add to its strike
        EnterFirstFight();
        WaitForTurn();
        var hero = BattleController.Instance.currentUnit;
        var slime = BattleController.Instance.enemyUnits[0];
        var core = LuaEnvironment.Instance.CoreScript.Globals.Get("core").Table;
        var hit = core.Get("checkPhysicalHit");
        var crit = core.Get("checkCrit");
        try
        {
            LuaEnvironment.Instance.CoreScript.DoString("core.checkPhysicalHit = function() return false end");
            Attack();
            Assert.Equal(slime.MaxHP, slime.CurrHP);

            LuaEnvironment.Instance.CoreScript.DoString(
                "core.checkPhysicalHit = function() return true end core.checkCrit = function() return true end");
            Attack();
            Assert.Equal(slime.MaxHP - (int)(hero.GetFinalStat("mhandattack") * hero.GetFinalStat("critstrength")), slime.CurrHP);

            // A spell rolls against the target's magic evade, a percent: at 100 it never lands.
            slime.AddBattleModifier("magicevade", 100f, StatModifierType.Flat, "test");
            Assert.False(LuaCombatRules.CheckMagicHit(BattleUnitLua.For(hero), BattleUnitLua.For(slime)));
        }
        finally
        {
            core.Set("checkPhysicalHit", hit);
            core.Set("checkCrit", crit);
        }
    }

    [Fact]
    public void SpellbladeFollowsAnAttackWithAHitOfHalfTheAttackAndTheTurnEnds()
    {
        StartRun(seed: Seed);   // a drawn leader may fell the slime before the proc is counted
        foreach (var m in ExpeditionState.Instance.party.PartyMembers) m.LearnPassive("spellblade");
        EnterFirstFight();
        WaitForTurn();
        var hero = BattleController.Instance.currentUnit;
        var slime = BattleController.Instance.enemyUnits[0];
        var core = LuaEnvironment.Instance.CoreScript.Globals.Get("core").Table;
        var hit = core.Get("checkPhysicalHit");
        var crit = core.Get("checkCrit");
        try
        {
            // The proc's hit has no action behind it; it must still land and hand the Attack back.
            LuaEnvironment.Instance.CoreScript.DoString(
                "core.checkPhysicalHit = function() return true end core.checkCrit = function() return false end");
            float attack = hero.GetFinalStat("mhandattack");
            Attack();
            Assert.Equal(slime.MaxHP - (int)attack - (int)(attack * 0.5f), slime.CurrHP);
        }
        finally
        {
            core.Set("checkPhysicalHit", hit);
            core.Set("checkCrit", crit);
        }
    }

    [Fact]
    public void MimicWithNothingToCopyIsGreyedOutAndPickedAnywayEndsTheTurn()
    {
        var errors = new System.Collections.Generic.List<string>();
        StartRun(errors);
        EnterFirstFight();
        WaitForTurn();
        var bc = BattleController.Instance;
        var hero = bc.currentUnit;
        var mimic = hero.GetOrCreateActionInstance("mimic");
        Assert.False(LuaCombatRules.EvaluateCanCast(hero, mimic));

        // As a batch run's random pick takes it, past the menu: the turn passes and the fight goes on.
        bc.BeginActionSelection(mimic);
        Assert.True(Until(() => !PlayerTurn));
        Assert.True(WaitForTurn());
        Assert.Empty(errors);
    }

    // ---- as a player ----

    static void Attack()
    {
        Command("ATTACK");
        Press(Action.Confirm);
        Until(() => !PlayerTurn);
        WaitForTurn();
    }
}
