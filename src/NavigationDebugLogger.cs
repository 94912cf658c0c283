/*
 * Appends UI navigation diagnostics to a UTF-8 log file in a Logs folder beside the game's data
 * folder. Each public method returns at once unless Enabled is set. Otherwise it formats one line,
 * naming targets through DescribeTarget, and hands it to LogToAll. LogToAll adds the "[NavDebug]"
 * prefix, and WriteToFile timestamps the line and appends it under a lock.
 */
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Diagnostic logger for the UI navigation system. Outputs to a persistent log
/// file, Logs/navigation_debug.log, beside the game's data folder.
/// Enable/disable via the Enabled flag.
/// </summary>
public static class NavigationDebugLogger
{

    /// <summary>
    /// Serialises directory creation and appends so lines from concurrent callers don't interleave.
    /// </summary>
    private static readonly object FileLock = new object();
    /// <summary>
    /// Resolved once, at type initialisation, from the parent of Application.dataPath.
    /// </summary>
    private static readonly string LogDirectory = Path.Combine(GetExecutableDirectory(), "Logs");
    private static readonly string LogFilePath = Path.Combine(LogDirectory, "navigation_debug.log");

    /// <summary>
    /// Checked first by every public log method, so while it is off no message string is built.
    /// </summary>
    public static bool Enabled = false;

    public static void LogNavigationStart(Vector2 direction, Vector2 origin, IHoverTarget current)
    {
        if (!Enabled) return;

        string currentName = DescribeTarget(current);
        LogToAll($"Navigate {direction} from {origin} (current: {currentName})");
    }

    public static void LogCandidate(IHoverTarget candidate, Vector2 candidatePos, float along, float offAxis, float score)
    {
        if (!Enabled) return;

        LogToAll($"Candidate {DescribeTarget(candidate)} at {candidatePos} -> along={along:F2}, offAxis={offAxis:F2}, score={score:F2}");
    }

    public static void LogRejected(IHoverTarget candidate, Vector2 candidatePos, string reason)
    {
        if (!Enabled) return;

        LogToAll($"Reject {DescribeTarget(candidate)} at {candidatePos}: {reason}");
    }

    public static void LogWrapAround(Vector2 direction, IHoverTarget selected)
    {
        if (!Enabled) return;

        LogToAll($"Wrap-around pick for {direction}: {DescribeTarget(selected)}");
    }

    public static void LogSelection(IHoverTarget selected)
    {
        if (!Enabled) return;

        LogToAll($"Final selection: {DescribeTarget(selected)}");
    }

    public static void LogNoSelection(Vector2 direction)
    {
        if (!Enabled) return;

        LogToAll($"No candidate found for {direction}");
    }

    private static string DescribeTarget(IHoverTarget target)
    {
        if (target == null)
        {
            return "<none>";
        }

        // Non-component targets show only their type name; components add their object name, e.g.
        // "Button (OkButton)".
        MonoBehaviour component = target as MonoBehaviour;
        StringBuilder builder = new StringBuilder();
        builder.Append(target.GetType().Name);
        if (component != null)
        {
            builder.Append($" ({component.name})");
        }

        return builder.ToString();
    }

    private static void LogToAll(string message)
    {
        WriteToFile($"[NavDebug] {message}");
    }

    private static void WriteToFile(string message)
    {
        lock (FileLock)
        {
            // Runs on every write so logging still works if the folder is removed; it does nothing
            // when the folder exists.
            Directory.CreateDirectory(LogDirectory);
            // "O" gives a round-trip ISO 8601 local timestamp; lines always end in "\n", whatever
            // the platform.
            File.AppendAllText(LogFilePath, $"[{System.DateTime.Now:O}] {message}\n", Encoding.UTF8);
        }
    }

    private static string GetExecutableDirectory()
    {
        return Path.GetDirectoryName(Application.dataPath) ?? Application.dataPath;
    }
}
