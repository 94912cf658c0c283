using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Authoritative census for the Collection Log: the scoped ids of every
/// collectible in the game, split into item categories and a single
/// enemies category, alphabetical within each. An entry is discovered when
/// ProfileService reports it seen. Ids listed in StreamingAssets/Settings/
/// collection_settings.json are excluded from the census entirely.
///
/// Ids are namespaced: "item" vs "enemy". Discovery must be recorded with
/// the matching ProfileService call (ItemScopedId / EnemyScopedId).
/// </summary>
public class CollectionCensus
{
    public class Entry
    {
        public string      scopedId;       // "item:*" or "enemy:*" - the JSON id itself
        public string      bareId;         // scoped id minus its namespace prefix
        public string      displayName;    // real name, or "???" while locked
        public string      description;
        public string      iconId;         // null while locked
        public bool        discovered;
        public bool        isEnemy;
        public string      kind;           // item kind or "Enemy" - hover footer
        public ItemJson    item;           // null for enemies
        public EnemyJson   enemy;          // null for items
        // Main-menu Archive only: story documents share this grid form.
        public Story.Document document;
        public bool        isDocument;
    }

    public class Category
    {
        public string          title;
        public int             discoveredCount;
        public int             totalCount;
        public List<Entry>     entries = new List<Entry>();
    }

    // Flat aggregates feeding the menu's progress rows: every census item
    // across the item categories, every census enemy. Archive documents
    // are not counted.
    public int itemsDiscovered;
    public int itemsTotal;
    public int enemiesDiscovered;
    public int enemiesTotal;

    public List<Category> categories = new List<Category>();

    /// <summary>Test seam: when set, replaces the ProfileService discovery calls. Reset to null after use.</summary>
    public static System.Func<string, bool> DiscoveredOverride;

    // {"excludedItemIds":["item:unique:none_01"],"excludedEnemyIds":[]}
    [Serializable]
    private class ExclusionData
    {
        public List<string> excludedItemIds  = new List<string>();
        public List<string> excludedEnemyIds = new List<string>();
    }

    /// <summary>Scan the loaded database for every census item and enemy.</summary>
    public static CollectionCensus Build()
    {
        CollectionCensus census = new CollectionCensus();
        GameDatabase db = GameDatabase.Instance;
        HashSet<string> excluded = LoadExclusions();

        // Categories are listed in this order; the enemy category follows the item ones and the
        // Archive comes last.
        census.AddItemCategory("WEAPONS",       "Weapon",     db.WeaponDb.All,   excluded);
        census.AddItemCategory("OFFHANDS",      "Offhand",    db.OffhandDb.All,  excluded);
        census.AddItemCategory("CHEST PIECES",  "Chest Piece", db.ChestDb.All,    excluded);
        census.AddItemCategory("RELICS",        "Relic",      db.RelicDb.All,    excluded);
        census.AddItemCategory("CONSUMABLES",   "Consumable", ConsumableJsons(db), excluded);
        census.AddItemCategory("KEY ITEMS",     "Key Item",   db.KeyItemDb.All,   excluded);
        census.AddEnemyCategory(db, excluded);
        census.AddArchiveCategory();

        return census;
    }

    private static IEnumerable<ItemJson> ConsumableJsons(GameDatabase db)
    {
        foreach (ConsumableHeader header in db.ConsumableDb.All)
        {
            // Null headers are skipped here, so AddItemCategory only sees their json.
            if (header != null) yield return header.Json;
        }
    }

    // Exclusions are authored as globally-unique scoped ids. A missing file
    // excludes nothing; a malformed one is logged and excludes nothing.
    private static HashSet<string> LoadExclusions()
    {
        HashSet<string> excluded = new HashSet<string>(StringComparer.Ordinal);
        string path = Path.Combine(Application.streamingAssetsPath, "Settings",
                                   "collection_settings.json");
        try
        {
            if (File.Exists(path))
            {
                ExclusionData settings = JsonConvert.DeserializeObject<ExclusionData>(File.ReadAllText(path));
                var items   = settings?.excludedItemIds  ?? new List<string>();
                foreach (string id in items)
                    if (!string.IsNullOrWhiteSpace(id)) excluded.Add(id.Trim().ToLowerInvariant());
                var enemies = settings?.excludedEnemyIds ?? new List<string>();
                foreach (string id in enemies)
                    if (!string.IsNullOrWhiteSpace(id)) excluded.Add(id.Trim().ToLowerInvariant());
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"[CollectionCensus] Failed to load collection_settings.json: {ex.Message}");
            // A failure part-way through reading could leave some ids added; clearing makes a bad
            // file exclude nothing.
            excluded.Clear();
        }
        return excluded;
    }

    private void AddItemCategory(string title, string kind, IEnumerable<ItemJson> jsons,
                                 HashSet<string> excluded)
    {
        Category category = new Category { title = title };
        foreach (ItemJson json in jsons)
        {
            if (json == null) continue;
            // Ids are lower-cased so they match the exclusion set, which is lower-cased on load
            // and compared ordinally; a null id becomes empty and is skipped below.
            string scopedId = (json.GetScopedId() ?? "").ToLowerInvariant();
            if (scopedId.Length == 0 || excluded.Contains(scopedId)) continue;
            // The override decides whenever it is set; ProfileService is only asked when
            // DiscoveredOverride is null.
            bool discovered = DiscoveredOverride?.Invoke(scopedId)
                              ?? ProfileService.IsItemDiscovered(scopedId);
            // Locked entries carry no description, icon or item json, so nothing about an unfound
            // item can reach the panel.
            category.entries.Add(new Entry
            {
                scopedId      = scopedId,
                bareId        = json.id,
                displayName   = discovered ? json.displayName : "???",
                description   = discovered ? json.description : null,
                iconId        = discovered ? json.iconId : null,
                discovered    = discovered,
                isEnemy       = false,
                kind          = kind,
                item          = discovered ? json : null
            });
        }
        FinishCategory(category, isEnemy: false);
    }

    private void AddEnemyCategory(GameDatabase db, HashSet<string> excluded)
    {
        Category category = new Category { title = "ENEMIES" };
        foreach (EnemyHeader header in db.EnemyDb.All)
        {
            // A null header or a header without json is skipped rather than listed.
            if (header?.Json == null) continue;
            string scopedId = (header.Json.GetScopedId() ?? "").ToLowerInvariant();
            if (scopedId.Length == 0 || excluded.Contains(scopedId)) continue;
            bool discovered = DiscoveredOverride?.Invoke(scopedId)
                              ?? ProfileService.IsEnemyDiscovered(scopedId);
            category.entries.Add(new Entry
            {
                scopedId    = scopedId,
                bareId      = header.Id,
                displayName = discovered ? header.Json.displayName : "???",
                description = discovered ? header.Json.description : null,
                iconId      = null,
                discovered  = discovered,
                isEnemy     = true,
                kind        = "Enemy",
                enemy       = discovered ? header.Json : null
            });
        }
        FinishCategory(category, isEnemy: true);
    }

    /// <summary>
    /// Main-menu Archive panel: the document corpus in reading order, every
    /// act. Read documents are discovered; everything else is "???". Reuses
    /// the Entry shape so the panel's grid shows them like the other
    /// categories. Not counted in the progress aggregates.
    /// </summary>
    private void AddArchiveCategory()
    {
        // With story content off there is no Archive category at all.
        if (!Story.ContentOn) return;
        Category category = new Category { title = "ARCHIVE" };
        foreach (Story.Document d in Story.Documents)
        {
            // Order is zero-padded to three digits so ordinal sorting follows numeric order up to
            // 999.
            string scopedId = $"doc:{d.act}.{d.order:D3}.{d.id}";
            bool discovered = DiscoveredOverride?.Invoke(scopedId)
                              ?? ProfileService.HasDocument(d.id);
            category.entries.Add(new Entry
            {
                scopedId    = scopedId,
                bareId      = d.id,
                displayName = discovered ? d.title : "???",
                description = discovered ? d.body : null,
                discovered  = discovered,
                kind        = Story.SeriesInfo(d.series)?.name ?? "Document",
                document    = discovered ? d : null,
                isDocument  = true
            });
        }
        FinishCategory(category, isEnemy: false, counted: false);
    }

    private void FinishCategory(Category category, bool isEnemy, bool counted = true)
    {
        // Empty categories, such as those emptied by exclusions, are neither listed nor counted.
        if (category.entries.Count == 0) return;
        // Ordinal sort on the scoped id gives the alphabetical order; for documents the id embeds
        // act and a three-digit order, so "doc:1.002.x" sorts before "doc:1.010.y" and reading
        // order holds.
        category.entries.Sort((a, b) => string.CompareOrdinal(a.scopedId, b.scopedId));
        category.totalCount = category.entries.Count;
        foreach (Entry entry in category.entries)
            if (entry.discovered) category.discoveredCount++;
        categories.Add(category);
        // Archive documents stop here: listed with their own counts but kept out of the item and
        // enemy aggregates.
        if (!counted) return;

        if (isEnemy)
        {
            enemiesTotal += category.totalCount;
            enemiesDiscovered += category.discoveredCount;
        }
        else
        {
            itemsTotal += category.totalCount;
            itemsDiscovered += category.discoveredCount;
        }
    }
}
