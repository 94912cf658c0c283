/*
 * Holds one parsed frame declaration: its kind, a case-insensitive attribute bag, size, anchors,
 * layered regions, child frames, script handlers and layout. Attr and Flag read string and boolean
 * attributes. Merged resolves a comma-separated inherits list into a fresh def. It absorbs each
 * template, merged first, and then the node's own declarations, so later sources win for
 * attributes, size, layout and anchors while regions and frames accumulate. The anchor, layout and
 * script records are plain data filled by the XML reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

/// <summary>
/// One declared frame: a node of the skin's composition tree.
/// </summary>
public sealed class UiDef
{
    public string Kind;
    /// <summary>
    /// Keys compare case-insensitively, so Attr("Name") and Attr("name") read the same entry;
    /// values keep their case.
    /// </summary>
    public readonly Dictionary<string, string> Attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public Vector2? Size;
    public readonly List<UiAnchorDef> Anchors = new List<UiAnchorDef>();
    /// <summary>
    /// Each region carries its layer as an index into LayerNames; the XML reader uses 2 (ARTWORK)
    /// for unknown levels and bare regions.
    /// </summary>
    public readonly List<(int Layer, UiDef Def)> Regions = new List<(int, UiDef)>();
    public readonly List<UiDef> Frames = new List<UiDef>();
    /// <summary>
    /// Keyed by handler element name; Absorb overwrites by key, so a node's handler replaces a
    /// template's handler of the same name.
    /// </summary>
    public readonly Dictionary<string, UiScriptDef> Scripts = new Dictionary<string, UiScriptDef>(StringComparer.OrdinalIgnoreCase);
    public UiLayoutDef Layout;

    // Where the XML was declared.
    public string SourceFile;

    public string Attr(string name, string fallback = null)
    {
        return Attrs.TryGetValue(name, out string v) ? v : fallback;
    }

    public bool Flag(string name)
    {
        // Only the exact strings "true" and "1" count; "TRUE", "yes" or a missing key all read as
        // false.
        return Attrs.TryGetValue(name, out string v) && (v == "true" || v == "1");
    }

    public string Name => Attr("name");

    public bool Virtual => Flag("virtual");

    public static readonly string[] LayerNames = {"BACKGROUND", "BORDER", "ARTWORK", "OVERLAY", "HIGHLIGHT"};

    /// <summary>A shallow copy with every <c>inherits</c> template absorbed — the template's
    /// attributes and children first, this node's own declarations layered over them (WoW's
    /// frame-template rule). Templates may themselves inherit; <paramref name="template"/>
    /// resolves a template name to its def or null.</summary>
    public UiDef Merged(Func<string, UiDef> template, HashSet<string> seen = null)
    {
        string inherits = Attr("inherits");
        if (string.IsNullOrWhiteSpace(inherits))
        {
            // With nothing to inherit, the node itself comes back rather than a copy, so edits to
            // the result change the source def.
            return this;
        }

        if (seen == null)
        {
            // One set is shared through the whole recursion, so a template reached twice, directly
            // or via another template, is absorbed once, and an inherits cycle stops instead of
            // recursing forever.
            seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        UiDef merged = new UiDef {Kind = Kind, SourceFile = SourceFile};
        foreach (string name in inherits.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
        {
            if (!seen.Add(name))
            {
                continue;
            }

            UiDef t = template(name);
            if (t == null)
            {
                Debug.LogWarning("[UiXml] " + this.SourceFile + ": no template '" + name + "'");
                continue;
            }

            // The template is merged first so its own inherits are resolved; absorbing in listed
            // order lets a later template override an earlier one, e.g. inherits="A, B" with both
            // setting width keeps B's.
            merged.Absorb(t.Merged(template, seen));
        }

        // The node's own declarations are absorbed last, so they win over every template.
        merged.Absorb(this);
        merged.Attrs.Remove("inherits");
        merged.Attrs.Remove("virtual");
        // Otherwise a template's name would carry over onto an unnamed instance.
        if (!Attrs.ContainsKey("name"))
        {
            merged.Attrs.Remove("name");
        }

        return merged;
    }

    /// <summary>
    /// Attributes and scripts overwrite per key; Size and Layout are replaced only when the other
    /// sets them; Regions and Frames are appended and share the same child def objects.
    /// </summary>
    void Absorb(UiDef other)
    {
        foreach (KeyValuePair<string, string> kv in other.Attrs)
        {
            Attrs[kv.Key] = kv.Value;
        }

        if (other.Size != null)
        {
            Size = other.Size;
        }

        if (other.Anchors.Count > 0)
        {
            // Replaced as a whole set, not point by point: an instance declaring one anchor drops
            // all of a template's anchors.
            Anchors.Clear();
            Anchors.AddRange(other.Anchors);
        }

        if (other.Layout != null)
        {
            Layout = other.Layout;
        }

        Regions.AddRange(other.Regions);
        Frames.AddRange(other.Frames);
        foreach (KeyValuePair<string, UiScriptDef> kv in other.Scripts)
        {
            Scripts[kv.Key] = kv.Value;
        }
    }
}

public sealed class UiAnchorDef
{
    public string Point = "CENTER";
    public string RelativeTo; // a frame NAME
    public string RelativePoint;
    public float X;
    public float Y;
}

public sealed class UiLayoutDef
{
    public string Type = "vertical"; // vertical | horizontal | grid
    public float Spacing;
    /// <summary>
    /// Stays -1 when the spacing attribute holds fewer than two numbers.
    /// </summary>
    public float SpacingY = -1;
    public Vector4 Padding; // left, top, right, bottom
    public int Columns = 1;
    public Vector2 Cell; // grid cell size; 0 = sized to content
    public bool Fill;
    public string Align = "TOPLEFT";
}

public sealed class UiScriptDef
{
    public string Code;
    public string Function;
    public string Where;
}
