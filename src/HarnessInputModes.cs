using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Map;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Runs a new game with a virtual keyboard, mouse and gamepad, stepping the map, the field menu, the stats page
/// and a battle by hand. Counts the clicks, reads the hover state and the cursor mode, and takes a screenshot
/// at the main steps.
/// </summary>
public static class HarnessInputModes
{
    const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        HarnessDevices dev = HarnessDevices.Create();
        // The finally block disposes the virtual devices when the scenario ends, when it leaves
        // early through any yield break, and when the enumerator is disposed before it finishes.
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, Seed);
            if (!ctx.Passed)
            {
                yield break;
            }
            // The mouse is parked near the bottom-left corner, away from the map nodes and the
            // menu rows, so that it hovers nothing when the keys start.
            dev.Place(new Vector2(30, 30));
            yield return ctx.Wait(0.5f);

            yield return OnTheMap(ctx, dev);
            yield return Menu(ctx, dev);
            yield return StatPoints(ctx, dev);
            yield return IntoFight(ctx, dev);
            // The remaining steps need a fight in progress. If IntoFight could not start one, the
            // scenario ends here and its failed checks stay recorded.
            if (BattleController.Instance == null || !BattleController.Instance.battleInProgress)
            {
                yield break;
            }
            yield return Commands(ctx, dev);
            yield return Aiming(ctx, dev);
        }
        finally
        {
            dev.Dispose();
        }
    }

    /// <summary>The map: the keys put the highlight on the nodes the party can take, the pad's stick walks it,
    /// and moving the mouse lets the keys' highlight go.</summary>
    static IEnumerator OnTheMap(HarnessContext ctx, HarnessDevices dev)
    {
        MapPlayerTracker tracker = MapPlayerTracker.Instance;
        // WaitUntil only times out. It does not stop the scenario, so the lock is tested again on
        // the next line before the map is driven.
        yield return ctx.WaitUntil(() => !tracker.Locked, 10f, "the map is selectable");
        if (tracker.Locked)
        {
            yield break;
        }

        // The nodes come ordered from the top of the screen to the bottom (see Attainable). Index
        // 0 is the highest node, and "down" moves to the next index.
        List<MapNode> nodes = Attainable();
        ctx.Log("map: " + nodes.Count + " nodes to pick from: " + string.Join(", ", nodes.Select(n => n.Node.nodeType + "@" + NodeScreen(n).ToString("F0"))));
        // At least two nodes are needed, because every step below moves the highlight to a
        // neighbour or puts the mouse on a node other than the keys' one.
        if (!ctx.Check(nodes.Count >= 2, "the first floor offers two nodes or more"))
        {
            yield break;
        }

        yield return dev.Tap(KeyCode.D);
        ctx.Check(CursorModeService.IsKeyboardMode && !CursorModeService.UsingController, "map: D is the keyboard", State());
        MapNode start = HarnessFlows.MapHighlight();
        ctx.Check(start != null, "map: the keys have a node", State());
        yield return ctx.Wait(0.3f);
        CheckPrompts(ctx, "keyboard/", "map: keyboard prompts after a key");

        int at = nodes.IndexOf(start);
        // The flick goes down unless the start node is the last one, so the node it should land on
        // always exists. For example, with 3 nodes and the start at #2, the flick goes up and
        // should land on #1.
        bool down = at < nodes.Count - 1;
        yield return dev.Stick(down ? Vector2.down : Vector2.up, 4, family: GamepadInput.Family.Xbox);
        MapNode second = HarnessFlows.MapHighlight();
        ctx.Check(CursorModeService.UsingController, "map: the stick is the pad", State());
        // The stick is held for 4 frames, and that must still count as one step. A stick that
        // repeats while held would land two nodes away and fail here.
        ctx.Check(second == nodes[down ? at + 1 : at - 1], "map: one stick flick moves one node", (down ? "down" : "up") + " from #" + at + " to #" + nodes.IndexOf(second));
        yield return ctx.Wait(0.3f);
        CheckPrompts(ctx, "xbox/", "map: pad prompts after the stick");

        // The D-pad goes the opposite way to the stick, so a single press must land back on the
        // start node.
        yield return dev.DPad(down ? Vector2.up : Vector2.down, 3, family: GamepadInput.Family.Xbox);
        ctx.Check(HarnessFlows.MapHighlight() == start, "map: the D-pad the other way goes back", "on #" + nodes.IndexOf(HarnessFlows.MapHighlight()));

        yield return dev.Tap(KeyCode.DownArrow);
        yield return ctx.Wait(0.3f);
        ctx.Check(!CursorModeService.UsingController, "map: a key after the pad is the keyboard again", State());
        CheckPrompts(ctx, "keyboard/", "map: keyboard prompts come back after a key");

        // Move the mouse onto another node: the keys' highlight lets go and the node under the mouse is hovered.
        MapNode keyed = HarnessFlows.MapHighlight();
        // There are two or more nodes, so FirstOrDefault always finds one that differs from the
        // keys' node. The nodes[0] fallback only matters if that ever stops holding.
        MapNode other = nodes.FirstOrDefault(n => n != keyed) ?? nodes[0];
        yield return dev.MoveTo(NodeScreen(other), 6);
        yield return ctx.Wait(0.3f);
        ctx.Check(CursorModeService.IsMouseMode, "map: moving the mouse is mouse mode", State());
        ctx.Check(HarnessFlows.MapHighlight() == null, "map: the keys' node lets go when the mouse moves", "keys still on #" + nodes.IndexOf(HarnessFlows.MapHighlight()));
        ctx.Check(other.IsHovered, "map: the node under the mouse is hovered");
        // Exactly one node may look hovered. Two would mean the keys' highlight and the mouse
        // hover are both drawn.
        ctx.Check(HoveredNodes() == 1, "map: one node hovered under the mouse", HoveredNodesText(nodes));
        yield return ctx.Screenshot("map_mouse_on_node");

        // A key takes over from a RESTING mouse: the keys put their node back, and only one node ends up hovered.
        yield return dev.Tap(KeyCode.UpArrow);
        yield return ctx.Wait(0.3f);
        ctx.Check(CursorModeService.IsKeyboardMode, "map: a key takes over from the resting mouse", State());
        ctx.Check(HarnessFlows.MapHighlight() != null, "map: the keys have a node again");
        // The mouse still rests over `other`, and the keys' node may be a different one. Only the
        // keys' node may show the hover.
        ctx.Check(HoveredNodes() == 1, "map: one node looks hovered after the keys take over (not the one under the still mouse too)", HoveredNodesText(nodes));
        yield return ctx.Screenshot("map_keys_over_resting_mouse");

        // A 3px nudge of the mouse is not a move, the keys stay in charge.
        yield return dev.MoveTo(dev.Position + new Vector2(3, 2), 2);
        ctx.Check(CursorModeService.IsKeyboardMode, "map: a 3px nudge of the mouse leaves the keys in charge", State());
        // The pad takes it, then moving the mouse takes it back.
        yield return dev.Stick(Vector2.left, 4, family: GamepadInput.Family.Xbox);
        // The target is 60 px below the node, so that this move is long enough to count as one.
        yield return dev.MoveTo(NodeScreen(other) + new Vector2(0, 60), 6);
        ctx.Check(CursorModeService.IsMouseMode, "map: the mouse after the pad is mouse mode", State());
        ctx.Check(HarnessFlows.MapHighlight() == null, "map: the pad's node lets go when the mouse moves");
    }

    static List<MapNode> Attainable()
    {
        // Only nodes the party can move to are kept. They are sorted by screen y, largest first
        // (top of the screen first), which is the order the up/down keys walk.
        return MapView.Instance.MapNodes.Where(n => n.State == NodeStates.Attainable).OrderByDescending(n => NodeScreen(n).y).ToList();
    }

    static int HoveredNodes()
    {
        return MapView.Instance.MapNodes.Count(n => n.IsHovered);
    }

    static string HoveredNodesText(List<MapNode> nodes)
    {
        return "hovered #" + string.Join(", #", nodes.Where(n => n.IsHovered).Select(n => nodes.IndexOf(n))) + ", keys on #" + nodes.IndexOf(HarnessFlows.MapHighlight());
    }

    /// <summary>Where a node is on the screen now, through the map's raycaster camera (or the main camera).</summary>
    static Vector2 NodeScreen(MapNode node)
    {
        // The screen point comes from the camera that the map's 2D raycaster uses for pointer
        // events, so it matches what the mouse actually hits. Camera.main is the fallback, and
        // Vector2.zero is returned when there is no camera at all.
        Physics2DRaycaster raycaster = ScreenHost.Find<Physics2DRaycaster>(GameScreen.Map);
        Camera camera = raycaster != null && raycaster.eventCamera != null ? raycaster.eventCamera : Camera.main;
        return camera != null ? (Vector2)camera.WorldToScreenPoint(node.transform.position) : Vector2.zero;
    }

    /// <summary>The field menu: Return / E / the pad's A press a row, keypad Enter and Space do not, and moving
    /// the mouse onto a row takes the highlight from the keys.</summary>
    static IEnumerator Menu(HarnessContext ctx, HarnessDevices dev)
    {
        yield return dev.Tap(KeyCode.Tab);
        // The menu must be open and no longer animating. Presses sent during the opening animation
        // may be ignored.
        yield return ctx.WaitUntil(() => HarnessFlows.FieldMenuOpen() && !FieldMenu.Instance.IsAnimating, 5f, "menu: Tab opens the field menu");
        if (!HarnessFlows.FieldMenuOpen())
        {
            yield break;
        }
        FieldMenu menu = FieldMenu.Instance;
        yield return ctx.Wait(0.6f);
        ctx.Log("menu opened: " + State());

        // One press of each key on Config, walking back to the main menu after each. Keypad Enter and Space
        // are not bound: pressing them does nothing.
        foreach ((KeyCode key, string name, int expected) in new[] { (KeyCode.Return, "Return", 1), (KeyCode.E, "E", 1), (KeyCode.Joystick1Button0, "pad A", 1), (KeyCode.KeypadEnter, "keypad Enter (not bound)", 0), (KeyCode.Space, "Space (not bound)", 0) })
        {
            // The highlight may have been left anywhere by the previous press, so every pass walks
            // back to Config first. If Config cannot be reached, the remaining keys are skipped.
            yield return MenuCursorTo(ctx, dev, menu, "Config");
            if (HarnessFlows.HoverName() != "Config")
            {
                break;
            }
            GameObject config = HarnessFlows.MainButton(menu, "Config");
            // The counter only listens while the using block is open. Clicks from walking back
            // with Escape are not counted.
            using (ClickCounter clicks = ClickCounter.On(config))
            {
                yield return dev.Tap(key);
                yield return ctx.Wait(0.2f);
                ctx.Check(clicks.Count == expected, "menu: " + name + " on Config clicks it " + expected + " time(s)", clicks.Count + " click(s); " + State());
            }
            yield return ctx.WaitUntil(() => !menu.IsAnimating, 3f, "menu: the page settles");
            yield return ctx.Wait(0.4f);
            // A press that worked opens the Config page. Escape returns to the main menu so the
            // next key starts from the same state.
            if (menu.currentState != FieldMenu.FieldMenuState.Main)
            {
                yield return dev.Tap(KeyCode.Escape);
                yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Main && !menu.IsAnimating, 3f, "menu: Escape steps back to the main menu");
                yield return ctx.Wait(0.4f);
            }
        }

        // The mouse takes a row; a key takes the cursor back with the mouse still on the row it came from.
        GameObject items = HarnessFlows.MainButton(menu, "Items");
        GameObject status = HarnessFlows.MainButton(menu, "Status");
        // CentreOf gives the row's screen centre, which is what the virtual mouse moves to.
        Vector2 itemsAt = HarnessDevices.CentreOf((RectTransform)items.transform);
        yield return dev.MoveTo(itemsAt, 6);
        yield return ctx.Wait(0.3f);
        ctx.Check(CursorModeService.IsMouseMode, "menu: moving the mouse is mouse mode", State());
        ctx.Check(FieldCursorNavigator.Instance.CurrentHover == null, "menu: the keys' row lets go when the mouse moves", State());
        ctx.Check(PointerOn(items), "menu: the mouse hovers Items", State());
        ctx.Check(FieldMenuPointerManager.CurrentOwner == items.transform, "menu: the pointer arrow is on Items", FieldMenuPointerManager.CurrentOwner != null ? FieldMenuPointerManager.CurrentOwner.name : "none");
        yield return ctx.Screenshot("menu_mouse_on_items");

        yield return dev.Tap(KeyCode.S);
        yield return ctx.Wait(0.2f);
        string handed = HarnessFlows.HoverName();
        ctx.Log("menu: S with the mouse on Items lands on " + handed);
        ctx.Check(CursorModeService.IsKeyboardMode, "menu: S takes over from the mouse", State());
        ctx.Check(HoverSelectable.PointerHover == null, "menu: the mouse's hover lets go when the keys take over", State());
        // The keys should continue from the row under the mouse (Items), not from the row they
        // were last on, so S lands on the next row, Status.
        ctx.Check(handed == "Status", "menu: S moves on from the row the mouse was on (Items, so Status)", "on " + handed);
        // One highlight: the keys' row carries the game's cursor arrow and Unity's selection.
        RectTransform arrow = FieldMenuPointerManager.CurrentOwner;
        Component moved = FieldCursorNavigator.Instance.CurrentHover as Component;
        ctx.Check(arrow != null && moved != null && arrow == moved.transform, "menu: the pointer arrow follows the keys", "arrow on " + (arrow != null ? arrow.name : "none") + ", keys on " + handed);
        // The game's arrow and the EventSystem selection must be on the same object, or a submit
        // would go to a different row than the one shown.
        ctx.Check(EventSystem.current != null && moved != null && EventSystem.current.currentSelectedGameObject == moved.gameObject, "menu: Unity's selection is the keys' row", State());
        // The keys' row is recorded before the mouse leaves. After the mouse rests on nothing, a
        // key should return to this row.
        string keysWereOn = HarnessFlows.HoverName();
        // Park the mouse on an empty spot.
        yield return EmptySpot(ctx, dev, "menu");
        // With the mouse not over a row, a key brings the cursor back to the row the keys were on.
        if (HoverSelectable.PointerHover == null)
        {
            yield return dev.Tap(KeyCode.S);
            ctx.Check(HarnessFlows.HoverName() == keysWereOn, "menu: with the mouse on nothing, a key brings the cursor back where the keys were", "on " + HarnessFlows.HoverName() + ", keys were on " + keysWereOn);
        }
        // The stick and D-pad checks below expect to start from Items, so that one step each lands
        // on Status and then Equip.
        yield return MenuCursorTo(ctx, dev, menu, "Items");

        // A stick flick and a D-pad press each move one row, and Unity's selection follows.
        yield return dev.Stick(Vector2.down, 4, family: GamepadInput.Family.Xbox);
        ctx.Check(HarnessFlows.HoverName() == "Status", "menu: one stick flick down moves one row", "on " + HarnessFlows.HoverName());
        ctx.Check(CursorModeService.UsingController, "menu: the stick is the pad", State());
        ctx.Check(SelectionMatchesFieldHover(), "menu: Unity's selection is the pad's row", State());
        yield return dev.DPad(Vector2.down, 3, family: GamepadInput.Family.Xbox);
        ctx.Check(HarnessFlows.HoverName() == "Equip", "menu: one D-pad press down moves one row", "on " + HarnessFlows.HoverName());
        ctx.Check(SelectionMatchesFieldHover(), "menu: Unity's selection is still the pad's row", State());

        // Set the pointer down on Config without moving it, then click there: the click counts and is mouse mode.
        GameObject config2 = HarnessFlows.MainButton(menu, "Config");
        // Place sets the pointer without a move. Keyboard mode should hold for the 3 frames that
        // follow, until the click itself.
        dev.Place(HarnessDevices.CentreOf((RectTransform)config2.transform));
        yield return ctx.Frames(3);
        ctx.Check(CursorModeService.IsKeyboardMode, "menu: setting the pointer down isn't a move", State());
        using (ClickCounter clicks = ClickCounter.On(config2))
        {
            yield return dev.ClickHere();
            yield return ctx.Wait(0.2f);
            ctx.Check(clicks.Count == 1, "menu: a click on Config without moving the mouse first clicks it once", clicks.Count + " click(s)");
        }
        ctx.Check(CursorModeService.IsMouseMode, "menu: a click is a reach for the mouse (mouse mode, cursor shown)", State());
        ctx.Log("menu: after the still click: " + State());
        yield return ctx.WaitUntil(() => !menu.IsAnimating, 3f, "menu: the page settles");
        yield return ctx.Wait(0.4f);
        // The click on Config may have opened its page. This backs out so the next step starts on
        // the main menu.
        if (menu.currentState != FieldMenu.FieldMenuState.Main)
        {
            yield return dev.Tap(KeyCode.Escape);
            yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Main && !menu.IsAnimating, 3f, "menu: Escape steps back to the main menu");
            yield return ctx.Wait(0.4f);
        }

        // The mouse rests on Status: the pad's A presses Status once and no other row.
        yield return dev.MoveTo(itemsAt + new Vector2(0, 1), 1);
        yield return dev.MoveTo(HarnessDevices.CentreOf((RectTransform)status.transform), 6);
        yield return ctx.Wait(0.3f);
        ctx.Check(PointerOn(status), "menu: the mouse hovers Status", State());
        using (ClickCounter statusClicks = ClickCounter.On(status))
        using (ClickCounter itemClicks = ClickCounter.On(items))
        {
            // Button 0 is A on the Xbox layout. It must press the row under the resting mouse, and
            // no other row.
            yield return dev.PadTap(0, GamepadInput.Family.Xbox); // A
            yield return ctx.Wait(0.2f);
            ctx.Log("menu: pad A with the mouse on Status: Status " + statusClicks.Count + ", Items " + itemClicks.Count + "; " + State());
            ctx.Check(itemClicks.Count == 0, "menu: pad A with the mouse on Status doesn't click another row", "Items " + itemClicks.Count);
            ctx.Check(statusClicks.Count == 1, "menu: pad A with the mouse on Status clicks Status, once", "Status " + statusClicks.Count);
        }
        yield return ctx.WaitUntil(() => !menu.IsAnimating, 3f, "menu: the page settles");
        yield return ctx.Wait(0.4f);
        // B backs out one page at a time, up to three times, until the main menu shows.
        for (int i = 0; i < 3 && menu.currentState != FieldMenu.FieldMenuState.Main; i++)
        {
            yield return dev.PadTap(1, GamepadInput.Family.Xbox); // B
            yield return ctx.Wait(0.5f);
        }

        // The mouse parked on Config and the menu opened again under it: Return must not press the row under
        // the resting mouse.
        GameObject parkOn = HarnessFlows.MainButton(menu, "Config");
        Vector2 parkAt = HarnessDevices.CentreOf((RectTransform)parkOn.transform);
        yield return dev.Tap(KeyCode.Tab);
        yield return ctx.WaitUntil(() => !HarnessFlows.FieldMenuOpen(), 5f, "menu: Tab closes the field menu");
        yield return ctx.Wait(0.5f);
        // The mouse moves onto Config while the menu is closed, so when the menu reopens the mouse
        // is already resting there without a new move.
        yield return dev.MoveTo(parkAt, 6);
        yield return ctx.Wait(0.5f);
        yield return dev.Tap(KeyCode.Tab);
        yield return ctx.WaitUntil(() => HarnessFlows.FieldMenuOpen() && !menu.IsAnimating, 5f, "menu: Tab opens it again");
        yield return ctx.Wait(0.4f);
        ctx.Log("menu: reopened under the parked mouse: " + State());
        using (ClickCounter config = ClickCounter.On(parkOn))
        {
            yield return dev.Tap(KeyCode.Return);
            yield return ctx.Wait(0.2f);
            // Zero clicks are expected. Only a mouse that moved onto a row may choose it for
            // Return.
            ctx.Check(config.Count == 0, "menu: Return with the menu just opened under a parked mouse doesn't press the row under it", config.Count + " click(s); " + State());
        }
        if (menu.currentState == FieldMenu.FieldMenuState.Main)
        {
            // Moving the mouse onto the row chooses it, and Return presses it.
            yield return dev.MoveTo(parkAt + new Vector2(2, 0), 2);
            yield return ctx.Wait(0.2f);
            using (ClickCounter config = ClickCounter.On(parkOn))
            {
                yield return dev.Tap(KeyCode.Return);
                yield return ctx.Wait(0.2f);
                ctx.Check(config.Count == 1, "menu: after the mouse moves onto it, Return presses that row once", config.Count + " click(s); " + State());
            }
            yield return ctx.WaitUntil(() => !menu.IsAnimating, 3f, "menu: the page settles");
            yield return ctx.Wait(0.4f);
        }

        // Step back to the main menu with Escape, then close the field menu with Tab.
        for (int i = 0; i < 3 && HarnessFlows.FieldMenuOpen() && menu.currentState != FieldMenu.FieldMenuState.Main; i++)
        {
            yield return dev.Tap(KeyCode.Escape);
            yield return ctx.Wait(0.5f);
        }
        yield return dev.Tap(KeyCode.Tab);
        yield return ctx.WaitUntil(() => !HarnessFlows.FieldMenuOpen(), 5f, "menu: Tab closes the field menu");
        yield return ctx.Wait(0.5f);
    }

    /// <summary>
    /// The stats page: Return, E and the pad's A each spend a point on a stat row and Space does not, a mouse
    /// click on a row spends one point, and Return straight after the click spends at most one more.
    /// </summary>
    static IEnumerator StatPoints(HarnessContext ctx, HarnessDevices dev)
    {
        PartyMember member = ExpeditionState.Instance.party.PartyMembers[0];
        // Six points are given so every spend below has a point left. Three key spends, one click
        // and at most one Return use at most 5, so at least 1 point remains and a missing spend is
        // not hidden by an empty pool.
        member.UnspentStatPoints = 6;
        if (!HarnessFlows.FieldMenuOpen())
        {
            yield return dev.Tap(KeyCode.Tab);
            yield return ctx.WaitUntil(() => HarnessFlows.FieldMenuOpen() && !FieldMenu.Instance.IsAnimating, 5f, "stats: Tab opens the field menu");
            if (!HarnessFlows.FieldMenuOpen())
            {
                yield break;
            }
            yield return ctx.Wait(0.5f);
        }
        FieldMenu menu = FieldMenu.Instance;
        yield return HarnessFlows.OpenMemberPage(ctx, menu, member, "Status", FieldMenu.FieldMenuState.Status);
        yield return ctx.WaitUntil(() => !menu.IsAnimating, 3f, "stats: the page settles");
        yield return ctx.Wait(0.5f);
        if (menu.currentState != FieldMenu.FieldMenuState.Status)
        {
            yield break;
        }

        // The keys take the cursor onto a stat row (S, at most six presses).
        for (int i = 0; i < 6 && !(FieldCursorNavigator.Instance.CurrentHover is CoreStatEntry); i++)
        {
            yield return dev.Tap(KeyCode.S);
        }
        CoreStatEntry first = FieldCursorNavigator.Instance.CurrentHover as CoreStatEntry;
        if (!ctx.Check(first != null, "stats: the keys reach a stat row", State()))
        {
            yield break;
        }
        ctx.Log("stats: on " + first.BaseStatKey + "; " + State());

        // Return, E and the pad's A each spend a point; Space is not bound and spends nothing.
        foreach ((KeyCode key, string name, int spends) in new[] { (KeyCode.Return, "Return", 1), (KeyCode.E, "E", 1), (KeyCode.Joystick1Button0, "pad A", 1), (KeyCode.Space, "Space (not bound)", 0) })
        {
            int before = member.UnspentStatPoints;
            yield return dev.Tap(key);
            yield return ctx.Wait(0.3f);
            ctx.Check(before - member.UnspentStatPoints == spends, "stats: " + name + " on a stat row spends " + spends + " point(s)", before + " -> " + member.UnspentStatPoints + "; " + State());
            // A press that left the stat rows would make the later presses go somewhere else, so
            // the loop stops at the first press that moves off them.
            if (!(FieldCursorNavigator.Instance.CurrentHover is CoreStatEntry))
            {
                ctx.Check(false, "stats: the cursor stays on the stat rows", State());
                break;
            }
        }

        // A mouse click spends one point, and Return straight after it spends at most one more.
        CoreStatEntry onRow = FieldCursorNavigator.Instance.CurrentHover as CoreStatEntry;
        if (onRow != null)
        {
            Vector2 at = HarnessDevices.CentreOf((RectTransform)onRow.transform);
            // The mouse starts 30 px below the row and then moves onto it, so it arrives by a real
            // move and the click goes to that row.
            yield return dev.MoveTo(at + new Vector2(0, 30), 2);
            yield return dev.MoveTo(at, 4);
            yield return ctx.Wait(0.2f);
            int before = member.UnspentStatPoints;
            yield return dev.ClickHere();
            yield return ctx.Wait(0.3f);
            ctx.Check(before - member.UnspentStatPoints == 1, "stats: a mouse click on a stat row spends 1 point", before + " -> " + member.UnspentStatPoints + "; " + State());
            int afterClick = member.UnspentStatPoints;
            yield return dev.Tap(KeyCode.Return);
            yield return ctx.Wait(0.3f);
            ctx.Log("stats: Return after the click (mouse resting on the row): " + afterClick + " -> " + member.UnspentStatPoints + "; " + State());
            // The check allows 0 or 1 point. A click followed by Return must never spend two
            // points for one Return.
            ctx.Check(afterClick - member.UnspentStatPoints <= 1, "stats: Return after a mouse click spends at most 1 point", afterClick + " -> " + member.UnspentStatPoints);
        }

        // Escape steps out of the field menu.
        member.UnspentStatPoints = 0;
        for (int i = 0; i < 4 && HarnessFlows.FieldMenuOpen(); i++)
        {
            yield return dev.Tap(KeyCode.Escape);
            yield return ctx.Wait(0.6f);
        }
        dev.Place(new Vector2(30, 30));
    }

    /// <summary>Walks the keys along the main menu's rows to one of them (S down, W up), so the rest of the
    /// scenario does not depend on which row is highlighted first.</summary>
    static IEnumerator MenuCursorTo(HarnessContext ctx, HarnessDevices dev, FieldMenu menu, string name)
    {
        HarnessFlows.MainButton(menu, name);
        List<string> all = MainButtonOrder(menu);
        // The walk is capped at 12 presses. W is used only when the current row is known and sits
        // below the target. An unknown row (index -1) walks down with S.
        for (int i = 0; i < 12 && HarnessFlows.HoverName() != name; i++)
        {
            int cur = all.IndexOf(HarnessFlows.HoverName()), target = all.IndexOf(name);
            yield return dev.Tap(cur >= 0 && cur > target ? KeyCode.W : KeyCode.S);
        }
        ctx.Check(HarnessFlows.HoverName() == name, "menu: the keys reach " + name, "on " + HarnessFlows.HoverName());
    }

    static List<string> MainButtonOrder(FieldMenu menu)
    {
        // The rows are the active children of FieldMenuMainButtons, ordered from top to bottom by
        // world y, which is the order S walks them.
        return menu.GetComponentsInChildren<Transform>(true)
            .Where(t => t.parent != null && t.parent.name == "FieldMenuMainButtons" && t.gameObject.activeInHierarchy)
            .OrderByDescending(t => t.position.y)
            .Select(t => t.name)
            .ToList();
    }

    /// <summary>Whether the mouse's hover is on this element.</summary>
    static bool PointerOn(GameObject go)
    {
        // The second test catches a Component that Unity has destroyed but that the hover still
        // references, so it does not count as on the element.
        return HoverSelectable.PointerHover is Component component && component != null && component.gameObject == go;
    }

    /// <summary>Whether the highlight the keys put on the field menu and Unity's selection are the same element.</summary>
    static bool SelectionMatchesFieldHover()
    {
        Component hover = FieldCursorNavigator.Instance.CurrentHover as Component;
        GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        return hover != null && selected == hover.gameObject;
    }

    /// <summary>The encounter: the keys walk to a fight's node, Return takes the party there, and the battle's
    /// first player turn is waited for.</summary>
    static IEnumerator IntoFight(HarnessContext ctx, HarnessDevices dev)
    {
        MapPlayerTracker tracker = MapPlayerTracker.Instance;
        // Escape is pressed up to four times to leave any field menu page before the map can take
        // input.
        for (int i = 0; i < 4 && HarnessFlows.FieldMenuOpen(); i++)
        {
            yield return dev.Tap(KeyCode.Escape);
            yield return ctx.Wait(0.5f);
        }
        yield return ctx.WaitUntil(() => !tracker.Locked && !HarnessFlows.FieldMenuOpen(), 10f, "fight: the map is selectable");
        if (tracker.Locked || HarnessFlows.FieldMenuOpen())
        {
            yield break;
        }

        List<MapNode> nodes = Attainable();
        // The first enemy node in top-to-bottom order is chosen, so the same seed picks the same
        // fight every run.
        MapNode fight = nodes.FirstOrDefault(n => n.Node.nodeType == NodeType.MinorEnemy);
        if (!ctx.Check(fight != null, "fight: the first floor has a fight"))
        {
            yield break;
        }

        // map, and with it the path, may be null. The path-count check then compares -1 with -1 +
        // 1 and fails instead of throwing.
        Map.Map map = UnityEngine.Object.FindAnyObjectByType<Map.MapManager>()?.CurrentMap;
        for (int i = 0; i < 8 && HarnessFlows.MapHighlight() != fight; i++)
        {
            int cur = nodes.IndexOf(HarnessFlows.MapHighlight());
            // Keys step toward the fight's node by its index in the ordered list, with at most 8
            // presses.
            yield return dev.Tap(cur >= 0 && cur > nodes.IndexOf(fight) ? KeyCode.W : KeyCode.S);
        }
        if (!ctx.Check(HarnessFlows.MapHighlight() == fight, "fight: the keys reach the fight's node", "on #" + nodes.IndexOf(HarnessFlows.MapHighlight())))
        {
            // If the keys did not reach the node, the node is clicked directly so that the battle
            // steps can still run. The failed check stays recorded.
            HarnessFlows.ClickMapNode(fight);
        }
        else
        {
            int before = map?.path?.Count ?? -1;
            yield return dev.Tap(KeyCode.Return);
            // Moving onto the node adds exactly one entry to the path. For example, a count of 0
            // becomes 1.
            ctx.Check((map?.path?.Count ?? -1) == before + 1, "fight: Return on the node takes the party there, one step", "path " + before + " -> " + (map?.path?.Count ?? -1));
        }

        // The wait allows up to 60 s for the move and the battle transition.
        yield return ctx.WaitUntil(() => BattleController.Instance != null && BattleController.Instance.battleInProgress, 60f, "fight: the fight starts");
        if (BattleController.Instance == null || !BattleController.Instance.battleInProgress)
        {
            yield break;
        }
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
    }

    /// <summary>
    /// The battle's commands: the keys and the pad walk the commands, the mouse takes the cursor and a key takes
    /// it back, the pause menu opens and closes, and Return and a still click on ATTACK each click it once.
    /// </summary>
    static IEnumerator Commands(HarnessContext ctx, HarnessDevices dev)
    {
        BattleController bc = BattleController.Instance;
        BattleView view = BattleView.Instance;
        BattleCursorNavigator navigator = BattleCursorNavigator.Instance;
        CommandMenu menu = view.CommandMenuRoot.GetComponent<CommandMenu>();
        // The commands top row first, left to right.
        List<CommandButton> buttons = menu.GetComponentsInChildren<CommandButton>().Where(b => b.isActiveAndEnabled).OrderByDescending(b => HarnessDevices.CentreOf((RectTransform)b.transform).y).ThenBy(b => HarnessDevices.CentreOf((RectTransform)b.transform).x).ToList();
        CommandButton Find(string id) => buttons.FirstOrDefault(b => b.commandId == id);
        ctx.Log("commands: " + string.Join(", ", buttons.Select(b => b.commandId + "@" + HarnessDevices.CentreOf((RectTransform)b.transform).ToString("F0"))));
        ctx.Log("commands at the turn's start: " + State());

        // The mouse out of the way of the buttons.
        dev.Place(new Vector2(30, 30));
        List<string> path = new();

        // The keys walk the commands, and Unity's selection follows them.
        for (int i = 0; i < 3; i++)
        {
            yield return dev.Tap(KeyCode.S);
            path.Add(BattleHoverName());
            ctx.Check(SelectionMatchesBattleHover(), "battle: after S #" + (i + 1) + ", Unity's selection is the keys' command", State());
        }
        ctx.Log("battle: S x3 walked " + string.Join(" > ", path));
        // Each of the three presses must land on a different command. A repeated name means a
        // press did not move, or the cursor wrapped back.
        ctx.Check(path.Distinct().Count() == path.Count, "battle: each S lands on a new command", string.Join(" > ", path));
        yield return ctx.Wait(0.3f);
        CheckPrompts(ctx, "keyboard/", "battle: keyboard prompts after a key");

        // The stick steps back up one command.
        string afterKey = BattleHoverName();
        yield return dev.Stick(Vector2.up, 4, family: GamepadInput.Family.Xbox);
        string afterStick = BattleHoverName();
        // path[^2] is where the second S landed. One flick up from the third S's landing must
        // return there, so this needs all three S presses recorded.
        ctx.Check(afterStick == path[^2], "battle: one stick flick up moves back one command", afterKey + " -> " + afterStick + ", expected " + path[^2]);
        ctx.Check(SelectionMatchesBattleHover(), "battle: Unity's selection is the pad's command", State());
        yield return ctx.Wait(0.3f);
        CheckPrompts(ctx, "xbox/", "battle: pad prompts after the stick");

        CommandButton attack = Find("attack"), item = Find("item");
        if (!ctx.Check(attack != null && item != null, "battle: ATTACK and ITEM are up"))
        {
            yield break;
        }

        // The commands: the mouse takes ITEM and the keys' highlight lets go, then a key takes it back.
        for (int i = 0; i < 6 && BattleHoverName() != "defend"; i++)
        {
            yield return dev.Tap(KeyCode.S);
        }
        yield return dev.MoveTo(HarnessDevices.CentreOf((RectTransform)item.transform), 6);
        yield return ctx.Wait(0.3f);
        ctx.Check(CursorModeService.IsMouseMode, "battle: moving the mouse is mouse mode", State());
        ctx.Check(navigator.CurrentHover == null, "battle: the keys' command lets go when the mouse moves", State());
        // The count includes the inspect finger. A single finger means the keys' finger and the
        // mouse's finger are not both shown.
        ctx.Check(Fingers().Count == 1, "battle: one finger with the mouse on ITEM", string.Join(", ", Fingers()));
        ctx.Check(CommandButton.PointerOver == item || PointerOn(item.gameObject), "battle: the game knows the mouse is on ITEM", State() + "; " + DescribeHoverSelectable(item));
        yield return ctx.Screenshot("battle_mouse_on_item");

        yield return dev.Tap(KeyCode.W);
        yield return ctx.Wait(0.2f);
        string handed = BattleHoverName();
        ctx.Log("battle: W with the mouse on ITEM lands on " + handed);
        ctx.Check(CursorModeService.IsKeyboardMode, "battle: W takes over from the mouse", State());
        ctx.Check(HoverSelectable.PointerHover == null, "battle: the mouse's hover lets go when the keys take over", State());
        ctx.Check(Fingers().Count == 1, "battle: one finger after the keys take over", string.Join(", ", Fingers()));
        // W moves on from ITEM to the command before it, or stays on ITEM when it is the first.
        int index = buttons.IndexOf(item);
        // At index 0 there is no command before ITEM, so W should stay on ITEM.
        string expected = index > 0 ? buttons[index - 1].commandId : item.commandId;
        ctx.Check(handed == expected, "battle: W moves on from the command the mouse was on (ITEM, so the one above it)", "on " + handed + ", expected " + expected);
        yield return ctx.Screenshot("battle_keys_after_mouse");

        // With the mouse parked on nothing, the pad picks the commands up where the keys left them.
        string wasOn = BattleHoverName();
        yield return EmptySpot(ctx, dev, "battle");
        // The battle also has unit hover, so both must be empty. Otherwise the D-pad might
        // continue from the unit under the mouse.
        if (HoverSelectable.PointerHover == null && BattleUnitHover.Current == null)
        {
            // A single D-pad press should only bring back the keys' command and not step past it.
            yield return dev.DPad(Vector2.down, 3, family: GamepadInput.Family.Xbox);
            ctx.Check(BattleHoverName() == wasOn, "battle: with the mouse on nothing, the pad brings the cursor back where the keys were", "on " + BattleHoverName() + ", keys were on " + wasOn);
            ctx.Check(SelectionMatchesBattleHover(), "battle: and Unity's selection with it", State());
        }

        // Tab opens the pause menu.
        yield return Pause(ctx, dev);

        // Back to ATTACK with the keys.
        for (int i = 0; i < 8 && BattleHoverName() != "attack"; i++)
        {
            yield return dev.Tap(KeyCode.W);
        }
        if (!ctx.Check(BattleHoverName() == "attack", "battle: the keys reach ATTACK", "on " + BattleHoverName()))
        {
            yield break;
        }

        // Return on ATTACK clicks it once and asks for a target; Escape backs out.
        using (ClickCounter clicks = ClickCounter.On(attack.gameObject))
        {
            yield return dev.Tap(KeyCode.Return);
            yield return ctx.Wait(0.3f);
            ctx.Check(clicks.Count == 1, "battle: Return on ATTACK clicks it once", clicks.Count + " click(s)");
        }
        ctx.Check(bc.IsTargetSelecting, "battle: Return on ATTACK asks for a target", State());
        yield return dev.Tap(KeyCode.Escape);
        yield return ctx.WaitUntil(() => !bc.IsTargetSelecting && view.IsCommandMenuShowing, 3f, "battle: Escape backs out to the commands");
        yield return ctx.Wait(0.5f);

        // A still click on ATTACK in keyboard mode clicks it once and is mouse mode.
        dev.Place(HarnessDevices.CentreOf((RectTransform)attack.transform));
        yield return ctx.Frames(3);
        using (ClickCounter clicks = ClickCounter.On(attack.gameObject))
        {
            yield return dev.ClickHere();
            yield return ctx.Wait(0.3f);
            ctx.Check(clicks.Count == 1, "battle: a still click on ATTACK in keyboard mode clicks it once", clicks.Count + " click(s); " + State());
        }
        ctx.Check(CursorModeService.IsMouseMode, "battle: a click is a reach for the mouse (mouse mode)", State());
        ctx.Log("battle: after the still click: " + State());
        // ATTACK may now be waiting for a target, and Escape backs out so the commands show again.
        if (bc.IsTargetSelecting)
        {
            yield return dev.Tap(KeyCode.Escape);
            yield return ctx.WaitUntil(() => !bc.IsTargetSelecting && view.IsCommandMenuShowing, 3f, "battle: Escape backs out to the commands");
            yield return ctx.Wait(0.5f);
        }

        dev.Place(new Vector2(30, 30));
    }

    /// <summary>Moves the mouse to the screen's edges until it rests on no element and no unit.</summary>
    static IEnumerator EmptySpot(HarnessContext ctx, HarnessDevices dev, string where)
    {
        // These are fixed pixel points near the bottom and top edges. The first one that rests on
        // no element and no unit wins. If none does, the scenario only logs it and continues.
        foreach (Vector2 spot in new[] { new Vector2(960, 1060), new Vector2(1900, 1060), new Vector2(20, 1060), new Vector2(960, 20), new Vector2(1900, 20) })
        {
            yield return dev.MoveTo(spot, 6);
            yield return ctx.Wait(0.2f);
            if (HoverSelectable.PointerHover == null && BattleUnitHover.Current == null)
            {
                ctx.Log(where + ": the mouse parked on nothing at " + spot);
                yield break;
            }
        }
        ctx.Log(where + ": no empty spot found; pointer on " + (HoverSelectable.PointerHover as Component)?.name + ", unit " + BattleUnitHover.Current?.UnitName);
    }

    /// <summary>The battle's pause menu: Tab opens it with the keys on a button, the keys, the mouse and the
    /// stick move between its buttons, the fight stands still, and Escape closes it.</summary>
    static IEnumerator Pause(HarnessContext ctx, HarnessDevices dev)
    {
        yield return dev.Tap(KeyCode.Tab);
        yield return ctx.WaitUntil(() => BattlePauseMenu.Instance != null && BattlePauseMenu.Instance.IsShowing, 3f, "pause: Tab opens the pause menu");
        if (BattlePauseMenu.Instance == null || !BattlePauseMenu.Instance.IsShowing)
        {
            yield break;
        }
        yield return ctx.Wait(0.5f);
        ctx.Log("pause: opened: " + State());
        FieldCursorNavigator field = FieldCursorNavigator.Instance;
        ctx.Check(field.CurrentHover != null, "pause: opened by a key, the keys have a button", State());
        string first = HarnessFlows.HoverName();
        yield return dev.Tap(KeyCode.S);
        string second = HarnessFlows.HoverName();
        ctx.Check(second != first && second != "nothing", "pause: S moves to the next button", first + " -> " + second);
        ctx.Check(SelectionMatchesFieldHover(), "pause: Unity's selection is the keys' button", State());

        // The mouse goes onto the button the keys opened on. The stick must then move on from that
        // button to the second one, not from the keys' last button.
        Component firstButton = field.HoverTargets.FirstOrDefault(t => t != null && t.name == first);
        if (firstButton != null)
        {
            yield return dev.MoveTo(HarnessDevices.CentreOf((RectTransform)firstButton.transform), 6);
            yield return ctx.Wait(0.3f);
            ctx.Check(CursorModeService.IsMouseMode && field.CurrentHover == null && PointerOn(firstButton.gameObject), "pause: the mouse takes " + first, State());
            yield return dev.Stick(Vector2.down, 4, family: GamepadInput.Family.Xbox);
            ctx.Check(HarnessFlows.HoverName() == second, "pause: the stick moves on from " + first + " to " + second, "on " + HarnessFlows.HoverName());
            ctx.Check(HoverSelectable.PointerHover == null, "pause: the mouse's hover lets go", State());
        }

        string before = HarnessFlows.BattleFingerprint();
        yield return ctx.Wait(0.5f);
        // Two fingerprints taken 0.5 s apart must be equal while paused.
        ctx.Check(HarnessFlows.BattleFingerprint() == before, "pause: nothing moves in the fight while paused");

        yield return dev.Tap(KeyCode.Escape);
        // The close is waited on for at most 3 s. The S after it checks that the keys returned to
        // the battle commands and not to the pause buttons.
        yield return ctx.WaitUntil(() => !BattlePauseMenu.Instance.IsShowing, 3f, "pause: Escape closes it");
        yield return ctx.Wait(0.4f);
        ctx.Log("pause: closed: " + State());
        yield return dev.Tap(KeyCode.S);
        ctx.Check(BattleCursorNavigator.Instance.CurrentHover is Component hover && hover != null && hover.GetComponent<CommandButton>() != null, "pause: after it closes, the keys are back on the commands", State());
    }

    static string DescribeHoverSelectable(Component c)
    {
        HoverSelectable h = c.GetComponent<HoverSelectable>();
        if (h == null)
        {
            return "no HoverSelectable";
        }
        BindingFlags ps = BindingFlags.Instance | BindingFlags.NonPublic;
        // Private fields are read by reflection for the log only. If a field is absent, the value
        // shows as "none" or blank and no exception is thrown.
        Component owner = typeof(HoverSelectable).GetField("activeHoverOwner", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as Component;
        Canvas canvas = c.GetComponentInParent<Canvas>();
        Canvas root = canvas != null ? canvas.rootCanvas : null;
        // What the raycast finds under the pointer, nearest first.
        List<RaycastResult> hits = new();
        // The raycast uses the game's pointer position, so the log shows what actually lies under
        // the virtual mouse.
        EventSystem.current?.RaycastAll(new PointerEventData(EventSystem.current) { position = CursorModeService.PointerPosition }, hits);
        return "inside " + typeof(HoverSelectable).GetField("isPointerInside", ps)?.GetValue(h) + ", owner " + (owner != null ? owner.name : "none") + ", " +
               "interactable " + h.IsInteractable() + ", canvas " + (canvas?.name) + "(" + canvas?.renderMode + ", cam " + (canvas != null && canvas.worldCamera != null ? canvas.worldCamera.name : "none") + "), " +
               "root " + (root?.name) + "(cam " + (root != null && root.worldCamera != null ? root.worldCamera.name : "none") + "), pointer " + CursorModeService.PointerPosition.ToString("F0") + ", " +
               "hits " + string.Join(" > ", hits.Take(5).Select(hit => hit.gameObject.name)) + ", " +
               "selectables " + string.Join("+", c.GetComponents<Selectable>().Select(x => x.GetType().Name));
    }

    static string BattleHoverName()
    {
        // The command's id, else the hovered element's name
        string id = (BattleCursorNavigator.Instance?.CurrentHover as Component)?.GetComponent<CommandButton>()?.commandId;
        // The command's id is preferred, because the checks compare against ids such as "attack".
        // Other hovers fall back to the object's name, and "nothing" when there is none.
        return id ?? (BattleCursorNavigator.Instance?.CurrentHover as Component)?.name ?? "nothing";
    }

    /// <summary>Whether Unity's selection is the battle cursor's command; a hover that is not a Selectable only
    /// requires that no command is selected.</summary>
    static bool SelectionMatchesBattleHover()
    {
        Component hover = BattleCursorNavigator.Instance?.CurrentHover as Component;
        GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        // A hover that is not a Selectable, such as a unit, cannot be Unity's selection. For it,
        // the rule is only that no command is selected alongside it.
        if (hover != null && hover.GetComponent<Selectable>() == null)
        {
            return selected == null || selected.GetComponent<CommandButton>() == null;
        }
        return hover != null && selected == hover.gameObject;
    }

    static List<string> Fingers()
    {
        BattleFingersManager manager = BattleFingersManager.Instance;
        if (manager == null)
        {
            return new List<string>();
        }
        // A finger is named after its parent so that the fingers on different commands are told
        // apart in the log.
        List<string> shown = manager.ActiveFingers.Where(f => f != null && f.isActiveAndEnabled).Select(f => f.transform.parent != null ? f.transform.parent.name : f.name).ToList();
        if (manager.InspectFinger != null && manager.InspectFinger.isActiveAndEnabled)
        {
            shown.Add("inspect");
        }
        return shown;
    }

    /// <summary>Aiming: ATTACK asks for a target. With the mouse resting on the first target, the keys move the
    /// aim and it stays put, the mouse on another enemy aims at it, the stick moves the aim again, and the pad's
    /// B backs out to the commands.</summary>
    static IEnumerator Aiming(HarnessContext ctx, HarnessDevices dev)
    {
        BattleController bc = BattleController.Instance;
        BattleView view = BattleView.Instance;
        ActorTargetSelector selector = bc.targetSelectorUI;
        for (int i = 0; i < 8 && BattleHoverName() != "attack"; i++)
        {
            yield return dev.Tap(KeyCode.W);
        }
        yield return dev.Tap(KeyCode.Return);
        // The wait needs both target selection and an aimed unit. The positions below depend on
        // that first aimed unit.
        yield return ctx.WaitUntil(() => bc.IsTargetSelecting && selector.CurrentHoveredUnit != null, 3f, "aim: ATTACK aims at someone");
        if (!bc.IsTargetSelecting)
        {
            yield break;
        }
        yield return ctx.Wait(0.3f);
        // Only living enemies (HP of 1 or more) that the selector can target are kept as places
        // for the mouse.
        List<BattleUnit> enemies = bc.enemyUnits.Where(e => e != null && e.CurrHP >= 1 && selector.CanTarget(e)).Cast<BattleUnit>().ToList();
        BattleUnit first = selector.CurrentHoveredUnit;
        ctx.Log("aim: on " + first?.UnitName + "; enemies " + string.Join(", ", enemies.Select(e => e.UnitName + "@" + UnitScreen(e).ToString("F0"))));
        // The mouse rests on the unit the aim is on.
        dev.Place(UnitScreen(first));
        yield return ctx.Frames(2);
        yield return dev.Tap(KeyCode.D);
        BattleUnit keyed = selector.CurrentHoveredUnit;
        // D may not move the aim, for example on the last unit in that direction, so A is tried
        // the other way.
        if (keyed == first) // the key did not move the aim, so another key does
        {
            yield return dev.Tap(KeyCode.A);
            keyed = selector.CurrentHoveredUnit;
        }
        yield return ctx.Wait(0.4f);
        ctx.Check(keyed != first && selector.CurrentHoveredUnit == keyed, "aim: the keys' aim stays put with the hidden mouse resting on another unit",
            "keys aimed " + keyed?.UnitName + ", now " + selector.CurrentHoveredUnit?.UnitName + ", mouse rests on " + first?.UnitName + "; " + State());
        // The mouse to another enemy: it aims at it.
        BattleUnit mouseTarget = enemies.FirstOrDefault(e => e != selector.CurrentHoveredUnit) ?? first;
        // Coming from 40 px above makes the arrival a real mouse move, which is what lets the
        // mouse take the aim.
        yield return dev.MoveTo(UnitScreen(mouseTarget) + new Vector2(0, 40), 2);
        yield return dev.MoveTo(UnitScreen(mouseTarget), 4);
        yield return ctx.Wait(0.3f);
        ctx.Check(CursorModeService.IsMouseMode, "aim: moving the mouse is mouse mode", State());
        ctx.Check(selector.CurrentHoveredUnit == mouseTarget, "aim: the mouse on " + mouseTarget?.UnitName + " aims at it", "aimed " + selector.CurrentHoveredUnit?.UnitName + "; " + State());
        yield return ctx.Screenshot("aim_mouse");

        // The stick moves the aim from the resting mouse, and the pad backs out to the commands with B.
        BattleUnit mouseAimed = selector.CurrentHoveredUnit;
        yield return dev.Stick(Vector2.right, 4, family: GamepadInput.Family.Xbox);
        BattleUnit padAimed = selector.CurrentHoveredUnit;
        // The stick should put the game in keys mode with the pad as the device, while the mouse
        // still rests on a unit.
        ctx.Check(CursorModeService.IsKeyboardMode && CursorModeService.UsingController, "aim: the stick is the pad", State());
        ctx.Log("aim: the stick moved " + mouseAimed?.UnitName + " -> " + padAimed?.UnitName);
        // The mouse still rests on a unit: the pad's aim stays in charge.
        yield return ctx.Wait(0.4f);
        ctx.Check(selector.CurrentHoveredUnit == padAimed, "aim: the pad's aim stays put with the hidden mouse resting on a unit", "pad aimed " + padAimed?.UnitName + ", now " + selector.CurrentHoveredUnit?.UnitName);
        CheckPrompts(ctx, "xbox/", "aim: pad prompts while aiming with the pad");
        // Button 1 is B on the Xbox layout.
        yield return dev.PadTap(1, GamepadInput.Family.Xbox); // B
        yield return ctx.WaitUntil(() => !bc.IsTargetSelecting && view.IsCommandMenuShowing, 3f, "aim: pad B backs out to the commands");
        yield return ctx.Wait(0.5f);
        ctx.Log("aim: after pad B: " + State());
        ctx.Check(BattleCursorNavigator.Instance.CurrentHover != null, "aim: backing out with the pad leaves the pad on a command", State());
    }

    static Vector2 UnitScreen(BattleUnit unit)
    {
        IBattleUnitView view = unit != null ? BattleStage.ViewFor(unit) : null;
        return view != null ? BattleStage.ScreenPointOf(view.Root) : Vector2.zero;
    }

    static string State()
    {
        // c != null uses Unity's null test, so a destroyed component prints "none" and not its
        // name.
        string Name(object o) => o is Component c && c != null ? c.name : o != null ? o.ToString() : "none";
        IHoverTarget fieldHover = FieldCursorNavigator.HasInstance ? FieldCursorNavigator.Instance.CurrentHover : null;
        IHoverTarget battleHover = BattleCursorNavigator.Instance != null ? BattleCursorNavigator.Instance.CurrentHover : null;
        GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        return "mode " + (CursorModeService.IsMouseMode ? "mouse" : "keys") +
               ", device " + (CursorModeService.UsingController ? "pad" : "keyboard") +
               ", field nav " + (FieldCursorNavigator.UsingKeyboard ? "on" : "off") + ":" + Name(fieldHover) +
               ", battle nav " + (BattleCursorNavigator.UsingKeyboard ? "on" : "off") + ":" + Name(battleHover) +
               ", pointer hover " + Name(HoverSelectable.PointerHover) +
               ", selected " + (selected != null ? selected.name : "none");
    }

    static void CheckPrompts(HarnessContext ctx, string prefix, string what)
    {
        // Prompt images are found by the sprite name's prefix. At least one must show, and all of
        // them must match the device's prefix, so a single leftover keyboard icon beside pad icons
        // fails.
        List<string> found = UnityEngine.Object.FindObjectsByType<Image>(FindObjectsSortMode.None)
            .Where(image => image.isActiveAndEnabled && image.sprite != null && (image.sprite.name.StartsWith("xbox/") || image.sprite.name.StartsWith("playstation/") || image.sprite.name.StartsWith("keyboard/")))
            .Select(image => image.sprite.name + " (" + image.transform.parent?.name + "/" + image.name + ")")
            .OrderBy(n => n)
            .ToList();
        ctx.Check(found.Count > 0 && found.All(n => n.StartsWith(prefix)), what, string.Join(", ", found));
    }

    /// <summary>Counts the clicks a button hands out: HoverButton's own onClick, or else the Button component's.</summary>
    sealed class ClickCounter : System.IDisposable
    {
        public int Count { get; private set; }
        private readonly UnityEngine.Events.UnityEvent evt;
        private readonly UnityEngine.Events.UnityAction listener;

        private ClickCounter(UnityEngine.Events.UnityEvent evt)
        {
            this.evt = evt;
            // The listener is kept in a field so that Dispose removes this exact delegate.
            this.listener = () => Count++;
            evt?.AddListener(listener);
        }

        /// <summary>
        /// HoverButton's onClick takes precedence over Button's. A null object, or one with neither
        /// component, gives a counter with no event, whose Count stays 0.
        /// </summary>
        public static ClickCounter On(GameObject go)
        {
            if (go == null) return new ClickCounter(null);
            if (go.TryGetComponent(out HoverButton hoverButton)) return new ClickCounter(hoverButton.onClick);
            if (go.TryGetComponent(out UnityEngine.UI.Button button)) return new ClickCounter(button.onClick);
            return new ClickCounter(null);
        }

        public void Dispose()
        {
            evt?.RemoveListener(listener);
        }
    }
}
