using System.Collections;
using System.Linq;

/// <summary>At the merchant: goods bought, items sold, the road taken once nothing is wanted.</summary>
public sealed class HeadlessShopPhase : AgentPhase, IFramelessPhase
{
    /// <summary>
    /// Counts every trade attempt, so a refused buy that changes neither gold nor rows still
    /// changes the signature.
    /// </summary>
    private int trades;

    public override string Name => "shop";

    public override State Probe()
    {
        return HeadlessRun.Current?.At == HeadlessRun.Stage.Shop ? State.Ready : State.Inactive;
    }

    /// <summary>A purchase changes the gold and the rows; this also covers a refusal the row itself
    /// didn't change by.</summary>
    public override string Signature => $"{ExpeditionState.Instance.Gold}|{trades}";

    public override void Build(AgentDecision d)
    {
        var run = HeadlessRun.Current;
        var stock = run.Shop;
        AgentShopPhase.BuildChoice(d, AsListed(stock.BuyRows()), ShopStock.Sellable(),
            (row, r) => Buy(stock, row, r),
            itemId => Sell(itemId),
            () => Leave(run));
    }

    /// <summary>Goods in the order the shop's categories list them.</summary>
    private static System.Collections.Generic.List<ShopRowData> AsListed(System.Collections.Generic.List<ShopRowData> rows)
    {
        // Items whose category is absent from ShopCategories.All get index -1 and sort first.
        // OrderBy is stable, so rows within a category keep their order.
        return rows.OrderBy(row => System.Array.IndexOf(ShopCategories.All, ShopCategories.Of(row.Item))).ToList();
    }

    private IEnumerator Buy(ShopStock stock, ShopRowData row, AgentApplyResult r)
    {
        var state = ExpeditionState.Instance;
        int before = state.Gold;
        string item = row.Item?.displayName ?? row.ItemId;
        // The row's stock index goes with the purchase, so the exact row is the one bought.
        var refusal = stock.TryBuy(row.ItemId, row.Price, row.StockIndex);
        trades++;
        // A buy is judged failed only when gold didn't move. A price-0 item is therefore always
        // reported as bought.
        if (state.Gold == before && row.Price > 0)
            r.Fail($"couldn't buy {item}: {ShopStock.RefusalLine(refusal)}");
        else
            AgentLog.Note($"Bought {item} for {before - state.Gold}g");
        yield break;
    }

    private IEnumerator Sell(string itemId)
    {
        int before = ExpeditionState.Instance.Gold;
        ShopStock.Sell(itemId);
        trades++;
        AgentLog.Note($"Sold {AgentDescribe.ItemName(itemId)} for {ExpeditionState.Instance.Gold - before}g");
        yield break;
    }

    private static IEnumerator Leave(HeadlessRun run)
    {
        run.LeaveShop();
        yield break;
    }
}
