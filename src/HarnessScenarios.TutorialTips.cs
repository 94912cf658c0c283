/*
 * Drives one seeded run from the title screen through the map, two fights, the shop, inn, chest
 * and recruit nodes, the field menu and Config, checking at each point that the expected tutorial
 * tip comes up, swallows the input meant for the screen beneath it, and pages and closes as it
 * should. Before any of that it checks the tip data against the list of raised ids. The local
 * helpers share two pieces of state with the main flow: `shot`, the ids seen so far, and `forced`,
 * which only changes ShowTip's check labels. Most steps end the scenario early once `ctx.Passed`
 * turns false, because each later step needs the screen the earlier one reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class HarnessScenarios
{
    /// <summary>
    /// Runs as one long coroutine. Its order matters: tips are marked seen as they close, so each
    /// is expected only once until ResetSeen near the end.
    /// </summary>
    public static IEnumerator ProfileTutorialTips(HarnessContext ctx)
    {
        // Set before the title screen loads and never cleared here, so it holds for the whole
        // scenario.
        TutorialTips.ForceEnabled = true;
        // Both equip ids are in `raised` but are never waited on in the live flow. Because they
        // are not in `shot`, the forced pass near the end shows them.
        TutorialTips.MarkSeenForTests(new[] { "equip", "equip_done" });

        // This list serves two purposes: the data checks compare it both ways against the tip
        // file, and the forced pass covers any of its ids that the live flow did not catch.
        string[] raised = { "party", "map", "key_items", "battle", "boss", "elite",
                            "enemy_rules", "statuses", "knocked_out", "abilities", "victory",
                            "sigil_pick", "level_up", "inn", "inn_jobs", "crystal_shard",
                            "treasure", "event", "shop", "recruit", "personality", "rows",
                            "interrupts", "interrupt_done", "diminishing_returns",
                            "party_menu", "formation", "battle_speed",
                            "equip", "equip_done", "big_picture", "autobattle",
                            "job_mastery", "job_mastered", "first_expedition", "final_boss" };
        // An id the game raises but that Get returns null for has no entry in the tip file.
        var missing = raised.Where(id => TutorialTips.Get(id) == null).ToList();
        ctx.Check(missing.Count == 0, "every tip the game raises has text",
            string.Join(", ", missing));
        // This is the reverse check. Together with the one above it requires `raised` and AllIds
        // to hold the same set of ids.
        var unraised = TutorialTips.AllIds.Except(raised).ToList();
        ctx.Check(unraised.Count == 0, "every tip in the file is raised somewhere",
            string.Join(", ", unraised));
        // Every tip needs exactly one arrow entry per page, and each entry must be a known target.
        // For example, a tip with 3 pages and 2 arrows is listed here.
        var badArrows = TutorialTips.AllIds.Where(id =>
        {
            var tip = TutorialTips.Get(id);
            return tip.arrows.Count != tip.pages.Count
                || tip.arrows.Any(a => !TutorialTargets.IsKnown(a));
        }).ToList();
        ctx.Check(badArrows.Count == 0, "every tip names a known arrow target for each page",
            string.Join(", ", badArrows));

        // Filled only by ShowTip and Settle, so it records exactly the tips that actually came up.
        // The check after the second fight and the forced pass both read it.
        var shot = new HashSet<string>();
        bool forced = false;

        yield return ctx.WaitUntil(() => Object.FindAnyObjectByType<StartScreen>() != null, 60,
            "title screen loads");
        if (!ctx.Passed) yield break;

        // Starts a new run from Seed, so the node lookups below run against that run's map.
        RunLauncher.BeginRun(true, Seed);
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 60, "new run reaches the map");
        if (!ctx.Passed) yield break;

        // Requested before the menu checks that read the hovered control by name through
        // HoverName.
        CursorModeService.RequestKeyboardMode(true);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 10,
            "the run opens on the party menu");
        if (!ctx.Passed) yield break;

        // Puts the first hero just short of both thresholds: job points one below level 3, and
        // experience one below the next level. Mathf.Max keeps experience that is already higher.
        // The first victory is then expected to raise the sigil_pick and level_up tips.
        var hero = ExpeditionState.Instance.party.PartyMembers[0];
        hero.LearnActive("wyvern_stab");
        hero.currentJob.jobPoints = LuaLevelingRules.GetJpForLevel(hero, 3) - 1;
        hero.Exp = Mathf.Max(hero.Exp,
            LuaLevelingRules.GetExpForLevel(hero, hero.Level + 1) - 1);
        yield return ShowTip("party", 15);
        if (!ctx.Passed) yield break;

        var menu = FieldMenu.Instance;
        ctx.Check(menu.currentState == FieldMenu.FieldMenuState.Jobs,
            "it sits over the Jobs page", menu.currentState.ToString());
        ctx.Check(TutorialTipPopup.CurrentText.Contains("[Tab]"),
            "{FieldMenu} reads as the menu key", TutorialTipPopup.CurrentText);

        // The menu key is pressed while the tip is up. The field menu must still be open on Jobs
        // with the party tip still current, which shows the key did not reach the menu.
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.Wait(0.3f);
        ctx.Check(HarnessFlows.FieldMenuOpen() && menu.currentState == FieldMenu.FieldMenuState.Jobs
            && TutorialTips.CurrentTipId == "party",
            "the menu key doesn't reach the party menu under the tip");
        // CurrentPage counts from zero, so the detail text adds 1, as in "page 1 of 3".
        ctx.Check(TutorialTipPopup.PageCount == 3 && TutorialTipPopup.CurrentPage == 0,
            "three pages, on the first",
            $"page {TutorialTipPopup.CurrentPage + 1} of {TutorialTipPopup.PageCount}");
        ctx.Check(HarnessFlows.HoverName() == "NextButton", "the cursor starts on NEXT",
            "on " + HarnessFlows.HoverName());

        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        ctx.Check(TutorialTipPopup.CurrentPage == 1, "Confirm turns the page",
            $"page {TutorialTipPopup.CurrentPage + 1}");
        yield return ctx.Screenshot("tip_party_page2");

        // BACK only exists from page 2 on, so the cursor must move left onto it from NEXT.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft);
        ctx.Check(HarnessFlows.HoverName() == "BackButton", "Left reaches BACK",
            "on " + HarnessFlows.HoverName());
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // Going back to page 1 hides BACK, so the cursor is expected to land on NEXT again.
        ctx.Check(TutorialTipPopup.CurrentPage == 0 && HarnessFlows.HoverName() == "NextButton",
            "BACK turns back, and the cursor goes to NEXT as BACK disappears",
            $"page {TutorialTipPopup.CurrentPage + 1}, on {HarnessFlows.HoverName()}");

        yield return CloseTip("party");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        ctx.Check(HarnessFlows.FieldMenuOpen() && menu.currentState == FieldMenu.FieldMenuState.Jobs,
            "closing the tip leaves the party menu where it was", menu.currentState.ToString());

        // Up to 8 Cancels back out of any nested menu pages. The loop stops as soon as the menu is
        // closed, so no extra Cancel lands on the map.
        for (int i = 0; i < 8 && HarnessFlows.FieldMenuOpen(); i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.4f);
        }
        ctx.Check(!HarnessFlows.FieldMenuOpen(), "the party menu closes");

        // Closing the field menu on the map is expected to raise the map tip.
        yield return ShowTip("map", 15);
        if (!ctx.Passed) yield break;

        var tracker = Map.MapPlayerTracker.Instance;
        // Picks the leftmost minor-enemy node on the first row. For nodes at x 2, 0 and 3 it takes
        // x 0. First throws if the row has none.
        var firstMap = Map.MapView.Instance.MapNodes
            .Where(n => n.Node.point.y == 0 && n.Node.nodeType == Map.NodeType.MinorEnemy)
            .OrderBy(n => n.Node.point.x).First();
        // The path length before the click lets the check tell a swallowed click (same count,
        // tracker not locked) from a move.
        int travelled = tracker.mapManager.CurrentMap.path.Count;
        HarnessFlows.ClickMapNode(firstMap);
        yield return ctx.Wait(0.3f);
        ctx.Check(tracker.mapManager.CurrentMap.path.Count == travelled && !tracker.Locked,
            "a click on a node does nothing under the tip");

        yield return CaptureTip("map");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !TutorialTips.IsShowing, 3, "Cancel closes the tip");
        // One second is long enough for a tip that was re-queued to show or be pending, which the
        // check rules out.
        yield return ctx.Wait(1.0f);
        ctx.Check(!TutorialTips.IsShowing && !TutorialTips.HasPending,
            "the map tip doesn't come back", TutorialTips.CurrentTipId ?? "queued");

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        var bc = BattleController.Instance;

        // The battle tip is expected once the player's turn starts. The acting unit is recorded
        // before the tip is paged, so the check after closing can prove those Confirms did not act
        // or move the turn on.
        yield return ShowTip("battle", 15);
        if (!ctx.Passed) yield break;
        var committedUnit = bc.currentUnit;

        yield return CloseTip("battle");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        ctx.Check(!bc.IsTargetSelecting && bc.currentUnit == committedUnit
            && BattleView.Instance.IsCommandMenuShowing,
            "none of those Confirms reached the command menu");

        // Absorbs any further tip that comes up at the start of the fight, recording and closing
        // it so it cannot cover the command menu.
        yield return Settle(1.0f);
        var commandMenu = BattleView.Instance.CommandMenuRoot.GetComponent<CommandMenu>();
        commandMenu.FocusCommandButton("ability");
        yield return ctx.Wait(0.15f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => BattleView.Instance.IsCommandListMenuShowing, 5,
            "the ability list opens");
        if (!ctx.Passed) yield break;
        yield return ShowTip("abilities", 15);
        if (!ctx.Passed) yield break;
        yield return CaptureTip("abilities");
        // The first Cancel must only close the tip. The ability list still being open afterwards
        // shows the press stopped at the tip, and a second Cancel is needed to close the list.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !TutorialTips.IsShowing, 3, "Cancel closes the tip");
        yield return ctx.Wait(0.3f);
        ctx.Check(BattleView.Instance.IsCommandListMenuShowing,
            "the Cancel that closed the tip left the ability list open");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !BattleView.Instance.IsCommandListMenuShowing, 5,
            "Cancel closes the ability list");
        if (!ctx.Passed) yield break;

        // Each party turn, every living enemy but the first is killed, and the first is left at 1
        // HP with no barrier, so a single Attack should end the fight. For example, with 3 alive,
        // two are killed and the third is set to 1 HP. The loop allows up to 8 turns.
        for (int t = 1; t <= 8 && !BattleOutcome(); t++)
        {
            yield return ctx.WaitUntil(() => BattleOutcome() || HarnessFlows.IsPlayerTurn(), 120,
                $"party turn {t} (or the fight ends)");
            if (!ctx.Passed) yield break;
            yield return Settle(0.6f);
            // The fight may have ended, or the turn moved on, while Settle was closing tips. In
            // that case no attack is attempted this pass.
            if (BattleOutcome() || !HarnessFlows.IsPlayerTurn()) continue;

            var alive = bc.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle).ToList();
            foreach (var extra in alive.Skip(1))
                bc.KillUnit(extra);
            if (alive.Count > 0) { alive[0].CurrHP = 1; alive[0].barrier = 0; }

            commandMenu.FocusCommandButton("attack");
            yield return ctx.Wait(0.15f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5,
                "Attack asks for a target");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.2f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        }
        yield return ctx.WaitUntil(() => BattleView.Instance.IsVictoryScreenShowing, 30,
            "the rewards screen comes up");
        if (!ctx.Passed) yield break;

        yield return ShowTip("victory", 15);
        if (!ctx.Passed) yield break;
        // The victory flow is held on this reference because the checks below read its state after
        // the tip closes.
        var battleMenu = bc.fieldMenu;

        yield return CloseTip("victory");
        yield return ctx.Wait(0.4f);
        // Passes if the rewards screen is still up and the level-up flow has not started. That
        // flow being either inactive or not running counts as not started.
        ctx.Check(BattleView.Instance.IsVictoryScreenShowing
            && (!battleMenu.isActiveAndEnabled || !battleMenu.IsVictoryFlowActive),
            "the press that closed the tip didn't leave the rewards screen");

        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => battleMenu.isActiveAndEnabled
            && battleMenu.IsVictoryFlowActive, 15, "the level-up screens come up");
        if (!ctx.Passed) yield break;
        yield return ShowTip("sigil_pick", 15);
        if (!ctx.Passed) yield break;
        yield return CloseTip("sigil_pick");
        yield return ctx.Wait(0.4f);
        ctx.Check(battleMenu.currentState == FieldMenu.FieldMenuState.PickSigil,
            "the sigil pick waits under the tip", battleMenu.currentState.ToString());
        // Only after the tip is closed does Confirm pick a sigil. The next sign of progress is the
        // level_up tip becoming current.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => TutorialTips.CurrentTipId == "level_up", 5,
            "Confirm then picks a sigil");
        yield return ShowTip("level_up", 15);
        if (!ctx.Passed) yield break;
        // One Confirm turns to the second page, so the screenshot shows it. CloseTip then pages
        // through whatever is left.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Screenshot("tip_level_up_stats");
        yield return CloseTip("level_up");
        yield return ctx.Wait(0.4f);
        ctx.Check(battleMenu.currentState == FieldMenu.FieldMenuState.Status,
            "the stat screen waits under the tip", battleMenu.currentState.ToString());
        yield return ctx.Screenshot("level_up_after_tip");

        // Confirms through the rest of the rewards, up to 12 presses, until the map is ready and
        // no BattleController remains.
        for (int i = 0; i < 12 && (!HarnessFlows.MapReady() || BattleController.Instance != null); i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.6f);
        }
        yield return ctx.WaitUntil(() => HarnessFlows.MapReady() && !Map.MapPlayerTracker.Instance.Locked, 30,
            "back on the map");
        if (!ctx.Passed) yield break;

        // The tracker is read again after the fight instead of reusing the reference taken before
        // it.
        tracker = Map.MapPlayerTracker.Instance;
        yield return ctx.Wait(1.0f);
        // The map tip was seen before the fight, so coming back must not raise it again.
        ctx.Check(!TutorialTips.IsShowing && !TutorialTips.HasPending,
            "no tip greets the map a second time", TutorialTips.CurrentTipId ?? "queued");

        // A missing node type fails its check, and `ctx.Check` returning false skips that node's
        // block without ending the scenario.
        var store = FirstNodeOfType(Map.NodeType.Store);
        if (ctx.Check(store != null, "the map has a shop"))
        {
            // Opens the shop's screen from the map by re-entering the node at its point.
            tracker.ReenterNode(store.Node.point);
            yield return ShowTip("shop", 15);
            if (!ctx.Passed) yield break;
            // As with the ability list, the first Cancel closes only the tip, and a second one is
            // needed to leave the shop.
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.WaitUntil(() => !TutorialTips.IsShowing, 3, "Cancel closes the tip");
            yield return ctx.Wait(0.3f);
            ctx.Check(ShopShowing(),
                "the Cancel that closed the tip left the shop open");
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.WaitUntil(() => !ShopShowing() && HarnessFlows.MapReady(), 5, "Cancel leaves the shop");
            if (!ctx.Passed) yield break;
        }

        var inn = FirstNodeOfType(Map.NodeType.RestSite);
        if (ctx.Check(inn != null, "the map has an inn"))
        {
            tracker.ReenterNode(inn.Node.point);
            yield return ShowTip("inn", 15);
            if (!ctx.Passed) yield break;
            // MP is recorded before the three inn tips are paged with Confirm. If it is unchanged
            // afterwards, none of those presses chose to rest.
            float mpBeforeRest = hero.CurrMP;
            yield return CloseTip("inn");
            yield return ShowTip("inn_jobs", 15);
            if (!ctx.Passed) yield break;
            yield return CloseTip("inn_jobs");
            yield return ShowTip("crystal_shard", 15);
            if (!ctx.Passed) yield break;
            yield return CloseTip("crystal_shard");
            yield return ctx.Wait(0.4f);
            ctx.Check(EventScreenController.Instance.IsTakingInput
                && Mathf.Approximately(hero.CurrMP, mpBeforeRest),
                "the inn's options wait under the tip (no rest taken)");

            // Moves the cursor to the last option first, so the Confirms that follow move on
            // instead of resting.
            yield return LeaveNodeScreen(true);
            if (!ctx.Passed) yield break;
        }

        var chest = FirstNodeOfType(Map.NodeType.Treasure);
        if (ctx.Check(chest != null, "the map has a chest"))
        {
            tracker.ReenterNode(chest.Node.point);
            yield return ShowTip("treasure", 15);
            if (!ctx.Passed) yield break;
            yield return CloseTip("treasure");
            // Passes false, so no cursor move is made and the Confirms take the chest's contents
            // on the way out.
            yield return LeaveNodeScreen(false);
            if (!ctx.Passed) yield break;
        }

        var recruitNode = FirstNodeOfType(Map.NodeType.Recruit);
        if (ctx.Check(recruitNode != null, "the map has a recruit node"))
        {
            // The party size is recorded so the checks can tell whether the presses that closed
            // the tip recruited anyone.
            int size = ExpeditionState.Instance.party.PartyMembers.Count;
            tracker.ReenterNode(recruitNode.Node.point);
            yield return HarnessFlows.PassRecruitCamp(ctx);
            yield return ShowTip("recruit", 30);
            if (!ctx.Passed) yield break;
            yield return CloseTip("recruit");
            yield return ctx.Wait(0.4f);
            ctx.Check(ExpeditionState.Instance.party.PartyMembers.Count == size,
                "nobody was recruited under the tip");

            // Confirm recruits once the tip is gone. The wait needs both the map back and the
            // party one larger.
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.WaitUntil(() => HarnessFlows.MapReady()
                && ExpeditionState.Instance.party.PartyMembers.Count == size + 1, 30,
                "Confirm then recruits, and the map returns");
            if (!ctx.Passed) yield break;

            tracker = Map.MapPlayerTracker.Instance;
            yield return ctx.Wait(0.5f);
            // The same recruit node is entered a second time to raise the personality tip. Its
            // wait expects the party to stay at size + 1.
            tracker.ReenterNode(recruitNode.Node.point);
            yield return HarnessFlows.PassRecruitCamp(ctx);
            yield return ShowTip("personality", 30);
            if (!ctx.Passed) yield break;
            yield return CloseTip("personality");
            yield return ctx.Wait(0.4f);
            ctx.Check(ExpeditionState.Instance.party.PartyMembers.Count == size + 1,
                "nobody was recruited under the personality tip");

            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.WaitUntil(() => HarnessFlows.MapReady()
                && ExpeditionState.Instance.party.PartyMembers.Count == size + 1, 30,
                "Confirm recruits again, and the map returns");
            if (!ctx.Passed) yield break;

            tracker = Map.MapPlayerTracker.Instance;
        }

        // A second fight, built from the named formation. The controller and command menu are
        // fetched again for it.
        yield return HarnessFlows.EnterFormation(ctx, "soldier_butterfly_bunny");
        if (!ctx.Passed) yield break;
        bc = BattleController.Instance;
        commandMenu = BattleView.Instance.CommandMenuRoot.GetComponent<CommandMenu>();
        for (int t = 1; t <= 4; t++)
        {
            yield return ctx.WaitUntil(HarnessFlows.IsPlayerTurn, 120,
                $"second fight, party turn {t}");
            if (!ctx.Passed) yield break;
            yield return Settle(1.2f);
            if (t == 1)
            {
                // On the first turn only, a 2-turn Stun is applied to the first living enemy
                // through the controller's own coroutine. Its callback sets `landed`, which the
                // wait below polls.
                var stunned = bc.enemyUnits.First(e => e.IsAlive() && !e.IsRemovedFromBattle);
                var stun = new StatusInstance(GameDatabase.Instance.GetStatus("stun"))
                {
                    RemainingTurns = 2,
                };
                bool landed = false;
                bc.StartCoroutine(bc.ApplyStatusesToUnits(
                    new() { (stunned, stun, false) },
                    response => landed = response.Success));
                yield return ctx.WaitUntil(() => landed, 5, "a Stun lands on an enemy");
                if (!ctx.Passed) yield break;
            }

            var acting = bc.currentUnit;
            // Each of the four turns only Defends, so the fight runs on while Settle, at the top
            // of each turn, catches the tips this fight raises.
            commandMenu.FocusCommandButton("defend");
            yield return ctx.Wait(0.15f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.WaitUntil(() => BattleDecided()
                || bc.currentUnit != acting, 10, "Defend ends the turn", false);
        }
        // Reads `shot`, so a tip counts whether ShowTip or Settle caught it.
        foreach (string expected in new[] { "rows", "diminishing_returns" })
        {
            ctx.Check(shot.Contains(expected), $"the '{expected}' tip came up in the second fight",
                string.Join(", ", shot));
        }

        // Ends the second fight the same way as the first: kill all but one enemy, leave that one
        // at 1 HP, then Attack.
        for (int t = 1; t <= 8 && !BattleDecided(); t++)
        {
            yield return ctx.WaitUntil(() => BattleDecided() || HarnessFlows.IsPlayerTurn(), 120,
                $"finishing the second fight, turn {t}");
            if (!ctx.Passed) yield break;
            yield return Settle(0.6f);
            if (BattleDecided() || !HarnessFlows.IsPlayerTurn()) continue;

            var alive = bc.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle).ToList();
            foreach (var extra in alive.Skip(1))
                bc.KillUnit(extra);
            if (alive.Count > 0) { alive[0].CurrHP = 1; alive[0].barrier = 0; }

            commandMenu.FocusCommandButton("attack");
            yield return ctx.Wait(0.15f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5, "Attack asks for a target");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.2f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        }
        yield return ctx.WaitUntil(() => BattleView.Instance.IsVictoryScreenShowing, 30,
            "the second fight's rewards come up");
        if (!ctx.Passed) yield break;

        // Up to 16 Confirms through the second fight's rewards, with a Settle before each press so
        // a tip raised along the way is recorded and closed instead of taking the press.
        for (int i = 0; i < 16 && (!HarnessFlows.MapReady() || BattleController.Instance != null); i++)
        {
            yield return Settle(0.3f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.6f);
        }
        yield return ctx.WaitUntil(() => HarnessFlows.MapReady() && !Map.MapPlayerTracker.Instance.Locked, 30,
            "back on the map again");
        if (!ctx.Passed) yield break;
        tracker = Map.MapPlayerTracker.Instance;
        yield return ctx.Wait(0.8f);

        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5, "menu key opens the field menu");
        if (!ctx.Passed) yield break;
        // The field menu, opened from the map, raises party_menu and then formation, one after the
        // other. The menu must still be on its main screen under them.
        yield return ShowTip("party_menu", 15);
        if (!ctx.Passed) yield break;
        yield return CloseTip("party_menu");
        yield return ShowTip("formation", 15);
        if (!ctx.Passed) yield break;
        yield return CloseTip("formation");
        yield return ctx.Wait(0.4f);
        ctx.Check(HarnessFlows.FieldMenuOpen()
            && FieldMenu.Instance.currentState == FieldMenu.FieldMenuState.Main,
            "the party menu waits on its main screen under the tips");

        // Config is reached by moving down to it. The check after it looks up objects by name to
        // confirm that neither tip control exists on that screen.
        yield return HarnessFlows.Activate(ctx, "Config", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.8f);
        ctx.Check(GameObject.Find("TutorialTips") == null && GameObject.Find("ResetTips") == null,
            "the Config screen has no Tutorial Tips switch or Reset Tips");
        // The cursor is expected to start on Audio, so two Downs should land on Graphics.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        ctx.Check(HarnessFlows.HoverName() == "Graphics",
            "Down twice from Audio reaches Graphics", "on " + HarnessFlows.HoverName());
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("config_rows");
        for (int i = 0; i < 8 && HarnessFlows.FieldMenuOpen(); i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.4f);
        }

        // After the reset the map tip is not marked seen, and it is expected to come back by
        // itself once the menu has closed on the map.
        TutorialTips.ResetSeen();
        ctx.Check(!TutorialTips.HasSeen("map"), "a reset forgets every tip");
        yield return ctx.WaitUntil(() => TutorialTips.CurrentTipId == "map", 10,
            "after a reset the map tip comes back");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);
        ctx.Check(GameObject.Find("TurnOffButton") == null, "the tip has no TURN OFF TIPS button");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !TutorialTips.IsShowing, 3, "Cancel closes the tip");

        forced = true;
        // Covers each raised id not yet in `shot`. Each tip is forced with a short 5 timeout and
        // closed with Cancel. With `forced` set, ShowTip labels these checks as forced shows.
        foreach (string id in raised.Where(id => shot.All(s => s != id)))
        {
            TutorialTips.ForceShow(id);
            yield return ShowTip(id, 5);
            if (!ctx.Passed) yield break;
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.WaitUntil(() => !TutorialTips.IsShowing, 3,
                $"Cancel closes '{id}'");
            yield return ctx.Wait(0.3f);
        }
        forced = false;

        // The final step. It only waits for the event tip on the ? node and leaves that tip open.
        var mystery = FirstNodeOfType(Map.NodeType.Mystery);
        if (ctx.Check(mystery != null, "the map has a ? node"))
        {
            tracker.ReenterNode(mystery.Node.point);
            yield return ShowTip("event", 20);
        }

        // The tip comes up within the time given, and counts as shown.
        IEnumerator ShowTip(string id, float timeout)
        {
            // The wait needs both conditions, so another tip showing in the meantime does not
            // count as this one.
            yield return ctx.WaitUntil(() => TutorialTips.IsShowing && TutorialTips.CurrentTipId == id, timeout,
                forced ? $"'{id}' shows when forced" : $"the '{id}' tip comes up");
            if (!ctx.Passed) yield break;
            // Added only after the wait passed, so an id that timed out is never counted as shown.
            shot.Add(id);
            // Past the popup's entrance.
            yield return ctx.Wait(0.4f);
        }

        IEnumerator CaptureTip(string id)
        {
            // The screenshot is named after the id, for example "tip_map".
            yield return ctx.Screenshot("tip_" + id);
        }

        // NEXT through its pages with Confirm: the last page's Confirm closes it.
        IEnumerator CloseTip(string id)
        {
            // The screenshot is taken before any page is turned, so it always shows the first
            // page.
            yield return CaptureTip(id);
            // One Confirm per page, with at most 8 presses. The loop stops early if this tip
            // closes or another tip replaces it. A 3-page tip takes 3 presses.
            for (int page = 0; page < 8 && TutorialTips.IsShowing && TutorialTips.CurrentTipId == id; page++)
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            // The check also passes when a different tip is now current, since only this id must
            // be gone.
            ctx.Check(!(TutorialTips.IsShowing && TutorialTips.CurrentTipId == id), $"Confirm pages through '{id}' and closes it");
        }

        // Waits the time out, taking any tip that comes up meanwhile as shown and closing it.
        IEnumerator Settle(float seconds)
        {
            // Uses real time, so the deadline does not depend on the game's time scale. Closing a
            // tip inside the loop can run past the deadline, because the time is only checked
            // again afterwards.
            float until = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < until)
            {
                // The pattern match also requires a non-null id before it is recorded.
                if (TutorialTips.IsShowing && TutorialTips.CurrentTipId is string id)
                {
                    shot.Add(id);
                    yield return ctx.Wait(0.4f);
                    yield return CloseTip(id);
                }
                // Advances one frame per pass while no tip is up.
                yield return null;
            }
        }

        // Out of a node's screen and back on the map with Confirm: at the inn the cursor is first
        // moved up (it wraps) to the last row, moving on without resting; a chest's Confirm takes
        // what it holds.
        IEnumerator LeaveNodeScreen(bool moveOn)
        {
            var screen = EventScreenController.Instance;
            // Presses Up until the selection is on the last entry, at most 8 times. For 3 entries
            // with the cursor on the first, one Up wraps it to the third.
            for (int i = 0; moveOn && i < 8 && screen.SelectedIndex != screen.PackEntries.Count - 1; i++)
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp);
            // Up to 10 Confirms, stopping once the map is ready and the tracker is unlocked.
            for (int i = 0; i < 10 && !(HarnessFlows.MapReady() && !Map.MapPlayerTracker.Instance.Locked); i++)
            {
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                yield return ctx.Wait(0.6f);
            }
            yield return ctx.WaitUntil(() => HarnessFlows.MapReady() && !Map.MapPlayerTracker.Instance.Locked, 20,
                "back on the map from the node");
            // Updates the outer method's `tracker`, which the later node visits use.
            tracker = Map.MapPlayerTracker.Instance;
        }
    }

    // The fight is over: won, lost, or on its rewards screen.
    static bool BattleOutcome() => HarnessFlows.BattleOver() || BattleView.Instance.IsVictoryScreenShowing;
    /// <summary>
    /// Gives the same result as BattleOutcome. The second fight's loops use this name.
    /// </summary>
    static bool BattleDecided() => BattleOutcome();

    /// <summary>
    /// Used by every node visit above. A null result makes that node's check fail and skips its
    /// block.
    /// </summary>
    static Map.MapNode FirstNodeOfType(Map.NodeType type) => FirstMapNode(type);
}
