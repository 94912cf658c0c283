using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

/// <summary>
/// One option on screen: what the player would pick, named, with an id
/// commands can reference.
/// </summary>
public sealed class AgentOption
{
    [Newtonsoft.Json.JsonProperty("id")]
    public string Id;

    [Newtonsoft.Json.JsonProperty("label")]
    public string Label;

    /// <summary>The option's meaning, stable where its position is not.</summary>
    [Newtonsoft.Json.JsonProperty("key", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public string Key;

    /// <summary>The run identity at the decision.</summary>
    [Newtonsoft.Json.JsonProperty("fp", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public string Fp;

    [Newtonsoft.Json.JsonProperty("detail", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public string Detail;

    [Newtonsoft.Json.JsonProperty("disabled", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public bool Disabled;

    [Newtonsoft.Json.JsonProperty("reason", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public string Reason;

    /// <summary>A warning beside the option (why it is not recommended); unlike a reason, it leaves the option open.</summary>
    [Newtonsoft.Json.JsonProperty("note", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public string Note;

    /// <summary>
    /// Named handles into whatever this option points at: ids a client can act
    /// on without reading the label.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("data", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public JObject Data;

    /// <summary>
    /// Runs the option, as a coroutine.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public Func<AgentApplyResult, System.Collections.IEnumerator> Apply;

    /// <summary>
    /// The object behind the option. Not serialised.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public object Payload;
}

/// <summary>
/// Option keys by meaning rather than position on screen.
/// </summary>
public static class AgentKeys
{
    /// <summary>
    /// Shared by both label maskers; "Floor 12" and "Floor 3" both become "Floor #".
    /// </summary>
    private static readonly Regex Digits = new Regex(@"\d+");

    /// <summary>The label with its numbers masked.</summary>
    public static string Label(string label) => Digits.Replace(AgentDescribe.Plain(label) ?? "", "#").Trim();

    /// <summary>The label with party members' names and numbers masked, so one
    /// choice does not split by who is there.</summary>
    public static string UnnamedLabel(string label)
    {
        var s = AgentDescribe.Plain(label) ?? "";
        var names = new List<string>();
        foreach (var m in AgentParty.Members)
            if (!string.IsNullOrWhiteSpace(m?.Name) && !names.Contains(m.Name)) names.Add(m.Name);
        // Names are masked as whole words; with the longest first, a short name that is a word of
        // a longer one cannot split it.
        names.Sort((a, b) => b.Length.CompareTo(a.Length));   // the longest first, or "Aldred" eats "Al"
        foreach (var name in names)
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\b" + System.Text.RegularExpressions.Regex.Escape(name) + @"\b", "{member}");
        return Digits.Replace(s, "#").Trim();
    }

    /// <summary>
    /// Keys come from option data per phase, falling back to the masked label, so one choice keeps
    /// its key as positions and numbers shift.
    /// </summary>
    public static string For(AgentDecision d, AgentOption o)
    {
        string Get(string name)
        {
            var data = o.Data;
            return (string)data?[name];
        }
        switch (d.Phase)
        {
            case "battle":
                if (Get("item") != null) return "item:" + Get("item");
                if (Get("action") != null) return "action:" + Get("action");
                break;
            case "target":
                // A target option without a "who" is the way back.
                return Get("who") != null ? "target:" + Get("who") : "back";
            case "map":
                if (o.Label.StartsWith("Reopen")) return "node:reopen_shop";
                // A burning node keeps a separate key from a plain node of the same type;
                // "burning" counts only when it is a JSON boolean true.
                if (Get("type") != null) return "node:" + Get("type") + (o.Data?["burning"]?.Type == JTokenType.Boolean && (bool)o.Data["burning"] ? ":burning" : "");
                break;
            case "shop":
                // Shop options missing either kind or item are the leave choice.
                return Get("kind") != null && Get("item") != null ? Get("kind") + ":" + Get("item") : "leave";
            case "sigil_pick":
                return Get("sigil") == null ? "reroll" : "sigil:" + Get("sigil");
            case "recruit":
                return "job:" + Get("job");
            case "job_change":
                return Get("job") == null ? "done" : "job:" + Get("job");
            case "level_up":
            case "stat_points":
                // Stat screens without a stat are either Done or keep, told apart only by the
                // label.
                if (Get("stat") == null) return o.Label.StartsWith("Done") ? "done" : "keep";
                return "stat:" + Get("stat");
            case "event":
            {
                if (Get("sigil") != null) return "sigil:" + Get("sigil");
                var items = o.Data?["items"] as JArray;
                // Only the first item names the key; options sharing a first item share it.
                if (items != null && items.Count > 0) return "item:" + (string)items[0];
                // Which event this was, from the State block; never the unit's name.
                var ev = (string)d.State?["event"] ?? "?";
                if (Get("job") != null) return "event:" + ev + "|job:" + Get("job");
                if (Get("unit") != null) return "event:" + ev + "|unit";
                // Member names are masked so the same event choice keys alike whoever is in the
                // party.
                return "event:" + ev + "|" + UnnamedLabel(o.Label);
            }
        }
        // Unhandled phases, and battle or map options without the data fields, land here,
        // lowercased.
        return Label(o.Label).ToLowerInvariant();
    }
}


/// <summary>
/// The full state of whatever is on screen.
/// </summary>
public sealed class AgentDecision
{
    [Newtonsoft.Json.JsonProperty("decision")]
    public int Id;

    [Newtonsoft.Json.JsonProperty("phase")]
    public string Phase;

    [Newtonsoft.Json.JsonProperty("prompt")]
    public string Prompt;

    [Newtonsoft.Json.JsonProperty("state", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public JObject State;

    /// <summary>Commands the screen answers without spending a turn.</summary>
    [Newtonsoft.Json.JsonProperty("commands", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public List<AgentCommandInfo> Commands;

    /// <summary>What happened since the last decision.</summary>
    [Newtonsoft.Json.JsonProperty("log", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public List<string> Log;

    [Newtonsoft.Json.JsonProperty("options")]
    public List<AgentOption> Options = new List<AgentOption>();

    /// <summary>
    /// The agent's senses: everything the screen says, in the order a
    /// spectator would read it. Filled by Render.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("text")]
    public string Text;

    [Newtonsoft.Json.JsonIgnore]
    public StringBuilder Body = new StringBuilder();

    /// <summary>Runs a command by name; null when the screen offers none.</summary>
    [Newtonsoft.Json.JsonIgnore]
    public Func<string, AgentApplyResult, System.Collections.IEnumerator> RunCommand;

    public AgentOption Add(string label, Func<AgentApplyResult, System.Collections.IEnumerator> apply,
        string detail = null, string reason = null, JObject data = null, string note = null)
    {
        var option = new AgentOption
        {
            Id = (Options.Count + 1).ToString(),
            Label = label,
            Detail = detail,
            Disabled = reason != null,
            Reason = reason,
            Note = note,
            Data = data,
            Apply = apply
        };
        Options.Add(option);
        return option;
    }

    public AgentOption Find(string id)
    {
        // Null, empty and whitespace-only ids find nothing.
        if (string.IsNullOrEmpty(id)) return null;
        var wanted = id.Trim();
        foreach (var opt in Options)
            if (string.Equals(opt.Id, wanted, StringComparison.OrdinalIgnoreCase)) return opt;

        // Falls back to the label, answered only when exactly one option has it.
        AgentOption byText = null;
        foreach (var opt in Options)
        {
            if (!string.Equals(opt.Label, wanted, StringComparison.OrdinalIgnoreCase)) continue;
            // Two options with the same label make the text ambiguous, so neither is chosen.
            if (byText != null) return null;
            byText = opt;
        }
        return byText;
    }

    public void Render()
    {
        var sb = new StringBuilder();
        // Phase must be set before rendering; a null phase throws here.
        sb.Append("== ").Append(Phase.ToUpperInvariant()).Append(" (decision ").Append(Id).Append(") ==\n");
        if (Log != null && Log.Count > 0)
        {
            sb.Append("Since last decision:\n");
            foreach (var line in Log) sb.Append("  ").Append(line).Append('\n');
        }
        // Trailing blank lines from appenders are dropped so sections join with one newline.
        if (Body.Length > 0)
            sb.Append(Body.ToString().TrimEnd()).Append('\n');
        if (!string.IsNullOrEmpty(Prompt))
            sb.Append(Prompt).Append('\n');
        foreach (var o in Options)
        {
            sb.Append("  [").Append(o.Id).Append("] ").Append(o.Label);
            if (!string.IsNullOrEmpty(o.Detail)) sb.Append(" - ").Append(o.Detail);
            // Disabled options stay in the list so ids match positions, with the reason beside
            // them.
            if (o.Disabled) sb.Append(" (unavailable: ").Append(o.Reason).Append(')');
            if (!string.IsNullOrEmpty(o.Note)) sb.Append(" (").Append(o.Note).Append(')');
            sb.Append('\n');
        }
        if (Commands != null && Commands.Count > 0)
        {
            sb.Append("Commands (no turn spent):\n");
            foreach (var c in Commands) sb.Append("  ").Append(c.Usage).Append(" - ").Append(c.Help).Append('\n');
        }
        // Text is a snapshot; changes after Render need another call.
        Text = sb.ToString();
    }
}
