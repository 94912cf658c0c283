/*
 * Declares the formation database. Unlike the other Lua-backed databases here, it turns off
 * RequireLuaFile.
 */
using MoonSharp.Interpreter;

public class FormationDatabase : LuaAssetDatabase<FormationJson, FormationHeader>
{
    public override string RootPath => "StreamingAssets/Data/Formations";
    protected override string Scope => "formation";
    /// <summary>
    /// Lets formation entries use a plain JSON configuration through the same header pipeline.
    /// </summary>
    protected override bool RequireLuaFile => false;
    protected override FormationHeader CreateHeader(FormationJson json, Script script, Table table) => new FormationHeader(json, script, table);
}
