/*
 * Pairs a movement's JSON entry with its script and table, adding no members.
 */
using MoonSharp.Interpreter;

public class MovementHeader : BaseHeader<MovementJson>
{
    public MovementHeader(MovementJson json, Script script, Table table) : base(json, script, table)
    {
    }
}
