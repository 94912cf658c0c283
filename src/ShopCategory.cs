/// <summary>
/// The shop's filing of the catalog, in the menu's fixed order (see
/// <see cref="ShopCategories"/>).
/// </summary>
public enum ShopCategory
{
    Weapons,
    Armor,
    Relics,
    Items,
    KeyItems,
}
