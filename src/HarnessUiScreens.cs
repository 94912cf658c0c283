/*
 * Drives one UI pack's screens through a scripted session inside a harness coroutine: the title
 * ladder and Options, then a new run's field menu and Equip page, a shop, an event, a recruit camp
 * and the rewards after a fight. Run moves by forcing the cursor onto a button and pressing a
 * bound action, then reads the topmost screen back through Top, Buttons, Label and TextsOf to make
 * checks and take screenshots. Sweep, CheckFrames, CheckTextOverBars and ManySigils are the checks
 * Run applies at each screen. They probe navigation by key presses and compare laid-out
 * rectangles. Handheld wraps any walk so the handheld layout is switched on once the settings
 * exist, and the player's own layout is put back in a finally block. Each stage needs the previous
 * screen to have closed, so a screen that fails to open ends the walk with yield break.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;

using UnityEngine.UI;

/// <summary>The screens a pack draws from its own Lua, driven end to end and looked at.</summary>
public static class HarnessUiScreens
{
    /// <summary>
    /// Passed to RunLauncher.BeginRun as the run's seed string.
    /// </summary>
    private const string Seed = "UI-SCREENS";

    /// <summary>Walks the whole UI of a pack: the menu, the field menu and its pages, the
    /// shop, an event, the recruit camp and the spoils, by setting the cursor and pressing the
    /// keys. The Lua re-draws from state, so what comes back is what a player sees.
    /// <paramref name="id"/> is the pack's folder, so a pack's own screens can be checked.</summary>
    public static IEnumerator Run(HarnessContext ctx, string id)
    {
        // The Sound row's volume lives in the profile, which a batch-mode run records only when forced.
        ProfileService.ForceRecordInBatchMode = true;
        // Everything below needs StartScreen.Current. If it does not appear within 60 seconds,
        // ctx.Passed is false and the walk stops.
        yield return ctx.WaitUntil(() => StartScreen.Current != null, 60f, "title screen loads");
        if (!ctx.Passed)
        {
            yield break;
        }

        // The packs and hosts are reloaded before the pack is chosen, and UiHost.Current is read
        // only after SetChosen.
        HudPacks.Reload();
        UiHost.ReloadAll();
        HudPacks.SetChosen(id);
        var host = UiHost.Current;
        // With no host, no screen below could be read, so the result of ctx.Check decides whether
        // to go on.
        if (!ctx.Check(host != null, "the " + id + " pack has a UI"))
        {
            yield break;
        }
        // Load warnings are joined with " | " as the detail. The same list is checked again at the
        // end, after the whole walk has run.
        ctx.Check(host.Warnings.Count == 0, "its XML and Lua load cleanly",
            string.Join(" | ", host.Warnings));

        // Keyboard mode is requested before the ladder opens, because every step below moves the
        // cursor by key presses or ForceHover.
        CursorModeService.RequestKeyboardMode(true);
        StartScreen.Current.AfterOptions();
        // Top returns a screen only while it is the topmost one, so this waits for the title
        // ladder to be on top, not merely to exist.
        yield return ctx.WaitUntil(() => Top("title") != null, 5f, "the pack's title ladder opens");
        if (Top("title") == null)
        {
            yield break;
        }
        // A pause so the ladder finishes drawing before its button labels are read.
        yield return ctx.Wait(0.4f);
        var labels = Buttons(Top("title")).Select(Label).ToList();
        // Labels are upper-cased and matched as substrings, so "New Run" and "> NEW RUN" both
        // pass.
        ctx.Check(labels.Any(l => l.ToUpperInvariant().Contains("NEW RUN")) &&
                  labels.Any(l => l.ToUpperInvariant().Contains("OPTIONS")),
            "the ladder has NEW RUN and OPTIONS", string.Join(", ", labels));
        yield return ctx.Screenshot("ui_" + id + "_title");
        // Sweep puts the cursor back on the button it started from. That matters because the
        // OPTIONS lookup below reads the ladder again.
        yield return Sweep(ctx, "title");

        // Options: pages, and controls inside them.
        var options = Buttons(Top("title")).FirstOrDefault(b => Label(b).ToUpperInvariant().Contains("OPTIONS"));
        // Confirm acts on the hovered button, so the cursor is forced onto OPTIONS first.
        FieldCursorNavigator.Instance.ForceHover(options, true);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => Top("options") != null, 5f, "Confirm on OPTIONS opens the pack's Options");
        if (Top("options") == null)
        {
            yield break;
        }
        yield return ctx.Wait(0.4f);
        // The count covers the page tabs plus the rows of the page that is open, so a screen
        // showing only its tabs falls short.
        ctx.Check(Buttons(Top("options")).Count >= 8, "Options shows its pages and the open page's rows",
            Buttons(Top("options")).Count.ToString());
        yield return ctx.Screenshot("ui_" + id + "_options_audio");

        // The Sound row is moved away from its end and back.
        float volume = SoundSettings.SoundVolume;
        // This first Confirm enters the open page's rows, where Left and Right act on the Sound
        // row.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.2f);
        // The press moves toward the farther end so the value has room to change. At 0.8 it
        // presses Left; at 0.2 it presses Right.
        yield return ctx.Press(volume > 0.5f
            ? KeyBindingManager.GameAction.NavigateLeft
            : KeyBindingManager.GameAction.NavigateRight);
        yield return ctx.Wait(0.3f);
        ctx.Check(!UnityEngine.Mathf.Approximately(volume, SoundSettings.SoundVolume),
            "Left / Right on the Sound row changes the volume",
            $"{volume:0.00} -> {SoundSettings.SoundVolume:0.00}");
        // The opposite press undoes the change, so the volume stored in the forced profile ends
        // near where it began.
        yield return ctx.Press(volume > 0.5f
            ? KeyBindingManager.GameAction.NavigateRight
            : KeyBindingManager.GameAction.NavigateLeft);
        // Cancel from inside the rows is expected to return to the page tabs while Options stays
        // on top.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.2f);
        ctx.Check(Top("options") != null, "Cancel in the rows goes back to the pages, not out",
            null);

        // HoverLabel selects a page tab by its exact text. The pause lets the page draw its rows
        // before the screenshot.
        yield return HoverLabel(ctx, "options", "Graphics");
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("ui_" + id + "_options_graphics");
        yield return HoverLabel(ctx, "options", "Controls");
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("ui_" + id + "_options_controls");
        // Each page is re-hovered and checked with CheckFrames. Only Gameplay is photographed
        // here, since Audio, Graphics and Controls already were.
        foreach (string page in new[] { "Audio", "Gameplay", "Graphics", "Controls" })
        {
            yield return HoverLabel(ctx, "options", page);
            yield return ctx.Wait(0.3f);
            CheckFrames(ctx, "options " + page, Top("options"));
            if (page == "Gameplay")
            {
                yield return ctx.Screenshot("ui_" + id + "_options_gameplay");
            }
        }
        // Controls is selected again so the sweep starts from that tab with its rows showing.
        yield return HoverLabel(ctx, "options", "Controls");
        yield return ctx.Wait(0.3f);
        yield return Sweep(ctx, "options");

        // Two Cancels are pressed. The waits below expect them to leave Options and bring the
        // ladder back.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => Top("options") == null, 3f, "Cancel closes Options");
        yield return ctx.WaitUntil(() => Top("title") != null, 3f, "and the title ladder is back");
        // All screens are closed so no part of the title UI stays on top once the run begins.
        UiScreen.CloseAll();

        // A new run, and the field menu.
        RunLauncher.BeginRun(true, Seed);
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 60f, "new run reaches the map");
        // MapReady is read again after the wait, because WaitUntil only reports a timeout. Without
        // a map, nothing later can run.
        if (!HarnessFlows.MapReady())
        {
            yield break;
        }
        // Keyboard mode is requested again after the run starts, before the field menu is driven.
        CursorModeService.RequestKeyboardMode(true);
        // A new run opens the field menu; it is closed before the walk goes on.
        yield return HarnessFlows.CloseOpeningFieldMenu(ctx);
        // The party, gold and potions are set so the field menu and shop have content. The 300
        // gold is looked for as text further on.
        var state = ExpeditionState.Instance;
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4, null);
        state.Gold = 300;
        state.Inventory.Add("potion", 3);
        var party = state.party.PartyMembers;
        // The statuses go on the first member only. An id that GetStatus cannot find returns null
        // and is skipped, so the expected count stays in step with what was applied.
        foreach (string id2 in new[] { "protect", "haste", "regenerate", "poison" })
        {
            var header = GameDatabase.Instance.GetStatus(id2);
            if (header != null)
            {
                party[0].FieldApplyStatus(new StatusInstance(header));
            }
        }
        // Every member learns the same two actions.
        foreach (var member in party)
        {
            foreach (string action in new[] { "fireball", "cure" })
            {
                member.LearnActive(action);
            }
        }

        // The FieldMenu action opens the pack's field menu; pressed again further down, it closes
        // it.
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(() => Top("fieldmenu") != null, 5f, "the menu key opens the pack's field menu");
        if (Top("fieldmenu") == null)
        {
            yield break;
        }
        yield return ctx.Wait(0.5f);
        // Member cards are told apart from other buttons by their "member:" tooltip prefix, and
        // there must be one per party member.
        var cards = Buttons(Top("fieldmenu")).Where(b => b.Tooltip != null && b.Tooltip.StartsWith("member:")).ToList();
        ctx.Check(cards.Count == party.Count, "a card per party member", $"{cards.Count} of {party.Count}");
        var leaderCard = cards.FirstOrDefault();
        // Status icons are any descendants of the first card whose tooltip starts with "status:".
        // With no card, the count is 0.
        int leaderStatuses = leaderCard != null
            ? leaderCard.GetComponentsInChildren<UiFrame>().Count(f => f.Tooltip != null && f.Tooltip.StartsWith("status:"))
            : 0;
        // Statuses whose header JSON marks them hidden are not counted, while a status with no
        // header is. For example, four applied with one hidden gives 3 expected icons.
        int expected = party[0].GetAllActiveStatuses().Count(st => st.Header == null || st.Header.Json?.hidden != true);
        ctx.Check(leaderStatuses == expected, "the leader's card shows every status on them",
            $"{leaderStatuses} icons, {expected} statuses");
        // Matched as a substring, so "300 G" or "Gold 300" both pass.
        ctx.Check(TextsOf(Top("fieldmenu")).Any(t => t.Contains("300")), "the gold shows", null);
        yield return ctx.Screenshot("ui_" + id + "_field");
        yield return Sweep(ctx, "fieldmenu");

        // The field menu's pages: EQUIP opens the pack's page or the classic one.
        var equipButton = Buttons(Top("fieldmenu")).FirstOrDefault(b => Label(b).ToUpperInvariant().Contains("EQUIP"));
        FieldCursorNavigator.Instance.ForceHover(equipButton, true);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => Top("equip") != null || (HarnessFlows.FieldMenuOpen() &&
            FieldMenu.Instance.currentState == FieldMenu.FieldMenuState.Equipment), 5f, "EQUIP opens the Equip page");
        // Which page opened is recorded, because the log and the return wait below branch on it.
        bool packPage = Top("equip") != null;
        yield return ctx.Wait(1.5f);
        var classic = FieldMenu.Instance;
        // For the classic menu, its active flag, state and scale are logged alongside the
        // screenshot.
        ctx.Log(packPage ? "the pack's Equip page"
            : classic == null ? "classic menu: none"
            : $"classic menu: active {classic.gameObject.activeInHierarchy}, state {classic.currentState}, scale {classic.transform.localScale}");
        yield return ctx.Screenshot("ui_" + id + "_field_equip");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        // After the pack's page, having the field menu on top again is enough. After the classic
        // menu, that menu must also have closed.
        yield return ctx.WaitUntil(() => Top("fieldmenu") != null && (packPage || !HarnessFlows.FieldMenuOpen()), 5f,
            "Cancel on the page goes back to the pack's main page");
        yield return ctx.Wait(0.3f);
        // HasFocus confirms the cursor went back to the main page, not just that the screen is
        // showing.
        ctx.Check(Top("fieldmenu") != null && FieldCursorNavigator.Instance.HasFocus(Top("fieldmenu")),
            "which has the cursor again", null);
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(() => Top("fieldmenu") == null, 3f, "the menu key closes it");

        // A shop: its stock, buying, and the sell tab.
        ShopMenu.Instance.ShowForPool("act1_shop");
        yield return ctx.WaitUntil(() => Top("shop") != null, 5f, "a shop opens the pack's shop");
        if (Top("shop") == null)
        {
            yield break;
        }
        yield return ctx.Wait(0.5f);
        // Stock rows are the buttons whose Lua "item" field is a table.
        var stock = Buttons(Top("shop")).Where(b => b.Lua.Get("item").Type == DataType.Table).ToList();
        ctx.Check(stock.Count > 0, "the stock is listed", stock.Count.ToString());
        // The cursor is expected to rest on a stock row when the shop opens; the item's name is
        // read from that row's Lua table.
        var hovered = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
        string hoveredName = hovered?.Lua.Get("item").Table?.Get("name").CastToString();
        // The name must appear at least twice among the screen's texts: once on the row and once
        // on the detail card.
        ctx.Check(hoveredName != null && TextsOf(Top("shop")).Any(t => t == hoveredName) &&
                  TextsOf(Top("shop")).Count(t => t == hoveredName) >= 2,
            "the cursor's item is described (its name on the row and the card)", hoveredName);
        yield return ctx.Screenshot("ui_" + id + "_shop");
        // The gold is recorded before Confirm. The check passes if the gold dropped, or if some
        // text says "afford" or "already", matched case-sensitively.
        int gold = state.Gold;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.4f);
        ctx.Check(state.Gold < gold || TextsOf(Top("shop")).Any(t => t.Contains("afford") || t.Contains("already")),
            "Confirm buys (or the shopkeeper says why not)", $"{gold} -> {state.Gold}");

        yield return Sweep(ctx, "shop");

        // The sell tab must read exactly "SELL" once upper-cased, unlike the substring matches
        // elsewhere. If there is no tab, this step is skipped.
        var sellTab = Buttons(Top("shop")).FirstOrDefault(b => Label(b).ToUpperInvariant() == "SELL");
        if (sellTab != null)
        {
            FieldCursorNavigator.Instance.ForceHover(sellTab, true);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.4f);
            // Passes when UiGame has members to list and ShopMenu reports that the pack's sell tab
            // is open.
            ctx.Check(UiGame.Members.Count > 0 && ShopMenu.Instance.PackSellTab, "SELL lists the bag", null);
            yield return ctx.Screenshot("ui_" + id + "_shop_sell");
        }
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        // Both conditions must hold: the pack's screen has gone, and ShopMenu itself is no longer
        // showing.
        yield return ctx.WaitUntil(() => Top("shop") == null && !ShopMenu.Instance.IsShowing, 3f, "Cancel leaves the shop");

        // An event: the screen, and a choice that needs a unit chosen.
        var tracker = Map.MapPlayerTracker.Instance;
        // The map tracker is locked while the event runs, and the event's close callback unlocks
        // it. The recruit step waits on that unlock.
        tracker.Locked = true;
        EventScreenController.Show("hollow_shrine", () => tracker.Locked = false);
        // The screen being on top is not enough; the controller must also be taking input before
        // the rows are read.
        yield return ctx.WaitUntil(() => Top("event") != null && EventScreenController.Instance.IsTakingInput,
            8f, "an event opens the pack's event screen");
        if (Top("event") == null)
        {
            yield break;
        }
        yield return ctx.Wait(0.4f);
        ctx.Check(TextsOf(Top("event")).Any(t => t.ToUpperInvariant().Contains("HOLLOW SHRINE")), "its title shows", null);
        // Each choice in PackEntries must have exactly one row, counted as a button with an item
        // table.
        ctx.Check(Buttons(Top("event")).Count(b => b.Lua.Get("item").Type == DataType.Table)
            == EventScreenController.Instance.PackEntries.Count, "a row per choice", null);
        yield return ctx.Screenshot("ui_" + id + "_event");
        yield return Sweep(ctx, "event");

        // The sacrifice names a unit, and the pick shows up as its picture.
        var offer = Buttons(Top("event")).FirstOrDefault(b => b.Lua.Get("item").Type == DataType.Table);
        FieldCursorNavigator.Instance.ForceHover(offer, true);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() =>
            EventScreenController.Instance.IsTakingInput && EventScreenController.Instance.PackEntries.Any(e => e.Unit != null),
            8f, "the sacrifice asks for a unit");
        yield return ctx.Wait(0.5f);
        // A unit's "member:" tooltip is checked before the Confirm that picks it.
        yield return HoverTooltip(ctx, "event", "member:");
        yield return ctx.Screenshot("ui_" + id + "_event_units");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // A sigil step may follow the unit pick. Its tooltip and screenshot are taken only when
        // sigil entries actually appear.
        yield return ctx.WaitUntil(() =>
            EventScreenController.Instance.IsTakingInput && EventScreenController.Instance.PackEntries.Any(e => e.SigilId != null),
            8f, "then a sigil", false);
        if (EventScreenController.Instance.PackEntries.Any(e => e.SigilId != null))
        {
            yield return ctx.Wait(0.5f);
            yield return HoverTooltip(ctx, "event", "sigil:");
            yield return ctx.Screenshot("ui_" + id + "_event_sigils");
        }
        // At most 8 more Confirms are pressed to finish the event. Each waits until the event
        // takes input or has closed, and the loop stops once it is off the top.
        for (int more = 0; more < 8 && Top("event") != null; more++)
        {
            yield return ctx.WaitUntil(() => Top("event") == null || EventScreenController.Instance.IsTakingInput,
                8f, "the event waits for a pick", false);
            if (Top("event") == null)
            {
                break;
            }
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.4f);
        }
        yield return ctx.WaitUntil(() => Top("event") == null, 10f, "the event closes");

        // The recruit camp: every recruit's sigils showing, with their tooltips.
        var node = Map.MapView.Instance.MapNodes
            .Where(n => n.Node.nodeType == Map.NodeType.Recruit)
            .OrderBy(n => n.Node.point.y).FirstOrDefault();
        if (ctx.Check(node != null, "the map has a recruit node"))
        {
            // The map accepts a node only after the event's callback has cleared the lock.
            yield return ctx.WaitUntil(() => !tracker.Locked, 10f, "the map is selectable");
            tracker.ReenterNode(node.Node.point);
            yield return ctx.WaitUntil(() => EventScreenController.Instance != null &&
                EventScreenController.Instance.IsTakingInput, 10f, "the camp's event is up", false);
            yield return ctx.Wait(0.4f);
            if (EventScreenController.Instance != null)
            {
                ctx.Log("camp choices: " + string.Join(" | ",
                    EventScreenController.Instance.PackEntries.Select(e => e.Label)));
            }
            LogCursor(ctx, "event");
            // PassRecruitCamp handles the camp's event. The recruit screen then has up to 30
            // seconds to appear.
            yield return HarnessFlows.PassRecruitCamp(ctx);
            yield return ctx.WaitUntil(() => Top("recruit") != null, 30f, "the recruit camp opens the pack's recruit screen");
            if (Top("recruit") == null)
            {
                // When it never appears, the top screen, event state, offer count, cursor and
                // front screen are logged to explain why.
                ctx.Log("no recruit screen: top " + UiScreen.Top?.Id
                    + ", event " + (EventScreenController.Instance != null ? EventScreenController.Instance.IsTakingInput.ToString() : "none")
                    + ", " + $"offers {SlayRecruitSceneController.PackOffers?.Count}, cursor {(FieldCursorNavigator.Instance.CurrentHover as UiFrame)?.name}, front {ScreenHost.Front}");
            }
            if (Top("recruit") != null)
            {
                yield return ctx.Wait(0.6f);
                int offers = SlayRecruitSceneController.PackOffers?.Count ?? 0;
                // Each offer should show one chip per learned action plus one per learned passive.
                // For example, offers with 3 and 1 and with 2 and 0 give 6 chips.
                int sigils = SlayRecruitSceneController.PackOffers?.Sum(m => m.GetAllLearnedActions().Count() + m.AllKnownPassives.Values.Count(p => p.learned)) ?? 0;
                int chips = Buttons(Top("recruit")).Count(b => b.Tooltip != null && b.Tooltip.StartsWith("sigil:"));
                ctx.Check(chips == sigils, "every recruit's sigils show, each with its tooltip", $"{chips} chips, {sigils} sigils, {offers} offers");
                yield return HoverTooltip(ctx, "recruit", "sigil:");
                yield return ctx.Screenshot("ui_" + id + "_recruit");
                yield return HoverTooltip(ctx, "recruit", "stat:");
                yield return ctx.Screenshot("ui_" + id + "_recruit_stat");
                yield return Sweep(ctx, "recruit");
                CheckTextOverBars(ctx, "recruit");

                // A recruit with more sigils than fit: the chips scroll instead of hiding.
                yield return ManySigils(ctx, host, id);

                // The party size is taken before Confirm; recruiting must raise it by exactly one.
                int before = state.party.PartyMembers.Count;
                var card = Buttons(Top("recruit")).FirstOrDefault(b => b.Tooltip != null && b.Tooltip.StartsWith("member:"));
                FieldCursorNavigator.Instance.ForceHover(card, true);
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                yield return ctx.WaitUntil(() => state.party.PartyMembers.Count == before + 1,
                    5f, "Confirm on the card recruits them");
                yield return ctx.WaitUntil(HarnessFlows.MapReady, 30f, "back on the map");
            }
        }

        // A fight, and the spoils afterwards.
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 30f, "back on the map for a fight", false);
        // A fight against the "six_goblins" formation is entered and won, which should lead to the
        // rewards screen.
        yield return HarnessFlows.EnterFormation(ctx, "six_goblins");
        yield return HarnessFlows.WinFight(ctx);
        yield return ctx.WaitUntil(() => Top("rewards") != null, 15f, "a win opens the pack's rewards");
        if (Top("rewards") == null)
        {
            yield break;
        }
        // A longer pause before the rewards are read, with the cursor state logged for diagnosis.
        yield return ctx.Wait(2f);
        LogCursor(ctx, "rewards");
        var spoils = UiGame.LastSpoils;
        // Rows are counted by their "member:" tooltips and must equal the spoils' member list.
        // Null spoils fail the check.
        int rows = Buttons(Top("rewards")).Count(b => b.Tooltip != null && b.Tooltip.StartsWith("member:"));
        ctx.Check(spoils != null && rows == spoils.Members.Count, "a row per member who earned", $"{rows} rows");
        yield return ctx.Screenshot("ui_" + id + "_rewards");
        yield return Sweep(ctx, "rewards");

        // Only when there is item loot is CONTINUE expected to hold back: Confirm must leave the
        // rewards open.
        if (spoils != null && spoils.Loot.Any(l => l.Item1 != null))
        {
            var cont = Buttons(Top("rewards")).FirstOrDefault(b => Label(b).ToUpperInvariant().Contains("CONTINUE"));
            FieldCursorNavigator.Instance.ForceHover(cont, true);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.3f);
            ctx.Check(Top("rewards") != null, "CONTINUE waits for the spoils", null);
        }
        // After TakeAll, CONTINUE is looked up again, since the screen may have redrawn its
        // buttons.
        yield return ctx.Press(KeyBindingManager.GameAction.TakeAll);
        yield return ctx.Wait(0.3f);
        var cont2 = Buttons(Top("rewards")).FirstOrDefault(b => Label(b).ToUpperInvariant().Contains("CONTINUE"));
        FieldCursorNavigator.Instance.ForceHover(cont2, true);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => Top("rewards") == null, 5f, "Take All, then CONTINUE goes on");

        // Checked again after the walk, so errors raised by the Lua while it ran are caught, not
        // just errors at load.
        ctx.Check(host.Warnings.Count == 0, "no Lua errors along the way",
            string.Join(" | ", host.Warnings));

        // The XML and the Lua have to agree about the frames and text styles they name.
        ctx.Check(host.Pack == null || host.Pack.Warnings.Count == 0,
            "and every frame and text style the XML names exists",
            host.Pack != null ? string.Join(" | ", host.Pack.Warnings.Distinct()) : "");
    }

    /// <summary>Runs a walk with the handheld layout on, as soon as the settings exist, and
    /// puts the player's own layout back however the walk ends.</summary>
    public static IEnumerator Handheld(HarnessContext ctx, IEnumerator inner)
    {
        // The options stay null until MasterSettings exists. The saved layout is what gets
        // restored.
        GameplayOptions options = null;
        string layout = null;
        try
        {
            // The inner walk is stepped by hand rather than yielded whole, so the settings can be
            // looked for before every step; the switch happens at the first step where they exist.
            while (true)
            {
                if (options == null && MasterSettings.Instance?.gameplayOptions != null)
                {
                    options = MasterSettings.Instance.gameplayOptions;
                    layout = options.uiLayout;
                    options.uiLayout = "handheld";
                    ctx.Log($"handheld layout on, screen {Screen.width}x{Screen.height}");
                }
                if (!inner.MoveNext())
                {
                    break;
                }
                yield return inner.Current;
            }
        }
        finally
        {
            // The layout is restored only if it was switched, and then to the saved value even if
            // that was null.
            if (options != null)
            {
                options.uiLayout = layout;
            }
        }
    }

    // ---- Finding and reading screens ------------------------------------

    public static UiScreen Top(string id) =>
        UiScreen.Top != null && UiScreen.Top.Id == id ? UiScreen.Top : null;

    /// <summary>The buttons a screen has, in the order the cursor walks them.</summary>
    public static List<UiFrame> Buttons(UiScreen screen) =>
        screen == null ? new List<UiFrame>()
            : screen.Root.GetComponentsInChildren<UiFrame>(false).Where(f => f.IsButton && f.isActiveAndEnabled).ToList();

    /// <summary>What a button reads as: its own text, else a label or name child's.</summary>
    public static string Label(UiFrame f)
    {
        // Never returns null, so callers can call ToUpperInvariant, Trim or Length on the result
        // directly.
        if (f == null)
        {
            return "";
        }
        if (f.Text != null && !string.IsNullOrEmpty(f.Text.text))
        {
            return f.Text.text;
        }
        // The Lua fields "Label" then "Name" are resolved to frames through UiApi.FrameOf, and the
        // first one with non-empty text wins.
        foreach (string key in new[] { "Label", "Name" })
        {
            var child = UiApi.FrameOf(f.Lua.Get(key));
            if (child?.Text != null && !string.IsNullOrEmpty(child.Text.text))
            {
                return child.Text.text;
            }
        }
        return "";
    }

    /// <summary>
    /// A null text becomes "", so callers' Contains and equality tests never meet null; inactive
    /// texts are left out.
    /// </summary>
    public static IEnumerable<string> TextsOf(UiScreen screen) =>
        screen == null ? Enumerable.Empty<string>() : screen.Root.GetComponentsInChildren<TMP_Text>(false).Select(t => t.text ?? "");

    /// <summary>Every button reachable from the cursor's by the arrow keys, and shown on
    /// screen. Each button is tried in each direction, and where the cursor lands is what
    /// the walk from the start follows.</summary>
    public static IEnumerator Sweep(HarnessContext ctx, string id)
    {
        var screen = Top(id);
        if (screen == null)
        {
            yield break;
        }
        var nav = FieldCursorNavigator.Instance;
        // The cursor's position before probing is the start of the breadth-first walk, and it is
        // restored at the end.
        var start = nav.CurrentHover as UiFrame;
        var all = Buttons(screen);
        // Maps each button to the set of different buttons that one key press from it reached.
        var edges = new Dictionary<UiFrame, HashSet<UiFrame>>();
        int emptyTips = 0;
        string emptyTip = null;
        foreach (var b in all)
        {
            // A button can be destroyed by a Lua redraw during the probe, which Unity's == null
            // reports. It keeps an empty edge set and is dropped after the probe.
            edges[b] = new HashSet<UiFrame>();
            if (b == null)
            {
                continue;
            }
            // A slider is a control, not a place on the list: it answers left and right,
            // so only the keys above and below move the walk on.
            var directions = b is UiAdjustableFrame
                ? new[] { KeyBindingManager.GameAction.NavigateUp, KeyBindingManager.GameAction.NavigateDown }
                : new[] { KeyBindingManager.GameAction.NavigateUp, KeyBindingManager.GameAction.NavigateDown,
                    KeyBindingManager.GameAction.NavigateLeft, KeyBindingManager.GameAction.NavigateRight };
            foreach (var action in directions)
            {
                if (b == null)
                {
                    break;
                }
                // Every direction starts again from b: the cursor is forced onto it and one frame
                // passes so hover and tooltip update before anything is read or pressed.
                nav.ForceHover(b, true);
                yield return null;
                // A button with a tooltip has to show it, with something in it.
                if (!string.IsNullOrEmpty(b.Tooltip) &&
                    (!b.Host.Tooltip.IsShown || string.IsNullOrWhiteSpace(b.Host.Tooltip.ShownLines.FirstOrDefault())))
                {
                    emptyTips++;
                    emptyTip ??= $"{b.Tooltip} (hovered {b.Hovered}, cursor {(nav.CurrentHover as UiFrame)?.name}, shown {b.Host.Tooltip.IsShown}, "
                        + "owner " + b.Host.Tooltip.Owner?.name + ", lines " + string.Join("/", b.Host.Tooltip.ShownLines) + ")";
                }
                yield return ctx.Press(action, 1);
                var moved = nav.CurrentHover as UiFrame;
                // A press that leaves the cursor in place, or on nothing, adds no edge.
                if (moved != null && moved != b)
                {
                    edges[b].Add(moved);
                }
            }
        }
        // Destroyed buttons are dropped, so they are neither searched nor reported as stranded.
        all = all.Where(b => b != null).ToList();

        var seen = new HashSet<UiFrame>();
        var q = new Queue<UiFrame>();
        // Without a starting cursor, nothing is queued and every button counts as unseen; the
        // check below then fails with "no cursor".
        if (start != null && edges.ContainsKey(start))
        {
            q.Enqueue(start);
            seen.Add(start);
        }
        while (q.Count > 0)
        {
            foreach (var next in edges[q.Dequeue()])
            {
                // seen.Add returns false for a button already reached, so each one is queued at
                // most once.
                if (next != null && edges.ContainsKey(next) && seen.Add(next))
                {
                    q.Enqueue(next);
                }
            }
        }
        // For example: start A reaches B, B reaches C, and D has moves out but none in, so D is
        // stranded. Each is named by its label, or by its object name if it has none.
        var stranded = all.Where(b => !seen.Contains(b)).Select(b => Label(b).Length > 0 ? Label(b) : b.name).ToList();
        ctx.Check(start != null && stranded.Count == 0, $"{id}: every button is reachable by the keys ({all.Count})",
            start == null ? "no cursor" : string.Join(", ", stranded.Take(12)));
        ctx.Check(emptyTips == 0, $"{id}: every tooltip says something", emptyTip);

        // Every control on the screen, desktop and handheld alike: nothing paints off it.
        var outside = new List<string>();
        // Buttons and non-blank FontStrings are checked. Corner 0 is bottom-left and corner 2 is
        // top-right, compared against the screen's size with 2 units of slack.
        foreach (var f in screen.Root.GetComponentsInChildren<UiFrame>(false))
        {
            if (!(f.IsButton || (f.Kind == "FontString" && f.Text != null && !string.IsNullOrWhiteSpace(f.Text.text))))
            {
                continue;
            }
            // Rows inside a scrolling list are a view into it, clipped where the list ends.
            if (f.GetComponentInParent<ScrollRect>() != null)
            {
                continue;
            }
            var corners = new Vector3[4];
            f.Rect.GetWorldCorners(corners);
            if (corners[0].x < -2f || corners[0].y < -2f || corners[2].x > Screen.width + 2f || corners[2].y > Screen.height + 2f)
            {
                outside.Add((Label(f).Length > 0 ? Label(f) : f.name) + $" ({corners[0].x:0},{corners[0].y:0})-({corners[2].x:0},{corners[2].y:0})");
            }
        }
        ctx.Check(outside.Count == 0, $"{id}: everything is on the {Screen.width}x{Screen.height} screen",
            string.Join("; ", outside.Take(8)));

        // After the layout checks, the cursor goes back to the start, and one frame passes so the
        // hover lands.
        CheckFrames(ctx, id, screen);
        if (start != null)
        {
            nav.ForceHover(start, true);
        }
        yield return null;
    }

    private static bool Alive(UiFrame f) => f != null;

    /// <summary>
    /// Unlike the filters in Sweep and CheckTextOverBars, this also requires the text component to
    /// be enabled.
    /// </summary>
    private static bool IsText(UiFrame f) =>
        f.Kind == "FontString" && f.Text != null && f.Text.enabled && !string.IsNullOrWhiteSpace(f.Text.text);

    /// <summary>Three things a screen must not do: let a list's rows run out of its frame,
    /// leave a control straddling the edge of the window it sits in, or draw text under a
    /// filled bar. All three are read off where everything lies.</summary>
    public static void CheckFrames(HarnessContext ctx, string what, UiScreen screen)
    {
        if (screen == null)
        {
            return;
        }
        // One buffer is shared by every WorldBox call; each call overwrites it before reading.
        var corners = new Vector3[4];

        // Builds the bounding box of any points, in any order, which covers rotated or mirrored
        // corners.
        Rect Box(Vector3[] points)
        {
            return Rect.MinMaxRect(points.Min(c => c.x),
                points.Min(c => c.y), points.Max(c => c.x), points.Max(c => c.y));
        }

        Rect WorldBox(RectTransform rt)
        {
            rt.GetWorldCorners(corners);
            return Rect.MinMaxRect(corners.Min(c => c.x),
                corners.Min(c => c.y), corners.Max(c => c.x), corners.Max(c => c.y));
        }

        // Where a frame is laid out, in world space: a text's own bounds where it has them,
        // else its rectangle, placed from its local position in its parent.
        Vector3[] LayoutCorners(UiFrame f)
        {
            // Text bounds are used only when the text component sits on the frame's own transform
            // and has positive width. Otherwise the plain rect is used.
            var rt = f.Rect;
            var lr = rt.rect;
            if (f.Kind == "FontString" && f.Text != null && f.Text.transform == rt &&
                f.Text.textBounds.size.x > 0f)
            {
                var b = f.Text.textBounds;
                lr = Rect.MinMaxRect(b.min.x, b.min.y, b.max.x, b.max.y);
            }
            var lp = (Vector2)rt.localPosition;
            // The corners are min, top-left, max and bottom-right, so c[0] and c[2] are opposite
            // corners whose average is the middle.
            return new[] { lr.min, new Vector2(lr.xMin, lr.yMax), lr.max, new Vector2(lr.xMax, lr.yMin) }
                .Select(d => rt.parent.TransformPoint(lp + d)).ToArray();
        }

        // Rows, where the contents are laid out along the list.
        var rowsOut = new List<string>();
        var frames = screen.Root.GetComponentsInChildren<UiFrame>(false);
        foreach (var f in frames)
        {
            // A scrolling list's rows run past it by design, and a list sized to its
            // contents grows with them.
            if (f.Scroll != null || f.Content == null || f.GetComponentInParent<ScrollRect>() != null ||
                f.Content.GetComponent<LayoutGroup>() == null || f.Content.GetComponent<ContentSizeFitter>() != null)
            {
                continue;
            }
            // Each row's bounds come from its local position plus its rect, compared against the
            // list frame's own rect.
            var box = f.Rect.rect;
            foreach (Transform row in f.Content)
            {
                if (!row.gameObject.activeSelf)
                {
                    continue;
                }
                // A row held back from the layout keeps its own place, so it is not a row of it.
                var rowElement = row.GetComponent<LayoutElement>();
                if (rowElement != null && rowElement.ignoreLayout)
                {
                    continue;
                }
                var rt = (RectTransform)row;
                var min = (Vector2)rt.localPosition + rt.rect.min;
                var max = (Vector2)rt.localPosition + rt.rect.max;
                // The largest of the four distances by which the row passes an edge; it is
                // negative while the row is inside. For example, box x 0..200 and row x 190..230
                // gives 30.
                float over = Mathf.Max(Mathf.Max(box.xMin - Mathf.Min(min.x, max.x), box.yMin - Mathf.Min(min.y, max.y)),
                    Mathf.Max(Mathf.Max(min.x, max.x) - box.xMax, Mathf.Max(min.y, max.y) - box.yMax));
                if (over > 2f)
                {
                    var of = row.GetComponent<UiFrame>();
                    rowsOut.Add($"{f.name}: {(of != null && Label(of).Length > 0 ? Label(of) : row.name)} " +
                        $"{over:0}px out " +
                        $"(row {Mathf.Min(min.x, max.x):0},{Mathf.Min(min.y, max.y):0}..{Mathf.Max(min.x, max.x):0},{Mathf.Max(min.y, max.y):0} " +
                        $"in {box.xMin:0},{box.yMin:0}..{box.xMax:0},{box.yMax:0}, scale {row.localScale.x:0.00})");
                }
            }
        }
        ctx.Check(rowsOut.Count == 0, what + ": every list's rows stay inside their frame",
            string.Join("; ", rowsOut.Distinct().Take(8)));

        // A button or text is checked against the window it sits in: the smallest filled
        // image drawn before it, at least its size, that holds its middle. Images that fill
        // the whole screen are backdrops, not windows.
        var order = new Dictionary<UiFrame, int>();
        for (int i = 0; i < frames.Length; i++)
        {
            order[frames[i]] = i;
        }
        // Candidate windows are non-button, non-bar frames with an enabled sliced or tiled sprite,
        // outside scroll lists. An image is dropped as a backdrop only when both sides reach 95%
        // of the screen. On 1920x1080, a 1900x1000 image is kept and a 1900x1060 one is not.
        var windows = frames.Where(f => !(f.IsButton || f.Kind == "StatusBar") && f.Image != null && f.Image.enabled &&
            f.Image.sprite != null && (f.Image.type == Image.Type.Sliced || f.Image.type == Image.Type.Tiled) &&
            f.GetComponentInParent<ScrollRect>() == null)
            .Select(f => (f, WorldBox(f.Rect)))
            .Where(w => w.Item2.width < Screen.width * 0.95f || w.Item2.height < Screen.height * 0.95f)
            .ToList();
        var straddling = new List<string>();
        foreach (var f in frames)
        {
            if (!(f.IsButton || IsText(f)) || f.GetComponentInParent<ScrollRect>() != null)
            {
                continue;
            }
            var c = LayoutCorners(f);
            var own = Box(c);
            var mid = (c[0] + c[2]) * 0.5f;
            // The home window is drawn earlier, is not inside f, is at least as large as f, and
            // holds f's middle in its own local space. Among those, the smallest wins.
            var home = windows
                .Where(w => w.f != f && order[w.f] < order[f] && !w.f.transform.IsChildOf(f.transform) &&
                    w.Item2.width * w.Item2.height >= own.width * own.height &&
                    w.f.Rect.rect.Contains(w.f.Rect.InverseTransformPoint(mid)))
                .OrderBy(w => w.Item2.width * w.Item2.height).FirstOrDefault();
            // The tuple's default has a null frame when no window qualifies, and then f is not
            // checked.
            if (home.f == null)
            {
                continue;
            }
            var box = home.f.Rect.rect;
            Vector2 Local(Vector3 p) => home.f.Rect.InverseTransformPoint(p);
            // How far the corner that goes furthest out passes the window's local rect, with 3
            // units of tolerance.
            float escape = c.Max(p => Mathf.Max(Mathf.Max(box.xMin - Local(p).x, Local(p).x - box.xMax),
                Mathf.Max(box.yMin - Local(p).y, Local(p).y - box.yMax)));
            if (escape > 3f)
            {
                straddling.Add($"{(Label(f).Length > 0 ? Label(f) : f.name)} runs {escape:0} past {home.f.name}");
            }
        }
        ctx.Check(straddling.Count == 0, what + ": nothing straddles a window's edge",
            string.Join("; ", straddling.Distinct().Take(8)));

        // Text drawn before a bar that covers much of it sits under the bar.
        var under = new List<string>();
        // Text is checked against a bar only if the text is drawn earlier and is not inside the
        // bar.
        foreach (var bar in frames.Where(b => b.Kind == "StatusBar"))
        {
            var barBox = Box(LayoutCorners(bar));
            foreach (var text in frames.Where(t => IsText(t) && order[t] < order[bar] && !t.transform.IsChildOf(bar.transform)))
            {
                var textBox = Box(LayoutCorners(text));
                float w = Mathf.Min(textBox.xMax, barBox.xMax) - Mathf.Max(textBox.xMin, barBox.xMin);
                float h = Mathf.Min(textBox.yMax, barBox.yMax) - Mathf.Max(textBox.yMin, barBox.yMin);
                // Flagged when the overlap covers at least 30% of the text's area. For a 100x20
                // text, that is 600, so a 60x10 overlap counts.
                if (w > 0f && h > 0f && w * h >= 0.3f * textBox.width * textBox.height)
                {
                    under.Add(Label(text) + " (" + text.name + ") under " + bar.name);
                }
            }
        }
        ctx.Check(under.Count == 0, what + ": no text sits under a bar",
            string.Join("; ", under.Distinct().Take(8)));
    }

    /// <summary>A recruit given more sigils than fit: a chip for each, in a list that scrolls,
    /// covering nothing else on the card, and each kept in view as the cursor reaches it.</summary>
    private static IEnumerator ManySigils(HarnessContext ctx, UiHost host, string id)
    {
        // The first offer learns every extra action and passive. Then the Lua's OnShow is called
        // and the screen refreshed so it redraws with them.
        var screen = Top("recruit");
        var offers = SlayRecruitSceneController.PackOffers;
        if (screen == null || offers == null)
        {
            yield break;
        }
        if (offers.Count == 0)
        {
            yield break;
        }
        var first = offers[0];
        foreach (var action in ExtraActions)
        {
            first.LearnActive(action);
        }
        foreach (var passive in ExtraPassives)
        {
            first.LearnPassive(passive);
        }
        host.Call(screen.Root, "OnShow");
        screen.Refresh();
        // Two frames and a forced canvas update let the chips and the scroll list lay out before
        // anything is measured.
        yield return null;
        yield return null;
        UnityEngine.Canvas.ForceUpdateCanvases();

        int sigils = offers.Sum(m => m.GetAllLearnedActions().Count() + m.AllKnownPassives.Values.Count(p => p.learned));
        var chips = Buttons(screen).Where(b => b.Tooltip != null && b.Tooltip.StartsWith("sigil:")).ToList();
        ctx.Check(chips.Count == sigils, "a recruit with many sigils: a chip for each", $"{chips.Count} chips, {sigils} sigils");
        // Only chips in the same ScrollRect as the first chip are walked below. scroll is that
        // ScrollRect, and it is null when there are no chips.
        var mine = chips.Where(c => { var o = c.GetComponentInParent<ScrollRect>(); return o != null && o == chips[0].GetComponentInParent<ScrollRect>(); }).ToList();
        var scroll = chips.Count > 0 ? chips[0].GetComponentInParent<ScrollRect>() : null;
        if (!ctx.Check(scroll != null, "the sigils sit in a list that scrolls"))
        {
            yield break;
        }
        var view = WorldRect(scroll.viewport);
        // The content counts as overflowing only when it is more than 1 unit taller than the
        // viewport. The scrollbar is required only then.
        bool overflows = scroll.content.rect.height > scroll.viewport.rect.height + 1f;
        ctx.Log($"sigil list: {mine.Count} chips, content {scroll.content.rect.height:0} in a {scroll.viewport.rect.height:0} viewport");
        if (overflows)
        {
            ctx.Check(scroll.verticalScrollbar != null && scroll.verticalScrollbar.gameObject.activeInHierarchy,
                "a scrollbar shows while some sigils are hidden");
        }
        // Other buttons outside this list that overlap its viewport by more than 4 units count as
        // covered. Buttons with a "member:" tooltip are not counted.
        var spilled = Buttons(screen).Where(b => !mine.Contains(b) && b.GetComponentInParent<ScrollRect>() != scroll &&
            Overlap(WorldRect(b.Rect), view) > 4f && (b.Tooltip == null || !b.Tooltip.StartsWith("member:")))
            .Select(b => (Label(b).Length > 0 ? Label(b) : b.name) + " " + b.Tooltip).ToList();
        ctx.Check(spilled.Count == 0, "the sigil list covers no other part of the card", string.Join(", ", spilled.Take(6)));
        // Walking the chips with the cursor has to scroll each one into view.
        var hidden = new List<string>();
        var nav = FieldCursorNavigator.Instance;
        var vr = scroll.viewport.rect;
        var corners = new Vector3[4];
        // For each chip: hover, wait a frame, force the layout, then read its top and bottom in
        // viewport space against the viewport rect, with 2 units of slack.
        foreach (var c in mine)
        {
            nav.ForceHover(c, true);
            yield return null;
            UnityEngine.Canvas.ForceUpdateCanvases();
            c.Rect.GetWorldCorners(corners);
            float top = corners.Max(p => scroll.viewport.InverseTransformPoint(p).y), bottom = corners.Min(p => scroll.viewport.InverseTransformPoint(p).y);
            if (bottom < vr.yMin - 2f || top > vr.yMax + 2f)
            {
                hidden.Add($"{Label(c)} ({bottom:0}..{top:0} in {vr.yMin:0}..{vr.yMax:0})");
            }
        }
        ctx.Check(hidden.Count == 0, "every sigil the cursor reaches is in view", string.Join(", ", hidden.Take(6)));
        // Last, so the screenshot below is of the list scrolled to its end
        if (mine.Count > 0)
        {
            // Hovering the last chip scrolls the list to its end for the screenshot. The final
            // Sweep then checks the grown screen.
            nav.ForceHover(mine[mine.Count - 1], true);
            yield return ctx.Wait(0.3f);
        }
        yield return ctx.Screenshot("ui_" + id + "_recruit_many");
        yield return Sweep(ctx, "recruit");
    }

    /// <summary>Text inside a button has to be drawn over the bars it overlaps, not under
    /// them. Draw order decides.</summary>
    public static void CheckTextOverBars(HarnessContext ctx, string id)
    {
        var screen = Top(id);
        if (screen == null)
        {
            return;
        }
        var hidden = new List<string>();
        // Each button is treated as a group. Only its own descendant bars and texts are compared
        // with one another.
        foreach (var group in Buttons(screen))
        {
            var bars = group.GetComponentsInChildren<UiFrame>(false).Where(f => f.Kind == "StatusBar").ToList();
            if (bars.Count == 0)
            {
                continue;
            }
            foreach (var text in group.GetComponentsInChildren<UiFrame>(false)
                .Where(f => f.Kind == "FontString" && f.Text != null && !string.IsNullOrWhiteSpace(f.Text.text)))
            {
                foreach (var bar in bars)
                {
                    // Text is flagged when it overlaps a bar by more than 4 units and its
                    // draw-order path sorts before the bar's.
                    if (Overlap(WorldRect(text.Rect), WorldRect(bar.Rect)) > 4f &&
                        DrawOrder(text.transform).CompareTo(DrawOrder(bar.transform)) < 0)
                    {
                        hidden.Add(text.Text.text);
                    }
                }
            }
        }
        ctx.Check(hidden.Count == 0, id + ": no text sits under a bar", string.Join(", ", hidden.Distinct().Take(8)));
    }

    /// <summary>Where a control is drawn, root to leaf. Two sibling images can overlap, and no
    /// absolute index proves anything across siblings, so the ancestors decide first.</summary>
    private static string DrawOrder(Transform t)
    {
        // Sibling indices are collected leaf to root, then reversed so the path reads from the
        // root.
        var chain = new List<int>();
        for (; t != null; t = t.parent)
        {
            chain.Add(t.GetSiblingIndex());
        }
        chain.Reverse();
        // Padding to four digits makes string order match numeric order: "0001.0003" sorts before
        // "0001.0012", where unpadded "3" would sort after "12". A parent's path is a prefix of
        // its child's, so it sorts first.
        return string.Join(".", chain.Select(i => i.ToString("D4")));
    }

    private static Rect WorldRect(RectTransform rt)
    {
        var c = new Vector3[4];
        rt.GetWorldCorners(c);
        // Only corners 0 and 2 are used, so the result is the box from bottom-left to top-right.
        return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
    }

    private static float Overlap(Rect a, Rect b)
    {
        float w = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
        float h = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
        // Returns the smaller side of the overlap, not its area, and 0 when the rects only touch
        // or are apart. A 10x3 overlap gives 3.
        return w > 0f && h > 0f ? Mathf.Min(w, h) : 0f;
    }

    /// <summary>
    /// Logs the top screen, focus, hover target count, hovered label, whether a tooltip shows, and
    /// the keyboard flag on one line.
    /// </summary>
    public static void LogCursor(HarnessContext ctx, string id)
    {
        var nav = FieldCursorNavigator.Instance;
        var top = UiScreen.Top;
        var hover = nav.CurrentHover as UiFrame;
        ctx.Log($"{id} cursor: top {top?.Id}, focus {nav.HasFocus(top)}, targets {nav.HoverTargets.Count}, " +
            $"hover {(hover != null ? Label(hover) + "/" + hover.Hovered : nav.CurrentHover?.ToString() ?? "none")}, " +
            $"tip {(top != null && top.Host.Tooltip.IsShown)}, finger mgr {FieldMenuPointerManager.Instance != null}, keyboard {FieldCursorNavigator.UsingKeyboard}");
    }

    public static IEnumerator HoverLabel(HarnessContext ctx, string id, string label)
    {
        // Matches the trimmed label exactly, ignoring case. If nothing matches, the cursor stays
        // put; one frame is yielded either way.
        var target = Buttons(Top(id)).FirstOrDefault(f => string.Equals(Label(f).Trim(), label, StringComparison.OrdinalIgnoreCase));
        if (target != null)
        {
            FieldCursorNavigator.Instance.ForceHover(target, true);
        }
        yield return null;
    }

    /// <summary>Puts the cursor on the screen's tooltip-bearing button with the given prefix,
    /// and checks its tooltip fills with something. Where no button carries one, the screen's
    /// detail card has to describe the cursor's item instead.</summary>
    public static IEnumerator HoverTooltip(HarnessContext ctx, string id, string prefix)
    {
        var screen = Top(id);
        var target = Buttons(screen).FirstOrDefault(f => f.Tooltip != null && f.Tooltip.StartsWith(prefix));
        // The detail card is the frame named by the root's Lua "Detail" field.
        var card = screen != null ? UiApi.FrameOf(screen.Root.Lua.Get("Detail")) : null;
        if (target == null && card != null)
        {
            // No button carries it, so find one that names an item itself
            target = Buttons(screen).FirstOrDefault(f => f.Lua.Get("item").Type == DataType.Table);
            // The fallback hovers the first button whose Lua "item" is a table, then requires the
            // card to be active with a non-blank "Title" text.
            FieldCursorNavigator.Instance.ForceHover(target, true);
            yield return ctx.Wait(0.3f);
            string title = UiApi.FrameOf(card.Lua.Get("Title"))?.Text?.text;
            ctx.Check(card.isActiveAndEnabled && !string.IsNullOrWhiteSpace(title),
                id + ": the detail card describes the cursor's " + prefix.TrimEnd(':'), title);
            yield break;
        }
        if (!ctx.Check(target != null, id + ": something carries a " + prefix + " tooltip"))
        {
            yield break;
        }
        FieldCursorNavigator.Instance.ForceHover(target, true);
        yield return ctx.Wait(0.3f);
        var tip = target.Host.Tooltip;
        var lines = tip.ShownLines.ToList();
        // At least two shown lines are required, so a tooltip showing only a title fails.
        ctx.Check(tip.IsShown && lines.Count >= 2, id + ": the " + prefix + " tooltip shows beside it", string.Join(" / ", lines));
    }

    /// <summary>
    /// Learned by the first recruit offer in ManySigils to overflow its sigil list. "fireball" is
    /// also learned by every member earlier in the walk.
    /// </summary>
    private static readonly string[] ExtraActions =
        { "fireball", "ice_shard", "chain_lightning", "drain", "hex", "mind_blast", "combust", "gravity" };

    /// <summary>
    /// The passives learned alongside ExtraActions, adding to the chips the recruit screen must
    /// show.
    /// </summary>
    private static readonly string[] ExtraPassives =
        { "spirited", "overkill", "doublecast", "barrier_caster", "ignite", "field_notes" };
}
