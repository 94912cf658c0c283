using System.Collections.Generic;

/// <summary>
/// What the game did on the agent's behalf since the last decision ("Went to Fight on floor
/// 2", "Bought Potion for 10g"), in plain text. AgentSession drains it into the next decision.
/// </summary>
public static class AgentLog
{
    private static readonly List<string> lines = new List<string>();

    public static void Note(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        lines.Add(Plain(line));
    }

    /// <summary>Everything noted since the last drain, oldest first; the log is empty afterwards.</summary>
    public static List<string> Drain()
    {
        var drained = new List<string>(lines);
        lines.Clear();
        return drained;
    }

    /// <summary>Game text without its markup, as a log line carries it.</summary>
    public static string Plain(string text) => AgentDescribe.Plain(text);
}
