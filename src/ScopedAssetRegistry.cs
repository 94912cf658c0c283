using System.Collections.Generic;

/// <summary>
/// Stores assets under "scope:id" keys with lower-cased ids, so lookups ignore case.
/// </summary>
public abstract class ScopedAssetRegistry<T>
{
    protected abstract string Scope { get; }

    protected Dictionary<string, T> registry = new Dictionary<string, T>();

    // Resolved registry keys per requested id, computed once and reused.
    private readonly Dictionary<string, string> keys = new Dictionary<string, string>(System.StringComparer.Ordinal);

    public string GetScopedId(string id)
    {
        // For example, scope "passive" with id "Brave" gives "passive:brave".
        return Scope + ":" + id.ToLowerInvariant();
    }

    public T Get(string id)
    {
        return registry.TryGetValue(KeyFor(id), out T value) ? value : default;
    }

    /// <summary>
    /// The key <see cref="registry"/> stores this id under: fully scoped ids pass
    /// through lower-cased, bare ids are scoped.
    /// </summary>
    private string KeyFor(string id)
    {
        if (id == null || !keys.TryGetValue(id, out string key))
        {
            // An id that already contains a colon is taken as fully scoped and is not prefixed
            // again.
            key = id.Contains(":") ? id.ToLowerInvariant() : GetScopedId(id);
            keys[id] = key;
        }
        return key;
    }

    public bool Contains(string id)
    {
        // Resolves the key the same way as Get, so scoped and bare ids are both found.
        return registry.ContainsKey(KeyFor(id));
    }

    public IEnumerable<T> All => registry.Values;
}
