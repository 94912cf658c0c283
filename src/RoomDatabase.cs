/*
 * Registers room assets from the Rooms folder under the "room" scope as RoomHeaders.
 */
using MoonSharp.Interpreter;

public class RoomDatabase : LuaAssetDatabase<RoomJson, RoomHeader>
{
    public override string RootPath => "StreamingAssets/Data/Rooms";

    protected override string Scope => "room";

    protected override RoomHeader CreateHeader(RoomJson json, Script script, Table table)
    {
        return new RoomHeader(json, script, table);
    }
}
