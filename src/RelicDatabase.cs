/// <summary>
/// Loads relic equipment JSON from the Relics folder under the "relic" scope.
/// </summary>
public class RelicDatabase : JsonAssetDatabase<EquipmentJson>
{
    protected override string Scope => "relic";
    protected override string FolderPath => "StreamingAssets/Data/Items/Equipment/Relics";
}
