using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>
/// On request (RJ_LAYOUT_DUMP set), writes beside each screenshot the layout it shows: every
/// active UI element under the root canvases with its on-screen rect and the text it holds, so a
/// layout fault can be read off a run without looking at the pictures.
/// </summary>
public static class HarnessLayoutDump
{
    public static bool Enabled => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RJ_LAYOUT_DUMP"));

    public static IEnumerator Dump(HarnessContext ctx, string outDir, string screenshot)
    {
        var lines = new List<string>();
        IEnumerable<Canvas> roots = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
            .Where(c => c.isActiveAndEnabled && c.isRootCanvas)
            .OrderBy(c => c.sortingOrder);
        foreach (Canvas canvas in roots)
        {
            lines.Add($"canvas {canvas.name} order {canvas.sortingOrder} {canvas.renderMode}");
            Append(lines, canvas.transform, 1);
        }
        string file = Path.Combine(outDir, Path.GetFileNameWithoutExtension(screenshot) + ".layout.txt");
        File.WriteAllLines(file, lines);
        ctx.Log($"layout of {screenshot}: {lines.Count} lines in {Path.GetFileName(file)}");
        yield break;
    }

    static void Append(List<string> lines, Transform t, int level)
    {
        for (int i = 0; i < t.childCount; i++)
        {
            Transform child = t.GetChild(i);
            // Hidden branches draw nothing, so they are left out.
            if (!child.gameObject.activeInHierarchy) continue;
            string line = new string(' ', level * 2) + child.name;
            if (child is RectTransform rect) line += " " + ScreenRect(rect);
            TMP_Text text = child.GetComponent<TMP_Text>();
            if (text != null && !string.IsNullOrEmpty(text.text)) line += " \"" + text.text.Replace('\n', ' ') + "\"";
            lines.Add(line);
            Append(lines, child, level + 1);
        }
    }

    // Bottom-left to top-right in screen pixels, as an overlay canvas places it.
    static string ScreenRect(RectTransform rect)
    {
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        Vector2 min = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
        Vector2 max = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
        return $"({min.x:0},{min.y:0})-({max.x:0},{max.y:0})";
    }
}
