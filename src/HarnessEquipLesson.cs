using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Map;

/// <summary>
/// The first-time-wearing-gear tip. It fires from where the equip first happens - after a
/// fight on the map or from the chest - so each test goes through one of those and checks the tip
/// that follows. The first case stops in the middle of the lesson to drive the menu itself - the
/// buttons locked, the Equip page, the slot panel - and finishes by putting the piece on, which
/// closes the lesson and brings the second tip, then checks it stays done.
/// </summary>
public static class HarnessEquipLesson
{
    /// <summary>
    /// The formation every fight in these tests enters; its item list is swapped to control exactly
    /// what the fight drops.
    /// </summary>
    const string Formation = "one_soldier";

    /// <summary>
    /// The main-menu pages the lesson should grey out; Equip and Exit are left out because both
    /// must stay usable while the lesson holds.
    /// </summary>
    static readonly string[] Pages = new[] { "Items", "Status", "Passives", "Actives", "Jobs", "Config" };

    /// <summary>
    /// Starts a run, wins one fight that drops a wearable chest piece, and walks the whole lesson
    /// through to the follow-up tip and beyond.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Forcing tips on and marking every other tip as seen leaves only the equip and equip_done
        // tips able to appear, so no unrelated tip gets in the way.
        TutorialTips.ForceEnabled = true;
        TutorialTips.MarkSeenForTests(TutorialTips.AllIds.Except(new[] { "equip", "equip_done" }).ToList());
        // Declared outside the try so the finally block can put the formation's authored loot back
        // even when the run fails partway.
        FormationJson formation = null;
        List<string> authoredLoot = null;
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, "equip-lesson");
            if (!ctx.Passed) yield break;

            // Lesson edits this JSON in place, so the original item list reference is saved here
            // first.
            formation = GameDatabase.Instance.GetFormation(Formation).Json;
            authoredLoot = formation.items;
            yield return Lesson(ctx, formation);
        }
        finally
        {
            // The edit lives in the shared database entry and would carry into later tests. If the
            // run never started, formation is still null and there is nothing to restore.
            if (formation != null) formation.items = authoredLoot;
            // Null hands the on/off decision back to the normal setting rather than forcing tips
            // off.
            TutorialTips.ForceEnabled = null;
        }
    }

    /// <summary>
    /// Drives the fight-drop case. Each early yield break follows a failed check that the later
    /// steps depend on.
    /// </summary>
    static IEnumerator Lesson(HarnessContext ctx, FormationJson formation)
    {
        var state = ExpeditionState.Instance;
        var starter = state.party.PartyMembers[0];
        // Takes the first candidate the starter doesn't already wear and can equip. For example,
        // if the starter already wears iron_plate, travelers_mantle is taken when CanWear allows
        // it.
        var gearId = new[] { "chest:iron_plate", "chest:travelers_mantle", "chest:runeweave_vest",
                             "chest:breathweaver_robe" }.FirstOrDefault(id => id != starter.Chest && CanWear(starter, id));
        // Without such a piece, the drop could not be put on, so the test stops here.
        if (!ctx.Check(gearId != null, $"a chest piece {starter.Name} can wear")) yield break;
        // The cast holds because CanWear returned true only for ids that resolve to EquipmentJson.
        var gearName = ((EquipmentJson)GameDatabase.Instance.Get(gearId)).displayName;
        ctx.Log($"the fight drops {gearName} ({gearId}) for {starter.Name} ({starter.currentJob?.GetHeader()?.displayName})");

        // With this one-item list, the next fight drops exactly the chosen piece.
        formation.items = new List<string> { gearId };
        yield return WinOnce(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => TutorialTips.CurrentTipId == "equip", 10f, "the equip tip comes up on the map");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);
        // Null text becomes empty so Contains can run and the check fails with the text shown.
        var tipText = TutorialTipPopup.CurrentText ?? "";
        ctx.Check(tipText.Contains(gearName), "it names the piece", tipText);
        yield return ctx.Screenshot("equip_tip_p1");

        // The first Confirm turns the tip to its second page.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.4f);
        tipText = TutorialTipPopup.CurrentText ?? "";
        // Page 2 must carry both the starter's name and the literal "[Tab]" key label.
        ctx.Check(tipText.Contains(starter.Name) && tipText.Contains("[Tab]"), "page 2 names the wearer and the menu key", tipText);
        ctx.Check(TutorialTipPopup.ArrowCount > 0, "page 2's arrow finds the menu button", $"{TutorialTipPopup.ArrowCount} arrows");
        yield return ctx.Screenshot("equip_tip_p2");

        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // The second Confirm dismisses the tip, and the lesson's locks and arrows are checked
        // after that.
        yield return ctx.WaitUntil(() => !TutorialTips.IsShowing, 3f, "GOT IT closes the tip");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        var tracker = MapPlayerTracker.Instance;
        ctx.Check(EquipLesson.Locks, "the lesson holds the run");
        ctx.Check(LessonGuide.ArrowCount > 0 && LessonGuide.CurrentTarget == "field_menu_button",
                  "an arrow points at the menu button", $"{LessonGuide.ArrowCount} on {LessonGuide.CurrentTarget}");
        yield return ctx.Screenshot("equip_lesson_map");

        // Finds a node the map would normally accept, so the refusal below comes from the lesson
        // and not from map layout.
        var node = MapView.Instance.MapNodes.FirstOrDefault(n => n != null && n.Node != null && Reachable(tracker, n));
        if (!ctx.Check(node != null, "the map has a node the party could step onto")) yield break;
        // The path length is recorded because a successful move would add an entry to it.
        var pathBefore = tracker.mapManager.CurrentMap.path.Count;
        ctx.Check(!tracker.CanSelectNode(node), "no node can be picked");
        HarnessFlows.ClickMapNode(node);
        yield return ctx.Wait(0.5f);
        // Any one of a longer path, a locked tracker or a live battle would mean the click moved
        // the party.
        ctx.Check(tracker.mapManager.CurrentMap.path.Count == pathBefore && !tracker.Locked && BattleController.Instance == null,
                  "a click on a node goes nowhere");

        CursorModeService.RequestKeyboardMode(true);
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "the menu key opens the party menu");
        if (!ctx.Passed) yield break;
        // The longer wait lets the menu finish opening before button states and colours are read.
        yield return ctx.Wait(0.8f);
        var menu = FieldMenu.Instance;
        // The detail string lists every button's interactable flag, so a failure shows which one
        // was wrong.
        ctx.Check(Pages.All(n => !HarnessFlows.MainButton(menu, n).GetComponent<Selectable>().interactable)
                  && HarnessFlows.MainButton(menu, "Equip").GetComponent<Selectable>().interactable
                  && HarnessFlows.MainButton(menu, "Exit").GetComponent<Selectable>().interactable,
                  "every page but EQUIP is greyed, Main Menu still works",
                  string.Join(", ", Pages.Concat(new[] { "Equip", "Exit" }).Select(n => $"{n}:{HarnessFlows.MainButton(menu, n)?.GetComponent<Selectable>()?.interactable}")));
        ctx.Check(HarnessFlows.HoverName() == "Equip", "the cursor waits on EQUIP", HarnessFlows.HoverName());
        // The Equip label's colour is the reference for a live label; each greyed page must differ
        // from it.
        var liveLabel = HarnessFlows.MainButton(menu, "Equip").GetComponentInChildren<TMP_Text>(true).color;
        ctx.Check(Pages.All(n => HarnessFlows.MainButton(menu, n).GetComponentInChildren<TMP_Text>(true).color != liveLabel),
                  "the greyed pages read grey", $"{HarnessFlows.MainButton(menu, "Status").GetComponentInChildren<TMP_Text>(true).color} vs {liveLabel}");
        ctx.Check(LessonGuide.ArrowCount > 0 && (LessonGuide.CurrentTarget?.StartsWith("menu_equip") ?? false),
                  "an arrow points at EQUIP", $"{LessonGuide.ArrowCount} on {LessonGuide.CurrentTarget}");
        yield return ctx.Screenshot("equip_lesson_menu");

        // While the lesson holds, neither Cancel nor the menu key may close the menu; each is
        // pressed in turn and the menu is checked to be still open.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.5f);
        ctx.Check(HarnessFlows.FieldMenuOpen(), "Cancel doesn't close it");
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.Wait(0.5f);
        ctx.Check(HarnessFlows.FieldMenuOpen(), "nor does the menu key");

        // A click on a greyed page must leave the menu in its Main state.
        HarnessFlows.Click(HarnessFlows.MainButton(menu, "Status"));
        yield return ctx.Wait(0.5f);
        ctx.Check(menu.currentState == FieldMenu.FieldMenuState.Main, "a greyed page doesn't open", menu.currentState.ToString());

        // Clicking the starter's card from Main is another way in; under the lesson, it must lead
        // to the Equip page and no other.
        HarnessFlows.Click(menu.partyList.GetEntries().FirstOrDefault(e => e != null && e.partyMember == starter).gameObject);
        yield return ctx.WaitUntil(() => menu.currentState != FieldMenu.FieldMenuState.Main, 3f, "the starter's card opens a page");
        ctx.Check(menu.currentState == FieldMenu.FieldMenuState.Equipment, "and it's the Equip page", menu.currentState.ToString());
        yield return ctx.WaitUntil(() => !menu.IsAnimating, 3f, "the Equip page slides in");

        // Stepping back out and re-entering through the EQUIP button shows the lesson keeps its
        // hold after its page is left.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Main, 3f, "Cancel steps back to the main screen");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        HarnessFlows.Click(HarnessFlows.MainButton(menu, "Equip"));
        yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Equipment, 3f, "EQUIP opens the Equip page");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);

        // The Equip page must open on the starter, who is the one meant to wear the piece.
        ctx.Check(menu.GetSelectedEntry()?.partyMember == starter, "on the starter", menu.GetSelectedEntry()?.partyMember?.Name);
        var panel = EquipmentPanel.Instance;
        // The arrow must target a lesson slot, and the lesson's slot lookup must resolve to the
        // panel's chest display itself.
        ctx.Check(LessonGuide.ArrowCount > 0 && (LessonGuide.CurrentTarget?.StartsWith("equip_lesson_slot") ?? false) && EquipLesson.SlotDisplay() == panel.chestDisplay,
                  "an arrow points at the chest slot", $"{LessonGuide.ArrowCount} on {LessonGuide.CurrentTarget}");
        yield return ctx.Screenshot("equip_lesson_slot");

        HarnessFlows.Click(panel.chestDisplay.gameObject);
        // The wait needs both the lesson's row for the piece to exist and the panel's slot scope
        // to be chest.
        yield return ctx.WaitUntil(() => EquipLesson.ItemRow() != null && panel.SelectedSlotScope == "chest", 3f, "the chest slot lists the piece");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.4f);
        ctx.Check(LessonGuide.ArrowCount > 0 && (LessonGuide.CurrentTarget?.StartsWith("equip_lesson_item") ?? false),
                  "the arrow moves to the piece's row", $"{LessonGuide.ArrowCount} on {LessonGuide.CurrentTarget}");
        yield return ctx.Screenshot("equip_lesson_item");

        // Choosing the row equips the piece, and that single action is what ends the lesson.
        HarnessFlows.Click(EquipLesson.ItemRow().gameObject);
        yield return ctx.Wait(0.2f);
        ctx.Check(starter.Chest == gearId, $"{starter.Name} wears it", starter.Chest);
        // Only 0.2 seconds after the click, the lock and every arrow must already be gone.
        ctx.Check(!EquipLesson.Locks && LessonGuide.ArrowCount == 0,
                  "the lesson lets go, its arrows gone", $"{LessonGuide.ArrowCount} on {LessonGuide.CurrentTarget}");
        // Besides being clickable again, each page label must no longer have the fixed grey colour
        // used for greyed pages.
        ctx.Check(Pages.All(n => HarnessFlows.MainButton(menu, n).GetComponent<Selectable>().interactable)
                  && Pages.All(n => HarnessFlows.MainButton(menu, n).GetComponentInChildren<TMP_Text>(true).color != new Color(0.45f, 0.45f, 0.45f, 1f)),
                  "the pages come back, no longer grey",
                  string.Join(", ", Pages.Concat(new[] { "Equip", "Exit" }).Select(n => $"{n}:{HarnessFlows.MainButton(menu, n)?.GetComponent<Selectable>()?.interactable}")));

        // The follow-up tip comes only after the piece is worn, and it must name both the wearer
        // and the piece.
        yield return ctx.WaitUntil(() => TutorialTips.CurrentTipId == "equip_done", 5f, "the follow-up tip comes up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);
        tipText = TutorialTipPopup.CurrentText ?? "";
        ctx.Check(tipText.Contains(starter.Name) && tipText.Contains(gearName), "it names the wearer and the piece", tipText);
        yield return ctx.Screenshot("equip_done_tip");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => !TutorialTips.IsShowing, 3f, "GOT IT closes it");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.4f);

        // Up to six Cancel presses back out of any nested pages. The loop stops as soon as the
        // menu is closed.
        for (var i = 0; i < 6 && HarnessFlows.FieldMenuOpen(); i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.5f);
        }
        ctx.Check(!HarnessFlows.FieldMenuOpen(), "now the menu closes");
        // The node that was refused earlier must now be selectable.
        ctx.Check(tracker.CanSelectNode(node), "and the map moves again");

        // A different wearable piece if one exists, else the same id again; either way it makes a
        // second drop.
        var other = new[] { "chest:iron_plate", "chest:travelers_mantle", "chest:runeweave_vest",
                            "chest:breathweaver_robe" }.FirstOrDefault(id => id != gearId && CanWear(starter, id)) ?? gearId;
        formation.items = new List<string> { other };
        yield return WinOnce(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(2f);
        // After a second win, no tip may be showing or queued, and the lesson must not be holding
        // the run.
        ctx.Check(!TutorialTips.IsShowing && !TutorialTips.HasPending && !EquipLesson.Locks,
                  "a second piece won brings no lesson", TutorialTips.CurrentTipId ?? "no tip");
    }

    /// <summary>One fight from the map and back to a click-ready map: claim the victory screen, spend
    /// any level-up points at once, and confirm through the rest of the rewards.</summary>
    static IEnumerator WinOnce(HarnessContext ctx)
    {
        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        // The victory screen may take a while to come up after the fight, hence the 30-second
        // limit.
        yield return ctx.WaitUntil(() => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
                                   30f, "the rewards come up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        // The battle's own field menu runs the victory flow. It is captured once and rechecked on
        // each pass.
        var menu = BattleController.Instance != null ? BattleController.Instance.fieldMenu : null;
        // Each pass waits a second, then either clears a level-up panel or presses Confirm. The
        // loop ends when the battle or its victory flow is gone, with 24 passes as the ceiling.
        for (var i = 0; i < 24; i++)
        {
            yield return ctx.Wait(1f);
            if (BattleController.Instance == null || menu == null || !menu.isActiveAndEnabled || !menu.IsVictoryFlowActive) break;
            if (menu.IsLevelUpPanelActive)
            {
                // The selected member's unspent points are zeroed before the menu is told all
                // stats are in, so no points need placing by hand.
                var female = menu.GetSelectedEntry()?.partyMember;
                if (female != null) female.UnspentStatPoints = 0;
                menu.OnAllStatsPutIn();
            }
            else yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        }
        // Returns only once the battle is gone, the map is ready and the tracker is unlocked, so
        // the caller can click nodes at once.
        yield return ctx.WaitUntil(() => BattleController.Instance == null && HarnessFlows.MapReady()
                                         && !MapPlayerTracker.Instance.Locked, 30f, "back on the map");
    }

    /// <summary>
    /// The chest half of the beat: open a chest on the run, take it, and see that the tip names the
    /// gear that came out of it.
    /// </summary>
    public static IEnumerator ChestScenario(HarnessContext ctx)
    {
        // Uses the same tip setup as Scenario, but the formation is not touched, so only the flag
        // needs resetting afterwards.
        TutorialTips.ForceEnabled = true;
        TutorialTips.MarkSeenForTests(TutorialTips.AllIds.Except(new[] { "equip", "equip_done" }).ToList());
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, "equip-chest");
            if (!ctx.Passed) yield break;

            var state = ExpeditionState.Instance;
            var starter = state.party.PartyMembers[0];
            // A snapshot of counts per item id, so items gained from the chest can be found by
            // difference.
            var inventoryBefore = state.Inventory.GetAll().ToDictionary(s => s.itemId, s => s.count);

            var tracker = MapPlayerTracker.Instance;
            // The tracker stays locked while the event shows, and the event's close callback
            // unlocks it.
            tracker.Locked = true;
            EventScreenController.Show("treasure_chest", () => tracker.Locked = false);
            yield return ctx.WaitUntil(() => EventScreenController.Instance != null && EventScreenController.Instance.IsTakingInput,
                                       10f, "the chest opens");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.6f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            // After the first Confirm, the screen takes input again once the contents are shown.
            yield return ctx.WaitUntil(() => EventScreenController.Instance.IsTakingInput, 10f, "the chest's contents show");
            yield return ctx.Wait(0.4f);
            yield return ctx.Screenshot("chest_contents");
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.WaitUntil(() => !EventScreenController.Instance.gameObject.activeInHierarchy, 10f, "the chest closes");
            if (!ctx.Passed) yield break;

            // Keeps ids whose count rose, where an id absent before counts as 0. For example, 1
            // before and 2 after qualifies. The first such id that is equipment is chosen.
            var gearId = state.Inventory.GetAll()
                .Where(s => s.count > (inventoryBefore.TryGetValue(s.itemId, out var c) ? c : 0))
                .Select(s => s.itemId)
                .FirstOrDefault(id => GameDatabase.Instance.Get(id) is EquipmentJson);
            if (!ctx.Check(gearId != null, "the chest gave a piece of gear")) yield break;
            var gearName = ((EquipmentJson)GameDatabase.Instance.Get(gearId)).displayName;
            // Unlike the fight case, the test can't choose this drop, so wearability is checked
            // here instead of arranged.
            if (!ctx.Check(CanWear(starter, gearId), $"{starter.Name} can wear the chest's {gearName} ({gearId})")) yield break;

            // As with the fight, the tip is expected back on the map once the chest has closed.
            yield return ctx.WaitUntil(() => TutorialTips.CurrentTipId == "equip", 10f, "the equip tip comes up on the map");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.5f);
            var tipText = TutorialTipPopup.CurrentText ?? "";
            ctx.Check(tipText.Contains(gearName), "it names the chest's piece", tipText);
            yield return ctx.Screenshot("equip_tip_chest");
        }
        finally
        {
            TutorialTips.ForceEnabled = null;
        }
    }

    static bool Reachable(MapPlayerTracker tracker, MapNode node)
    {
        var path = tracker.mapManager.CurrentMap.path;
        // With no steps taken yet, only nodes in the first row (y == 0) count as reachable.
        if (path.Count == 0) return node.Node.point.y == 0;
        var last = tracker.mapManager.CurrentMap.GetNode(path[path.Count - 1]);
        // Otherwise the node's point must be among the outgoing points of the last node on the
        // path.
        return last != null && last.outgoing.Any(p => p.Equals(node.Node.point));
    }

    /// <summary>Whether the member can wear the piece, off the database alone: the job's rule,
    /// then the passive hooks.</summary>
    static bool CanWear(PartyMember member, string id)
    {
        // An unknown or non-equipment id gives false, which also keeps the callers' casts to
        // EquipmentJson sound.
        var equipment = GameDatabase.Instance.Get(id) as EquipmentJson;
        if (equipment == null) return false;
        var job = member.currentJob?.GetHeader();
        // The job's verdict is passed to the passive hooks, which give the final answer. A member
        // with no job passes true.
        return LuaPassiveHooks.CanEquip(member, equipment, job == null || job.CanEquip(equipment));
    }
}
