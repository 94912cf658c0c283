/*
 * Declares the event database. It pairs each event's JSON data with its script and Lua table in an
 * EventHeader.
 */
using MoonSharp.Interpreter;

public class EventDatabase : LuaAssetDatabase<EventJson, EventHeader>
{
  public override string RootPath => "StreamingAssets/Data/Events";
  protected override string Scope => "event";
  protected override EventHeader CreateHeader(EventJson json, Script script, Table table) => new EventHeader(json, script, table);
}
