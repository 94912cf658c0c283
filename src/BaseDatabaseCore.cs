/*
 * Keeps a case-insensitive registry of JSON data entries keyed by id. LoadAll fills it from disk
 * and then calls OnEntryLoaded so subclasses can do more with each entry. Inject adds or replaces
 * entries by hand. Get reads entries back by lowercased id.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

// Loads every *.json under RootPath; id = lowercased filename, data.id is overwritten.
public abstract class BaseDatabaseCore<TJson> where TJson : BaseJson
{
  /// <summary>
  /// Keys are always lowercased, both when LoadAll stores entries and when Inject does.
  /// </summary>
  protected readonly Dictionary<string, TJson> _registry = new();
  protected abstract string RootPath { get; }
  protected abstract void OnEntryLoaded(string path, string id, TJson json);

  public IEnumerable<TJson> All => _registry.Values;
  /// <summary>
  /// Returns null for an unknown id. A null id throws before the lookup.
  /// </summary>
  public TJson Get(string id) { _registry.TryGetValue(id.ToLowerInvariant(), out var d); return d; }
  /// <summary>
  /// Overwrites any entry already stored under the same lowercased id.
  /// </summary>
  public void Inject(string id, TJson data) => _registry[id.ToLowerInvariant()] = data;

  /// <summary>
  /// Filter hook checked before a file is read; the default accepts every file.
  /// </summary>
  protected virtual bool IsValidEntry(string path) => true;

  public void LoadAll()
  {
    // Searches subfolders too, so two files with the same name in different folders map to one id,
    // and the later file replaces the earlier one.
    foreach (var file in Directory.GetFiles(Path.Combine(Application.dataPath, RootPath), "*.json", SearchOption.AllDirectories))
    {
      if (!IsValidEntry(file)) continue;
      try
      {
        // A file that deserializes to null, such as an empty one, fails at the id assignment and
        // is logged and skipped.
        var json = JsonConvert.DeserializeObject<TJson>(File.ReadAllText(file));
        var id = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
        json.id = id;
        _registry[id] = json;
        // Runs after the entry is registered, so an exception here is logged but the entry stays
        // in the registry.
        OnEntryLoaded(file, id, json);
      }
      catch (System.Exception e) { Debug.LogError($"[BaseDatabaseCore] Error loading {file}: {e.Message}"); }
    }
  }
}
