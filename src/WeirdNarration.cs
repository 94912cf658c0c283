using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// The narration box: it types each battle event out as a short line from
/// its bottom edge, and fades once nothing is coming.
/// </summary>
public sealed class WeirdNarration : MonoBehaviour
{
    // Three lines in the box at most.
    private const int Lines = 3;
    // Chars per second of typing - and the whole queue types faster as it
    // grows, so a busy turn catches up.
    private const float CharsPerSecond = 90f;
    // How long the last line lingers before the box fades out.
    private const float LingerSeconds = 4f;

    public static WeirdNarration Create(RectTransform parent)
    {
        var box = WeirdLookKit.Window(parent, "Weird Narration", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, -24f), new Vector2(1120f, 176f));
        // The text may bleed past the edges, so the whole box masks.
        box.gameObject.AddComponent<RectMask2D>();
        // The group starts invisible and never takes input, so the box cannot block clicks on what
        // lies beneath it.
        var narration = box.gameObject.AddComponent<WeirdNarration>();
        narration.group = box.gameObject.AddComponent<CanvasGroup>();
        narration.group.alpha = 0f;
        narration.group.blocksRaycasts = false;
        narration.group.interactable = false;
        // Bottom-left, so new lines come in at the bottom edge.
        narration.text = WeirdLookKit.Text(box, "Text", "", 40f, TextAlignmentOptions.BottomLeft);
        var rect = narration.text.rectTransform;
        CodeUIBuilder.Stretch(rect);
        // Padding inside the frame keeps text off the border.
        rect.offsetMin = new Vector2(30f, 18f);
        rect.offsetMax = new Vector2(-30f, -18f);
        narration.text.enableWordWrapping = true;
        // Overflow by bleeding past the edge, which keeps the text's bounds
        // constant while lines are added.
        narration.text.overflowMode = TextOverflowModes.Overflow;
        narration.text.lineSpacing = 2f;
        // Starting at the log's current length means entries written before the box existed are
        // never narrated.
        narration.seen = BattleLog.Entries.Count;
        return narration;
    }

    public System.Collections.Generic.IReadOnlyList<string> Shown => shown;

    private CanvasGroup group;
    private TextMeshProUGUI text;
    private int seen;
    private readonly List<string> shown = new List<string>();
    private readonly Queue<string> waiting = new Queue<string>();
    private int typing = -1;
    private float typed;
    private float lastLineAt = -100f;

    public bool Showing => group != null && group.alpha > 0.5f;

    private static readonly Regex Tags = new Regex("<[^>]+>", RegexOptions.Compiled);

    private void Update()
    {
        var entries = BattleLog.Entries;
        // The log shrinking can only mean it was restarted, so reading starts over from its first
        // entry.
        if (entries.Count < seen) seen = 0; // a new battle cleared the log
        while (seen < entries.Count)
        {
            string line = Tell(entries[seen]);
            seen++;
            if (line != null) waiting.Enqueue(line);
        }
        while (waiting.Count > 6) waiting.Dequeue(); // a flurry shouldn't stretch out
        if (typing < 0 && waiting.Count > 0)
        {
            shown.Add(waiting.Dequeue());
            while (shown.Count > Lines) shown.RemoveAt(0);
            typing = shown.Count - 1;
            typed = 0f;
            // The linger timer restarts whenever a line starts or is still typing, so the fade is
            // timed from when typing finishes.
            lastLineAt = Time.unscaledTime;
        }
        if (typing >= 0)
        {
            // The queue speeds up as it grows, so a busy turn catches up.
            typed += Time.deltaTime * CharsPerSecond * (1f + waiting.Count);
            int full = shown[typing].Length;
            // Typing ends on the frame that reaches the full length, and that frame still renders
            // the whole line.
            if (typed >= full) typing = -1;
            Render(Mathf.Min(full, Mathf.FloorToInt(typed)));
            lastLineAt = Time.unscaledTime;
        }
        // The box stays hidden while the info box shows a message.
        var info = InfoBoxController.Instance;
        // The box wants to show only when no info message is up and a line has appeared or typed
        // within the last four seconds. The fade to the wanted state takes about an eighth of a
        // second.
        bool wanted = !(info != null && info.gameObject.activeInHierarchy && !string.IsNullOrEmpty(info.CurrentMessage))
            && Time.unscaledTime - lastLineAt < LingerSeconds;
        group.alpha = Mathf.MoveTowards(group.alpha, wanted ? 1f : 0f, Time.unscaledDeltaTime * 8f);
    }

    private void Render(int chars)
    {
        // Only the LAST line types; the rest are settled and show in full.
        int settled = 0;
        // The +1 counts the newline that Join puts after each settled line.
        for (int i = 0; i < shown.Count - 1; i++) settled += shown[i].Length + 1;
        text.text = string.Join("\n", shown);
        // When no line is typing, the limit is removed, so everything shows.
        text.maxVisibleCharacters = typing >= 0 ? settled + chars : int.MaxValue;
    }

    /// <summary>
    /// The box's line for an event, or null when the box stays quiet.
    /// </summary>
    public static string Tell(BattleLog.Entry entry)
    {
        switch (entry.Kind)
        {
            case BattleLog.Kind.Battle:
                // Only the battle's outcome is told; other battle events stay quiet.
                if (entry.Text == "Victory") return "• YOU WON!";
                if (entry.Text == "Defeat") return "• You lost the battle...";
                return null;
            case BattleLog.Kind.Action:
            case BattleLog.Kind.Interrupt:
            case BattleLog.Kind.Damage:
            case BattleLog.Kind.Heal:
            case BattleLog.Kind.Miss:
            case BattleLog.Kind.Status:
            case BattleLog.Kind.Proc:
            case BattleLog.Kind.Death:
                // Rich-text tags are stripped before matching, so colour markup in the log cannot
                // break the patterns or leak into the box.
                string line = Tags.Replace(entry.Text ?? "", "").Trim();
                return line.Length == 0 ? null : "• " + Rephrase(line);
            default:
                return null;
        }
    }

    private static readonly Regex Hits = new Regex(@"^(?<who>.+?) hits (?<whom>.+?) for (?<n>[\d,]+)(?: magic| true)? damage(?<rest>.*)$", RegexOptions.Compiled);
    private static readonly Regex Takes = new Regex(@"^(?<whom>.+?) takes (?<n>[\d,]+)(?: magic| true)? damage(?<rest>.*)$", RegexOptions.Compiled);
    private static readonly Regex Uses = new Regex(@"^(?<who>.+?) (?<verb>uses|unleashes) (?<what>.+?)(?: on (?<on>.+?))?(?: \((?<cost>[^)]*)\))?$", RegexOptions.Compiled);
    private static readonly Regex Misses = new Regex(@"^(?<who>.+?) misses (?<whom>.+)$", RegexOptions.Compiled);
    private static readonly Regex Evades = new Regex(@"^(?<whom>.+?) evades$", RegexOptions.Compiled);
    private static readonly Regex Recovers = new Regex(@"^(?<who>.+?) recovers (?<n>[\d,]+) HP(?<rest>.*)$", RegexOptions.Compiled);

    // One line, told as an exclamation.
    public static string Rephrase(string line)
    {
        Match m;
        // Hits is tried before the more general patterns. A line matching none of them passes
        // through, with an exclamation mark added if needed.
        if ((m = Hits.Match(line)).Success) return Damage(m.Groups["whom"].Value, m.Groups["n"].Value, m.Groups["rest"].Value);
        if ((m = Takes.Match(line)).Success) return Damage(m.Groups["whom"].Value, m.Groups["n"].Value, m.Groups["rest"].Value);
        // Any verb other than "unleashes", which is "uses", is told as "tries". A trailing target
        // or bracketed cost is left out.
        if ((m = Uses.Match(line)).Success) return m.Groups["who"].Value + " " + (m.Groups["verb"].Value == "unleashes" ? "unleashes" : "tries") + " " + m.Groups["what"].Value + "!";
        if ((m = Misses.Match(line)).Success) return "Just missed!";
        if ((m = Evades.Match(line)).Success) return m.Groups["whom"].Value + " dodged quickly!";
        if ((m = Recovers.Match(line)).Success) return m.Groups["who"].Value + " recovered " + m.Groups["n"].Value + " HP!";
        // A line already ending in a full stop, exclamation mark or closing bracket is kept as is.
        return line.EndsWith(".") || line.EndsWith("!") || line.EndsWith(")") ? line : line + "!";
    }

    private static string Damage(string whom, string amount, string rest)
    {
        string told = amount + " HP of damage to " + whom + "!";
        // The critical marker can appear anywhere in the text after "damage". For example, "12 HP
        // of damage to Slime!" becomes "SMAAAASH!! 12 HP of damage to Slime!".
        return rest.Contains("(critical)") ? "SMAAAASH!! " + told : told;
    }
}
