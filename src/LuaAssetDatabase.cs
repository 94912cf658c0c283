/*
 * Loads paired JSON records and Lua scripts from below a root folder into headers keyed by scoped
 * id. For each .json file it deserializes the record, runs the .lua file with the same name in a
 * fresh configured script, and passes the record, the script and the returned table to the
 * subclass's CreateHeader. InitializeSteps yields once per file so a caller can spread the load
 * across frames, while Initialize runs it in one pass. A file that fails at any stage is logged
 * and skipped.
 */
using System.IO;
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using UnityEngine;

public abstract class LuaAssetDatabase<TJson, THeader> : ScopedAssetRegistry<THeader>
    where TJson : BaseJson
    where THeader : BaseHeader<TJson>
{
    public abstract string RootPath { get; }
    protected abstract THeader CreateHeader(TJson json, Script script, Table table);
    /// <summary>
    /// Subclasses that return false let a record load without a Lua file; it then gets an empty
    /// table.
    /// </summary>
    protected virtual bool RequireLuaFile => true;

    public void Initialize()
    {
        var steps = InitializeSteps();
        // The loop body is empty because all the work happens inside MoveNext; the yielded values
        // carry nothing.
        while (steps.MoveNext()) { }
    }

    public System.Collections.IEnumerator InitializeSteps()
    {
        LuaEnvironment.Instance.ToString(); // ensure Lua global is set up before loading any content

        string resolvedRoot = Path.Combine(Application.dataPath, RootPath);
        if (!Directory.Exists(resolvedRoot))
        {
            Debug.LogWarning($"[LuaAssetDatabase<{typeof(TJson).Name}>] Root path not found: {resolvedRoot}");
            yield break;
        }

        // Recursive walk over every .json file below the root.
        foreach (var jsonPath in Directory.GetFiles(resolvedRoot, "*.json", SearchOption.AllDirectories))
        {
            // This suspend point comes before each file is read, so a paused driver resumes with
            // this file's load.
            yield return null;
            // The file name becomes the record id and replaces any id in the JSON body.
            string jsonFileName = Path.GetFileNameWithoutExtension(jsonPath).ToLowerInvariant(); // full filename, e.g. "example_item"

            // The script must sit beside the JSON with the same base name, for example
            // "rooms/cave.json" pairs with "rooms/cave.lua".
            string luaPath = Path.ChangeExtension(jsonPath, ".lua");
            // A missing Lua file is an error only when the database requires one;
            // otherwise the record gets an empty script table.
            bool hasLua = File.Exists(luaPath);
            if (!hasLua && RequireLuaFile)
            {
                Debug.LogError($"[LuaAssetDatabase<{typeof(TJson).Name}>] Missing Lua file for ID '{jsonFileName}' at '{luaPath}'");
                continue;
            }

            TJson json;
            Script script;
            DynValue headerTable;

            // This try/catch block is solely to catch data errors that can occur while parsing the JSON files.
            try
            {
                string jsonRaw = File.ReadAllText(jsonPath);
                json = JsonConvert.DeserializeObject<TJson>(jsonRaw);
                json.id = jsonFileName;
                json.scope = Scope;
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[LuaAssetDatabase<{typeof(TJson).Name}>] Failed to deserialize JSON for ID '{jsonFileName}' at '{jsonPath}': {ex.Message}");
                continue;
            }

            // Each record gets its own Script, so globals one file sets do not reach another.
            script = LuaEnvironment.CreateConfiguredScript();

            if (hasLua)
            {
                // This try/catch is solely to catch any syntax or runtime errors that can
                // occur while parsing the Lua code.
                try
                {
                    string luaCode = File.ReadAllText(luaPath);
                    // The chunk's return value is the header table and is checked below. Its
                    // top-level code runs before __name is assigned, so only functions called
                    // later can see __name.
                    headerTable = script.DoString(luaCode, codeFriendlyName: jsonFileName);
                    script.Globals["__name"] = jsonFileName;
                }
                catch (SyntaxErrorException ex)
                {
                    Debug.LogError($"[LuaAssetDatabase<{typeof(TJson).Name}>] Lua syntax error in '{luaPath}' (ID: {jsonFileName}): {ex.DecoratedMessage}");
                    continue;
                }
                catch (ScriptRuntimeException ex)
                {
                    Debug.LogError($"[LuaAssetDatabase<{typeof(TJson).Name}>] Lua runtime error in '{luaPath}' (ID: {jsonFileName}): {ex.DecoratedMessage}");
                    continue;
                }
                catch (System.Exception ex)
                {
                    Debug.LogError($"[LuaAssetDatabase<{typeof(TJson).Name}>] Unknown error in '{luaPath}' (ID: {jsonFileName}): {ex.Message}");
                    continue;
                }
            }
            else
            {
                // The empty table is created on this record's own script, as a loaded table would
                // be.
                headerTable = DynValue.NewTable(script);
            }

            // The check applies only to loaded scripts, because the empty table made above is
            // always a table.
            if (hasLua && headerTable.Type != DataType.Table)
            {
                Debug.LogError($"[LuaAssetDatabase<{typeof(TJson).Name}>] Lua file '{luaPath}' (ID: {jsonFileName}) must return a table.");
                continue;
            }

            try
            {
                var header = CreateHeader(json, script, headerTable.Table);
                // Unlike the JSON loader, a repeated scoped id overwrites the earlier header, so
                // the file listed last wins.
                registry[GetScopedId(jsonFileName)] = header;
            }
            catch (System.Exception ex)
            {
                // A header that throws during creation leaves no registry entry for that id.
                Debug.LogError($"[LuaAssetDatabase<{typeof(TJson).Name}>] Failed to create header for ID '{jsonFileName}': {ex.Message}");
            }
        }
    }
}
