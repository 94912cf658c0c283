/*
 * Loads derived stat definitions and lists the stat ids that must exist.
 */
using System;

public class DerivedStatDatabase : JsonAssetDatabase<DerivedStatJson>
{
  private static readonly string[] RequiredStats =
    { "maxhp", "maxmp", "speed", "spellchargespeed", "skillchargespeed", "mhandAttack" };

  protected override string Scope => "derivedstat";
  protected override string FolderPath => "StreamingAssets/Data/System/Derived Stats";

  private void ValidateRequiredStats()
  {
    // Logs and throws at the first missing id, so later missing ids are not reported.
    foreach (var id in RequiredStats)
    {
      if (!Contains(id))
      {
        string msg = $"[DerivedStatDatabase] Missing required derived stat: '{id}'";
        UnityEngine.Debug.LogError(msg);
        throw new Exception(msg);
      }
    }
  }
}
