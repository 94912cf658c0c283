using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// How one machine's stock is resolved. A shop object's own stored stock is used when it has
/// one; otherwise the stock rolled for the current floor from the shop pool.
/// </summary>
public sealed class ShopStock
{
    /// <summary>
    /// Null for shop objects, so the floor pool is resolved from the current room pool each time it
    /// is needed.
    /// </summary>
    private readonly string poolId;               // set by ForPool; otherwise resolved from the current room pool
    private readonly RoomObjectInstance shopObject;

    // The working copies behind BuyRows and TryBuy. BuyRows is a pure view; TryBuy mutates
    // then writes back.
    private bool usesFloorItems;                  // the stock is the floor's cached roll
    /// <summary>
    /// items and prices are parallel lists: index i of prices is the price of index i of items, and
    /// RemoveAt keeps them aligned.
    /// </summary>
    private List<string> items = new List<string>();
    private List<int> prices = new List<int>();

    private ShopStock(string poolId, RoomObjectInstance shopObject)
    {
        this.poolId = poolId;
        this.shopObject = shopObject;
    }

    /// <summary>Stock genuinely on the floor, with the floor's own per-floor cache.</summary>
    public static ShopStock ForPool(string poolId)
    {
        // A pool stock is always floor stock, so every purchase writes back to the floor cache.
        var stock = new ShopStock(poolId, null) { usesFloorItems = true };
        stock.items = stock.GetOrRollFloorItems(out stock.prices);
        return stock;
    }

    public static ShopStock ForShop(RoomObjectInstance shopObject)
    {
        var stock = new ShopStock(null, shopObject);
        stock.items = stock.GetOrRollShopItems(out stock.usesFloorItems, out stock.prices);
        return stock;
    }

    /// <summary>The lines a machine has for sale right now.</summary>
    public List<ShopRowData> BuyRows()
    {
        // While a free-purchase charge is left, every row shows a price of zero, not just the
        // first one.
        var refundRows = HasAvailableRobberyCharges();
        var rows = new List<ShopRowData>();
        for (var index = 0; items != null && index < items.Count; index++)
        {
            var itemId = items[index];
            var item = string.IsNullOrEmpty(itemId) ? null : GameDatabase.Instance.Get<ItemJson>(itemId);
            if (item == null) continue;

            // The index passed to the row is the position in items, so skipped unresolvable ids
            // leave gaps that TryBuy still addresses correctly.
            var shownPrice = refundRows ? 0 : DisplayedPrice(index, item);
            rows.Add(new ShopRowData(itemId, item, shownPrice, index, 1));
        }

        return rows;
    }

    /// <summary>What the party can sell back: one row per held item, sellable ones only.</summary>
    public static List<InventorySlot> Sellable()
    {
        var expedition = ExpeditionState.Instance;
        if (expedition == null || expedition.Inventory == null)
            return new List<InventorySlot>();

        // Items with no catalog entry or a sellPrice of zero are left out, and the rows are sorted
        // by display name, falling back to the id.
        return expedition.Inventory.GetAll()
            .Where(slot => slot != null && slot.count > 0
                && (GameDatabase.Instance.Get<ItemJson>(slot.itemId)?.sellPrice ?? 0) > 0)
            .OrderBy(slot => GameDatabase.Instance.Get<ItemJson>(slot.itemId)?.displayName ?? slot.itemId ?? string.Empty)
            .ToList();
    }

    public static bool AlreadyOwned(ItemJson item)
    {
        // Only key items can be already owned; ordinary items may be bought again.
        return item is KeyItemJson && ExpeditionState.Instance != null
            && ExpeditionState.Instance.HasKeyItem(item.GetScopedId());
    }

    /// <summary>The enum is the contract, not the words: the UI branches on it instead of
    /// comparing message text to what TryBuy happened to say.</summary>
    public enum Purchase
    {
        Bought,

        /// <summary>A bug, not the player's fault: the id didn't resolve to an item.</summary>
        Invalid,

        /// <summary>Key items are unique and persist for the whole run.</summary>
        AlreadyOwned,

        CantAfford,
    }

    /// <summary>
    /// Tries to buy the line at <paramref name="index"/>. Prefers the index over a name lookup
    /// because a shelf can stock the same item twice with different prices.
    /// </summary>
    public Purchase TryBuy(string itemId, int price, int index)
    {
        if (string.IsNullOrEmpty(itemId))
            return Purchase.Invalid;

        var item = GameDatabase.Instance.Get<ItemJson>(itemId);
        if (item == null)
            return Purchase.Invalid;

        var expedition = ExpeditionState.Instance;
        if (expedition == null)
            return Purchase.Invalid;

        var isKeyItem = item is KeyItemJson;
        if (isKeyItem && expedition.HasKeyItem(item.GetScopedId()))
            return Purchase.AlreadyOwned;  // checked before money: a refusal names the real problem

        // The charge uses the price the caller passes, so it must be the DisplayedPrice shown in
        // the row.
        var effectivePrice = price;
        if (HasAvailableRobberyCharges())
            effectivePrice = 0;

        if (expedition.Gold < effectivePrice)
            return Purchase.CantAfford;

        expedition.AddGold(-effectivePrice);
        // Any zero-price purchase uses up a charge, including an item whose rolled price was
        // already zero.
        if (effectivePrice == 0)
            ConsumeRobberyChargeIfAvailable();

        if (isKeyItem)
        {
            expedition.AddKeyItem(item.GetScopedId());
        }
        else
        {
            expedition.Inventory?.Add(itemId, 1);
            TutorialTips.OnItemGained(itemId);
        }

        // The index takes priority; the id is used only when the index is out of range, and then
        // the first match goes.
        RemoveAt(index, itemId);

        if (shopObject != null && !usesFloorItems)
        {
            // Writes the live lists into Data, so later changes to items and prices also show up
            // there.
            shopObject.Data["shopItems"] = items;
            shopObject.Data["shopItemPrices"] = prices;
        }

        if (usesFloorItems)
            UpdateFloorItemsCache();

        return Purchase.Bought;
    }

    /// <summary>The line the shop speaks when a sale fails; null when the refusal is a bug.
    /// Kept beside TryBuy so the two can't drift apart.</summary>
    public static string RefusalLine(Purchase purchase)
    {
        return purchase switch
        {
            Purchase.AlreadyOwned => "You already have one of those.",
            Purchase.CantAfford => "You can't afford that.",
            _ => null,
        };
    }

    /// <summary>Sells one unit of a sellable item for its sellPrice. Returns false if it can't
    /// be sold.</summary>
    public static bool Sell(string itemId)
    {
        if (string.IsNullOrEmpty(itemId)) return false;

        var item = GameDatabase.Instance.Get<ItemJson>(itemId);
        // A zero or negative sellPrice marks an item as unsellable.
        if (item == null || item.sellPrice <= 0) return false;

        var expedition = ExpeditionState.Instance;
        if (expedition == null || expedition.Inventory == null) return false;

        if (item is KeyItemJson)
        {
            // Key items live outside the inventory, so they are removed through the expedition; a
            // failed removal pays nothing.
            if (!expedition.RemoveKeyItem(itemId))
                return false;
        }
        else
        {
            // An item that is not held pays nothing.
            if (!expedition.Inventory.GetAll().Any(slot => slot != null && slot.itemId == itemId && slot.count > 0))
                return false;
            expedition.Inventory.Remove(itemId, 1);
        }

        expedition.AddGold(item.sellPrice);
        return true;
    }

    /// <summary>The shop object's own stored stock, else the floor's stock. Own stock is
    /// written back to the object's Data.</summary>
    private List<string> GetOrRollShopItems(out bool floorItems, out List<int> rolledPrices)
    {
        floorItems = false;
        var stocked = new List<string>();
        rolledPrices = new List<int>();

        if (shopObject?.Data != null && shopObject.Data.TryGetValue("shopItems", out var stored))
        {
            // Accepts any non-string sequence, such as a List or a JArray, since a loaded save may
            // store either.
            if (stored is System.Collections.IEnumerable list && stored is not string)
            {
                foreach (var entry in list)
                {
                    var entryId = entry?.ToString();
                    if (!string.IsNullOrEmpty(entryId))
                        stocked.Add(entryId);
                }
            }
        }

        if (shopObject?.Data != null && shopObject.Data.TryGetValue("shopItemPrices", out var storedPrices)
            && storedPrices is System.Collections.IEnumerable priceList && storedPrices is not string)
        {
            foreach (var entry in priceList)
                if (entry != null && int.TryParse(entry.ToString(), out var price))
                    rolledPrices.Add(price);
        }

        // An empty or missing stored list falls back to the floor stock, so a shop emptied by
        // purchases is filled again from the floor cache.
        if (stocked.Count == 0)
        {
            stocked = GetOrRollFloorItems(out rolledPrices);
            floorItems = true;
        }
        else if (rolledPrices.Count != stocked.Count)
        {
            // Saves written before shops could run short have no prices list; rolling once and
            // storing it keeps the display and the charge in agreement from here on.
            rolledPrices = RollPrices(stocked);
        }

        if (shopObject != null && !floorItems)
        {
            shopObject.Data["shopItems"] = stocked;
            shopObject.Data["shopItemPrices"] = rolledPrices;
        }

        return stocked;
    }

    private string ResolvePoolId()
    {
        if (!string.IsNullOrEmpty(poolId))
            return poolId;

        return ShopPools.GetPoolIdForRoomPool(ExpeditionState.Instance?.currentRoomPool);
    }

    /// <summary>Rolls (or returns the cached roll for) this floor's pick from the pool, shared by
    /// every shop that reads the floor's stock from the same pool.</summary>
    private List<string> GetOrRollFloorItems(out List<int> rolledPrices)
    {
        rolledPrices = new List<int>();
        var expedition = ExpeditionState.Instance;
        if (expedition == null) return new List<string>();

        var resolvedPoolId = ResolvePoolId();
        var floor = expedition.currentFloorNumber;
        // The key looks like "pool:3". Shops on the same floor reading the same pool share one
        // stock and see each other's purchases.
        var cacheKey = $"{resolvedPoolId}:{floor}";

        if (expedition.floorShopItems != null && expedition.floorShopItems.TryGetValue(cacheKey, out var cachedItems) && cachedItems != null)
        {
            // Old saves cached item ids without prices: roll once on first entry, then stay put.
            if (expedition.floorShopItemPrices != null
                && expedition.floorShopItemPrices.TryGetValue(cacheKey, out var cachedPrices)
                && cachedPrices != null && cachedPrices.Count == cachedItems.Count)
            {
                rolledPrices = new List<int>(cachedPrices);
            }
            else
            {
                rolledPrices = RollPrices(cachedItems);
                if (expedition.floorShopItemPrices != null)
                    expedition.floorShopItemPrices[cacheKey] = new List<int>(rolledPrices);
            }

            // Copies are returned so that changes made by the caller reach the cache only through
            // UpdateFloorItemsCache.
            return new List<string>(cachedItems);
        }

        // This uses the run seed and the floor, so the item list repeats for a given run, while
        // the prices come from the general RNG.
        var items = ShopPools.GetItemsForFloor(resolvedPoolId, expedition.seed, floor);

        var keyCount = MasterSettings.Instance?.gameBalance?.generalBalance?.shopKeyItemCount ?? 0;
        if (keyCount > 0)
        {
            var keys = ShopPools.GetKeyItemsForFloor(resolvedPoolId, expedition.seed, floor, keyCount);
            // Key items go after the regular stock, so they always take the last indices.
            items.AddRange(keys);
        }

        rolledPrices = RollPrices(items);
        if (expedition.floorShopItems != null)
            expedition.floorShopItems[cacheKey] = new List<string>(items);
        if (expedition.floorShopItemPrices != null)
            expedition.floorShopItemPrices[cacheKey] = new List<int>(rolledPrices);

        return items;
    }

    private void UpdateFloorItemsCache()
    {
        var expedition = ExpeditionState.Instance;
        if (expedition == null || expedition.floorShopItems == null) return;

        var resolvedPoolId = ResolvePoolId();
        var floor = expedition.currentFloorNumber;
        var cacheKey = $"{resolvedPoolId}:{floor}";

        expedition.floorShopItems[cacheKey] = items != null
            ? new List<string>(items)
            : new List<string>();
        if (expedition.floorShopItemPrices != null)
            expedition.floorShopItemPrices[cacheKey] = prices != null
                ? new List<int>(prices)
                : new List<int>();
    }

    private void RemoveAt(int index, string itemId)
    {
        if (items == null || prices == null) return;

        if (index >= 0 && index < items.Count)
        {
            items.RemoveAt(index);
            // prices can be shorter than items, for example in a view built before prices were
            // stored, so its index is checked on its own.
            if (index < prices.Count)
                prices.RemoveAt(index);
            return;
        }

        var actualIndex = items.IndexOf(itemId);
        if (actualIndex >= 0)
        {
            items.RemoveAt(actualIndex);
            if (actualIndex < prices.Count)
                prices.RemoveAt(actualIndex);
        }
    }

    /// <summary>One roll per stocked line.</summary>
    private static List<int> RollPrices(IEnumerable<string> stocked)
    {
        var rolled = new List<int>();
        if (stocked == null)
            return rolled;

        foreach (var itemId in stocked)
        {
            var item = GameDatabase.Instance.Get<ItemJson>(itemId);
            rolled.Add(RollPrice(item));
        }

        return rolled;
    }

    private static int RollPrice(ItemJson item)
    {
        var basePrice = item != null ? item.buyPrice : 0;
        var variance = Mathf.Max(0, item != null ? item.buyPriceVariance : 0);

        // Key items ignore their own buyPrice and use the shared key-item price from the balance
        // settings.
        if (item is KeyItemJson)
        {
            var general = MasterSettings.Instance?.gameBalance?.generalBalance;
            basePrice = general != null ? general.shopKeyItemPrice : 0;
            variance = Mathf.Max(0, general != null ? general.shopKeyItemPriceVariance : 0);
        }

        if (variance <= 0)
            return Mathf.Max(0, basePrice);

        // The upper bound is exclusive, so with a variance of 3 the roll is in -3..3; a base of 2
        // can roll down to -1, which is clamped to 0.
        var roll = ExpeditionRNG.NextInt(
            ExpeditionRNG.RNGType.General,
            -variance,
            variance + 1);
        return Mathf.Max(0, basePrice + roll);
    }

    /// <summary>The line's rolled price (the item's buy price when none was rolled), passed
    /// through the passive hooks.</summary>
    private int DisplayedPrice(int index, ItemJson item)
    {
        // Falls back to the catalog buy price when no price was rolled for this index.
        var rolled = prices != null && index < prices.Count ? prices[index] : item.buyPrice;
        return LuaPassiveHooks.ModifyShopPrice(rolled);
    }

    private static bool HasAvailableRobberyCharges()
    {
        var charges = GetRobberyFreePurchaseCharges();
        if (charges <= 0) return false;

        var used = GetRobberyPurchasesUsedThisFloor();
        return used < charges;
    }

    private static int GetRobberyFreePurchaseCharges()
    {
        // Each member with the passive adds one charge per floor; two such members allow two free
        // purchases.
        var members = ExpeditionState.Instance?.party?.PartyMembers;
        if (members == null) return 0;

        var charges = 0;
        foreach (var member in members)
        {
            if (member != null && member.HasActivePassive("robbery"))
                charges++;
        }

        return charges;
    }

    private static int GetRobberyPurchasesUsedThisFloor()
    {
        var expedition = ExpeditionState.Instance;
        if (expedition == null || expedition.floorRobberyFreePurchasesUsed == null) return 0;

        // The count is per floor number, so it resets when the floor changes.
        if (!expedition.floorRobberyFreePurchasesUsed.TryGetValue(expedition.currentFloorNumber, out var used))
            return 0;

        return Mathf.Max(0, used);
    }

    private static void ConsumeRobberyChargeIfAvailable()
    {
        var charges = GetRobberyFreePurchaseCharges();
        if (charges <= 0) return;

        var expedition = ExpeditionState.Instance;
        if (expedition == null) return;

        var floor = expedition.currentFloorNumber;
        var used = GetRobberyPurchasesUsedThisFloor();
        // This repeats the HasAvailableRobberyCharges check, so the count never goes past the
        // number of charges.
        if (used >= charges) return;

        expedition.floorRobberyFreePurchasesUsed ??= new Dictionary<int, int>();
        expedition.floorRobberyFreePurchasesUsed[floor] = used + 1;
    }
}
