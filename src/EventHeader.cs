/*
 * Pairs an event's JSON entry with its script and table, adding no members.
 */
using MoonSharp.Interpreter;

public class EventHeader : BaseHeader<EventJson>
{
    public EventHeader(EventJson json, Script script, Table table) : base(json, script, table)
    {
    }
}
