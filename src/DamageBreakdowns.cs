using System.Collections.Generic;

// Damage breakdown readouts registered as glossary keywords, so a tooltip can
// reference them by id.
public static class DamageBreakdowns
{
    // Session value wins; otherwise the profile preference, then the master
    // settings, then off.
    static bool? session;
    public static bool Enabled
        => session ?? ProfileService.AdvancedTooltipsEnabled
        ?? MasterSettings.Instance?.gameplayOptions?.advancedTooltips
        ?? false;
    public static void SetEnabled(bool enabled)
    {
        // The session value is kept even if saving the profile preference has no effect.
        session = enabled;
        ProfileService.SetAdvancedTooltipsEnabled(enabled);
    }

    // Ids are minted per distinct title and text, so identical breakdowns
    // reuse one id. The pool clears at Capacity, bounding growth.
    const int Capacity = 1024;
    static readonly Dictionary<string, int> idsByText = new Dictionary<string, int>();
    static readonly Dictionary<int, KeywordGlossary.Keyword> byId = new Dictionary<int, KeywordGlossary.Keyword>();
    static int nextId = 1;

    // Returns 0 while disabled or when there is no body.
    public static int Record(string title, string body)
    {
        if (!Enabled || string.IsNullOrEmpty(body)) return 0;
        // A missing title becomes "Damage", so breakdowns with null and empty titles share ids.
        title = string.IsNullOrEmpty(title) ? "Damage" : title;
        string key = title + "\n" + body;
        // Identical title and body return the existing id without consuming a new one.
        if (idsByText.TryGetValue(key, out int existing)) return existing;
        // Clearing drops every earlier id, so Get on an id from before the reset returns null;
        // nextId keeps counting, so old ids are never reissued.
        if (idsByText.Count >= Capacity)
        {
            idsByText.Clear();
            byId.Clear();
        }
        int id = nextId++;
        idsByText[key] = id;
        byId[id] = new KeywordGlossary.Keyword { id = "dmg#" + id, name = title, text = body };
        return id;
    }

    public static KeywordGlossary.Keyword Get(int id)
        => byId.TryGetValue(id, out var keyword) ? keyword : null;
}
