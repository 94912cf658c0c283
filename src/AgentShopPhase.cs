using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

// The expedition shop (ShopMenu): buy rows come from ShopScreenView's stock rows. Sells come
// from ShopStock.Sellable.
public sealed class AgentShopPhase : AgentPhase
{
    public override string Name => "shop";

    public override AgentPhase.State Probe()
    {
        ShopMenu menu = ShopMenu.Instance;
        if (menu == null || !menu.gameObject.activeInHierarchy || !menu.IsShowing) return AgentPhase.State.Inactive;
        return menu.View != null ? AgentPhase.State.Ready : AgentPhase.State.Settling;
    }

    // Every trade attempt, as the headless shop counts them, so a refused buy is a new decision there
    // and here alike.
    private static int trades;

    // Gold, the carried item count, the number of buy rows and the trades tried.
    public override string Signature
    {
        get
        {
            ExpeditionState state = ExpeditionState.Instance;
            // Gold, total carried count and buy row count together; a buy or sell changes at least
            // the gold or the count, and a refused buy the trades.
            return state.Gold + "|" + state.Inventory.GetAll().Sum(s => s.count) + "|" + BuyRows().Count + "|" + trades;
        }
    }

    private static List<ShopRow> BuyRows()
    {
        ShopScreenView view = ShopMenu.Instance.View;
        // Negative stock indexes and inactive rows are left out, so only purchasable rows on
        // screen are offered.
        return view == null ? new List<ShopRow>()
            : view.AllRows.Where(r => r.StockIndex >= 0 && r.gameObject.activeInHierarchy).ToList();
    }

    public override void Build(AgentDecision d)
    {
        ShopMenu shop = ShopMenu.Instance;
        // If the buy list is empty the Buy tab is opened, and the rows are read again for the
        // choices.
        if (BuyRows().Count <= 0) shop.ShowBuyTab();    // no buy rows shown: show the Buy view
        BuildChoice(d, BuyRows().Select(row => new ShopRowData(row.ItemId, row.Item, row.Price, row.StockIndex)).ToList(),
            ShopStock.Sellable(), Buy, Sell, Leave);
    }

    // One choice point for a shop of buy rows and sellable slots.
    public static void BuildChoice(AgentDecision d, IReadOnlyList<ShopRowData> rows,
        IReadOnlyList<InventorySlot> sellable,
        System.Func<ShopRowData, AgentApplyResult, IEnumerator> buy,
        System.Func<string, IEnumerator> sell, System.Func<IEnumerator> leave)
    {
        ExpeditionState state = ExpeditionState.Instance;
        AgentCommands.AppendRun(d);
        d.Body.Append("Shop. You have ").Append(state.Gold).Append(" gold.\n");
        d.Prompt = "Buy, sell, or leave:";
        foreach (ShopRowData row in rows)
        {
            ShopRowData captured = row;
            // A key item already owned is flagged before price; either reason marks the option not
            // recommended but still selectable.
            string reason = AgentDescribe.Kind(row.ItemId) == "keyitem" && state.HasKeyItem(row.ItemId) ? "you already have one"
                : row.Price > state.Gold ? $"costs {row.Price}, you have {state.Gold}" : null;
            d.Add($"Buy {row.Item?.displayName ?? row.ItemId} for {row.Price}g", r => buy(captured, r),
                detail: AgentDescribe.ItemText(row.ItemId), note: reason,
                data: new JObject { ["kind"] = "buy", ["item"] = row.ItemId, ["price"] = row.Price });
        }

        foreach (InventorySlot slot in sellable)
        {
            ItemJson item = GameDatabase.Instance.Get<ItemJson>(slot.itemId);
            // Slots whose item is missing from the database are not offered for sale.
            if (item == null) continue;
            string itemId = slot.itemId;
            d.Add($"Sell {item.displayName}{(slot.count > 1 ? $" (have {slot.count})" : "")} for {item.sellPrice}g",
                r => sell(itemId), data: new JObject { ["kind"] = "sell", ["item"] = itemId, ["price"] = item.sellPrice });
        }

        d.Add("Leave the shop", r => leave());
        AgentCommands.AddInfoCommands(d);
    }

    private static IEnumerator Buy(ShopRowData row, AgentApplyResult r)
    {
        ExpeditionState state = ExpeditionState.Instance;
        int gold = state.Gold;
        string name = row.Item?.displayName ?? row.ItemId;
        ShopMenu.Instance.TryBuyItem(row.ItemId, row.Price, row.StockIndex);
        trades++;
        // Waits one frame so the purchase can settle before gold is compared.
        yield return null;
        // Unchanged gold on a priced item counts as failure, reported with the shopkeeper's line;
        // a free item is always logged as bought.
        if (state.Gold == gold && row.Price > 0)
            r.Fail("couldn't buy " + name + ": " + AgentLog.Plain(ShopMenu.Instance.View?.ShopkeeperLine));
        else
            AgentLog.Note($"Bought {name} for {gold - state.Gold}g");
    }

    private static IEnumerator Sell(string itemId)
    {
        int gold = ExpeditionState.Instance.Gold;
        ShopMenu.Instance.TrySellItem(itemId);
        trades++;
        yield return null;
        // The logged amount is the gold difference after one frame, whether or not the sale went
        // through.
        AgentLog.Note($"Sold {AgentDescribe.ItemName(itemId)} for {ExpeditionState.Instance.Gold - gold}g");
    }

    private static IEnumerator Leave()
    {
        ShopMenu.Instance.Hide();
        yield break;
    }
}
