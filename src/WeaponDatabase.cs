/// <summary>
/// Loads weapon JSON from the Weapons folder under the "weapon" scope.
/// </summary>
public class WeaponDatabase : JsonAssetDatabase<WeaponJson>
{
    protected override string Scope => "weapon";
    protected override string FolderPath => "StreamingAssets/Data/Items/Equipment/Weapons";
}
