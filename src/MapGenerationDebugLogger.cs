/*
 * Appends map-generation diagnostics to a single UTF-8 text file named map_generation.log in a
 * Logs folder beside the game's data folder. StartSession writes an unprefixed block header, while
 * Log and the LogExits, LogObjects and LogMapSummary helpers built on it add a millisecond
 * timestamp and the "[MapGen] " prefix. Every write goes through WriteToAll, which holds one
 * shared lock so that appends from several threads don't interleave.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// File-only debug logger for map generation diagnostics (Logs/map_generation.log).
/// </summary>
public static class MapGenerationDebugLogger
{
    private const string LogPrefix = "[MapGen] ";
    private static readonly object FileLock = new object();
    /// <summary>
    /// Path.GetDirectoryName returns the parent of Application.dataPath; if that comes back null,
    /// as it does for a root path, dataPath itself is used.
    /// </summary>
    private static readonly string LogDirectory = Path.Combine(GetExecutableDirectory(), "Logs");
    private static readonly string LogFilePath = Path.Combine(LogDirectory, "map_generation.log");

    public static void StartSession(string generatorName, int width, int height, int? roomNumber = null)
    {
        var builder = new StringBuilder();
        builder.AppendLine();
        builder.AppendLine(new string('=', 70));
        // The round-trip "O" format gives the full date and time once per session, while later Log
        // lines carry only the time of day.
        builder.Append($"[{DateTime.Now:O}] Starting {generatorName} generation (width={width}, height={height}");
        if (roomNumber.HasValue) builder.Append($", room={roomNumber.Value}");
        builder.AppendLine(")");
        // The header is written without the file prefix, so each session block starts with a blank
        // line and a rule of 70 '=' characters.
        WriteToAll(builder.ToString(), prefixFile: false, prefixConsole: true);
    }

    public static void Log(string message)
    {
        WriteToAll($"[{DateTime.Now:HH:mm:ss.fff}] {message}\n");
    }

    public static void LogExits(string label, IEnumerable<Vector2Int> exits)
    {
        Log($"{label} exits: {string.Join(", ", Format(exits))}");
    }

    public static void LogObjects(string label, IEnumerable<FieldObjectSpawnJson> objects)
    {
        Log($"{label} objects: {string.Join("; ", FormatObjects(objects))}");
    }

    public static void LogMapSummary(SimpleMapGenerator.GeneratedMap map, string context)
    {
        // Counts the true cells of the floors grid, so a 10 by 8 map with 30 floor cells logs
        // "floors=30/80".
        int floorCount = 0;
        for (int x = 0; x < map.width; x++)
        {
            for (int y = 0; y < map.height; y++)
            {
                if (map.floors[x, y])
                    floorCount++;
            }
        }

        Log($"{context} summary: floors={floorCount}/{map.width * map.height}, playerSpawn={Format(map.playerSpawn)}");
        LogExits("Summary", map.exits);
        LogObjects("Summary", map.objects);
    }

    private static IEnumerable<string> FormatObjects(IEnumerable<FieldObjectSpawnJson> objects)
    {
        foreach (var obj in objects)
        {
            yield return $"{obj.fieldObjectId}@({obj.x},{obj.y})";
        }
    }

    private static IEnumerable<string> Format(IEnumerable<Vector2Int> points)
    {
        foreach (var point in points)
        {
            yield return Format(point);
        }
    }

    private static string Format(Vector2Int point) => $"({point.x},{point.y})";

    private static void WriteToAll(string message, bool prefixFile = true, bool prefixConsole = true)
    {
        lock (FileLock)
        {
            // The directory is recreated on every write, which costs nothing when it exists and
            // lets logging continue if the folder is removed between calls.
            Directory.CreateDirectory(LogDirectory);
            string fileMessage = prefixFile ? LogPrefix + message : message;
            File.AppendAllText(LogFilePath, fileMessage, Encoding.UTF8);
        }
    }

    private static string GetExecutableDirectory()
    {
        return Path.GetDirectoryName(Application.dataPath) ?? Application.dataPath;
    }
}
