/*
 * Drives the game through coroutine scenarios that press keys, click, wait and check results on a
 * HarnessContext. Each scenario starts a new run with the shared Seed and yields to HarnessFlows
 * steps. After a step it returns at once if ctx.Passed is false, so later checks never run on a
 * half-built scene. The scenarios check a Feet boost shown at the start of a fight, walk the
 * battle cursor, log the command menu's layout, and click through the field menu. Small predicates
 * read FieldMenu state for the WaitUntil conditions and the checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static partial class HarnessScenarios {
    /// <summary>
    /// Gives party slot 1 a Feet of 3 and every other member 9, grants coiled_spring, and opens the
    /// first fight. It expects one FEET combat number, already visible at the first player turn,
    /// and only the slow member's final Feet doubled (a start of 3 should read "+3 FEET" and end at
    /// 6).
    /// </summary>
    public static IEnumerator FeetSpeedBoostShowsChange(HarnessContext ctx) {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // Set on the shared settings instance before the fight opens; nothing in this scenario
        // sets it back.
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        var state = ExpeditionState.Instance;
        // The party is replaced before Feet is set, so the stats below land on the members the
        // battle builds its units from.
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4);
        PartyMember slow = state.party.PartyMembers[1];
        // Exactly one member gets 3 and the rest 9, so the slow member is the only lowest, which
        // the check against battle-start values later confirms.
        foreach (var member in state.party.PartyMembers)
            member.SetBaseStat("feet", member == slow ? 3 : 9);
        ctx.Check(state.AddKeyItem("coiled_spring"), "coiled_spring is granted");
        if (!ctx.Passed) yield break;

        // The container is private, so it is read by reflection. The FieldInfo is looked up once
        // and handed to each CollectFeetTexts call.
        var containerField = typeof(CombatNumberManager).GetField(
            "combatNumbersContainer", BindingFlags.NonPublic | BindingFlags.Instance);
        // seenGroups holds instance IDs of number groups already read, so a group is counted once.
        // allBeforeFirstTurn starts true and is ANDed with each FEET group's visibility.
        var seenGroups = new HashSet<int>();
        var feetTexts = new List<string>();
        var allBeforeFirstTurn = true;

        yield return HarnessFlows.SelectFirstBattleNode(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => BattleView.Instance != null
            && GameObject.Find("FeetSpeedBoostText(Clone)") != null,
            60f, "the fight opens");
        if (!ctx.Passed) yield break;
        yield return ctx.Screenshot("feet_text");
        yield return ctx.WaitUntil(() => BattleController.Instance != null
            && BattleController.Instance.currentUnit != null, 60f, "fight starts");
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        // Collected at the first player turn. A FEET group still inactive here has not been shown
        // yet and turns allBeforeFirstTurn false.
        CollectFeetTexts(containerField, seenGroups, feetTexts, ref allBeforeFirstTurn);
        if (!ctx.Passed) yield break;

        var players = BattleController.Instance.playerUnits.Cast<BattleUnit>().ToList();
        // Matched by reference to the PartyMember picked above, not by name.
        var unit = players.FirstOrDefault(u => u.PartyMemberBase == slow);
        if (!ctx.Check(unit != null, "the slow member is in the fight")) yield break;

        var start = unit.GetBattleStartStat("feet");
        ctx.Log("feet texts: " + string.Join(", ", feetTexts));
        ctx.Log(string.Join(", ", players.Select(u =>
            $"{u.UnitName} {u.GetBattleStartStat("feet")} -> {u.GetFinalStat("feet")}")));
        // Uses >= so a tie still passes; it proves no unit started below the slow one.
        ctx.Check(players.All(u => u.GetBattleStartStat("feet") >= start),
            $"{unit.UnitName} has the lowest Feet ({start})");

        ctx.Check(feetTexts.Count == 1, "one FEET text shows",
            string.Join(", ", feetTexts));
        // The expected text rounds the start value: 3.0 gives "+3 FEET". The label prints the
        // unrounded float.
        ctx.Check(feetTexts.FirstOrDefault() == $"+{Mathf.RoundToInt(start)} FEET",
            $"it reads +{start} FEET", feetTexts.FirstOrDefault());
        ctx.Check(allBeforeFirstTurn, "it shows before the fight is in progress");

        // Stats are floats, so equality goes through Mathf.Approximately, both for the doubled
        // value and for the unchanged ones below.
        ctx.Check(Mathf.Approximately(unit.GetFinalStat("feet"), start * 2f),
            $"{unit.UnitName}'s Feet doubles", $"{start} -> {unit.GetFinalStat("feet")}");
        ctx.Check(players.Where(u => u != unit)
                .All(u => Mathf.Approximately(u.GetFinalStat("feet"), u.GetBattleStartStat("feet"))),
            "nobody else's Feet moves");

        yield return ctx.Screenshot("first_turn");
    }

    // Walks the battle cursor in all four directions from every command.
    //
    // Failure being guarded: hidden command buttons still took part in geometric focus
    // selection but drew neither the framed panel nor the white cover. Left from a
    // command then jumped to a target even though nothing on screen is selected, and
    // screenshots showed no command as selected.
    public static IEnumerator HiddenCommandsAreNeverSelected(
        HarnessContext ctx) {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;

        var nav = BattleCursorNavigator.Instance;
        var menu = BattleView.Instance.CommandMenuRoot.GetComponent<CommandMenu>();
        var directions = new[] { KeyBindingManager.GameAction.NavigateUp,
                                 KeyBindingManager.GameAction.NavigateDown,
                                 KeyBindingManager.GameAction.NavigateLeft,
                                 KeyBindingManager.GameAction.NavigateRight };
        var offenders = new List<string>();

        // Focus is reset to the command before every press, so each direction is tried from that
        // command and not from wherever the last press left the cursor. A press that lands on
        // nothing, or on an object inactive in the hierarchy, is recorded as an offender.
        foreach (var element in new[] { "attack", "ability", "item", "defend", "row" }) {
            var visited = new List<string>();
            foreach (var dir in directions) {
                menu.FocusCommandButton(element);
                yield return ctx.Wait(0.15f);
                yield return ctx.Press(dir);
                yield return ctx.Wait(0.1f);
                // The cast yields null when nothing is hovered or the hover is not a
                // MonoBehaviour, and both count as offenders.
                var shown = nav.CurrentHover as MonoBehaviour;
                visited.Add(dir.ToString().Replace("Navigate", "") + "->"
                    + HarnessScenarios.Describe(shown));
                if (shown == null || !shown.gameObject.activeInHierarchy)
                    offenders.Add($"{element} {dir}");
                // ROW is left out of the Left check; from every other command, Left must land on a
                // unit view.
                if (dir == KeyBindingManager.GameAction.NavigateLeft && element != "row")
                    ctx.Check(shown is IBattleUnitView, $"Left from {element} reaches a unit",
                        HarnessScenarios.Describe(shown));
            }
            ctx.Log(element + ": " + string.Join(", ", visited));
        }

        ctx.Check(offenders.Count == 0, "no direction lands on a hidden command",
            string.Join("; ", offenders));

        // And the direction still works: with the list closed, Left from a command
        // crosses to the enemy.
        menu.FocusCommandButton("attack");
        yield return ctx.Wait(0.15f);
        // The trail starts at the focused command. Up to six Left presses follow, stopping once an
        // enemy's view is hovered; passing over a player unit does not stop the loop.
        var trail = new List<string> { HarnessScenarios.Describe(nav.CurrentHover as MonoBehaviour) };
        BattleUnit onEnemy = null;
        for (var i = 0; i < 6 && onEnemy == null; i++) {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft);
            yield return ctx.Wait(0.15f);
            trail.Add(HarnessScenarios.Describe(nav.CurrentHover as MonoBehaviour));
            if (nav.CurrentHover is IBattleUnitView view && view.Unit != null && view.Unit.IsEnemy)
                onEnemy = view.Unit;
        }
        ctx.Log("Left from ATTACK: " + string.Join(" > ", trail));
        if (!ctx.Check(onEnemy != null, "pressing Left from ATTACK reaches an enemy",
            trail.Last())) yield break;
        ctx.Check(BattleUnitHover.Current == onEnemy, "the enemy shows as hovered",
            BattleUnitHover.Current?.UnitName ?? "none");
        // No target selection is open, so the enemy was reached by moving the cursor and not by
        // choosing an action.
        ctx.Check(!BattleController.Instance.IsTargetSelecting,
            "no action was picked to get there");
        yield return ctx.Screenshot("enemy_hovered");

        // Back again: from there, Right returns to the commands.
        trail = new List<string> { HarnessScenarios.Describe(nav.CurrentHover as MonoBehaviour) };
        // Up to six Right presses, stopping at the first CommandButton; the check after the loop
        // tells whether one was reached.
        for (var i = 0; i < 6; i++) {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
            yield return ctx.Wait(0.15f);
            trail.Add(HarnessScenarios.Describe(nav.CurrentHover as MonoBehaviour));
            if (nav.CurrentHover is CommandButton) break;
        }
        ctx.Log("Right back: " + string.Join(" > ", trail));
        ctx.Check(nav.CurrentHover is CommandButton,
            "pressing Right returns to the commands", trail.Last());

        // Then into the lists those commands open: every direction should walk the
        // entries and leave them alone, since the action list is one line going down.
        var state = ExpeditionState.Instance;
        // One of each item goes into the inventory, so the item list has entries to walk.
        foreach (var key in new[] { "potion", "ether", "grenade", "molotov" })
            state.Inventory.Add(key, 1);
        foreach (var element in new[] { "ability", "item" }) {
            menu.FocusCommandButton(element);
            yield return ctx.Wait(0.15f);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.WaitUntil(() => BattleView.Instance.IsCommandListMenuShowing,
                5f, $"the {element} list opens");
            if (!ctx.Passed) yield break;
            // The list is built at the open's end and its rows fan in; let that finish
            // so the count and the walk both see the list the player gets.
            yield return ctx.Wait(0.5f);
            // Only active hover targets are counted, so count is the length of the list as drawn.
            var count = nav.HoverTargets.Count(t => t != null && t.gameObject.activeInHierarchy);
            var visited = new List<string> { Describe(nav.CurrentHover as MonoBehaviour) };
            var seen = new HashSet<MonoBehaviour> { nav.CurrentHover as MonoBehaviour };
            // Starts from whether the first hover is a non-unit, and stays true only if every
            // later press also lands on an active non-unit object.
            var onlyEntries = nav.CurrentHover != null && nav.CurrentHover is not IBattleUnitView;
            // The sequence is count Downs, then count Ups, then one Left and one Right: a list of
            // 4 entries gives 10 presses.
            var keys = Enumerable.Repeat(KeyBindingManager.GameAction.NavigateDown, count)
                .Concat(Enumerable.Repeat(KeyBindingManager.GameAction.NavigateUp, count))
                .Concat(new[] {
                    KeyBindingManager.GameAction.NavigateLeft,
                    KeyBindingManager.GameAction.NavigateRight });
            foreach (var key in keys) {
                yield return ctx.Press(key);
                yield return ctx.Wait(0.1f);
                // Each step is logged as the direction's first letter and the hover, for example
                // "D:" or "L:".
                visited.Add($"{key.ToString().Replace("Navigate", "")[0]}:{Describe(nav.CurrentHover as MonoBehaviour)}");
                seen.Add(nav.CurrentHover as MonoBehaviour);
                onlyEntries &= nav.CurrentHover != null
                    && nav.CurrentHover.gameObject.activeInHierarchy
                    && nav.CurrentHover is not IBattleUnitView;
            }
            ctx.Log($"{element} list ({count} entries): " + string.Join(" > ", visited));
            ctx.Check(onlyEntries, $"the cursor stays on the {element} list's entries",
                visited.Last());
            // seen includes the starting hover and may hold null. It equals count only if the walk
            // reached every entry and nothing outside the list.
            ctx.Check(count > 0 && seen.Count == count,
                $"Down and Up walk the whole {element} list",
                $"{seen.Count} of {count} visited");
            // Put the battle back the way it was before opening the next list, or the
            // command cursor reads from a list that is already shut.
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.WaitUntil(() => !BattleView.Instance.IsCommandListMenuShowing,
                5f, $"Cancel closes the {element} list");
            yield return ctx.Wait(0.2f);
        }
    }

    /// <summary>
    /// Makes no checks of its own. After reaching the player's turn it logs the scene description,
    /// the command menu's branch two levels deep, and its rect layout. It also logs the acting
    /// unit's position and HUD anchor and the Lower UI branch five levels deep, then takes a
    /// screenshot.
    /// </summary>
    public static IEnumerator Diag(HarnessContext ctx) {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        ctx.Log(HarnessDiagnostics.Describe());
        // Dump the shape of the command menu and the lower UI so a run log shows where
        // the action list actually is.
        var menuRoot = BattleView.Instance.CommandMenuRoot;
        ctx.Log(HarnessDiagnostics.DescribeBranch(menuRoot, 2));
        // box is null when the root is not a RectTransform; each ?. field then prints empty.
        var box = menuRoot as RectTransform;
        // Both the view and the anchor may be null, in which case the log prints "none".
        var actor = BattleStage.ViewFor(BattleController.Instance.currentUnit);
        var anchor = BattleStage.HudAnchor(BattleController.Instance.currentUnit, BattleAnchor.CommandMenu);
        ctx.Log($"command menu activeSelf {menuRoot.gameObject.activeSelf} parent {menuRoot.parent?.name} "
            + $"anchored {box?.anchoredPosition} anchors {box?.anchorMin}-{box?.anchorMax} pivot {box?.pivot} "
            + $"size {box?.sizeDelta}; WorldUI rect {(menuRoot.parent as RectTransform)?.rect}; "
            + $"actor {(actor != null ? actor.Root.position.ToString() : "none")} anchor {(anchor != null ? anchor.position.ToString() : "none")}");
        ctx.Log(HarnessDiagnostics.DescribeBranch(GameObject.Find("Lower UI")?.transform, 5));
        yield return ctx.Screenshot("diag_battle");
    }

    // Opens Equipment from the EQUIP button and from a member's card, once after the
    // slide and once mid-slide, then Items, and checks the party list each time.
    public static IEnumerator FieldMenuKeepsOneSelectedCard(HarnessContext ctx) {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4);
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f,
            "menu key opens the field menu");
        if (!ctx.Passed) yield break;
        // The panel is opaque by the time its screenshot is treated as final.
        yield return ctx.Wait(0.6f);

        var menu = FieldMenu.Instance;
        var entries = menu.partyList.GetEntries();
        if (!ctx.Check(entries.Count == 4, "the menu lists four members", $"{entries.Count}"))
            yield break;
        if (!ctx.Check(FieldMenuButton(menu, "Equip") != null && FieldMenuButton(menu, "Items") != null,
            "EQUIP and ITEMS buttons found")) yield break;

        // Pass 0 clicks EQUIP for member 1 and waits 0.8s. Pass 1 clicks member 2's card and waits
        // only 0.1s, so Items is opened while the cards are still sliding. Only pass 0 checks the
        // lifted card and takes the equipment screenshot.
        foreach (var (pick, settle, label) in new[] { (0, 0.8f, "after the slide"), (1, 0.1f, "mid-slide") }) {
            HarnessFlows.Click(pick == 0 ? FieldMenuButton(menu, "Equip") : entries[pick].gameObject);
            yield return ctx.WaitUntil(() => FieldMenuShowsEquipment(menu, pick), 3f,
                $"{label}: {(pick == 0 ? "EQUIP" : "member 2's card")} opens member {pick + 1}'s Equipment");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(settle);
            if (pick == 0) {
                // "Alone" means exactly one entry's object is active, and the picked one is
                // raised.
                ctx.Check(IsLifted(entries[pick]) && entries.Count(e => e.gameObject.activeSelf) == 1,
                    "Equipment shows the picked card alone, lifted over the panels",
                    HarnessScenarios.FieldMenuCardsSummary(menu));
                yield return ctx.Screenshot("equipment");
            }

            HarnessFlows.Click(FieldMenuButton(menu, "Items"));
            yield return ctx.WaitUntil(() => FieldMenuShowsItems(menu), 3f,
                label + ": ITEMS opens Items");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.8f);
            // Items must clear the selected entry whichever way Equipment was entered.
            ctx.Check(menu.selectedEntry == null, label + ": Items has no unit picked");
            ctx.Check(FieldMenuListInOrder(menu),
                label + ": the party list is back in order under Items, no card lifted",
                HarnessScenarios.FieldMenuCardsSummary(menu));
            yield return ctx.Screenshot("items_" + (pick == 0 ? "after_slide" : "mid_slide"));

            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.WaitUntil(() => FieldMenuShowsMain(menu), 3f,
                label + ": Cancel returns to the main screen");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.3f);
            ctx.Check(FieldMenuListInOrder(menu), label + ": the main screen shows the whole list",
                HarnessScenarios.FieldMenuCardsSummary(menu));
        }
        yield return ctx.Screenshot("main_again");
    }

    // The field menu's main button by name (Equip, Items, ...), for the mouse to click.
    static GameObject FieldMenuButton(FieldMenu menu, string name) => HarnessFlows.MainButton(menu, name);

    /// <summary>
    /// Compares the selected entry with the entry at index by reference. The list is fetched again
    /// on each call, so it holds while the WaitUntil polls.
    /// </summary>
    static bool FieldMenuShowsEquipment(FieldMenu menu, int index)
        => menu.currentState == FieldMenu.FieldMenuState.Equipment && menu.selectedEntry == menu.partyList.GetEntries()[index];
    static bool FieldMenuShowsItems(FieldMenu menu) => menu.currentState == FieldMenu.FieldMenuState.Items;
    static bool FieldMenuShowsMain(FieldMenu menu) => menu.currentState == FieldMenu.FieldMenuState.Main;
    static bool IsLifted(FieldMenuPartyEntry e) => IsRaised(e);

    // Every card shows, none is lifted, and they stand in party order.
    static bool FieldMenuListInOrder(FieldMenu menu) {
        var entries = menu.partyList.GetEntries();
        // Zip pairs each card with the next: sibling indexes 2,3,5,6 give the pairs (2,3), (3,5),
        // (5,6), all rising, so gaps are allowed and only the order counts. A list of zero or one
        // entry passes the order half.
        return entries.All(e => e.gameObject.activeSelf && !IsRaised(e))
            && entries.Zip(entries.Skip(1), (a, b) => a.transform.GetSiblingIndex() < b.transform.GetSiblingIndex()).All(inOrder => inOrder);
    }

    /// <summary>
    /// Builds strings such as "Name #2 hidden lifted", with one part per card joined by "; ". The
    /// hidden and lifted words appear only when they apply.
    /// </summary>
    internal static string FieldMenuCardsSummary(FieldMenu menu)
        => string.Join("; ", menu.partyList.GetEntries().Select(e => $"{e.partyMember?.Name} #{e.transform.GetSiblingIndex()}"
            + (e.gameObject.activeSelf ? "" : " hidden") + (IsRaised(e) ? " lifted" : "")));

    // The FEET texts among the combat numbers, each group once. A group still hidden when this
    // runs had not appeared yet.
    static void CollectFeetTexts(FieldInfo containerField, HashSet<int> seenGroups, List<string> feetTexts, ref bool allBeforeFirstTurn) {
        // With no manager or no container, it returns without touching the lists, so feetTexts
        // stays empty and the one-text check fails.
        var numbers = UnityEngine.Object.FindAnyObjectByType<CombatNumberManager>();
        var container = numbers != null ? containerField.GetValue(numbers) as Transform : null;
        if (container == null) return;
        for (int i = 0; i < container.childCount; i++) {
            Transform group = container.GetChild(i);
            // Inactive children are included, so groups not yet shown are still read. Their texts
            // are joined with spaces and trimmed.
            string text = string.Join(" ", group.GetComponentsInChildren<TMPro.TMP_Text>(true).Select(t => t.text)).Trim();
            // The FEET test runs first, so other groups never enter seenGroups. Add returns false
            // for an ID already seen, which keeps repeated calls from counting a group twice.
            if (!text.Contains("FEET") || !seenGroups.Add(group.gameObject.GetInstanceID())) continue;
            feetTexts.Add(text);
            allBeforeFirstTurn &= group.gameObject.activeInHierarchy;
        }
    }
}
