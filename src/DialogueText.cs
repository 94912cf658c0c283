using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

// Inline markup for lines of dialogue.
//
// Tags usable anywhere a line is shown:
//
//   <gold>loud, still polite</gold>   recolours a span - the Colors table below
//   <shake>trouble</shake>           shakes that span until the line ends or it's closed again
//   <wave>a clean close</wave>       the span rocks lazily
//   <red>the act closes are mine</red> the same table: red, blue, green, grey, pink
//
// Two layers: TMP renders the colours on its own, and DialogueTextFx adds the motion per character.
public static class DialogueText
{
    /// <summary>
    /// A span with shake false is a wave span.
    /// </summary>
    public struct Span
    {
        public int start, end;   // end is exclusive - plain-text character indices
        public bool shake;
    }

    static readonly Dictionary<string, string> Colors = new Dictionary<string, string>
    {
        { "gold", "#FFD84A" }, { "red", "#FF5A4E" }, { "blue", "#6EC6FF" }, { "green", "#7CE38B" },
        { "grey", "#9A9AA6" }, { "pink", "#FF8AD8" },
    };

    /// Applies the tags to a text component and arms its motion. Returns the cleaned string,
    /// so checks and logs see what was said, not the decoration.
    public static string Apply(TMP_Text text, string raw)
    {
        string cleaned = Parse(raw, out List<Span> spans);
        // Without a component, it still returns the parsed line.
        if (text == null) return cleaned;
        text.text = cleaned;

        DialogueTextFx fx = text.GetComponent<DialogueTextFx>();
        if (spans.Count > 0)
        {
            if (fx == null) fx = text.gameObject.AddComponent<DialogueTextFx>();
            fx.Set(spans);
        }
        else if (fx != null)
        {
            fx.Set(null); // a REUSED component must not keep shaking the previous line
        }
        return cleaned;
    }

    public static string Parse(string raw, out List<Span> spans)
    {
        spans = new List<Span>();
        // Null gives an empty string, and an empty string is returned as is.
        if (string.IsNullOrEmpty(raw)) return raw ?? string.Empty;

        var kept = new System.Text.StringBuilder(raw.Length);
        // Counts only visible characters; no tag of any kind adds to it. For example,
        // "a<shake>bc</shake>d" gives "abcd" with a span from 1 to 3.
        int plainLength = 0;
        int shakedSince = -1;
        int wavedSince = -1;

        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            if (c == '<')
            {
                int close = raw.IndexOf('>', i);
                // A '<' with no '>' after it stays as an ordinary character.
                if (close > i)
                {
                    int open = i;
                    // Trimmed and lower-cased, so "< Shake >" also matches.
                    string tag = raw.Substring(i + 1, close - i - 1).Trim().ToLowerInvariant();
                    i = close; // the tag is consumed either way

                    switch (tag)
                    {
                        // A second opening tag before the closing one moves the start, and the
                        // first start is lost.
                        case "shake": shakedSince = plainLength; continue;
                        case "/shake":
                            // A closing tag with no opening tag adds no span.
                            if (shakedSince >= 0) spans.Add(new Span { start = shakedSince, end = plainLength, shake = true });
                            shakedSince = -1;
                            continue;
                        case "wave": wavedSince = plainLength; continue;
                        case "/wave":
                            if (wavedSince >= 0) spans.Add(new Span { start = wavedSince, end = plainLength, shake = false });
                            wavedSince = -1;
                            continue;
                        default:
                            if (Colors.TryGetValue(tag, out string hex))
                            {
                                kept.Append("<color=").Append(hex).Append('>');
                                continue;
                            }
                            if (tag.StartsWith("/") && Colors.ContainsKey(tag.Substring(1)))
                            {
                                kept.Append("</color>");
                                continue;
                            }
                            // Not ours (<b>, <i>, <color=...> and the like): leave it for TMP.
                            kept.Append(raw, open, close - open + 1);
                            continue;
                    }
                }
            }
            kept.Append(c); plainLength++;
        }

        // A tag left open runs to the end of the line.
        if (shakedSince >= 0) spans.Add(new Span { start = shakedSince, end = plainLength, shake = true });
        if (wavedSince >= 0) spans.Add(new Span { start = wavedSince, end = plainLength, shake = false });

        return kept.ToString();
    }

    /// The same line with every tag stripped.
    public static string Plain(string raw)
        => string.IsNullOrEmpty(raw) ? raw : Regex.Replace(raw, "<[^>]*>", string.Empty);
}
