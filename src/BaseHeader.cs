using MoonSharp.Interpreter;

/// <summary>
/// Holds a parsed JSON definition together with the script objects it was loaded with. Id reads
/// through Json, so Json must not be null.
/// </summary>
public abstract class BaseHeader<TJson> where TJson : BaseJson
{
    public TJson Json { get; }
    public Script Script { get; }
    public Table Table { get; }

    public string Id => Json.id;

    protected BaseHeader(TJson json, Script script, Table table)
    {
        Json = json;
        Script = script;
        Table = table;
    }
}
