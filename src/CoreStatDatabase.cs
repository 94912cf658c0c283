/// <summary>
/// Loads core stat definitions from the base-stats JSON folder.
/// </summary>
public class CoreStatDatabase : JsonAssetDatabase<CoreStatJson>
{
  protected override string Scope => "corestat";
  protected override string FolderPath => "StreamingAssets/Data/System/Base Stats";
}
