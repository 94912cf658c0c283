/*
 * Declares the field-object database. It pairs each object's JSON data with its script and Lua
 * table in a FieldObjectHeader.
 */
using MoonSharp.Interpreter;

public class FieldObjectDatabase : LuaAssetDatabase<FieldObjectJson, FieldObjectHeader>
{
  public override string RootPath => "StreamingAssets/Data/Field Objects";
  protected override string Scope => "fieldobject";
  protected override FieldObjectHeader CreateHeader(FieldObjectJson json, Script script, Table table) => new FieldObjectHeader(json, script, table);
}
