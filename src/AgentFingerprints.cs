/*
 * Computes short hashes of the game's JSON and Lua files under the Data and Settings folders of
 * streaming assets, on first use only. Compute reads every such file in ordinal path order and
 * builds three kinds of hash: one over all files, one over the system files in Data/System and
 * Settings, and one per file name for the rest. ForKey maps a key made of category names to a
 * fingerprint through that per-name table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public static class AgentFingerprints
{
    public static string Content { get; private set; } = "";
    public static string Systems { get; private set; } = "";

    static Dictionary<string, string> byName;

    static void Compute()
    {
        IEnumerable<string> Files(string dir)
        {
            if (!Directory.Exists(dir)) return Enumerable.Empty<string>();
            return Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories)
                .Where(p => p.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                         || p.EndsWith(".lua", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p, StringComparer.Ordinal);
        }

        // byName is assigned before the Data check. When that folder is missing the table stays
        // empty, Content and Systems stay empty strings, and EnsureComputed does not try again.
        byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        string data = Path.Combine(UnityEngine.Application.streamingAssetsPath, "Data");
        string settings = Path.Combine(UnityEngine.Application.streamingAssetsPath, "Settings");
        if (!Directory.Exists(data)) return;

        var everything = new List<string>();
        var systems = new List<string>();
        var byCategory = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        string systemsDir = Path.Combine(data, "System") + Path.DirectorySeparatorChar;
        foreach (string path in Files(data).Concat(Files(settings)))
        {
            string text;
            try { text = File.ReadAllText(path); }
            catch (IOException) { continue; }

            everything.Add(text);
            if (path.StartsWith(systemsDir, StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(settings, StringComparison.OrdinalIgnoreCase))
            {
                systems.Add(text);
            }
            else
            {
                // The category is the file name without its extension, so files with the same name
                // in different subfolders are hashed together, in path order.
                string name = Path.GetFileNameWithoutExtension(path);
                if (!byCategory.TryGetValue(name, out var parts))
                    byCategory[name] = parts = new List<string>();
                parts.Add(text);
            }
        }

        foreach (var entry in byCategory)
            byName[entry.Key] = Hash(entry.Value);

        Systems = Hash(systems);
        Content = Hash(everything);
    }

    static string Hash(IEnumerable<string> parts)
    {
        // Parts are joined with a \x01 separator, and only the first 4 bytes of the SHA-1 digest
        // are kept, which gives 8 lowercase hex characters.
        using (var sha = SHA1.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\x01", parts)))
                                        , 0, 4).Replace("-", "").ToLowerInvariant();
    }

    public static void EnsureComputed()
    {
        if (byName == null) Compute();
    }

    public static string ForKey(string key)
    {
        EnsureComputed();
        if (string.IsNullOrEmpty(key) || byName.Count == 0) return null;

        // Keys are built out of category names joined by punctuation:
        // "items:potion>enemies:slime". A name with no data file behind it
        // contributes nothing. If none of the names are known there is no
        // fingerprint to speak of.
        List<string> parts = key.Split(':', '|', '@', '>', '-')
            .Select(t => t.Trim())
            .Where(t => t.Length > 0 && byName.ContainsKey(t))
            .Select(t => byName[t])
            .Distinct()
            .ToList();

        if (parts.Count == 0) return null;
        // A single known name returns its own hash unchanged. For "items:potion>enemies:slime"
        // where only items and enemies are known, their two hashes are hashed again, in the order
        // they first appear in the key.
        return parts.Count == 1 ? parts[0] : Hash(parts);
    }
}
