using MoonSharp.Interpreter;

/// <summary>
/// Base class for header objects that parse JSON plus derived data into runtime use: holds a
/// parsed JSON definition together with the script objects it was loaded with. Id reads
/// through Json, so Json must not be null.
/// </summary>
/// <typeparam name="TJson">JSON Class Type</typeparam>
public abstract class BaseHeader<TJson> where TJson : BaseJson
{
    public TJson Json { get; }
    public Script Script { get; }
    public Table Table { get; }

    /// <summary>
    /// The bare id, for example "wolf", as the callers compare it ("spikes", a room's file name,
    /// a story's enemy id); Json.GetScopedId() gives the scoped "forest:wolf".
    /// </summary>
    public string Id => (Json as BaseJson)?.id ?? string.Empty;
    public string OriginalId => (Json as BaseJson)?.id ?? string.Empty;
    public string Scope => (Json as BaseJson)?.scope ?? string.Empty;
    public string DisplayName => (Json as BaseJson)?.displayName ?? string.Empty;
    public string Description => (Json as BaseJson)?.description ?? string.Empty;

    protected BaseHeader(TJson json, Script script, Table table)
    {
        Json = json;
        Script = script;
        Table = table;
    }
}
