using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// A command an agent can run on the current screen without spending a turn.
/// </summary>
public sealed class AgentCommandInfo
{
    [JsonProperty("name")]
    public string Name;

    /// <summary>How to call it, with its arguments.</summary>
    [JsonProperty("usage")]
    public string Usage;

    [JsonProperty("help")]
    public string Help;
}

/// <summary>
/// What a command or option reports back: an error, or text for the agent to read.
/// </summary>
public sealed class AgentApplyResult
{
    public string Error { get; private set; }
    public string Message { get; private set; }
    public bool Failed => Error != null;

    /// <summary>True when the command only read.</summary>
    public bool ChangedNothing { get; set; }

    /// <summary>The raw arguments.</summary>
    public JObject Args { get; }

    /// <summary>
    /// Null args become an empty object, so Arg never meets a null Args.
    /// </summary>
    public AgentApplyResult(JObject args) { Args = args ?? new JObject(); }

    /// <summary>
    /// A later Fail replaces an earlier error rather than adding to it.
    /// </summary>
    public void Fail(string error) { Error = error; }
    /// <summary>
    /// Notes build up, joined by a single space.
    /// </summary>
    public void Note(string message) { Message = Message == null ? message : Message + " " + message; }

    public string Arg(string name)
    {
        // Argument names match in any case; non-string values come back as their JSON text.
        return Args.TryGetValue(name, System.StringComparison.OrdinalIgnoreCase, out var t)
            ? t.ToString()
            : null;
    }
}
