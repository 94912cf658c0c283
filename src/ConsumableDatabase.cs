/*
 * Declares the consumable item database. It builds a ConsumableHeader from each entry's JSON data,
 * script and Lua table.
 */
using MoonSharp.Interpreter;

public class ConsumableDatabase : LuaAssetDatabase<ConsumableJson, ConsumableHeader>
{
  public override string RootPath => "StreamingAssets/Data/Items/Consumables";
  protected override string Scope => "consumable";
  protected override ConsumableHeader CreateHeader(ConsumableJson json, Script script, Table table) => new ConsumableHeader(json, script, table);
}
