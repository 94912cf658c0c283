/*
 * Keeps item counts in a dictionary keyed by item id, with each count capped at the item's catalog
 * max stack. Add clamps new and existing stacks to that cap, and Remove drops a slot once its
 * count falls to zero or below. GetBattleItems filters the held slots down to consumables whose
 * header has a battle effect.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;

/// <summary>
/// Dictionary-backed inventory for the expedition. Stores itemId -> count mappings.
/// </summary>
[System.Serializable]
public class Inventory
{
    [SerializeField] private List<InventorySlot> serializedSlots = new();

    private Dictionary<string, InventorySlot> items = new Dictionary<string, InventorySlot>();

    public void Add(string itemId, int amount = 1)
    {
        int max = GetMaxStack(itemId);
        if (!items.ContainsKey(itemId))
        {
            // A new slot starts at min(amount, max), so adding 150 of an item with no catalog cap
            // stores 99.
            int initialAmount = Mathf.Min(amount, max);
            items[itemId] = new InventorySlot(itemId, initialAmount);
        }
        else
        {
            items[itemId].count = Mathf.Min(items[itemId].count + amount, max);
        }
        // Runs on every Add, even when the stack was already full and the count did not change.
        ProfileService.NotifyItemAcquired(itemId);
    }

    public void Remove(string itemId, int amount = 1)
    {
        if (!items.TryGetValue(itemId, out var slot)) return;
        slot.count -= amount;
        // Removing more than is held drops the whole slot, so a negative count is never kept.
        if (slot.count <= 0)
        {
            items.Remove(itemId);
            serializedSlots.Remove(slot);
        }
    }

    public IEnumerable<InventorySlot> GetAll() => items.Values;

    public List<InventorySlot> GetBattleItems()
    {
        return items.Values
            .Where(slot => slot.count > 0)
            .Where(slot =>
            {
                var ch = GameDatabase.Instance.GetHeader<ConsumableJson, ConsumableHeader>(slot.itemId);
                return ch != null && ch.HasBattleEffect;
            })
            .ToList();
    }

    /// <summary>
    /// Returns the maximum stack size for an item.
    /// If maxCount is 0, returns a high default so uncatalogued items are stackable.
    /// </summary>
    private int GetMaxStack(string itemId)
    {
        var item = GameDatabase.Instance.Get<ItemJson>(itemId);
        if (item == null || item.maxCount <= 0) return 99;
        return item.maxCount;
    }
}
