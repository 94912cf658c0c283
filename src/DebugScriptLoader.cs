using System.Collections.Generic;
using System.IO;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;

/// <summary>
/// The Lua loader of every configured script: reads scripts straight from the data folders on
/// disk, so an edited file is picked up by the next content reload. A module name given to
/// <c>require</c> is looked up on <see cref="ScriptLoaderBase.ModulePaths"/> (Data/System/Core/?.lua,
/// then Data/System/?.lua); a path is read as it is. File contents are kept once read, shared by
/// all scripts, until <see cref="ClearCache"/> drops them for a reload.
/// </summary>
public class DebugScriptLoader : ScriptLoaderBase
{
    private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();

    /// <summary>Forgets every file read so far; the next load reads from disk again.</summary>
    public static void ClearCache()
    {
        lock (cache) cache.Clear();
    }

    public override bool ScriptFileExists(string name)
    {
        return !string.IsNullOrEmpty(name) && File.Exists(name);
    }

    /// <summary>
    /// The script's code, from a file path or from a module name resolved on the module paths;
    /// null when neither names a file.
    /// </summary>
    public override object LoadFile(string file, Table globalContext)
    {
        string path = ScriptFileExists(file) ? file : ResolveModuleName(file, globalContext);
        if (path == null) return null;

        string fullPath = Path.GetFullPath(path);
        lock (cache)
        {
            if (!cache.TryGetValue(fullPath, out string code))
            {
                code = File.ReadAllText(fullPath);
                cache[fullPath] = code;
            }
            return code;
        }
    }
}
