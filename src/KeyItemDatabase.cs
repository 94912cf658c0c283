/// <summary>
/// Loads key item JSON files from their folder under scope "keyitem".
/// </summary>
public class KeyItemDatabase : JsonAssetDatabase<KeyItemJson>
{
    protected override string Scope => "keyitem";
    protected override string FolderPath => "StreamingAssets/Data/Items/Key Items";
}
