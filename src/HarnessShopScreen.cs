/*
 * Starts a run from a fixed seed, enters the lowest, leftmost shop on the map, and checks the shop
 * screen by reading rect positions, text state and the results of simulated key presses, clicks
 * and pointer moves. Scenario wraps Body so the simulated pointer is cleared however Body ends.
 * The steps must run in order: gold is set to 30 before the shop opens so some rows come out
 * greyed, raised by 2000 before buying, the spare weapons are added before the sell tab opens, and
 * mouse mode is entered just for the key-item hover. Only failures during run start, map readiness
 * and shop opening end the scenario early; any other failed check is recorded and the walk goes
 * on.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// The shop screen: three item windows, the cursor ranging over all of them as one,
// a detail window, greyed stock, buy and sell. The harness reads the screen, it never
// draws it, so every claim below is about where a rect is and what a button's
// activation does.
public static class HarnessShopScreen
{
    /// <summary>
    /// Fixed seed passed to StartNewRun; the stock and window counts checked below depend on the
    /// run it produces.
    /// </summary>
    const string Seed = "harness-seed-1";

    // The synthetic pointer is released however the scenario ends.
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // The finally block runs when Body completes, including after an early yield break, and
        // when the iterator is disposed before completing.
        try { yield return Body(ctx); }
        finally { CursorModeService.SimulatePointer(null); }
    }

    // ---- helpers ------------------------------------------------------------

    static bool Showing() => ShopMenu.Instance != null && ShopMenu.Instance.IsShowing;
    /// <summary>
    /// The as cast yields null whenever the hover is anything other than a ShopRow, such as a
    /// command button, and Describe prints null as "nothing".
    /// </summary>
    static ShopRow Hovered() => FieldCursorNavigator.Instance.CurrentHover as ShopRow;
    /// <summary>
    /// The null-conditionals keep a row with no item or no window from throwing inside log and
    /// failure messages.
    /// </summary>
    static string Describe(ShopRow row) => row == null ? "nothing" : $"{row.Item?.displayName} in {row.Window?.Category}";

    static Rect ScreenRect(RectTransform rt)
    {
        // GetWorldCorners fills the corners in the order bottom-left, top-left, top-right,
        // bottom-right, so index 0 and index 2 are the opposite corners.
        var corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        // A null camera projects the world point straight to screen space, which matches a
        // screen-space overlay canvas; y counts up from the bottom of the screen.
        var min = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
        var max = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    /// <summary>
    /// The one-pixel slack on each side absorbs rounding, so an inner xMin of 99.5 still counts as
    /// inside an outer xMin of 100.
    /// </summary>
    static bool Inside(Rect inner, Rect outer, float slack = 1f)
        => inner.xMin >= outer.xMin - slack && inner.xMax <= outer.xMax + slack
        && inner.yMin >= outer.yMin - slack && inner.yMax <= outer.yMax + slack;

    // ---- the scenario --------------------------------------------------------

    static IEnumerator Body(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        // Each wait or flow sets ctx.Passed on failure, and the scenario stops there because
        // nothing after it could be meaningful.
        if (!ctx.Passed) yield break;
        var tracker = Map.MapPlayerTracker.Instance;
        yield return ctx.WaitUntil(() => !tracker.Locked, 10f, "map is selectable");
        if (!ctx.Passed) yield break;

        // Lowest floor, leftmost: nothing is locked there, stock or fork.
        var shopNode = Map.MapView.Instance.MapNodes
            .Where(n => n.Node.nodeType == Map.NodeType.Store)
            .OrderBy(n => n.Node.point.y).ThenBy(n => n.Node.point.x)
            .FirstOrDefault();
        // FirstOrDefault gives null when the map has no Store node.
        if (!ctx.Check(shopNode != null, "the map has a shop")) yield break;

        var state = ExpeditionState.Instance;
        state.AddGold(30 - state.Gold);

        // Keyboard mode is requested before entering the node, so the opening checks read the
        // keyboard cursor.
        CursorModeService.RequestKeyboardMode(true);
        tracker.ReenterNode(shopNode.Node.point);
        yield return ctx.WaitUntil(Showing, 10f, "the shop opens");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);

        var shop = ShopMenu.Instance;
        var view = shop.View;
        // The stock list is found by a key ending in ":" plus the current floor number, taking the
        // first match. When there is none, an empty list stands in and the count check below
        // fails.
        string key = state.floorShopItems.Keys.FirstOrDefault(k => k.EndsWith($":{state.currentFloorNumber}"));
        var stock = key != null ? state.floorShopItems[key] : new List<string>();
        var rows = view.AllRows.ToList();
        ctx.Log($"stock: {string.Join(", ", rows.Select(Describe))}");

        // This also requires the stock to be non-empty, so an empty shop can't pass on 0 equals 0.
        ctx.Check(rows.Count == stock.Count && stock.Count > 0, "a row for everything in stock",
            $"{rows.Count} rows, {stock.Count} in stock");

        // Every row is in the window its category names, and the stock spreads
        // over more than one window or the windows have not proven anything.
        var misfiled = rows.Where(r => ShopCategories.Of(r.Item) != r.Window.Category).Select(Describe).ToList();
        ctx.Check(misfiled.Count == 0, "every row sits in its category's window", string.Join("; ", misfiled));
        // At least three distinct categories must hold rows; a single window would make the
        // misfiled check above prove little.
        ctx.Check(rows.Select(r => r.Window.Category).Distinct().Count() >= 3,
            "the stock spreads over several windows",
            string.Join(", ", rows.Select(r => r.Window.Category).Distinct()));

        // No two windows overlap.
        var rects = ShopCategories.All.ToDictionary(c => c, c => ScreenRect(view.Window(c).Rect));
        // Each category is compared only with the categories ordered after it, so every unordered
        // pair is tested once; Items and Weapons are compared, and Weapons and Items are not
        // compared again.
        var overlaps = new List<string>();
        foreach (var c in ShopCategories.All)
        foreach (var d in ShopCategories.All.Where(d => d > c))
            if (rects[c].Overlaps(rects[d])) overlaps.Add($"{c}/{d}");
        ctx.Check(overlaps.Count == 0, "the category windows don't overlap", string.Join(", ", overlaps));

        // Every window on screen, every row inside its viewport, every name
        // whole, the shopkeeper and the buttons present.
        var screen = new Rect(0f, 0f, Screen.width, Screen.height);
        // The screen rect starts at 0,0, the same origin that ScreenRect's projected points use.
        ctx.Check(rects.Values.All(r => Inside(r, screen)),
            "every window is on screen",
            string.Join("; ", rects.Select(p => $"{p.Key} {p.Value}")));
        // Rows are measured against their window's Viewport rather than the window's outer rect,
        // so a row hidden under the scroll mask counts as spilling.
        var spilling = rows.Where(r => !Inside(ScreenRect(r.Rect), ScreenRect(r.Window.Viewport))).Select(Describe).ToList();
        ctx.Check(spilling.Count == 0, "every row fits inside its window", string.Join("; ", spilling));

        // Force the layout first, so truncation is read off the current text.
        foreach (var r in rows) r.NameText.ForceMeshUpdate();
        // isTextTruncated is read only after ForceMeshUpdate has rebuilt each mesh.
        var truncated = rows.Where(r => r.NameText.isTextTruncated).Select(Describe).ToList();
        ctx.Check(truncated.Count == 0, "no item name is cut short", string.Join("; ", truncated));
        ctx.Check(view.BuyCommand != null && view.ShopkeeperLine.Length > 0, "the shopkeeper greets", view.ShopkeeperLine);
        ctx.Check(view.GoldText.Contains(state.Gold.ToString()), "the gold window shows the party's gold", view.GoldText);

        var pricey = rows.Where(r => r.Price > state.Gold).ToList();
        // With 30 gold, a 45-gold row must be grey and a 30-gold row must not be, since only
        // prices strictly above the gold are dear.
        ctx.Check(pricey.Count > 0 && pricey.All(r => r.Dimmed)
                && rows.Where(r => r.Price <= state.Gold).All(r => !r.Dimmed),
            "rows the party can't afford are greyed, the rest aren't",
            string.Join(", ", rows.Select(r => $"{r.Item.displayName} {r.Price}{(r.Dimmed ? " grey" : "")}")));

        yield return ctx.Screenshot("shop_buy");

        // ---- navigation: three windows read as one body ----
        var first = Hovered();
        // rows[0] is the first entry of AllRows in its enumeration order.
        ctx.Check(first != null && first == rows[0], "the cursor starts on the first row", Describe(first));
        ctx.Check(first != null && view.DetailItem == first.Item, "the detail window shows the row under the cursor",
            view.DetailItem?.displayName ?? "nothing");

        var start = Hovered();
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight, 3);
        var right = Hovered();
        // Right must change windows and land on one whose left edge sits further right on screen.
        ctx.Check(right != null && right.Window != start?.Window && ScreenRect(right.Window.Rect).xMin > ScreenRect(start.Window.Rect).xMin,
            "Right moves to the next window over", $"{Describe(start)} -> {Describe(right)}");
        ctx.Check(right != null && view.DetailItem == right.Item, "and the detail follows", view.DetailItem?.displayName ?? "nothing");

        yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp, 3);
        var toolbar = FieldCursorNavigator.Instance.CurrentHover as ShopCommand;
        ctx.Check(toolbar != null, "Up from a top window reaches the commands", (FieldCursorNavigator.Instance.CurrentHover as MonoBehaviour)?.name ?? "nothing");
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
        ctx.Check(Hovered() != null, "Down goes back to the rows", Describe(Hovered()));

        // ---- Confirm on a greyed row buys nothing, and says so ----
        var greyed = view.AllRows.FirstOrDefault(r => r.Price > state.Gold);
        if (greyed != null)
        {
            FieldCursorNavigator.Instance.ForceHover(greyed, false);
            // Two frames let the forced hover take effect before Confirm is pressed.
            yield return ctx.Frames(2);
            int goldBefore = state.Gold;
            int stockBefore = stock.Count;
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            ctx.Check(state.Gold == goldBefore && state.floorShopItems[key].Count == stockBefore,
                "Confirm on a row too dear buys nothing", $"gold {goldBefore} -> {state.Gold}, stock {stockBefore} -> {state.floorShopItems[key].Count}");
            // The refusal is matched on the word "afford" in the shopkeeper's line.
            ctx.Check(view.ShopkeeperLine.Contains("afford"), "and the shopkeeper says so", view.ShopkeeperLine);
            yield return ctx.Wait(0.6f);
            yield return ctx.Screenshot("shop_cant_afford");
        }

        // ---- buying: Confirm, the row stays put, the gold follows ----
        state.AddGold(2000); // room to buy
        // The view flips to the sell tab and back before rows are read again, so the next rows
        // come from the buy tab as shown after the gold change.
        shop.ShowSellTab();
        shop.ShowBuyTab();
        yield return ctx.Frames(2);

        var windowRows = view.Window(ShopCategory.Items).Rows;
        if (ctx.Check(windowRows.Count >= 2, "the ITEMS window has two rows or more", $"{windowRows.Count}"))
        {
            // Index 1 depends on the Count >= 2 guard just above.
            var bought = windowRows[1];
            string boughtId = bought.ItemId;
            // The count is summed over every inventory entry with this id, so stacks of 3 and 1
            // give 4, and a purchase must make it 5.
            int beforeBuy = state.Inventory.GetAll().Where(s => s.itemId == boughtId).Sum(s => s.count);
            FieldCursorNavigator.Instance.ForceHover(bought, false);
            yield return ctx.Frames(2);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
            int afterBuy = state.Inventory.GetAll().Where(s => s.itemId == boughtId).Sum(s => s.count);
            ctx.Check(afterBuy == beforeBuy + 1, "Confirm buys the row", $"{boughtId}: {beforeBuy} -> {afterBuy}");
            var still = Hovered();
            ctx.Check(still != null && still.Window.Category == ShopCategory.Items, "the cursor stays in ITEMS", Describe(still));
            ctx.Check(view.ShopkeeperLine.StartsWith("Thank"), "the shopkeeper thanks the party", view.ShopkeeperLine);
            ctx.Check(view.GoldText.Contains(state.Gold.ToString()), "the gold window follows the purchase", view.GoldText);
            yield return ctx.Wait(0.6f);
            yield return ctx.Screenshot("shop_after_buy");
        }

        // ---- selling: the bag in the same windows, scrolling by rows ----
        foreach (string weapon in SpareWeapons) state.Inventory.Add(weapon, 1);
        HarnessFlows.Click(view.SellCommand.gameObject);
        yield return ctx.Frames(2);
        ctx.Check(view.ShopkeeperLine.Contains("selling"), "SELL opens the sell tab", view.ShopkeeperLine);
        var sellRows = view.AllRows.ToList();
        ctx.Check(sellRows.Count > 0 && sellRows.All(r => ShopCategories.Of(r.Item) == r.Window.Category),
            "the bag is sorted into the same windows",
            string.Join("; ", sellRows.Select(Describe)));
        // Each sell row's price must equal the item's sellPrice; the message prints both numbers.
        ctx.Check(sellRows.All(r => r.Price == r.Item.sellPrice),
            "rows show what the shop pays", string.Join(", ", sellRows.Select(r => $"{r.Item.displayName} {r.Price}/{r.Item.sellPrice}")));

        var weapons = view.Window(ShopCategory.Weapons);
        ctx.Check(weapons.Rows.Count >= SpareWeapons.Length, "WEAPONS lists every spare weapon",
            $"{weapons.Rows.Count}");
        // Before any scrolling, only the more-below arrow should be lit.
        ctx.Check(weapons.ShowsMoreBelow && !weapons.ShowsMoreAbove, "a full window shows the more-below arrow");
        FieldCursorNavigator.Instance.ForceHover(weapons.Rows[0], false);
        yield return ctx.Frames(2);

        // Down all the way: each step lands on a row and brings it whole into view.
        var hidden = new List<string>();
        // Starting from row 0, Count - 1 presses reach the last row; with 6 rows that is steps 1
        // to 5.
        for (int step = 1; step < weapons.Rows.Count; step++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown, 3);
            // The wait gives any scroll time to finish before the row's rect is read.
            yield return ctx.Wait(0.6f);
            var row = Hovered();
            if (row == null || row.Window != weapons || !Inside(ScreenRect(row.Rect), ScreenRect(weapons.Viewport)))
                hidden.Add($"step {step}: {Describe(row)}");
        }
        ctx.Check(hidden.Count == 0, "Down walks the window, each row scrolled into view", string.Join("; ", hidden));
        var viewport = ScreenRect(weapons.Viewport);
        // Only rows that overlap the viewport without fitting inside it count; rows wholly out of
        // view are fine.
        var straddling = weapons.Rows.Where(r => { var rect = ScreenRect(r.Rect); return rect.Overlaps(viewport) && !Inside(rect, viewport); })
            .Select(Describe).ToList();
        ctx.Check(straddling.Count == 0, "scrolled by whole rows: none is half in view", string.Join("; ", straddling));
        ctx.Check(weapons.ShowsMoreAbove && !weapons.ShowsMoreBelow, "at the bottom the arrow points up", (string)null);
        yield return ctx.Wait(0.4f);
        yield return ctx.Screenshot("shop_sell_scrolled");

        // Back to the buy tab, whose KEY ITEMS window is read next.
        HarnessFlows.Click(view.BuyCommand.gameObject);
        yield return ctx.Frames(2);

        // ---- the mouse reaches the rows too: hover on a key item ----
        var keyItems = view.Window(ShopCategory.KeyItems).Rows;
        ShopRow keyRow = keyItems
            .FirstOrDefault();
        if (ctx.Check(keyRow != null, "KEY ITEMS has stock", (string)null))
        {
            // The pointer is only simulated after mouse mode is on, and four frames let the hover
            // register before the checks.
            CursorModeService.InternalRequestMouseMode(true);
            yield return ctx.Frames(2);
            CursorModeService.SimulatePointer(ScreenRect(keyRow.Rect).center);
            yield return ctx.Frames(4);
            ctx.Check(view.HoveredRow == keyRow && view.DetailItem == keyRow.Item,
                "the mouse hovers a key item", $"{Describe(view.HoveredRow)}, detail {view.DetailItem?.displayName ?? "nothing"}");
            // The pointer's owner is compared against the row's RectTransform itself.
            ctx.Check(FieldMenuPointerManager.CurrentOwner == keyRow.Rect, "and the finger points at it");
            yield return ctx.Wait(0.4f);
            yield return ctx.Screenshot("shop_mouse_hover");
            // A click through the same handler buys it.
            string keyId = keyRow.ItemId;
            // The click goes through the row's own GameObject, and the purchase is checked with
            // HasKeyItem rather than by counting inventory.
            HarnessFlows.Click(keyRow.gameObject);
            yield return ctx.Frames(2);
            ctx.Check(state.HasKeyItem(keyId), "a click buys it", keyId);
            // The pointer is cleared here so the keyboard Cancel below isn't competing with a
            // hover; Scenario's finally clears it again regardless.
            CursorModeService.SimulatePointer(null);
        }

        // ---- and out through Cancel, which must release the overworld ----
        CursorModeService.RequestKeyboardMode(true);
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
        // Closing the shop isn't enough; the map tracker must also unlock within five seconds.
        yield return ctx.WaitUntil(() => !Showing() && !tracker.Locked, 5f, "Cancel leaves the shop");
    }

    // Six weapons: more stock than any window shows at once, so the sell trip scrolls.
    static readonly string[] SpareWeapons = { "weapon:iron_sword", "weapon:goblin_bow", "weapon:healing_staff",
        "weapon:iron_hammer", "weapon:filthy_dagger", "weapon:bamboo_katana" };
}
