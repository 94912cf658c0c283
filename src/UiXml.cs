/*
 * Reads one addon-style XML file into a Document. The root's Script and Include file references
 * are collected as written, and each top-level frame element becomes a UiDef tree via ParseDef.
 * ParseDef copies every attribute verbatim, then turns the known child sections (size, anchors,
 * layers, layout, child frames, script handlers) into typed fields, recursing for regions and
 * nested frames. Numeric values go through invariant-culture helpers that read missing or
 * unparseable values as 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using UnityEngine;

/// <summary>
/// WoW addon XML to UiDef. Unknown attributes are kept so scripts can read addon-specific ones.
/// </summary>
public static class UiXml
{
    /// <summary>
    /// Matched case-insensitively, so &lt;button&gt; is accepted as a frame; Texture and FontString
    /// are listed so they can also stand as top-level or nested defs.
    /// </summary>
    private static readonly HashSet<string> FrameKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "Frame", "Button", "StatusBar", "ScrollFrame", "Screen", "Texture", "FontString",
    };

    public sealed class Document
    {
        public readonly List<UiDef> Defs = new();
        public readonly List<string> ScriptFiles = new();
        public readonly List<string> Includes = new();
    }

    public static Document Parse(string path)
    {
        var doc = new Document();
        var xml = new XmlDocument();
        // XmlDocument.Load throws on a missing file or malformed XML, and that exception passes to
        // the caller.
        xml.Load(path);
        var root = xml.DocumentElement;
        if (root == null)
        {
            return doc;
        }

        foreach (XmlNode node in root.ChildNodes)
        {
            if (node is not XmlElement el)
            {
                continue;
            }

            // Script and Include are matched with exact case, unlike frame kinds; either one
            // without a file attribute is dropped without a warning.
            switch (el.Name)
            {
                case "Script":
                    if (el.HasAttribute("file"))
                    {
                        doc.ScriptFiles.Add(el.GetAttribute("file"));
                    }
                    break;
                case "Include":
                    if (el.HasAttribute("file"))
                    {
                        doc.Includes.Add(el.GetAttribute("file"));
                    }
                    break;
                default:
                    if (FrameKinds.Contains(el.Name))
                    {
                        doc.Defs.Add(ParseDef(el, path));
                    }
                    else
                    {
                        Debug.LogWarning($"[UiXml] {Path.GetFileName(path)}: unknown element <{el.Name}>");
                    }

                    break;
            }
        }

        return doc;
    }

    private static UiDef ParseDef(XmlElement el, string file)
    {
        // Kind keeps the element's own spelling; SourceFile keeps only the file name, used in
        // warnings and script labels.
        var def = new UiDef { Kind = el.Name, SourceFile = Path.GetFileName(file) };
        // Attributes are copied before any child is read, which the Scripts case relies on to
        // label handlers with the frame's name.
        foreach (XmlAttribute a in el.Attributes)
        {
            def.Attrs[a.Name] = a.Value;
        }

        foreach (XmlNode node in el.ChildNodes)
        {
            if (node is not XmlElement child)
            {
                continue;
            }

            switch (child.Name)
            {
                case "Size":
                    // A missing or unparseable x or y becomes 0.
                    def.Size = new Vector2(F(child, "x"), F(child, "y"));
                    break;
                case "Anchors":
                    foreach (XmlNode a in child.ChildNodes)
                    {
                        if (a is XmlElement { Name: "Anchor" } ae)
                        {
                            // Point defaults to CENTER, and both points are upper-cased;
                            // relativeTo keeps its spelling because it names a frame.
                            def.Anchors.Add(new UiAnchorDef
                            {
                                Point = (ae.GetAttribute("point") is { Length: > 0 } p ? p : "CENTER").ToUpperInvariant(),
                                RelativeTo = ae.HasAttribute("relativeTo") ? ae.GetAttribute("relativeTo") : null,
                                RelativePoint = ae.HasAttribute("relativePoint") ? ae.GetAttribute("relativePoint").ToUpperInvariant() : null,
                                X = F(ae, "x"), Y = F(ae, "y"),
                            });
                        }
                    }

                    break;
                case "Layers":
                    foreach (XmlNode layer in child.ChildNodes)
                    {
                        if (layer is not XmlElement { Name: "Layer" } le)
                        {
                            continue;
                        }

                        // GetAttribute returns an empty string rather than null for a missing
                        // level, which IndexOf does not find, so a missing or unknown level falls
                        // to index 2, ARTWORK; upper-casing makes the match case-insensitive.
                        var level = Array.IndexOf(UiDef.LayerNames, (le.GetAttribute("level") ?? "ARTWORK").ToUpperInvariant());
                        if (level < 0)
                        {
                            level = 2;
                        }

                        foreach (XmlNode r in le.ChildNodes)
                        {
                            // Only Texture and FontString are kept inside a layer; other elements
                            // there are ignored.
                            if (r is XmlElement re && (re.Name == "Texture" || re.Name == "FontString"))
                            {
                                def.Regions.Add((level, ParseDef(re, file)));
                            }
                        }
                    }

                    break;
                case "Layout":
                    // Spacing "4 8" gives Spacing 4 and SpacingY 8; "4" gives 4 and -1; an empty
                    // attribute gives 0 and -1. Type and Align are case-normalised, and fill must
                    // be exactly "true".
                    def.Layout = new UiLayoutDef
                    {
                        Type = child.GetAttribute("type") is { Length: > 0 } t ? t.ToLowerInvariant() : "vertical",
                        Spacing = Numbers(child.GetAttribute("spacing")) is { Length: > 0 } sp ? sp[0] : 0,
                        SpacingY = Numbers(child.GetAttribute("spacing")) is { Length: > 1 } psp ? psp[1] : -1,
                        Padding = Pad(child.GetAttribute("padding")),
                        Columns = child.HasAttribute("columns") ? int.Parse(child.GetAttribute("columns")) : 1,
                        Cell = new Vector2(F(child, "cellWidth"), F(child, "cellHeight")),
                        Align = child.GetAttribute("align") is { Length: > 0 } al ? al.ToUpperInvariant() : "TOPLEFT",
                        Fill = child.GetAttribute("fill") == "true",
                    };
                    break;
                case "Frames":
                    foreach (XmlNode f in child.ChildNodes)
                    {
                        // Non-frame elements under Frames are skipped without a warning.
                        if (f is XmlElement fe && FrameKinds.Contains(fe.Name))
                        {
                            def.Frames.Add(ParseDef(fe, file));
                        }
                    }

                    break;
                case "Scripts":
                    foreach (XmlNode s in child.ChildNodes)
                    {
                        if (s is XmlElement se)
                        {
                            // Each handler is keyed by its element name, e.g. OnClick, and a
                            // repeat overwrites the earlier one. A function attribute names a
                            // function and leaves Code null; otherwise the element text is the
                            // code. Where reads like "Bars.xml HealthBar.OnClick", falling back to
                            // parentKey and then the kind.
                            def.Scripts[se.Name] = new UiScriptDef
                            {
                                Code = se.HasAttribute("function") ? null : se.InnerText,
                                Function = se.HasAttribute("function") ? se.GetAttribute("function") : null,
                                Where = Path.GetFileName(file) + " " + (def.Attr("name") ?? def.Attr("parentKey") ?? def.Kind) + "." + se.Name,
                            };
                        }
                    }

                    break;
                default:
                    // Texture and FontString are also in FrameKinds, so this test must come first
                    // to file them as regions on layer 2 rather than as child frames; any other
                    // unknown section is ignored.
                    if (child.Name is "Texture" or "FontString")
                    {
                        def.Regions.Add((2, ParseDef(child, file)));
                    }
                    else if (FrameKinds.Contains(child.Name))
                    {
                        def.Frames.Add(ParseDef(child, file));
                    }

                    break;
            }
        }

        return def;
    }

    /// <summary>
    /// Missing or unparseable values read as 0; the invariant culture means "1.5" parses the same
    /// under any locale.
    /// </summary>
    private static float F(XmlElement e, string name) =>
        e.HasAttribute(name) && float.TryParse(e.GetAttribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0;

    public static Vector4 Pad(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return Vector4.zero;
        }

        var p = Numbers(s);
        // One number pads all sides. Two give left/right then top/bottom, e.g. "4 8" gives (4, 8,
        // 4, 8) in left, top, right, bottom order. Three, or more than four, fall back to zero.
        return p.Length switch
        {
            1 => Vector4.one * p[0],
            2 => new Vector4(p[0], p[1], p[0], p[1]),
            4 => new Vector4(p[0], p[1], p[2], p[3]),
            _ => Vector4.zero,
        };
    }

    /// <summary>
    /// Splits on spaces and commas. An unparseable token becomes 0 instead of being dropped, so "4,
    /// x" yields [4, 0] and positions stay aligned. Null yields an empty array.
    /// </summary>
    public static float[] Numbers(string s) =>
        (s ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                 .Select(x => float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f).ToArray();
}
