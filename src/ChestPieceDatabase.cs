/// <summary>
/// Loads chest-piece equipment entries from their JSON folder under the "chest" scope.
/// </summary>
public class ChestPieceDatabase : JsonAssetDatabase<EquipmentJson>
{
  protected override string Scope => "chest";
  protected override string FolderPath => "StreamingAssets/Data/Items/Equipment/Chest Pieces";
}
