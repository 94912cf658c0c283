/*
 * Loads pixel-art sprites and animation clip lists from StreamingAssets into static caches keyed
 * by lowercase base file name, then serves copies of them to callers. One shared iterator does all
 * the loading, so a splash screen can step through it one file per frame, and any getter that runs
 * first drains whatever work is left on the spot. Field and job battle art is cut into fixed-size
 * tiles. Battle enemy art is one sprite per file, with optional restyling. Two extra enemy sets
 * from subfolders can take priority over that art in battle lookups. Settings come from
 * SpriteSettings, which is reloaded before anything is read.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;

public static class SpriteSheetLibrary
{
    /// <summary>
    /// Each dictionary maps a lowercase key from GetKeyFromFileName to its frames. It is filled
    /// only during Load and read by the getters below.
    /// </summary>
    private static readonly Dictionary<string, List<Sprite>> jobBattleSpriteSheets = new Dictionary<string, List<Sprite>>();
    private static readonly Dictionary<string, List<Sprite>> enemyBattleSpriteSheets = new Dictionary<string, List<Sprite>>();
    private static readonly Dictionary<string, List<Sprite>> folkEnemySheets = new Dictionary<string, List<Sprite>>();
    // Enemies whose filename matches a key here win over all other battle art.
    private static readonly Dictionary<string, List<Sprite>> revampEnemySheets = new Dictionary<string, List<Sprite>>();
    private static readonly Dictionary<string, List<Sprite>> jobFieldSpriteSheets = new Dictionary<string, List<Sprite>>();
    private static readonly Dictionary<string, List<Sprite>> enemyFieldSpriteSheets = new Dictionary<string, List<Sprite>>();
    private static readonly Dictionary<string, List<Sprite>> objectFieldSpriteSheets = new Dictionary<string, List<Sprite>>();

    /// <summary>
    /// Null until Load reaches its last steps; the clip getters guard against that with an empty
    /// list.
    /// </summary>
    private static List<SpriteAnimationClip> sharedBattleClips;
    private static List<SpriteAnimationClip> sharedFieldClips;

    /// <summary>
    /// JsonUtility cannot read a top-level JSON array, so the clip files are parsed as an object
    /// holding a "clips" array.
    /// </summary>
    [Serializable]
    private class AnimationClipListWrapper
    {
        public List<SpriteAnimationClip> clips;
    }

    // ---- async loading (StartPreload) ----
    // Kept as a coroutine so the splash screen can show progress; whoever needs
    // sprites first finishes the rest synchronously.
    private static System.Collections.IEnumerator loading;
    /// <summary>
    /// Set only as the last step of Load. After that, both LoadSteps and EnsureLoaded return
    /// without touching the iterator.
    /// </summary>
    private static bool loaded;

    /// <summary>Loads every sprite/animation category, yielding between files so the splash can show progress.</summary>
    public static System.Collections.IEnumerator LoadSteps()
    {
        // Creates the iterator only once and shares it with EnsureLoaded, so stepping resumes
        // where either caller stopped and no file is loaded twice.
        if (loading == null) loading = Load();
        while (!loaded && loading.MoveNext()) yield return null;
    }

    private static void EnsureLoaded()
    {
        if (loaded) return;
        if (loading == null) loading = Load();
        // Draining here blocks the calling frame until every remaining category is loaded. After
        // that, MoveNext returns false and loaded is true.
        while (loading.MoveNext()) {} // finish remaining work synchronously if someone needs it early
    }

    private static System.Collections.IEnumerator Load()
    {
        // Reloaded first because every LoadSlicedSheet and LoadFullSheet call below looks up its
        // tile size, pixels-per-unit and pivot from these settings.
        SpriteSettings.Reload();

        // Field sprites — sliced sheets
        foreach (var _ in LoadSlicedSheet("Field/Jobs", jobFieldSpriteSheets)) yield return null;
        foreach (var _ in LoadSlicedSheet("Field/Enemies", enemyFieldSpriteSheets)) yield return null;
        foreach (var _ in LoadSlicedSheet("Field/Objects", objectFieldSpriteSheets)) yield return null;

        // Battle sprites
        foreach (var _ in LoadSlicedSheet("Battle/Jobs", jobBattleSpriteSheets)) yield return null;
        foreach (var _ in LoadFullSheet("Battle/Enemies", enemyBattleSpriteSheets)) yield return null;

        // Folk and Revamp sit in subfolders of Battle/Enemies. The full-sheet pass above scans
        // only the top folder, so it never picks up these files.
        foreach (var _ in LoadFolkEnemies(folkEnemySheets, "Folk")) yield return null;
        // Revamp passes a density of 1, which ignores the configured folkDensity. With no
        // settings, its pixels-per-unit is 128 × 1.5 × 1 = 192.
        foreach (var _ in LoadFolkEnemies(revampEnemySheets, "Revamp", 1f)) yield return null;

        LoadSharedBattleClips();
        LoadSharedFieldClips();
        loaded = true;
    }

    // Strip a trailing "_###" variant, keeping any underscores within the base name
    // (goblin_001 -> goblin, clay_golem_snowman_001 -> clay_golem_snowman, goblin -> goblin).
    private static string GetKeyFromFileName(string fileName)
    {
        int sep = fileName.LastIndexOf('_');
        // sep > 0 keeps a leading underscore. "_5" stays "_5", and "goblin_" stays "goblin_"
        // because the empty suffix does not parse. int.TryParse also accepts a sign, so
        // "goblin_-1" becomes "goblin".
        if (sep > 0 && int.TryParse(fileName.Substring(sep + 1), out _))
            return fileName.Substring(0, sep).ToLowerInvariant();
        return fileName.ToLowerInvariant();
    }

    // coroutine: yields between files so startup shows the splash + progress instead of a black screen.
    private static System.Collections.Generic.IEnumerable<object> LoadSpriteSheetsFrom(
        string subfolder,
        Dictionary<string, List<Sprite>> targetDict,
        int tileWidth, int tileHeight,
        float pixelsPerUnit,
        Vector2? pivotOverride = null)
    {
        string directoryPath = Path.Combine(Application.streamingAssetsPath, "Sprites", subfolder);
        if (!Directory.Exists(directoryPath))
        {
            Debug.LogWarning("[SpriteSheetLibrary] Directory not found: " + directoryPath);
            yield break;
        }

        foreach (string filePath in Directory.GetFiles(directoryPath, "*.png"))
        {
            // Yielding before each file gives each file its own splash frame.
            yield return null;
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string key = GetKeyFromFileName(fileName);

            Texture2D texture = LoadTexture(filePath);
            // The sprites are named "{fileName}_{index}", and the sort below depends on that name
            // format.
            List<Sprite> slicedSprites = SliceSpriteSheet(texture, tileWidth, tileHeight, pixelsPerUnit, pivotOverride, fileName);

            if (!targetDict.TryGetValue(key, out var list))
                targetDict[key] = list = new List<Sprite>();

            list.AddRange(slicedSprites);
        }

        // Re-sorts every key, including ones filled by earlier calls, by source sheet name and then
        // by the trailing number of each sprite name, so with several files per key (goblin_001,
        // goblin_002) each sheet's frames stay together in frame order.
        foreach (var key in targetDict.Keys.ToList())
        {
            // The sort key is the text before the last underscore plus the numeric suffix. For
            // goblin_001_10 that is "goblin_001" and 10, so frame 10 comes after frame 9 rather
            // than after frame 1 as plain text order would give.
            targetDict[key] = targetDict[key]
                .OrderBy(s => s.name.Substring(0, Math.Max(0, s.name.LastIndexOf('_'))), StringComparer.Ordinal)
                .ThenBy(s => GetFrameNumber(s.name))
                .ToList();
        }
    }

    // coroutine: yields between files so startup shows the splash + progress instead of a black screen.
    private static System.Collections.Generic.IEnumerable<object> LoadFullSpritesFrom(
        string subfolder,
        Dictionary<string, List<Sprite>> targetDict,
        float pixelsPerUnit,
        Vector2? pivotOverride = null,
        bool partyStyle = false)
    {
        string directoryPath = Path.Combine(Application.streamingAssetsPath, "Sprites", subfolder);
        if (!Directory.Exists(directoryPath))
        {
            Debug.LogWarning("[SpriteSheetLibrary] Directory not found: " + directoryPath);
            yield break;
        }

        foreach (string filePath in Directory.GetFiles(directoryPath, "*.png"))
        {
            yield return null;
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string key = GetKeyFromFileName(fileName);

            Texture2D texture = LoadTexture(filePath);
            // With no override the pivot is the center. Restyle may hand back a different pivot
            // through its out parameter.
            Vector2 pivot = pivotOverride ?? (Vector2.one * 0.5f);
            float spritePPU = pixelsPerUnit;
            if (partyStyle)
            {
                Texture2D restyled = EnemyArtStyle.Restyle(texture, pivot, out pivot);
                // The original texture is no longer needed once Restyle has returned the new one,
                // so it is destroyed right away.
                UnityEngine.Object.Destroy(texture);
                texture = restyled;
                // Restyled sprites use 1.5 times the configured pixels-per-unit.
                spritePPU = pixelsPerUnit * 1.5f;
            }

            Sprite fullSprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                pivot,
                spritePPU
            );
            fullSprite.name = fileName;

            if (!targetDict.TryGetValue(key, out var list))
                targetDict[key] = list = new List<Sprite>();

            // Several files with the same key are appended in the order Directory.GetFiles returns
            // them. Unlike the sliced path, these lists are never re-sorted.
            list.Add(fullSprite);
        }
    }

    private static System.Collections.Generic.IEnumerable<object> LoadFolkEnemies(
        Dictionary<string, List<Sprite>> targetDict, string folder, float? densityOverride = null)
    {
        string directoryPath = Path.Combine(Application.streamingAssetsPath, "Sprites", "Battle", "Enemies", folder);
        // Unlike the other loaders, a missing folder here is skipped without any warning.
        if (!Directory.Exists(directoryPath)) yield break;

        FullSheetSettings settings = SpriteSettings.GetFullSheetSettings("Battle/Enemies");
        // The density is never below 1. The override wins, then the settings' folkDensity, then 1.
        // Example: folkDensity 2 with settings at 100 pixels-per-unit gives 100 × 1.5 × 2 = 300 on
        // the next line.
        float density = Mathf.Max(1f, densityOverride ?? (settings != null ? settings.folkDensity : 1f));
        float ppu = (settings != null ? settings.pixelsPerUnit : 128f) * 1.5f * density;

        foreach (string filePath in Directory.GetFiles(directoryPath, "*.png"))
        {
            yield return null;
            string name = Path.GetFileNameWithoutExtension(filePath);
            Texture2D source = LoadTexture(filePath);
            Texture2D drawable = EnemyArtStyle.OutlineNative(source, Vector2.one * 0.5f, out Vector2 pivot, density);
            UnityEngine.Object.Destroy(source);
            Sprite fullSprite = Sprite.Create(
                drawable,
                new Rect(0f, 0f, drawable.width, drawable.height),
                pivot,
                ppu
            );
            fullSprite.name = name;
            // This assigns the list rather than appending, so each key holds exactly one sprite,
            // and a later file with the same key replaces the earlier one.
            targetDict[GetKeyFromFileName(name)] = new List<Sprite> { fullSprite };
        }
    }

    private static Texture2D LoadTexture(string filePath)
    {
        byte[] fileData = File.ReadAllBytes(filePath);
        // The 2×2 size is only a placeholder, since LoadImage resizes the texture to the decoded
        // PNG.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        texture.LoadImage(fileData);
        texture.wrapMode = TextureWrapMode.Clamp;

        // Point filtering, clamping and no anisotropy keep pixel-art edges sharp and stop
        // neighboring tiles from bleeding in at the edges.
        texture.filterMode = FilterMode.Point;

        texture.anisoLevel = 0;

        return texture;
    }

    private static List<Sprite> SliceSpriteSheet(Texture2D texture, int width, int height, float pixelsPerUnit, Vector2? pivotOverride, string baseName)
    {
        List<Sprite> sprites = new List<Sprite>();

        // Integer division drops partial tiles. A 100×70 sheet with 32×32 tiles gives 3 columns
        // and 2 rows, and the leftover pixels on the right and top are ignored.
        int columns = texture.width / width;
        int rows = texture.height / height;

        Vector2 pivot = pivotOverride ?? new Vector2(0.5f, 0.5f);

        // Unity measures texture rects from the bottom-left corner. Walking rows from the top down
        // and columns left to right numbers the frames in reading order. In the 100×70 example,
        // indexes 0–2 come from y = 32 and indexes 3–5 from y = 0.
        for (int y = rows - 1; y >= 0; y--)
        {
            for (int x = 0; x < columns; x++)
            {
                Rect rect = new Rect(x * width, y * height, width, height);
                Sprite sprite = Sprite.Create(texture, rect, pivot, pixelsPerUnit);
                sprite.name = $"{baseName}_{sprites.Count}";
                sprites.Add(sprite);
            }
        }

        return sprites;
    }
    /// <summary>
    /// Returns the number after the last underscore, or 0 when there is no underscore or that part
    /// is not an integer. "goblin_001_7" gives 7, and "goblin" gives 0.
    /// </summary>
    private static int GetFrameNumber(string spriteName)
    {
        string[] parts = spriteName.Split('_');

        if (parts.Length < 2)
            return 0;

        if (int.TryParse(parts[parts.Length - 1], out int number))
            return number;

        return 0;
    }
    private static System.Collections.Generic.IEnumerable<object> LoadSlicedSheet(string subfolder, Dictionary<string, List<Sprite>> targetDict)
    {
        var s = SpriteSettings.GetSlicedSheetSettings(subfolder);
        // This returns an empty sequence, so the foreach in Load yields nothing for the category,
        // and loading goes on with the rest.
        if (s == null) { Debug.LogError("[SpriteSheetLibrary] Missing sliced sprite settings for " + subfolder); return System.Array.Empty<object>(); }
        // The pivot from the settings is used only when overridePivot is set. Otherwise null lets
        // the loader fall back to the center.
        return LoadSpriteSheetsFrom(s.subfolder, targetDict, s.tileWidth, s.tileHeight, s.pixelsPerUnit, s.overridePivot ? (Vector2?)s.pivot : null);
    }

    private static System.Collections.Generic.IEnumerable<object> LoadFullSheet(string subfolder, Dictionary<string, List<Sprite>> targetDict)
    {
        var s = SpriteSettings.GetFullSheetSettings(subfolder);
        if (s == null) { Debug.LogError("[SpriteSheetLibrary] Missing full sprite settings for " + subfolder); return System.Array.Empty<object>(); }
        return LoadFullSpritesFrom(s.subfolder, targetDict, s.pixelsPerUnit, s.overridePivot ? (Vector2?)s.pivot : null, s.partyStyle);
    }

    private static void LoadSharedBattleClips()
    {
        string jsonPath = Path.Combine(Application.dataPath, "StreamingAssets/Data/battle_animations.json");
        if (File.Exists(jsonPath))
        {
            string json = File.ReadAllText(jsonPath);
            var wrapper = JsonUtility.FromJson<AnimationClipListWrapper>(json);
            // The parsed list is stored as is. If the file exists, it replaces whatever a previous
            // load set.
            sharedBattleClips = wrapper.clips;
        }
        else
        {
            Debug.LogError($"[SpriteSheetLibrary] battle_animations.json not found in StreamingAssets/Settings");
            // A missing file leaves an empty list, so animation lookups find nothing instead of
            // hitting null.
            sharedBattleClips = new List<SpriteAnimationClip>();
        }
    }
    private static void LoadSharedFieldClips()
    {
        string jsonPath = Path.Combine(Application.dataPath, "StreamingAssets/Data/field_animations.json");
        if (File.Exists(jsonPath))
        {
            string json = File.ReadAllText(jsonPath);
            var wrapper = JsonUtility.FromJson<AnimationClipListWrapper>(json);
            sharedFieldClips = wrapper.clips;
        }
        else
        {
            Debug.LogError($"[SpriteSheetLibrary] field_animations.json not found in StreamingAssets/Settings");
            sharedFieldClips = new List<SpriteAnimationClip>();
        }
    }

    public static Sprite[] GetBattleSpritesForJob(string job)
    {
        EnsureLoaded();
        // Keys are stored in lowercase, so lookups ignore case. ToArray hands out a copy, which
        // callers can change without touching the cache.
        string key = job.ToLowerInvariant();
        if (jobBattleSpriteSheets.TryGetValue(key, out var list))
            return list.ToArray();

        Debug.LogWarning($"[SpriteSheetLibrary] No battle sprites found for job {job}");
        return new Sprite[0];
    }

    public static Sprite[] GetFieldSpritesForJob(string job)
    {
        EnsureLoaded();
        string key = job.ToLowerInvariant();
        if (jobFieldSpriteSheets.TryGetValue(key, out var list))
            return list.ToArray();

        Debug.LogWarning($"[SpriteSheetLibrary] No field sprites found for job {job}");
        return new Sprite[0];
    }

    public static Sprite[] GetBattleSpritesForEnemy(string enemy)
    {
        EnsureLoaded();
        string key = enemy.ToLowerInvariant();
        // The order matters here. Revamp art always wins. Folk art is used only while
        // ExperimentalArt.Enabled is on. The standard full-sheet art comes last.
        if (revampEnemySheets.TryGetValue(key, out var revamp))
            return revamp.ToArray();

        if (ExperimentalArt.Enabled && folkEnemySheets.TryGetValue(key, out var folk))
            return folk.ToArray();

        if (enemyBattleSpriteSheets.TryGetValue(key, out var list))
            return list.ToArray();

        Debug.LogWarning($"[SpriteSheetLibrary] No battle sprites found for enemy {enemy}");
        return new Sprite[0];
    }

    public static Sprite[] GetFieldSpritesForObject(string obj)
    {
        EnsureLoaded();
        string key = obj.ToLowerInvariant();
        if (objectFieldSpriteSheets.TryGetValue(key, out var list))
            return list.ToArray();

        Debug.LogWarning($"[SpriteSheetLibrary] No field sprites found for obj {obj}");
        return new Sprite[0];
    }

    public static Sprite[] GetFieldSpritesForEnemy(string enemy)
    {
        EnsureLoaded();
        string key = enemy.ToLowerInvariant();
        if (enemyFieldSpriteSheets.TryGetValue(key, out var list))
            return list.ToArray();

        Debug.LogWarning($"[SpriteSheetLibrary] No field sprites found for enemy {enemy}");
        return new Sprite[0];
    }
    /// <summary>
    /// Unlike the sprite getters, these return the cached list itself, so changes a caller makes to
    /// it are seen by every later caller.
    /// </summary>
    public static List<SpriteAnimationClip> GetSharedBattleClips() { EnsureLoaded(); return sharedBattleClips ?? new List<SpriteAnimationClip>(); }
    public static List<SpriteAnimationClip> GetSharedFieldClips() { EnsureLoaded(); return sharedFieldClips ?? new List<SpriteAnimationClip>(); }
}
