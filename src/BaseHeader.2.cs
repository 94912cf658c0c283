using MoonSharp.Interpreter;

/// <summary>
/// Base class for header objects that parse JSON plus derived data into runtime use
/// </summary>
/// <typeparam name="TJson">JSON Class Type</typeparam>
public abstract class BaseHeader<TJson>
{
    public TJson Json { get; }
    public Table Table { get; }
    /// <summary>
    /// The scoped id, for example "forest:wolf", while OriginalId keeps the bare id.
    /// </summary>
    public string Id => (Json as BaseJson)?.GetScopedId() ?? string.Empty;
    public string OriginalId => (Json as BaseJson)?.id ?? string.Empty;
    public string Scope => (Json as BaseJson)?.scope ?? string.Empty;
    public string DisplayName => (Json as BaseJson)?.displayName ?? string.Empty;
    public string Description => (Json as BaseJson)?.description ?? string.Empty;

    /// <summary>
    /// The script parameter is accepted but not stored, so hooks reach their script through the
    /// table's functions.
    /// </summary>
    protected BaseHeader(TJson json, Script script, Table table)
    {
        Json = json;
        Table = table;
    }
}
