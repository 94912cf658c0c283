/// <summary>
/// Loads job JSON files from the jobs folder under scope "job".
/// </summary>
public class JobDatabase : JsonAssetDatabase<JobJson>
{
    protected override string Scope => "job";
    protected override string FolderPath => "StreamingAssets/Data/Jobs";
}
