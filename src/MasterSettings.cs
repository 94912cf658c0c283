using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The game's settings object, one per session on the persistent-data prefab. Each section is
/// read from its own file under StreamingAssets/Settings (gameplayOptions from
/// gameplay_options.json, lootSettings from loot_settings.json, and so on); a file's values are
/// laid over the section's defaults, so a file need only name what it changes.
/// </summary>
public class MasterSettings : MonoBehaviour
{
    public static MasterSettings Instance { get; private set; }

    /// <summary>Raised after every load, once the sections hold the new values.</summary>
    public static event Action SettingsReloaded;

    public GameplayOptions gameplayOptions = new GameplayOptions();
    public ColorSettings colorSettings = new ColorSettings();
    public GameBalance gameBalance = new GameBalance();
    public InternalSettings internalSettings = new InternalSettings();
    /// <summary>Null when loot_settings.json is missing or malformed; LootRoller then rolls from
    /// LootSettings' built-in table.</summary>
    public LootSettings lootSettings;
    /// <summary>Null when sigil_draws.json is missing: both sigil levers are then off.</summary>
    public SigilDrawSettings sigilDraws;

    private const string Folder = "Settings";

    private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
    {
        // A list or table in a file replaces the default one instead of being appended to it.
        ObjectCreationHandling = ObjectCreationHandling.Replace,
    };

    private void Awake()
    {
        // A second copy, for example from a second persistent-data prefab, destroys itself so
        // Instance keeps the first one's values.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        Reload();
    }

    /// <summary>Reads every section from its file again and tells the listeners.</summary>
    public void Reload()
    {
        gameplayOptions = Overlay(new GameplayOptions(), "gameplay_options.json");
        colorSettings = Overlay(new ColorSettings(), "color_settings.json");
        gameBalance = Overlay(new GameBalance(), "game_balance.json");
        internalSettings = Overlay(new InternalSettings(), "internal_settings.json");
        lootSettings = ReadOptional<LootSettings>("loot_settings.json");
        sigilDraws = ReadOptional<SigilDrawSettings>("sigil_draws.json");
        SettingsReloaded?.Invoke();
    }

    private static string PathOf(string fileName) =>
        Path.Combine(Application.streamingAssetsPath, Folder, fileName);

    /// <summary>The section's defaults with the file's values laid over them. A missing or
    /// unreadable file leaves the defaults and logs why.</summary>
    private static T Overlay<T>(T section, string fileName)
    {
        string path = PathOf(fileName);
        if (!File.Exists(path))
        {
            Debug.LogWarning($"[MasterSettings] {Folder}/{fileName} not found; using the built-in {typeof(T).Name}.");
            return section;
        }
        try
        {
            JsonConvert.PopulateObject(File.ReadAllText(path), section, Json);
        }
        catch (Exception e)
        {
            Debug.LogError($"[MasterSettings] Could not read {Folder}/{fileName}: {e.Message}");
        }
        return section;
    }

    /// <summary>The file's section, or null when the file is missing or malformed; the callers of
    /// these sections own the fallback and its warning.</summary>
    private static T ReadOptional<T>(string fileName) where T : class
    {
        string path = PathOf(fileName);
        if (!File.Exists(path)) return null;
        try
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), Json);
        }
        catch (Exception e)
        {
            Debug.LogError($"[MasterSettings] Could not read {Folder}/{fileName}: {e.Message}");
            return null;
        }
    }
}
