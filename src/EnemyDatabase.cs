/*
 * Declares the enemy database. It pairs each enemy's JSON data with its script and Lua table in an
 * EnemyHeader.
 */
using MoonSharp.Interpreter;

public class EnemyDatabase : LuaAssetDatabase<EnemyJson, EnemyHeader>
{
  public override string RootPath => "StreamingAssets/Data/Enemies";
  protected override string Scope => "enemy";
  protected override EnemyHeader CreateHeader(EnemyJson json, Script script, Table table) => new EnemyHeader(json, script, table);
}
