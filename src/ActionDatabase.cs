/*
 * Declares the database of battle actions, which builds an ActionHeader from each entry's JSON
 * data, MoonSharp script and Lua table.
 */
using MoonSharp.Interpreter;

public class ActionDatabase : LuaAssetDatabase<ActionJson, ActionHeader>
{
  public override string RootPath => "StreamingAssets/Data/Actions";
  protected override string Scope => "action";
  /// <summary>
  /// Factory for the base class: wraps the parsed entry, its script and its table in one header
  /// object.
  /// </summary>
  protected override ActionHeader CreateHeader(ActionJson json, Script script, Table table) => new ActionHeader(json, script, table);
}
