/// <summary>
/// Loads offhand equipment JSON from the Offhands folder under the "offhand" scope.
/// </summary>
public class OffhandDatabase : JsonAssetDatabase<EquipmentJson>
{
    protected override string Scope => "offhand";
    protected override string FolderPath => "StreamingAssets/Data/Items/Equipment/Offhands";
}
