using UnityEngine;

public static partial class Program
{
    /// <summary>
    /// The map screen's shop: a ShopMenu under <paramref name="parent"/>, which builds its own
    /// canvas and sheet the first time a store opens (MapPlayerTracker finds it through
    /// ShopMenu.Instance; without one the store runs as an event).
    /// </summary>
    static ShopMenu BuildShopMenu(Transform parent)
    {
        var shop = new GameObject("ShopMenu");
        shop.transform.SetParent(parent, false);
        return shop.AddComponent<ShopMenu>();
    }
}
