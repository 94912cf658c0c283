/*
 * Pairs a room's JSON entry with its script and table, adding no members.
 */
using MoonSharp.Interpreter;

public class RoomHeader : BaseHeader<RoomJson>
{
    public RoomHeader(RoomJson json, Script script, Table table) : base(json, script, table)
    {
    }
}
