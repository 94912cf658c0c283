/*
 * Two harness scenarios that drive the live game and check the results. The shop scenario starts a
 * run and picks a shop on the map. It buys and sells through ShopMenu while checking
 * ExpeditionState's gold, key items and the shop's parallel stock and price lists. It then leaves
 * and reopens the shop by click, by keyboard and after Continue, to confirm the stock stays as it
 * was left. The coroutine-rules scenario starts the same small routines under three BattleSim
 * modes and compares the order of the marks they write into rulesMarks. Most steps wait through
 * ctx.WaitUntil and end the scenario with yield break once ctx.Passed turns false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Map;
using UnityEngine;

/// <summary>
/// The behavioral scenarios. Each one drives the real game - starts a run, walks the map,
/// opens menus - and verifies the outcome against real data, taking a screenshot at
/// interesting moments. Reads as a dumb player's session.
/// </summary>
public static partial class HarnessScenarios
{
    /// <summary>
    /// Buying key items out of a shop: they're paid for and granted at once, the stock survives
    /// leaving, reopening and Continue, and a bought-out shop stays empty.
    /// </summary>
    [HarnessScenario("shops", "Reaches a shop on the map, checks its key-item stock, buys one, and checks that reopening shows the shop as it was left.")]
    public static IEnumerator Shops(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed)
        {
            yield break;
        }

        Map.MapPlayerTracker tracker = Map.MapPlayerTracker.Instance;
        yield return ctx.WaitUntil(() => tracker.mapManager?.CurrentMap != null && Map.MapView.Instance != null && Map.MapView.Instance.MapNodes != null && tracker.IsSelectable(), 10f, "map is selectable", true);
        // Orders shops by lowest point.y, then lowest point.x, so a map with several shops always
        // yields the same one for a given run.
        Map.MapNode shopNode = Map.MapView.Instance.MapNodes.Where(n => n.Node.nodeType == Map.NodeType.Store).OrderBy(n => n.Node.point.y).ThenBy(n => n.Node.point.x).FirstOrDefault();
        if (!ctx.Check(shopNode != null, "the map has a shop", null))
        {
            yield break;
        }

        // The shop's map point is kept because after Continue the node has to be looked up again
        // by this point.
        Vector2Int shopSpot = shopNode.Node.point;
        // Goes straight into the shop node by its point instead of clicking it.
        tracker.ReenterNode(shopSpot);
        yield return ctx.WaitUntil(ShopShowing, 10f, "the shop opens", true);
        if (!ctx.Passed)
        {
            yield break;
        }

        ExpeditionState state = ExpeditionState.Instance;
        // Floor number and path length are recorded here so the reopen check can prove that
        // reopening does not advance the player.
        int floor = state.currentFloorNumber;
        int steps = tracker.mapManager.CurrentMap.path.Count;

        // The stock cache is a dictionary keyed by string; this takes the first entry holding at
        // least two items. The check below repeats the test so the failure message can show either
        // "no stock cached" or the stock that was found.
        string key = state.floorShopItems.Keys.FirstOrDefault(k => !(state.floorShopItems[k].Count < 2));
        if (!ctx.Check(key != null && !(state.floorShopItems[key].Count < 2), "the shop is stocked", key == null ? "no stock cached" : string.Join(", ", state.floorShopItems[key])))
        {
            yield break;
        }

        // Enough gold that no purchase in this part can fail for lack of money.
        state.AddGold(100000);
        // Pairs each stock id with its slot index, because prices live in a parallel list indexed
        // by slot. For example, the stock [keyitem:a, potion, keyitem:b] yields (keyitem:a, 0) and
        // (keyitem:b, 2).
        List<(string Id, int Slot)> keyItems = state.floorShopItems[key].Select((id, i) => (id, i)).Where(e => e.Item1.StartsWith("keyitem:")).ToList();
        ctx.Check(keyItems.Count == 3 && keyItems.Select(e => e.Item1).Distinct().Count() == 3, "the shop stocks 3 distinct key items", string.Join(", ", keyItems.Select(e => e.Item1)));
        ctx.Check(keyItems.All(e => state.floorShopItemPrices[key][e.Slot] > 0), "key items cost gold", string.Join(", ", keyItems.Select(e => state.floorShopItemPrices[key][e.Slot])));
        // The two checks above only record a failure, so the scenario carries on and the
        // buy-and-sell steps run only if at least one key item is stocked.
        if (keyItems.Count > 0)
        {
            var (keyId, slot) = keyItems[0];
            // Gold and price are read before buying, because the purchase removes the item from
            // the stock list that the price is indexed against.
            int goldBefore = state.Gold;
            int price = state.floorShopItemPrices[key][slot];

            // Buy it at the price shown on it
            ShopMenu.Instance.TryBuyItem(keyId, price, slot);
            // One check covers all three effects of a purchase: the item is owned, gold drops by
            // exactly the price, and the item has left the stock.
            ctx.Check(state.HasKeyItem(keyId) && state.Gold == goldBefore - price && !state.floorShopItems[key].Contains(keyId), "buying a key item grants it", $"{keyId} owned={state.HasKeyItem(keyId)} gold {goldBefore} -> {state.Gold}");

            // The bought relic is for sale back from the Sell tab, a crystal shard is not.
            state.AddKeyItem("crystal_earth");
            List<string> soldIds = SellListIds();
            ctx.Check(soldIds.Any(id => id == keyId), "the bought relic is on the sell list", string.Join(", ", soldIds));
            // Matches by substring, so any sell-list id containing crystal_earth counts as a
            // failure.
            ctx.Check(!soldIds.Any(id => id.Contains("crystal_earth")), "a crystal shard isn't for sale", string.Join(", ", soldIds));
            // Reads the sell price from the database, and uses 0 when the item has no entry, which
            // makes the 75-gold check below fail.
            int sellValue = GameDatabase.Instance.Get<ItemJson>(keyId)?.sellPrice ?? 0;
            int goldListed = state.Gold;
            ShopMenu.Instance.ShowSellTab();
            // A frame passes after switching tabs before the sale is attempted.
            yield return null;
            ShopMenu.Instance.TrySellItem(keyId);
            yield return null;
            ctx.Check(sellValue == 75 && !state.HasKeyItem(keyId) && state.Gold == goldListed + sellValue, "selling the relic pays 75 gold and takes it away", $"{keyId} sells for {sellValue}, owned={state.HasKeyItem(keyId)}, gold {goldListed} -> {state.Gold}");
            ctx.Check(!state.GetOwnedKeyItems().Any(item => item.id == keyId), "and it's off the relic bar", null);
            yield return ctx.Screenshot("shop_relic_sold");
            state.RemoveKeyItem("crystal_earth");
            ShopMenu.Instance.ShowBuyTab();
            yield return null;
        }

        // After the key-item steps this buys whatever now sits in slot 0 at slot 0's price. The
        // stock is then copied, and that copy is the reference for every later "stock is what was
        // left" comparison.
        ShopMenu.Instance.TryBuyItem(state.floorShopItems[key][0], state.floorShopItemPrices[key][0], 0);
        List<string> stockBefore = new List<string>(state.floorShopItems[key]);
        yield return ctx.Screenshot("shop_after_buy");

        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
        yield return ctx.WaitUntil(() => !ShopShowing(), 5f, "Cancel leaves the shop", true);
        if (!ctx.Passed)
        {
            yield break;
        }
        ctx.Check(tracker.CanSelectNode(shopNode), "the shop just left can be picked again", null);
        // A short pause so the map's keyboard highlight has settled before it is read.
        yield return ctx.Wait(0.3f);
        Map.MapNode highlighted = HarnessFlows.MapHighlight();
        ctx.Check(highlighted != null && highlighted != shopNode, "the keyboard cursor starts on an onward node", $"on {highlighted?.Node.nodeType.ToString() ?? "nothing"}");
        yield return ctx.Screenshot("map_after_leaving_shop");

        // Gold is recorded just before the click so the next checks can show that reopening
        // charges nothing.
        int goldBeforeReopen = state.Gold;
        HarnessFlows.ClickMapNode(shopNode);
        yield return ctx.WaitUntil(ShopShowing, 5f, "clicking the shop reopens it", true);
        if (!ctx.Passed)
        {
            yield break;
        }
        ctx.Check(state.currentFloorNumber == floor && tracker.mapManager.CurrentMap.path.Count == steps, "reopening doesn't move the player", string.Format("floor {0} -> {1}, path {2} -> {3}", new object[]{ floor, state.currentFloorNumber, steps, tracker.mapManager.CurrentMap.path.Count }));
        ctx.Check(state.Gold == goldBeforeReopen, "reopening is free", null);
        ctx.Check(state.floorShopItems[key].SequenceEqual(stockBefore), "the stock is what was left", string.Join(", ", state.floorShopItems[key]));
        yield return ctx.Screenshot("shop_reopened");

        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
        yield return ctx.WaitUntil(() => !ShopShowing(), 5f, "Cancel leaves the shop again", true);
        if (!ctx.Passed)
        {
            yield break;
        }

        // With the cursor handed to the keyboard, walk left onto the shop and confirm it.
        CursorModeService.RequestKeyboardMode(true);
        yield return ctx.Wait(0.3f);
        // Presses Left at most four times and stops as soon as the highlight lands on the shop.
        // The check after the loop then reports where the cursor ended up.
        for (int walked = 0; walked < 4 && HarnessFlows.MapHighlight() != shopNode; walked++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft, 3);
        }
        ctx.Check(HarnessFlows.MapHighlight() == shopNode, "Left reaches the shop", $"on {HarnessFlows.MapHighlight()?.Node.point.ToString() ?? "nothing"}");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(ShopShowing, 5f, "Confirm on the shop reopens it", true);
        if (!ctx.Passed)
        {
            yield break;
        }
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
        yield return ctx.WaitUntil(() => !ShopShowing(), 5f, "and it closes", true);
        if (!ctx.Passed)
        {
            yield break;
        }
        yield return ctx.Wait(0.5f);

        // Continue the saved run: the shop is still there, with the stock it was left with.
        RunLauncher.ContinueRun(RunSaveService.Load());
        // Reads MapPlayerTracker.Instance fresh in every test, instead of using the tracker
        // variable, because the running game is replaced by the continued one.
        yield return ctx.WaitUntil(() => Map.MapPlayerTracker.Instance != null && Map.MapPlayerTracker.Instance.mapManager?.CurrentMap != null && Map.MapView.Instance != null && Map.MapView.Instance.MapNodes != null && Map.MapPlayerTracker.Instance.IsSelectable(), 60f, "Continue reaches the map", true);
        if (!ctx.Passed)
        {
            yield break;
        }
        // The tracker, state and shop node are fetched again rather than reused, and the node is
        // found through the point saved earlier.
        tracker = Map.MapPlayerTracker.Instance;
        state = ExpeditionState.Instance;
        shopNode = Map.MapView.Instance.GetNode(shopSpot);
        ctx.Check(tracker.CanSelectNode(shopNode), "after Continue the shop can still be picked", null);
        HarnessFlows.ClickMapNode(shopNode);
        yield return ctx.WaitUntil(ShopShowing, 5f, "the shop reopens after Continue", true);
        if (!ctx.Passed)
        {
            yield break;
        }
        // TryGetValue is used because the continued run may not hold this shop's entry; stockAfter
        // is then null and the message shows "none".
        ctx.Check(state.floorShopItems.TryGetValue(key, out List<string> stockAfter) && stockAfter.SequenceEqual(stockBefore), "after Continue the stock is still what was left", stockAfter == null ? "none" : string.Join(", ", stockAfter));

        // Buy the shop out, leave, and come back: nothing restocks.
        state.AddGold(100000);
        // Keeps buying whatever is in slot 0 until the list is empty, so each purchase shifts the
        // next item into slot 0.
        while (state.floorShopItems[key].Count > 0)
        {
            ShopMenu.Instance.TryBuyItem(state.floorShopItems[key][0], state.floorShopItemPrices[key][0], 0);
        }
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
        yield return ctx.WaitUntil(() => !ShopShowing(), 5f, "leaving the bought-out shop", true);
        if (!ctx.Passed)
        {
            yield break;
        }
        HarnessFlows.ClickMapNode(shopNode);
        yield return ctx.WaitUntil(ShopShowing, 5f, "the bought-out shop reopens", true);
        // An empty list after leaving and reopening shows the shop is not refilled on revisit.
        ctx.Check(state.floorShopItems[key].Count == 0, "a bought-out shop doesn't restock", string.Join(", ", state.floorShopItems[key]));
        yield return ctx.Screenshot("shop_bought_out");
    }

    /// <summary>
    /// Plays the same coroutine patterns under Unity, under the battle sim, and under the sim tracking Unity,
    /// and compares the order in which each pattern records its marks.
    /// </summary>
    [HarnessScenario("sim_rules", "Plays the same coroutine patterns under Unity and the battle sim and notes where their ordering parts.")]
    public static IEnumerator SimCoroutineRules(HarnessContext ctx)
    {
        // The Lua executor is one of the persistent singletons, which the title doesn't stand up.
        yield return LoadingScreen.StandUpPersistentData();
        // Every routine and every "started coroutine" child is started on this object.
        LuaExecutor owner = LuaExecutor.Instance;
        (string Name, Func<IEnumerator>[] Routines)[] patterns = new (string, Func<IEnumerator>[])[]
        {
            ("null and timed waits", new Func<IEnumerator>[]
            {
                () => RulesYield("a 0.25s", new WaitForSeconds(Wait.Duration(0.25f))),
                () => RulesYield("b null", null),
                () => RulesYield("c 0s", new WaitForSeconds(0f)),
                () => RulesYield("d null", null),
                () => RulesYield("e 0.5s", new WaitForSeconds(Wait.Duration(0.5f))),
            }),
            ("nested IEnumerators", new Func<IEnumerator>[]
            {
                () => RulesNest("f (empty nest)", RulesEmpty()),
                () => RulesYield("g null", null),
                () => RulesNest("h (null nest)", RulesOneNull("h/child")),
                () => RulesNest("i (timed nest)", RulesTimed("i/child")),
                () => RulesYield("j null", null),
                () => RulesNest("k (nest in nest)", RulesNest("k/child", RulesOneNull("k/grandchild"))),
            }),
            ("waiting on a started coroutine", new Func<IEnumerator>[]
            {
                () => RulesYield("l (started, null)", owner.StartCoroutine(RulesOneNull("l/child"))),
                () => RulesYield("m (started, timed)", owner.StartCoroutine(RulesTimed("m/child"))),
                () => RulesYield("n null", null),
                () => RulesYield("o (started, empty)", owner.StartCoroutine(RulesEmpty())),
                () => RulesYield("p (started, nest)", owner.StartCoroutine(RulesNest("p/child", RulesOneNull("p/grandchild")))),
                () => RulesYield("q null", null),
            }),
            ("WaitUntil", new Func<IEnumerator>[]
            {
                () => RulesUntil("r (already true)", () => true),
                () => RulesYield("s null", null),
                () => RulesUntil("t (flag)", () => rulesFlag),
                () => RulesSetFlagAfter("u", 2),
                () => RulesYield("v null", null),
                () => InlineCoroutine.Run(RulesUntil("w (flag, inline)", () => rulesFlag)),
            }),
        };

        // These three settings are saved here and restored in the finally block.
        bool wasInstant = Wait.Instant;
        bool wasSimActive = BattleSim.Active;
        float oldTimeScale = Time.timeScale;
        List<string> parted = new List<string>();
        try
        {
            Wait.Instant = true;
            // WaitForSeconds counts scaled time, so at 20x a plain half-second wait ends after
            // 0.025 real seconds, well inside the twelve frames each mode is given.
            Time.timeScale = 20f;
            foreach (var (name, routines) in patterns)
            {
                // 0: Unity, 1: the sim, 2: the sim tracking Unity
                List<string>[] marks = new List<string>[3];
                for (int mode = 0; mode < 3; mode++)
                {
                    // Mode 1 turns the sim on inside and outside fights. Mode 2 leaves it off and
                    // only sets TrackUnity. Mode 0 clears all three.
                    BattleSim.Active = mode == 1;
                    BattleSim.OutsideFights = mode == 1;
                    BattleSim.TrackUnity = mode == 2;
                    BattleSim.ResetTracking();
                    BattleSim.Clear();
                    rulesMarks.Clear();
                    // The shared marks and flag are cleared before each mode, and a frame passes
                    // before any routine starts.
                    rulesFlag = false;
                    yield return null;

                    // All routines start together from inside one Update.
                    bool started = false;
                    // In the "started coroutine" patterns the lambda calls owner.StartCoroutine
                    // while building the arguments, before the parent's body runs. Under Unity the
                    // child runs to its first yield at once, so for example "l/child start" is
                    // recorded before "l (started, null) start".
                    void StartRoutines()
                    {
                        started = true;
                        foreach (Func<IEnumerator> routine in routines)
                        {
                            owner.StartCoroutine(routine());
                        }
                    }

                    // Starting from the host's Updating event, rather than from this coroutine,
                    // puts every routine's first step inside one Update call. The handler is
                    // removed right after it has fired once, so routines are not started again on
                    // later frames.
                    HarnessHost.Updating += StartRoutines;
                    while (!started)
                    {
                        yield return null;
                    }
                    HarnessHost.Updating -= StartRoutines;

                    // Twelve frames is the fixed window in which every routine must record its
                    // marks; anything later is missing from that mode's list.
                    for (int frame = 0; frame < 12; frame++)
                    {
                        yield return null;
                    }
                    // Copied because rulesMarks is cleared again for the next mode.
                    marks[mode] = new List<string>(rulesMarks);
                }

                BattleSim.Active = false;
                BattleSim.OutsideFights = false;
                BattleSim.TrackUnity = false;
                // Unity's order (mode 0) is the reference. A pattern is listed once per mode whose
                // order differs, with " (tracked)" added for mode 2.
                bool simSame = marks[0].SequenceEqual(marks[1]);
                bool trackedSame = marks[0].SequenceEqual(marks[2]);
                if (!simSame)
                {
                    parted.Add(name);
                }
                if (!trackedSame)
                {
                    parted.Add(name + " (tracked)");
                }
                ctx.Log("sim rules, " + name + ": " + (simSame ? "same" : "PARTED") + (trackedSame ? "" : ", TRACKED PARTED") + "\n  unity: " + string.Join(" | ", marks[0]) + "\n  sim:   " + string.Join(" | ", marks[1]) + (trackedSame ? "" : "\n  tracked: " + string.Join(" | ", marks[2])));
            }
        }
        finally
        {
            // Because this is in a finally, the settings are restored even if the iterator is
            // disposed partway through. Active goes back to its saved value, while OutsideFights
            // and TrackUnity are always left false.
            BattleSim.Clear();
            BattleSim.Active = wasSimActive;
            BattleSim.OutsideFights = false;
            BattleSim.TrackUnity = false;
            BattleSim.ResetTracking();
            Wait.Instant = wasInstant;
            Time.timeScale = oldTimeScale;
        }

        // A single note sums up the run: either all patterns matched, or the names of those that
        // differed.
        ctx.Notes.Add(parted.Count == 0 ? string.Format("the sim follows Unity's coroutine rules in all {0} patterns", patterns.Length) : "the sim parts from Unity's coroutine rules in: " + string.Join(", ", parted));
    }

    /// <summary>
    /// Alias for SellableIds, which the shop scenario uses to read the sell list's ids.
    /// </summary>
    static List<string> SellListIds() => SellableIds();

    // The sim rules' patterns. Each routine marks where it starts and ends in rulesMarks, so the
    // order of the marks is what the modes compare; rulesFlag is what the WaitUntil patterns wait on.
    static bool rulesFlag;

    /// <summary>
    /// Records a start mark, yields the given object once, and records an end mark when resumed.
    /// The gap between the two marks therefore shows how long the runner held the routine on that
    /// yielded value.
    /// </summary>
    static IEnumerator RulesYield(string label, object yielded)
    {
        rulesMarks.Add(label + " start");
        yield return yielded;
        rulesMarks.Add(label + " end");
    }

    /// <summary>
    /// Yields the child enumerator itself, so the end mark should appear only after the runner has
    /// driven the child to completion.
    /// </summary>
    static IEnumerator RulesNest(string label, IEnumerator child) => RulesYield(label, child);

    /// <summary>
    /// Finishes on its first step without yielding anything.
    /// </summary>
    static IEnumerator RulesEmpty()
    {
        yield break;
    }

    static IEnumerator RulesOneNull(string label) => RulesYield(label, null);

    static IEnumerator RulesTimed(string label) => RulesYield(label, new WaitForSeconds(Wait.Duration(0.25f)));

    /// <summary>
    /// Wraps the predicate in Unity's WaitUntil, which resumes the routine once the predicate
    /// returns true.
    /// </summary>
    static IEnumerator RulesUntil(string label, Func<bool> until) => RulesYield(label, new WaitUntil(until));

    // Raises the flag after that many frames.
    static IEnumerator RulesSetFlagAfter(string label, int frames)
    {
        rulesMarks.Add(label + " start");
        for (int i = 0; i < frames; i++) yield return null;
        rulesFlag = true;
        rulesMarks.Add(label + " sets the flag");
    }
}
