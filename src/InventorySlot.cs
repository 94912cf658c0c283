/// <summary>
/// A stack of one item in the inventory.
/// </summary>
[System.Serializable]
public class InventorySlot
{
    public string itemId;
    public int count;

    /// <summary>
    /// The count is stored as given, without any max-stack check; Inventory.Add clamps before it
    /// calls this.
    /// </summary>
    public InventorySlot(string itemId, int count = 1)
    {
        this.itemId = itemId;
        this.count = count;
    }
}
