// A plain stand-in for Unity's TextMesh Pro package, written for this game; not Unity's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// Lays out a text without a font: rich-text tags are parsed out, and every character is
    /// measured with the same proportions of its point size (half an em wide, an em for wide
    /// East Asian characters; lines 1.2 em apart, ascender 0.9 em, descender 0.25 em). Lines wrap
    /// at spaces (or inside a word longer than the line); text beyond the rect is cut when the
    /// overflow mode says so.
    /// </summary>
    internal static class TMP_TextLayout
    {
        internal const float Ascender = 0.9f;
        internal const float Descender = -0.25f;
        internal const float LineHeight = 1.2f;
        internal const float CapHeight = 0.7f;
        internal const char Ellipsis = '\u2026';

        /// <summary>One character after the tags are parsed out.</summary>
        internal struct Char
        {
            public char character;
            public float size;
            public FontStyles style;
            public Color32 color;
            /// <summary>Where a pos tag puts the pen before this character, or NaN.</summary>
            public float penX;
            /// <summary>Space added before this character by a space tag.</summary>
            public float spaceBefore;
        }

        /// <summary>The settings of a layout.</summary>
        internal struct Settings
        {
            public float fontSize;
            public FontStyles fontStyle;
            public Color32 color;
            public bool richText;
            public float characterSpacing;
            public float lineSpacing;
            public bool wrap;
            public TextOverflowModes overflow;
            public HorizontalAlignmentOptions horizontal;
            public VerticalAlignmentOptions vertical;
        }

        /// <summary>A laid-out character: its position and whether it draws.</summary>
        internal struct Placed
        {
            public Char c;
            public int line;
            public float origin;
            public float advance;
            public bool visible;
        }

        internal struct Line
        {
            public int first;
            public int last;
            public float width;
            public float maxSize;
            public float baseline;
        }

        internal sealed class Result
        {
            public readonly List<Placed> chars = new List<Placed>();
            public readonly List<Line> lines = new List<Line>();
            public float width;
            public float height;
            public bool overflowing;
            public bool truncated;
            public bool brokeInsideWord;
        }

        private static readonly HashSet<string> s_Tags = new HashSet<string>(StringComparer.Ordinal)
        {
            "b", "i", "u", "s", "color", "size", "font", "material", "link", "mark", "pos", "alpha", "cspace",
            "line-height", "voffset", "nobr", "lowercase", "uppercase", "allcaps", "smallcaps", "align", "indent",
            "line-indent", "margin", "margin-left", "margin-right", "mspace", "space", "width", "style", "sup", "sub",
            "br", "sprite", "noparse", "rotate", "strikethrough", "underline", "font-weight", "gradient", "page",
            "zwsp", "nbsp", "shy", "zwj", "a",
        };

        /// <summary>
        /// Widths here are fixed fractions of the em, the same for every font, and bold adds no
        /// extra width. TextMesh Pro takes each character's advance from the glyph in the font
        /// asset and widens bold text.
        /// </summary>
        internal static float Factor(char c)
        {
            if (c == '\t') return 2f;
            if (c == '\n' || c == '\r' || c == '\u200B' || c == '\u00AD' || char.IsControl(c)) return 0f;
            if (IsWide(c)) return 1f;
            return 0.5f;
        }

        private static bool IsWide(char c)
            => (c >= 0x1100 && c <= 0x115F) || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3)
               || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60)
               || (c >= 0xFFE0 && c <= 0xFFE6);

        internal static bool IsVisible(char c) => !char.IsWhiteSpace(c) && Factor(c) > 0f;

        /// <summary>
        /// The characters of the text: rich-text tags TMP knows are taken out (unknown ones stay
        /// as text), escaped \n and \t become control characters, and the case styles applied.
        /// </summary>
        internal static List<Char> Parse(string text, in Settings settings)
        {
            var result = new List<Char>(text?.Length ?? 0);
            if (string.IsNullOrEmpty(text)) return result;

            var sizes = new Stack<float>();
            var colors = new Stack<Color32>();
            float size = settings.fontSize;
            Color32 color = settings.color;
            int bold = 0, italic = 0, underline = 0, strike = 0, upper = 0, lower = 0, smallCaps = 0;
            bool noParse = false;
            float pendingPen = float.NaN;
            float pendingSpace = 0f;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (c == '\\' && i + 1 < text.Length && (text[i + 1] == 'n' || text[i + 1] == 't'))
                {
                    c = text[i + 1] == 'n' ? '\n' : '\t';
                    i++;
                }
                else if (c == '<' && settings.richText && TryTag(text, i, out int end, out string name, out string value, out bool closing))
                {
                    if (noParse && !(closing && name == "noparse"))
                    {
                        // Inside noparse every tag is text.
                    }
                    else
                    {
                        i = end;
                        switch (name)
                        {
                            case "noparse": noParse = !closing; break;
                            case "b": bold += closing ? (bold > 0 ? -1 : 0) : 1; break;
                            case "i": italic += closing ? (italic > 0 ? -1 : 0) : 1; break;
                            case "u": case "underline": underline += closing ? (underline > 0 ? -1 : 0) : 1; break;
                            case "s": case "strikethrough": strike += closing ? (strike > 0 ? -1 : 0) : 1; break;
                            case "uppercase": case "allcaps": upper += closing ? (upper > 0 ? -1 : 0) : 1; break;
                            case "lowercase": lower += closing ? (lower > 0 ? -1 : 0) : 1; break;
                            case "smallcaps": smallCaps += closing ? (smallCaps > 0 ? -1 : 0) : 1; break;
                            case "size":
                                if (closing) size = sizes.Count > 0 ? sizes.Pop() : settings.fontSize;
                                else { sizes.Push(size); size = ParseSize(value, size, settings.fontSize); }
                                break;
                            case "color":
                                if (closing) color = colors.Count > 0 ? colors.Pop() : settings.color;
                                else { colors.Push(color); if (ColorUtility.TryParseHtmlString(value, out Color parsed)) color = parsed; }
                                break;
                            case "br":
                                result.Add(Make('\n', size, Style(settings.fontStyle, bold, italic, underline, strike), color, ref pendingPen, ref pendingSpace));
                                break;
                            case "zwsp":
                                result.Add(Make('\u200B', size, Style(settings.fontStyle, bold, italic, underline, strike), color, ref pendingPen, ref pendingSpace));
                                break;
                            case "nbsp":
                                result.Add(Make('\u00A0', size, Style(settings.fontStyle, bold, italic, underline, strike), color, ref pendingPen, ref pendingSpace));
                                break;
                            case "pos":
                                if (!closing && TryParseLength(value, size, out float pos)) pendingPen = pos;
                                break;
                            case "space":
                                if (!closing && TryParseLength(value, size, out float space)) pendingSpace += space;
                                break;
                            // Other known tags, such as align, cspace, line-height, indent,
                            // margin, voffset, alpha, font, mark or sprite, are only removed here
                            // and have no effect. TextMesh Pro applies them, and inserts a sprite
                            // for the sprite tag.
                            default:
                                if (name.StartsWith("#", StringComparison.Ordinal))
                                {
                                    colors.Push(color);
                                    if (ColorUtility.TryParseHtmlString(name, out Color hex)) color = hex;
                                }
                                break;
                        }
                        continue;
                    }
                }

                FontStyles style = Style(settings.fontStyle, bold, italic, underline, strike);
                float charSize = size;
                if (upper > 0 || (settings.fontStyle & FontStyles.UpperCase) != 0) c = char.ToUpperInvariant(c);
                else if (lower > 0 || (settings.fontStyle & FontStyles.LowerCase) != 0) c = char.ToLowerInvariant(c);
                else if (smallCaps > 0 || (settings.fontStyle & FontStyles.SmallCaps) != 0)
                {
                    if (char.IsLower(c))
                    {
                        c = char.ToUpperInvariant(c);
                        charSize *= 0.8f;
                    }
                }
                result.Add(Make(c, charSize, style, color, ref pendingPen, ref pendingSpace));
            }
            return result;
        }

        private static FontStyles Style(FontStyles baseStyle, int bold, int italic, int underline, int strike)
        {
            var style = baseStyle;
            if (bold > 0) style |= FontStyles.Bold;
            if (italic > 0) style |= FontStyles.Italic;
            if (underline > 0) style |= FontStyles.Underline;
            if (strike > 0) style |= FontStyles.Strikethrough;
            return style;
        }

        private static Char Make(char c, float size, FontStyles style, Color32 color, ref float pendingPen, ref float pendingSpace)
        {
            var ch = new Char { character = c, size = size, style = style, color = color, penX = pendingPen, spaceBefore = pendingSpace };
            pendingPen = float.NaN;
            pendingSpace = 0f;
            return ch;
        }

        /// <summary>A tag TMP knows at text[start]: name (lower case), its value and whether it closes.</summary>
        private static bool TryTag(string text, int start, out int end, out string name, out string value, out bool closing)
        {
            end = -1;
            name = null;
            value = null;
            closing = false;
            int limit = Math.Min(text.Length, start + 128);
            for (int j = start + 1; j < limit; j++)
            {
                if (text[j] == '<') return false;
                if (text[j] == '>') { end = j; break; }
            }
            if (end < 0) return false;
            string content = text.Substring(start + 1, end - start - 1);
            if (content.Length == 0) return false;
            if (content[0] == '/')
            {
                closing = true;
                content = content.Substring(1);
            }
            if (content.Length == 0 || char.IsWhiteSpace(content[0])) return false;
            int cut = content.IndexOfAny(new[] { '=', ' ' });
            name = (cut < 0 ? content : content.Substring(0, cut)).Trim().ToLowerInvariant();
            if (cut >= 0 && content[cut] == '=')
            {
                value = content.Substring(cut + 1);
                int space = value.IndexOf(' ');
                if (space >= 0 && !value.StartsWith("\"", StringComparison.Ordinal)) value = value.Substring(0, space);
                value = value.Trim().Trim('"', '\'');
            }
            if (name.StartsWith("#", StringComparison.Ordinal)) return !closing && name.Length > 1;
            return s_Tags.Contains(name);
        }

        private static float ParseSize(string value, float current, float baseSize)
        {
            if (string.IsNullOrEmpty(value)) return current;
            value = value.Trim();
            bool relative = value.StartsWith("+", StringComparison.Ordinal) || value.StartsWith("-", StringComparison.Ordinal);
            if (value.EndsWith("%", StringComparison.Ordinal))
                return float.TryParse(value.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out float pct) ? baseSize * pct / 100f : current;
            if (value.EndsWith("em", StringComparison.Ordinal))
                return float.TryParse(value.Substring(0, value.Length - 2), NumberStyles.Float, CultureInfo.InvariantCulture, out float em) ? baseSize * em : current;
            if (value.EndsWith("px", StringComparison.Ordinal)) value = value.Substring(0, value.Length - 2);
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return current;
            return relative ? baseSize + v : v;
        }

        private static bool TryParseLength(string value, float size, out float length)
        {
            length = 0f;
            if (string.IsNullOrEmpty(value)) return false;
            value = value.Trim();
            if (value.EndsWith("em", StringComparison.Ordinal))
            {
                if (!float.TryParse(value.Substring(0, value.Length - 2), NumberStyles.Float, CultureInfo.InvariantCulture, out float em)) return false;
                length = em * size;
                return true;
            }
            if (value.EndsWith("%", StringComparison.Ordinal)) return false;
            if (value.EndsWith("px", StringComparison.Ordinal)) value = value.Substring(0, value.Length - 2);
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out length);
        }

        private static float Advance(in Char c, in Settings settings)
            => c.size * Factor(c.character) + (Factor(c.character) > 0f ? settings.characterSpacing * 0.01f * c.size : 0f);

        private static bool IsBreakAfter(char c) => c == ' ' || c == '\t' || c == '-' || c == '\u200B' || IsWide(c);

        /// <summary>
        /// Breaks the characters into lines: at newlines, and when wrapping at the last break
        /// opportunity before the line gets wider than the width (or inside a word that is wider
        /// than the whole line).
        /// </summary>
        private static List<Line> BreakLines(List<Char> chars, float width, in Settings settings, out bool brokeInsideWord)
        {
            brokeInsideWord = false;
            var lines = new List<Line>();
            int lineStart = 0;
            int lastBreak = -1;
            float x = 0f;
            for (int i = 0; i < chars.Count; i++)
            {
                var c = chars[i];
                if (c.character == '\n')
                {
                    lines.Add(new Line { first = lineStart, last = i });
                    lineStart = i + 1;
                    lastBreak = -1;
                    x = 0f;
                    continue;
                }
                if (!float.IsNaN(c.penX)) x = c.penX;
                x += c.spaceBefore;
                float adv = Advance(c, settings);
                if (settings.wrap && IsVisible(c.character) && x + adv > width + 0.01f && i > lineStart)
                {
                    int breakAt;
                    if (lastBreak >= lineStart)
                    {
                        breakAt = lastBreak;
                    }
                    else
                    {
                        breakAt = i - 1;
                        brokeInsideWord = true;
                    }
                    lines.Add(new Line { first = lineStart, last = breakAt });
                    lineStart = breakAt + 1;
                    lastBreak = -1;
                    x = 0f;
                    for (int k = lineStart; k < i; k++) x += Advance(chars[k], settings);
                    if (!float.IsNaN(c.penX)) x = c.penX;
                    x += c.spaceBefore;
                }
                x += adv;
                if (IsBreakAfter(c.character)) lastBreak = i;
            }
            lines.Add(new Line { first = lineStart, last = chars.Count - 1 });
            return lines;
        }

        /// <summary>Places the lines' characters from x = 0, returns the visible width of each line.</summary>
        private static void Measure(List<Char> chars, List<Line> lines, in Settings settings, List<Placed> placed)
        {
            placed.Clear();
            for (int l = 0; l < lines.Count; l++)
            {
                var line = lines[l];
                float x = 0f;
                float visibleEnd = 0f;
                float maxSize = 0f;
                for (int i = line.first; i <= line.last; i++)
                {
                    var c = chars[i];
                    if (!float.IsNaN(c.penX)) x = c.penX;
                    x += c.spaceBefore;
                    float adv = c.character == '\n' ? 0f : Advance(c, settings);
                    bool visible = IsVisible(c.character);
                    placed.Add(new Placed { c = c, line = l, origin = x, advance = adv, visible = visible });
                    x += adv;
                    if (visible) visibleEnd = x;
                    maxSize = Mathf.Max(maxSize, c.size);
                }
                line.width = visibleEnd;
                line.maxSize = maxSize > 0f ? maxSize : (line.first > 0 && line.first - 1 < chars.Count ? chars[line.first - 1].size : settings.fontSize);
                lines[l] = line;
            }
        }

        /// <summary>The height from the first line's ascender to the last line's descender, and each line's baseline below the top.</summary>
        private static float Stack(List<Line> lines, in Settings settings)
        {
            float y = 0f;
            for (int l = 0; l < lines.Count; l++)
            {
                var line = lines[l];
                if (l == 0)
                {
                    y = Ascender * line.maxSize;
                }
                else
                {
                    float prev = lines[l - 1].maxSize;
                    y += -Descender * prev + Ascender * line.maxSize
                         + (LineHeight - (Ascender - Descender)) * Mathf.Max(prev, line.maxSize)
                         + settings.lineSpacing * 0.01f * settings.fontSize;
                }
                line.baseline = -y;
                lines[l] = line;
            }
            return lines.Count == 0 ? 0f : y - Descender * lines[lines.Count - 1].maxSize;
        }

        /// <summary>
        /// Lays the characters out in a box of the given size (infinite to measure): lines,
        /// widths, height, and the overflow; with cut set, lines and characters beyond the box are
        /// dropped (an ellipsis ends the text in ellipsis mode).
        /// </summary>
        internal static Result Layout(List<Char> chars, float width, float height, in Settings settings, bool cut)
        {
            var result = new Result();
            if (chars.Count == 0) return result;
            var lines = BreakLines(chars, width, settings, out result.brokeInsideWord);
            Measure(chars, lines, settings, result.chars);
            result.height = Stack(lines, settings);
            foreach (var line in lines) result.width = Mathf.Max(result.width, line.width);

            bool verticalOverflow = result.height > height + 0.01f;
            bool horizontalOverflow = !settings.wrap && result.width > width + 0.01f
                && settings.overflow != TextOverflowModes.Overflow && settings.overflow != TextOverflowModes.Masking
                && settings.overflow != TextOverflowModes.ScrollRect;
            result.overflowing = verticalOverflow || horizontalOverflow;
            result.lines.AddRange(lines);

            // Only Ellipsis and Truncate cut text in this stub. TextMesh Pro's Page mode shows
            // only the current page, and its Linked mode moves the rest into a linked text;
            // neither happens here.
            if (!cut || (settings.overflow != TextOverflowModes.Ellipsis && settings.overflow != TextOverflowModes.Truncate))
                return result;

            // Keeps the lines whose descender is inside the box (always the first one).
            int keepLines = lines.Count;
            if (verticalOverflow)
            {
                keepLines = 1;
                for (int l = 1; l < lines.Count; l++)
                {
                    if (-lines[l].baseline - Descender * lines[l].maxSize > height + 0.01f) break;
                    keepLines = l + 1;
                }
            }
            int lastLine = keepLines - 1;
            int lastChar = lines[lastLine].last;
            bool cutWidth = !settings.wrap && lines[lastLine].width > width + 0.01f;
            bool truncated = keepLines < lines.Count || cutWidth;
            if (!truncated) return result;

            // The last kept line ends where its characters (and an ellipsis) still fit the width.
            var placed = result.chars;
            float ellipsisAdvance = settings.overflow == TextOverflowModes.Ellipsis
                ? Advance(new Char { character = Ellipsis, size = placed[Math.Max(0, lines[lastLine].first)].c.size }, settings)
                : 0f;
            int end = lastChar;
            while (end >= lines[lastLine].first)
            {
                if (placed[end].visible && placed[end].origin + placed[end].advance + ellipsisAdvance <= width + 0.01f) break;
                end--;
            }
            placed.RemoveRange(end + 1, placed.Count - end - 1);
            if (settings.overflow == TextOverflowModes.Ellipsis)
            {
                var template = end >= 0 ? placed[end].c : chars.Count > 0 ? chars[0] : new Char { size = settings.fontSize };
                float origin = end >= lines[lastLine].first && end >= 0 ? placed[end].origin + placed[end].advance : 0f;
                var ellipsis = new Char { character = Ellipsis, size = template.size, style = template.style, color = template.color, penX = float.NaN };
                placed.Add(new Placed { c = ellipsis, line = lastLine, origin = origin, advance = ellipsisAdvance, visible = true });
            }
            result.lines.RemoveRange(keepLines, result.lines.Count - keepLines);
            var last = result.lines[lastLine];
            last.last = placed.Count - 1;
            float visibleEnd = 0f;
            for (int i = last.first; i <= last.last; i++)
                if (placed[i].visible) visibleEnd = placed[i].origin + placed[i].advance;
            last.width = visibleEnd;
            result.lines[lastLine] = last;
            result.width = 0f;
            foreach (var line in result.lines) result.width = Mathf.Max(result.width, line.width);
            result.truncated = true;
            return result;
        }
    }
}
