/*
 * Pairs a passive's JSON entry with its script and table, adding no members.
 */
using MoonSharp.Interpreter;

public class PassiveHeader : BaseHeader<PassiveJson>
{
    public PassiveHeader(PassiveJson json, Script script, Table table) : base(json, script, table)
    {
    }
}
