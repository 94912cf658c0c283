/*
 * Pairs a status's JSON entry with its script and table, adding no members.
 */
using MoonSharp.Interpreter;

public class StatusHeader : BaseHeader<StatusJson>
{
    public StatusHeader(StatusJson json, Script script, Table table) : base(json, script, table)
    {
    }
}
