using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Ids a scenario reads back that match no database entry, kept until the summary is asked for.
/// An id counts as known when any of the action, passive, status or job tables holds it.
/// </summary>
public static class HarnessScrap
{
    static readonly List<string> unknown = new List<string>();

    public static void UnknownIds(params string[] ids)
    {
        foreach (string id in ids)
            if (!Known(id)) unknown.Add(id ?? "(null)");
    }

    /// <summary>A looked-up id, with what it was looked up as: a null id is unknown under that name.</summary>
    public static void UnknownIds(string id, string name)
    {
        if (!Known(id)) unknown.Add(name + (id == null ? "" : " -> " + id));
    }

    public static int TotalUnknownIds() => unknown.Count;

    public static string UnknownIdSummary() => string.Join(", ", unknown.Distinct());

    static bool Known(string id)
    {
        if (GameDatabase.Instance == null) ScreenHost.EnsurePersistentData();
        GameDatabase db = GameDatabase.Instance;
        return !string.IsNullOrEmpty(id) && db != null
            && (db.GetAction(id) != null || db.GetPassive(id) != null || db.GetStatus(id) != null || db.Get<JobJson>(id) != null);
    }
}
