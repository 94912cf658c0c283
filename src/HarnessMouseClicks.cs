/*
 * Drives the field menu and the battle as a mouse would and checks what follows. A simulated
 * pointer from CursorModeService places the cursor, while clicks, right clicks and wheel turns are
 * sent through the event system straight to the object under test. Most scenarios start a seeded
 * run, reach the menu or a fight, call MouseMode again after each key press, and release the
 * simulated pointer at the end. The opening-personality scenarios wait for the title screen and
 * begin the run themselves, and the ability-list scenarios share OpenAbilityList to reach the
 * lead's open list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The mouse, clicking and pointing: the field menu's buttons and cards, the battle's commands,
/// units and ability list, and the personality spot on a party card. The pointer is simulated
/// (CursorModeService.SimulatePointer) and clicks go through the event system as the mouse's do.
/// </summary>
public static class HarnessMouseClicks
{
    const string Seed = "harness-seed-1";

    /// <summary>
    /// The menu's private tooltip panel. When the field isn't found this is null, so InfoShown
    /// gives false and InfoText an empty string.
    /// </summary>
    static readonly FieldInfo TooltipPanelField = typeof(FieldMenu).GetField("tooltipPanel", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>
    /// Clicks open the field menu's pages and a member's card; in battle a click on a command
    /// picks it, and a click on an enemy from the command menu attacks it.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return OpenFieldMenu(ctx);
        if (!ctx.Passed) yield break;
        FieldMenu menu = FieldMenu.Instance;
        // Opening the menu took a key press, so mouse mode is requested before the first click.
        yield return MouseMode(ctx);

        // The click goes straight to the ITEMS button, and the menu state is polled for up to 3
        // seconds.
        HarnessFlows.Click(HarnessFlows.MainButton(menu, "Items"));
        yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Items, 3f, "clicking ITEMS opens Items");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("clicked_items");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Main, 3f, "Cancel comes back to the main screen");
        if (!ctx.Passed) yield break;
        // A Cancel key press came just before, so mouse mode is requested again.
        yield return MouseMode(ctx);

        // The first card that exists and is active in the hierarchy.
        var card = menu.partyList.GetEntries().FirstOrDefault(e => e != null && e.gameObject.activeInHierarchy);
        if (!ctx.Check(card != null, "a party card shows")) yield break;
        HarnessFlows.Click(card.gameObject);
        // Passes only once a member page is open with this very card as the selected entry.
        yield return ctx.WaitUntil(() => FieldMenu.IsMemberPage(menu.currentState) && menu.selectedEntry == card, 3f,
            $"clicking {card.partyMember.Name}'s card opens their pages");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("clicked_card");
        // The menu is closed with keys, so the battle starts from the map.
        yield return CloseFieldMenu(ctx);
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        yield return MouseMode(ctx);
        var bc = BattleController.Instance;

        // The ATTACK button is found by commandId among active buttons only.
        var attack = Command("attack");
        if (!ctx.Check(attack != null, "the command menu has ATTACK")) yield break;
        HarnessFlows.Click(attack.gameObject);
        yield return ctx.WaitUntil(() => bc.IsTargetSelecting, 5f, "clicking ATTACK asks for a target");
        if (!ctx.Passed) yield break;
        // Backs out of target selection with a key, leaving the command menu up for the click on a
        // foe.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(HarnessFlows.IsPlayerTurn, 5f, "Cancel goes back to the commands");
        if (!ctx.Passed) yield break;
        yield return MouseMode(ctx);

        // The acting unit is noted so that a passed turn can end the wait below.
        var acting = bc.currentUnit;
        // The foe needs a stage view to receive the click and must stand in the front row.
        var foe = bc.enemyUnits.FirstOrDefault(e => e.IsAlive() && !e.IsRemovedFromBattle
            && BattleStage.ViewFor(e) is MonoBehaviour && !BattleTargeting.IsEnemyBackRow(e, bc.enemyUnits));
        if (!ctx.Check(foe != null, "a foe stands in the front row")) yield break;
        float hp = foe.CurrHP;
        ClickUnit(foe, PointerEventData.InputButton.Left);
        // The wait ends on lost HP, a death or the turn moving on. The check then demands the hit
        // itself, so a turn that passed without damage fails.
        yield return ctx.WaitUntil(() => foe.CurrHP < hp || !foe.IsAlive() || bc.currentUnit != acting, 10f,
            $"clicking {foe.UnitName} attacks it straight from the commands");
        ctx.Check(foe.CurrHP < hp || !foe.IsAlive(), $"{acting.UnitName}'s attack lands on {foe.UnitName}", $"{hp} -> {foe.CurrHP}");
        yield return ctx.Screenshot("clicked_foe");
        // Releases the simulated pointer.
        CursorModeService.SimulatePointer(null);
    }

    /// <summary>A new run opens on the party menu; pointing at the lead's personality shows what it does.</summary>
    public static IEnumerator OpeningPersonalityScenario(HarnessContext ctx) => OpeningPersonality(ctx, false);

    /// <summary>The same on the handheld layout.</summary>
    public static IEnumerator OpeningPersonalityHandheldScenario(HarnessContext ctx) => OpeningPersonality(ctx, true);

    static IEnumerator OpeningPersonality(HarnessContext ctx, bool handheld)
    {
        // Waits up to a minute for the title screen, since these scenarios begin the run
        // themselves.
        yield return ctx.WaitUntil(() => Object.FindAnyObjectByType<StartScreen>() != null, 60f, "title screen loads");
        if (!ctx.Passed) yield break;
        RunLauncher.BeginRun(true, Seed);
        // The settings stand up with the run.
        yield return ctx.WaitUntil(() => MasterSettings.Instance != null, 60f, "the run's settings stand up");
        if (!ctx.Passed) yield break;
        var options = MasterSettings.Instance.gameplayOptions;
        // The layout in force is noted so that the finally block can put it back.
        string layout = options.uiLayout;
        if (handheld) options.uiLayout = "handheld";
        // The finally block runs when the body ends or leaves early through yield break, so the
        // pointer and layout are restored after a failed check too.
        try
        {
            yield return ctx.WaitUntil(HarnessFlows.MapReady, 60f, "new run reaches the map");
            if (!ctx.Passed) yield break;
            yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 10f, "the run opens on the party menu");
            if (!ctx.Passed) yield break;
            // Waits for the menu's slide to finish before the pointer is placed.
            yield return ctx.WaitUntil(() => !FieldMenu.Instance.IsAnimating, 5f, "the menu stops sliding");
            // The cards settle into their rows a moment after the menu.
            yield return ctx.Wait(0.6f);
            yield return MouseMode(ctx);

            var spot = PersonalitySpot(FieldMenu.Instance, ExpeditionState.Instance.party.PartyMembers[0]);
            if (!ctx.Check(spot != null, "the lead's card shows a personality")) yield break;
            // The pointer is put at the centre of the spot's rect, in screen space.
            CursorModeService.SimulatePointer(Center((RectTransform)spot.transform));
            yield return ctx.Frames(3);
            string info = InfoText(FieldMenu.Instance);
            ctx.Check(InfoShown(FieldMenu.Instance) && !string.IsNullOrEmpty(info),
                "pointing at the personality shows what it does", info);
            yield return ctx.Screenshot(handheld ? "opening_personality_handheld" : "opening_personality");

            // A point four pixels in from the bottom-left screen corner, away from the party
            // cards.
            CursorModeService.SimulatePointer(new Vector2(4f, 4f));
            yield return ctx.Frames(3);
            ctx.Check(!InfoShown(FieldMenu.Instance), "pointing away brings the menu's own read-out back", InfoText(FieldMenu.Instance));
        }
        finally
        {
            CursorModeService.SimulatePointer(null);
            options.uiLayout = layout;
        }
    }

    /// <summary>
    /// With the keys, the cursor on a card's personality spot shows what the personality does and
    /// draws the menu's pointer at it; moving off puts the read-out back.
    /// </summary>
    public static IEnumerator PersonalityHoverScenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return OpenFieldMenu(ctx);
        if (!ctx.Passed) yield break;
        FieldMenu menu = FieldMenu.Instance;
        // Keyboard mode: the hover is invoked directly with OnHovered, with no pointer involved.
        CursorModeService.RequestKeyboardMode(true);
        yield return ctx.Frames(2);

        var member = ExpeditionState.Instance.party.PartyMembers[0];
        var spot = PersonalitySpot(menu, member);
        if (!ctx.Check(spot != null, $"{member.Name}'s card shows a personality")) yield break;
        // The expected text is built from the personality's header and a fresh PassiveLua over an
        // instance that carries only its passiveId.
        string expected = LuaJsonOverrides.GetDescription<PassiveJson>(member.Personality.GetHeader(),
            new PassiveLua(new PassiveInstance { passiveId = member.Personality.passiveId }));
        spot.OnHovered();
        // The info box types its text out; the wait ends when it has all been typed.
        yield return ctx.WaitUntil(() => StripTags(InfoText(menu)).Contains(StripTags(expected).Trim()), 3f, required: false);
        // Rich-text tags are stripped from both sides and the expected text is trimmed, because
        // the panel text is TMP markup joined from several labels and trimmed.
        ctx.Check(InfoShown(menu) && StripTags(InfoText(menu)).Contains(StripTags(expected).Trim()),
            "the cursor on the personality shows its description", InfoText(menu));
        yield return ctx.Screenshot("personality_hovered");

        spot.OnUnhovered();
        yield return ctx.Frames(2);
        ctx.Check(!InfoShown(menu), "moving off puts the menu's read-out back");
    }

    /// <summary>
    /// In the battle's ability list, pointing at a row that helps an ally hovers that row and shows
    /// its description, for as long as the pointer rests there.
    /// </summary>
    public static IEnumerator AbilityListBuffHoverScenario(HarnessContext ctx)
    {
        yield return OpenAbilityList(ctx, new[] { "protect", "shell", "haste", "cure" });
        if (!ctx.Passed) yield break;
        var rows = ListRows();
        // The first row whose hover targets are all allies; a row with no targets doesn't count.
        var buff = rows.FirstOrDefault(r => r.actionInstance != null && TargetsAllies(r.actionInstance));
        if (!ctx.Check(buff != null, "the list has an ability aimed at allies", string.Join(", ", rows.Select(r => r.actionInstance?.GetDisplayName())))) yield break;
        yield return MouseMode(ctx);
        CursorModeService.SimulatePointer(Center((RectTransform)buff.transform));
        yield return ctx.Frames(3);
        // A resting pointer hovers through the row's HoverSelectable; the battle cursor only takes
        // the pointer's target on a key press.
        ctx.Check(PointerHover() == buff, $"pointing at {buff.actionInstance.GetDisplayName()} hovers its row",
            HarnessScenarios.Describe(PointerHover()));
        var held = new List<string>();
        // Thirty frames, one per loop. Each frame whose hover isn't the row is logged with its
        // index, and the check shows at most eight of them.
        for (int i = 0; i < 30; i++)
        {
            yield return null;
            if (PointerHover() != buff) held.Add($"f{i}: {HarnessScenarios.Describe(PointerHover())}");
        }
        ctx.Check(held.Count == 0, "the hover stays on the row while the pointer rests", string.Join("; ", held.Take(8)));
        yield return ctx.Screenshot("ability_buff_hovered");
        CursorModeService.SimulatePointer(null);
    }

    /// <summary>
    /// Where the ability list lies over a unit, the pointer on the list hovers the list's row, not
    /// the unit drawn under it.
    /// </summary>
    public static IEnumerator AbilityOverUnitScenario(HarnessContext ctx)
    {
        yield return OpenAbilityList(ctx, new[] { "fireball", "cure" });
        if (!ctx.Passed) yield break;
        var row = ListRows().FirstOrDefault();
        if (!ctx.Check(row != null, "the list has a row")) yield break;
        yield return MouseMode(ctx);
        // The unit hovered before the pointer moves, so only a change the pointer causes counts.
        var before = BattleUnitHover.Current;
        CursorModeService.SimulatePointer(Center((RectTransform)row.transform));
        yield return ctx.Frames(3);
        ctx.Check(PointerHover() == row, "the pointer on the list hovers its row",
            HarnessScenarios.Describe(PointerHover()));
        ctx.Check(BattleUnitHover.Current == before, "no unit under the list takes the hover", BattleUnitHover.Current?.UnitName ?? "none");
        yield return ctx.Screenshot("ability_over_unit");
        CursorModeService.SimulatePointer(null);
    }

    /// <summary>The mouse wheel scrolls a long ability list, down and back up.</summary>
    public static IEnumerator AbilityListWheelScenario(HarnessContext ctx)
    {
        // Twelve abilities, enough to make the list scroll.
        yield return OpenAbilityList(ctx, new[] { "fireball", "ice_shard", "cure", "protect", "shell", "haste",
            "combust", "mind_blast", "chain_lightning", "wyvern_stab", "quiver_dump", "bleed" });
        if (!ctx.Passed) yield break;
        var scroll = BattleView.Instance.CommandListMenuRoot.GetComponentInChildren<ScrollRect>();
        if (!ctx.Check(scroll != null, "the ability list scrolls")) yield break;
        yield return MouseMode(ctx);
        var row = ListRows().FirstOrDefault();
        // The pointer rests over the list when a row exists, though the wheel event is sent to the
        // scroll view directly.
        if (row != null) CursorModeService.SimulatePointer(Center((RectTransform)row.transform));
        yield return ctx.Frames(2);

        // verticalNormalizedPosition runs from 1 at the top to 0 at the bottom, so scrolling down
        // lowers it.
        float top = scroll.verticalNormalizedPosition;
        // A negative notch is a turn down.
        Wheel(scroll.gameObject, -1f);
        yield return ctx.Frames(3);
        float down = scroll.verticalNormalizedPosition;
        ctx.Check(down < top, "the wheel turned down scrolls the list down", $"{top:0.###} -> {down:0.###}");
        Wheel(scroll.gameObject, 1f);
        yield return ctx.Frames(3);
        ctx.Check(scroll.verticalNormalizedPosition > down, "turned up, it scrolls back", $"{down:0.###} -> {scroll.verticalNormalizedPosition:0.###}");
        yield return ctx.Screenshot("ability_list_wheel");
        CursorModeService.SimulatePointer(null);
    }

    /// <summary>A fallen ally can still be inspected: a right click on them opens their status.</summary>
    public static IEnumerator DeadAllyInspectScenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // A new run starts with the leader alone, so a second member joins for the fight.
        ExpeditionState.Instance.AddPartyMember(PartyMemberGenerator.CreatePartyMemberWithDefaultStats("wizard"));
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        var bc = BattleController.Instance;
        // The last living ally other than the one acting, which here is the Wizard just added.
        var fallen = bc.playerUnits.Cast<BattleUnit>().LastOrDefault(u => u.IsAlive() && u != bc.currentUnit);
        if (!ctx.Check(fallen != null, "an ally besides the one acting")) yield break;
        // HP goes to zero before KillUnit, as after a lethal hit; the one-second wait lets the
        // death play out before the click.
        fallen.CurrHP = 0f;
        bc.KillUnit(fallen);
        yield return ctx.Wait(1f);
        yield return MouseMode(ctx);

        // The right click goes to the fallen unit's stage view, the same as for a living unit.
        ClickUnit(fallen, PointerEventData.InputButton.Right);
        yield return ctx.Frames(3);
        var display = UnitStatusDisplay.GetOrFindInstance();
        ctx.Check(display != null && display.IsVisible && display.CurrentUnit == fallen,
            $"right-clicking the fallen {fallen.UnitName} shows their status",
            display == null ? "no status display" : $"visible {display.IsVisible}, on {display.CurrentUnit?.UnitName ?? "nobody"}");
        yield return ctx.Screenshot("dead_ally_inspect");
        ClickUnit(fallen, PointerEventData.InputButton.Right);
        yield return ctx.Frames(2);
        CursorModeService.SimulatePointer(null);
    }

    // ------------------------------------------------------------------ helpers

    static IEnumerator OpenFieldMenu(HarnessContext ctx)
    {
        // Goes on only once the map unlocks. The menu key is pressed after that, and the fixed
        // wait lets the menu settle.
        yield return ctx.WaitUntil(() => !Map.MapPlayerTracker.Instance.Locked, 10f, "map is selectable");
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "menu key opens the field menu");
        yield return ctx.Wait(0.6f);
    }

    static IEnumerator CloseFieldMenu(HarnessContext ctx)
    {
        // Keyboard mode comes first, because the menu is closed with Cancel presses.
        CursorModeService.RequestKeyboardMode(true);
        // At most eight Cancel presses 0.4 s apart, stopping as soon as the menu is closed; the
        // check fails if it is still open after them.
        for (int i = 0; i < 8 && HarnessFlows.FieldMenuOpen(); i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.4f);
        }
        ctx.Check(!HarnessFlows.FieldMenuOpen(), "the field menu closes");
    }

    static IEnumerator MouseMode(HarnessContext ctx)
    {
        // Two frames are given for the mode to take effect before the caller goes on.
        CursorModeService.InternalRequestMouseMode(true);
        yield return ctx.Frames(2);
    }

    // A fight with the lead knowing these abilities, on the lead's turn, its ability list open.
    static IEnumerator OpenAbilityList(HarnessContext ctx, string[] abilities)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
        // Every member learns the abilities and starts with full MP, so whoever leads has them to
        // show.
        foreach (var member in ExpeditionState.Instance.party.PartyMembers)
        {
            // Ids the database lacks are skipped rather than learned.
            foreach (string id in abilities.Where(id => GameDatabase.Instance.GetAction(id) != null))
                member.LearnActive(id);
            member.CurrMP = member.GetFinalStat("maxmp");
        }
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        // The ability command is focused, then Confirm opens its list as a key press would.
        BattleView.Instance.CommandMenuRoot.GetComponent<CommandMenu>().FocusCommandButton("ability");
        yield return ctx.Wait(0.15f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => BattleView.Instance.IsCommandListMenuShowing, 5f, "the ability list opens");
        yield return ctx.Wait(0.5f);
    }

    /// <summary>
    /// Null when the pointer hovers nothing or the hovered object isn't a MonoBehaviour.
    /// </summary>
    static MonoBehaviour PointerHover() => HoverSelectable.PointerHover as MonoBehaviour;

    /// <summary>
    /// Active rows that hold an action, ordered by sibling index so the first row is the top one.
    /// </summary>
    static List<BattleAbilityListMenuEntry> ListRows() =>
        Object.FindObjectsByType<BattleAbilityListMenuEntry>(FindObjectsSortMode.None)
            .Where(e => e.isActiveAndEnabled && e.actionInstance != null)
            .OrderBy(e => e.transform.GetSiblingIndex()).ToList();

    /// <summary>
    /// Takes the action's hover targets for the acting unit; true only when there is at least one
    /// target and none is an enemy.
    /// </summary>
    static bool TargetsAllies(ActionInstance action)
    {
        var bc = BattleController.Instance;
        var targets = BattleTargeting.HoverTargets(bc, action, bc.currentUnit);
        return targets.Count > 0 && targets.All(t => !t.IsEnemy);
    }

    static CommandButton Command(string id) =>
        BattleView.Instance.CommandMenuRoot.GetComponentsInChildren<CommandButton>(false).FirstOrDefault(b => b.commandId == id);

    /// <summary>
    /// Sends a single pointer click straight to the unit's stage view; a unit without a view gets
    /// nothing.
    /// </summary>
    static void ClickUnit(BattleUnit unit, PointerEventData.InputButton button)
    {
        if (BattleStage.ViewFor(unit) is MonoBehaviour view)
            ExecuteEvents.Execute(view.gameObject,
                new PointerEventData(EventSystem.current) { button = button, clickCount = 1 },
                ExecuteEvents.pointerClickHandler);
    }

    /// <summary>
    /// ExecuteHierarchy walks up from the target to the first object that handles scroll events; a
    /// positive y is a turn up and a negative one a turn down.
    /// </summary>
    static void Wheel(GameObject target, float notches) =>
        ExecuteEvents.ExecuteHierarchy(target,
            new PointerEventData(EventSystem.current) { scrollDelta = new Vector2(0f, notches) },
            ExecuteEvents.scrollHandler);

    /// <summary>
    /// The personality spot on that member's active card, or null when the card or the spot is
    /// missing.
    /// </summary>
    static PartyMemberPersonalityTooltip PersonalitySpot(FieldMenu menu, PartyMember member) =>
        menu.partyList.GetEntries()
            .Where(e => e != null && e.partyMember == member && e.gameObject.activeInHierarchy)
            .Select(e => e.GetComponentInChildren<PartyMemberPersonalityTooltip>(false))
            .FirstOrDefault(s => s != null);

    /// <summary>
    /// The info counts as shown when the panel object is active in the hierarchy.
    /// </summary>
    static bool InfoShown(FieldMenu menu) => TooltipPanelField?.GetValue(menu) is GameObject panel && panel.activeInHierarchy;

    /// <summary>
    /// The text of every active TMP label in the panel, joined with spaces and trimmed.
    /// </summary>
    static string InfoText(FieldMenu menu) =>
        TooltipPanelField?.GetValue(menu) is GameObject panel
            ? string.Join(" ", panel.GetComponentsInChildren<TMP_Text>(false).Select(t => t.text)).Trim()
            : "";

    /// <summary>
    /// Removes each tag with a non-greedy match, so "&lt;b&gt;Calm&lt;/b&gt; mind" becomes "Calm
    /// mind"; null gives an empty string.
    /// </summary>
    static string StripTags(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", "<.*?>", string.Empty);

    /// <summary>
    /// An overlay canvas takes a null camera; other canvases use their world camera.
    /// </summary>
    static Vector2 Center(RectTransform rect)
    {
        var canvas = rect.GetComponentInParent<Canvas>();
        Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        var corners = new Vector3[4];
        // World corners come bottom-left, top-left, top-right, bottom-right, so corners 0 and 2
        // are opposite. With (100,50) and (300,90) the midpoint is (200,70) before projection.
        rect.GetWorldCorners(corners);
        return RectTransformUtility.WorldToScreenPoint(cam, (corners[0] + corners[2]) / 2f);
    }
}
