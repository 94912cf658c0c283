using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// How each sprite folder is imported, from StreamingAssets/Settings/sprite_settings.json: the
/// sliced sheets (equal tiles), the full sheets (one sprite per image) and the single sprites,
/// each keyed by the name the loaders ask for ("Field/Jobs", "Battle/Enemies", "Jobs").
/// </summary>
public static class SpriteSettings
{
    private const string FilePath = "Settings/sprite_settings.json";

    private sealed class SpriteSettingsFile
    {
        public Dictionary<string, SlicedSheetSettings> slicedSheets = new Dictionary<string, SlicedSheetSettings>();
        public Dictionary<string, FullSheetSettings> fullSheets = new Dictionary<string, FullSheetSettings>();
        public Dictionary<string, SingleSpriteSettings> singleSprites = new Dictionary<string, SingleSpriteSettings>();
    }

    private static SpriteSettingsFile settings;

    /// <summary>Reads the file again. A missing or unreadable file leaves no settings, and each
    /// loader that asks then reports its own folder as missing.</summary>
    public static void Reload()
    {
        settings = new SpriteSettingsFile();
        string path = Path.Combine(Application.streamingAssetsPath, FilePath);
        if (!File.Exists(path))
        {
            Debug.LogError($"[SpriteSettings] {FilePath} not found; no sprite folder has settings.");
            return;
        }
        try
        {
            settings = JsonConvert.DeserializeObject<SpriteSettingsFile>(File.ReadAllText(path)) ?? new SpriteSettingsFile();
        }
        catch (Exception e)
        {
            Debug.LogError($"[SpriteSettings] Could not read {FilePath}: {e.Message}");
        }
    }

    public static SlicedSheetSettings GetSlicedSheetSettings(string name) => Find(Loaded().slicedSheets, name);

    public static FullSheetSettings GetFullSheetSettings(string name) => Find(Loaded().fullSheets, name);

    public static SingleSpriteSettings GetSingleSpriteSettings(string name) => Find(Loaded().singleSprites, name);

    private static SpriteSettingsFile Loaded()
    {
        if (settings == null) Reload();
        return settings;
    }

    private static T Find<T>(Dictionary<string, T> table, string name) where T : class
    {
        if (table == null || string.IsNullOrEmpty(name)) return null;
        return table.TryGetValue(name, out T entry) ? entry : null;
    }
}
