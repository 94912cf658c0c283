/*
 * Loads every .json file below a subclass's folder into the inherited registry, one record per
 * file, keyed by the scoped id built from the file name. Subclasses supply only the folder and the
 * scope. A failing file is logged and skipped so the rest still load, and a missing folder leaves
 * the registry empty.
 */
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

public abstract class JsonAssetDatabase<TJson> : ScopedAssetRegistry<TJson>
    where TJson : BaseJson
{
    protected abstract string FolderPath { get; }
    protected abstract override string Scope { get; }

    public void Initialize()
    {
        string resolvedPath = Path.Combine(Application.dataPath, FolderPath);
        if (!Directory.Exists(resolvedPath))
        {
            Debug.LogWarning($"[JsonAssetDatabase<{typeof(TJson).Name}>] Folder not found: {resolvedPath}");
            return;
        }

        foreach (var file in Directory.GetFiles(resolvedPath, "*.json", SearchOption.AllDirectories))
        {
            // The lower-cased file name becomes the id and overwrites any id in the file body, so
            // "Iron_Sword.json" gives "iron_sword".
            string jsonId = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();

            // A colon would break the scope:name split that bare-id lookups rely on.
            if (jsonId.Contains(":"))
            {
                Debug.LogError($"[JsonAssetDatabase<{typeof(TJson).Name}>] Invalid ID '{jsonId}' (contains ':').");
                continue;
            }

            try
            {
                string raw = File.ReadAllText(file);
                TJson json = JsonConvert.DeserializeObject<TJson>(raw);
                json.id = jsonId;
                json.scope = Scope;

                string fullId = GetScopedId(json.id);

                // The first file wins. Ids are lower-cased and subfolders are searched, so
                // same-named files in different folders, or names differing only in case, collide.
                if (registry.ContainsKey(fullId))
                {
                    Debug.LogError($"[JsonAssetDatabase<{typeof(TJson).Name}>] Duplicate ID: {fullId}");
                    continue;
                }

                registry[fullId] = json;
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[JsonAssetDatabase<{typeof(TJson).Name}>] Failed to load '{file}': {ex.Message}");
            }
        }
    }
}
