using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// Registry of keyword glossary entries (Data/keywords.json).
///
/// Each entry maps its "match" forms to rule text, either literally ("text") or by reference:
/// a status-effect id whose GameDatabase description is shown instead. Forms listed in an
/// entry's "ignore" array are matched but never colored.
///
/// Two features share one matcher (built once per session):
///   - Highlight(): colors covered forms in text via a color tag, without links. The
///     lexicon is compiled as one alternation over all forms, longest first, bounded by
///     Unicode letter/digit lookarounds so only whole words match.
///   - Annotate(): colors the text the same way and also collects definition boxes for
///     the damage breakdowns, abilities and keywords it references.
public static class KeywordGlossary {
    private const string KeywordsFile = "Data/keywords.json";

    /// Glossary entry. status: a GameDatabase status-effect id whose description is the
    /// rule text; text: literal rule text, used in preference to status when set.
    public sealed class Keyword {
        public string id;
        public string name;
        public List<string> match;
        public List<string> ignore;
        public string status;
        public string text;

        /// The rule text: the literal text, else the referenced status effect's description.
        public string Definition {
            get {
                if (!string.IsNullOrEmpty(text)) return text;
                if (string.IsNullOrEmpty(status)) return string.Empty;
                try { return GameDatabase.Instance?.GetStatus(status)?.Json?.description ?? string.Empty; }
                catch (Exception) { return string.Empty; }
            }
        }
    }

    /// Color-tag prefix for highlighted forms.
    private static string colorTag = "<color=#F7D774>";
    private static List<Keyword> keywords;
    private static Regex matcher;
    private static Dictionary<string, Keyword> byForm;
    /// How many levels of entries named inside a box's own definition are opened as boxes too.
    private const int MaxNesting = 1;
    private static int maxBoxes = 5;

    /// Master switch for keyword coloring and per-instance boxes.
    public static bool Enabled = true;

    public static string ColorTag => colorTag;

    public static IReadOnlyList<Keyword> All {
        get { EnsureLoaded(); return keywords; }
    }

    /// Glossary entry for an id (case-insensitive), or null.
    public static Keyword Get(string id) {
        EnsureLoaded();
        return keywords.FirstOrDefault(k => string.Equals(k.id, id, StringComparison.OrdinalIgnoreCase));
    }

    // ---- per-instance annotation (damage popups) ----

    private static readonly Regex BreakdownRef = new Regex(
        "<link=\"dmg_(?:physical|magic|true)#(?<id>[0-9]+)\">", RegexOptions.CultureInvariant);

    private static readonly Regex AbilityRef = new Regex(
        "<link=\"ability:(?<id>[A-Za-z0-9_]+)\">(?<name>.*?)</link>", RegexOptions.CultureInvariant);

    /// Resolved ability entries, cached for the session (content doesn't change mid-run).
    private static readonly Dictionary<string, Keyword> abilityKeywords =
        new Dictionary<string, Keyword>(StringComparer.Ordinal);

    /// Colors text like Highlight and collects definition boxes for it. Ability links keep
    /// their target and get their name colored; damage breakdown boxes lead the row,
    /// followed by ability boxes and then keyword boxes. Display name and description of
    /// abilities come from the ability registry.
    public static string Annotate(string text, out List<Keyword> boxes) {
        boxes = new List<Keyword>();
        if (!Enabled || string.IsNullOrEmpty(text)) return text;
        EnsureLoaded();
        if (matcher == null) return text;

        // Ability links first: replaced by placeholders so the coloring pass leaves their
        // names alone, and restored afterward.
        var abilities = new List<Keyword>();
        var held = new List<string>();
        string marked = AbilityRef.Replace(text, m => {
            var entry = AbilityKeyword(m.Groups["id"].Value, m.Groups["name"].Value);
            if (entry != null && !abilities.Contains(entry)) abilities.Add(entry);
            held.Add("<link=\"ability:" + m.Groups["id"].Value + "\">" + colorTag
                     + m.Groups["name"].Value + "</color></link>");
            return "\u0001" + (held.Count - 1) + "\u0001";
        });

        // Breakdown boxes referenced anywhere lead the row, ahead of ability and keyword boxes.
        var damageBoxes = new List<Keyword>();
        // Scans the original text; the breakdown links are not touched by the ability
        // placeholders, so either text would find them.
        foreach (Match bm in BreakdownRef.Matches(text)) {
            var entry = int.TryParse(bm.Groups["id"].Value, out int id)
                ? DamageBreakdowns.Get(id) : null;
            if (entry != null && !damageBoxes.Contains(entry)) damageBoxes.Add(entry);
        }
        var order = new List<Keyword>();
        // Color runs on the marked text, so ability names sit in placeholders and never land in
        // order or get double-colored.
        string result = Color(marked, order);
        if (held.Count > 0)
            result = Regex.Replace(result, "\u0001(\\d+)\u0001",
                m => held[int.Parse(m.Groups[1].Value)]);
        // With more abilities than maxBoxes, only ability boxes are shown: maxBoxes - 1 full boxes
        // plus one summary. With maxBoxes 5 and 7 abilities, 4 boxes, then "+3 more".
        if (abilities.Count > maxBoxes) {
            // Names-only overflow: the extra abilities are listed by name in one box.
            var rest = abilities.Skip(maxBoxes - 1).ToList();
            boxes.AddRange(abilities.Take(maxBoxes - 1));
            boxes.Add(new Keyword { id = "ability:more",
                                    name = string.Format("+{0} more", rest.Count),
                                    text = string.Join(", ", rest.Select(k => k.name)) + "." });
            return result;
        }

        // Tag-stripped text, used to skip a box whose definition already appears verbatim in the
        // line.
        string plain = Regex.Replace(text, "<.*?>", string.Empty);
        var seen = new HashSet<Keyword>();

        // Breakdown boxes start at depth 1, so with MaxNesting 1 their definitions never queue
        // further entries; abilities and keywords start at 0 and can open one level.
        var queue = new Queue<(Keyword entry, int depth)>(
            damageBoxes.Select(k => (entry: k, depth: 1))
                .Concat(abilities.Concat(order).Select(k => (entry: k, depth: 0))));
        // The queue stops once maxBoxes boxes are collected; later entries are dropped, not
        // truncated.
        while (queue.Count > 0 && boxes.Count < maxBoxes) {
            var (entry, depth) = queue.Dequeue();
            // seen is filled on dequeue, so an entry queued twice is shown once, in its first
            // position.
            if (!seen.Add(entry)) continue;
            string def = entry.Definition;
            if (string.IsNullOrWhiteSpace(def)) continue;
            // Ordinal search of the trimmed definition; a definition with markup will not match
            // the stripped text and still gets a box.
            if (plain.IndexOf(def.Trim(), StringComparison.Ordinal) >= 0) continue;
            boxes.Add(entry);
            // Entries named in this box's definition join the queue, down to MaxNesting.
            if (depth < MaxNesting) {
                var deeper = new List<Keyword>();
                // Run only for the entries it collects; the colored string is discarded.
                Color(def, deeper);
                foreach (var f in deeper)
                    if (!seen.Contains(f)) queue.Enqueue((f, depth + 1));
            }
        }
        return result;
    }

    /// Keyword entry for an ability id, resolved and cached from the ability registry:
    /// registry display name with the reference's name as fallback, and the Lua-scaled
    /// description, falling back to the static json description when that is empty or a
    /// "[see ...]" placeholder. Null when no description is found.
    private static Keyword AbilityKeyword(string id, string fallbackName) {
        // Only successful lookups are cached; an id with no description is resolved again on every
        // call.
        if (abilityKeywords.TryGetValue(id, out var cached))
            return cached;
        string name = fallbackName;
        string desc = null;
        try {
            var header = GameDatabase.Instance?.GetAction(id);
            if (header != null) {
                name = header.Json.displayName ?? name;
                var live = ActionInstance.FromAbilityForDescription(header, null);
                desc = live != null ? LuaJsonOverrides.GetDescription<ActionJson>(header, new ActionLua(live))
                                    : header.Json.description;
                // When the Lua description is empty or a placeholder, the static json
                // description is the better rule text.
                if (string.IsNullOrWhiteSpace(desc) || desc.StartsWith("[see", StringComparison.Ordinal))
                    desc = header.Json.description;
            }
        } catch (Exception) { desc = null; }
        // Whitespace-only or failed descriptions yield null, and the caller then keeps the colored
        // link but adds no box.
        if (string.IsNullOrWhiteSpace(desc)) return null;
        var entry = new Keyword { id = "ability:" + id, name = name, text = desc.Trim() };
        abilityKeywords[id] = entry;
        return entry;
    }

    // ---- estimate coloring ----

    /// Colors a damage estimate's numbers for display, per type: physical neutral, magic in
    /// the magic combat-number color, true damage dark with an outline (or a highlight
    /// backing when no outline material is available). Healing estimates use the heal
    /// combat-number color and "Absorbs up to" estimates a light blue. Damage links carry
    /// the type in their link id ("dmg_magic#<id>"); untyped "Damage"/"Blast" estimates are
    /// colored as physical.
    public static string ColorEstimates(string text, TMPro.TMP_Text host = null) {
        if (string.IsNullOrEmpty(text)) return text;
        // The typed pass runs first, so link-wrapped numbers are styled by their own type before
        // the untyped estimate pass.
        if (text.IndexOf("<link=\"dmg_", StringComparison.Ordinal) >= 0)
            text = TypedDamage.Replace(text, m => StyleDamage(
                m.Groups["type"].Value, m.Groups["value"].Value, host));
        // Every EstimateLine label ends in ": ", so text without it cannot match and is returned
        // early.
        if (text.IndexOf(": ", StringComparison.Ordinal) < 0) return text;
        return EstimateLine.Replace(text, m => {
            string label = m.Groups["label"].Value, value = m.Groups["value"].Value;
            // Label prefix decides the color; the label is kept unchanged ahead of the colored
            // value.
            if (label.StartsWith("Healing", StringComparison.Ordinal))
                return label + "<color=" + HealHex() + ">" + value + "</color>";
            if (label.StartsWith("Absorbs", StringComparison.Ordinal))
                return label + "<color=#8CD9FF>" + value + "</color>";
            // Untyped estimates default to physical damage.
            return label + StyleDamage("physical", value, host);
        });
    }

    private static string StyleDamage(string type, string value, TMPro.TMP_Text host) {
        switch (type) {
            case "magic":
                return "<color=" + MagicHex() + ">" + value + "</color>";
            case "true":
                // A null family means no outline material could be made, so the highlight backing
                // stands in for the outline.
                string family = TrueDamageFont(host);
                return family == null
                    ? "<color=#1E1E1E><mark=#FFFFFF70>" + value + "</mark></color>"
                    : family + "<color=#1E1E1E>" + value + "</color></font>";
            default:
                return "<color=#" + "D6CFC0" + ">" + value + "</color>";
        }
    }

    private const string PhysicalHex = "#D6CFC0";
    private const string FallbackMagicHex = "#FF80FF";
    private const string TrueHex = "#1E1E1E";
    private const string BarrierHex = "#8CD9FF";

    private static string MagicHex() {
        var color = MasterSettings.Instance?.colorSettings?.combatNumberMagicColor;
        return color == null ? FallbackMagicHex : "#" + ColorUtility.ToHtmlStringRGB(color.Value);
    }

    private const string FallbackHealHex = "#80FF80";

    private static string HealHex() {
        var color = MasterSettings.Instance?.colorSettings?.combatNumberHealColor;
        return color == null ? FallbackHealHex : "#" + ColorUtility.ToHtmlStringRGB(color.Value);
    }

    private static readonly Regex TypedDamage = new Regex(
        "<link=\"dmg_(?<type>physical|magic|true)(?:#[0-9]+)?\">(?<value>.*?)</link>",
        RegexOptions.CultureInvariant);
    private static readonly Regex EstimateLine = new Regex(
        "(?<label>(?:Damage(?: per \\w+)?|Blast|Healing|Absorbs up to): )(?<value>(?:\\d+ ?x ?)?\\d+(?:-\\d+)?)",
        RegexOptions.CultureInvariant);

    /// Outlined true-damage material names, one per source font material, registered with
    /// TextMeshPro so a font tag can refer to them.
    private static readonly Dictionary<Material, string> trueDamageMaterials =
        new Dictionary<Material, string>();

    private static string TrueDamageFont(TMPro.TMP_Text host) {
        var font = host != null ? host.font : null;
        var source = host != null ? host.fontSharedMaterial : null;
        if (font == null || source == null) return null;
        try {
            // Fills the ShaderUtilities property IDs before ID_OutlineWidth and the keyword
            // constants are read.
            TMPro.ShaderUtilities.GetShaderPropertyIDs();
            // Materials whose shader has no outline property get no true-damage font and use the
            // fallback.
            if (!source.HasProperty(TMPro.ShaderUtilities.ID_OutlineWidth)) return null;
            if (!trueDamageMaterials.TryGetValue(source, out string name)) {
                // One copy per source material, cached, so repeated calls reuse the registered
                // name instead of creating new materials.
                var mat = new Material(source) { name = "RJ True Damage " + source.name };
                mat.EnableKeyword(TMPro.ShaderUtilities.Keyword_Outline);
                mat.SetFloat(TMPro.ShaderUtilities.ID_OutlineWidth, 0.3f);
                mat.SetColor(TMPro.ShaderUtilities.ID_OutlineColor,
                             new Color(0.92f, 0.92f, 0.92f, 1f));
                TMPro.MaterialReferenceManager.AddFontAsset(font);
                // Registered by the hash of the material name, which is how the font tag's
                // material attribute is looked up.
                TMPro.MaterialReferenceManager.AddFontMaterial(
                    TMPro.TMP_TextUtilities.GetHashCode(mat.name), mat);
                name = mat.name;
                trueDamageMaterials[source] = name;
            }
            return "<font=\"" + font.name + "\" material=\"" + name + "\">";
        } catch (Exception) { return null; }
    }

    // ---- highlighting ----

    /// Text with every covered form colored by the highlight tag. Highlighting adds
    /// color tags only, no links.
    public static string Highlight(string text) {
        if (!Enabled || string.IsNullOrEmpty(text)) return text;
        EnsureLoaded();
        return matcher == null ? text : Color(text, null);
    }

    private static string Color(string text, List<Keyword> found) {
        var sb = new System.Text.StringBuilder(text.Length + 32);
        int i = 0;
        while (i < text.Length) {
            // Text is split into runs between tags; only runs outside angle brackets are colored.
            int lt = text.IndexOf('<', i);
            int end = lt < 0 ? text.Length : lt;
            if (end > i) sb.Append(ColorSegment(text.Substring(i, end - i), found));
            if (lt < 0) break;
            int gt = text.IndexOf('>', lt);
            // A '<' with no closing '>' is copied through as is, uncolored, to the end.
            if (gt < 0) { sb.Append(text, lt, text.Length - lt); break; }
            // Copy the tag through; forms inside it stay untouched.
            sb.Append(text, lt, gt - lt + 1);
            i = gt + 1;
        }
        return sb.ToString();
    }

    private static string ColorSegment(string segment, List<Keyword> found) {
        return matcher.Replace(segment, m => {
            // Resolve the matched form to its entry; ignored forms map to null.
            if (!byForm.TryGetValue(m.Value, out var keyword) || keyword == null) return m.Value;
            if (found != null && !found.Contains(keyword)) found.Add(keyword);
            return colorTag + m.Value + "</color>";
        });
    }

    private static void EnsureLoaded() {
        // keywords is set before loading, so a missing or unreadable file leaves an empty list,
        // matcher null and no retry until Reload.
        if (keywords != null) return;
        keywords = new List<Keyword>();
        string path = Path.Combine(Application.streamingAssetsPath, KeywordsFile);
        try {
            if (!File.Exists(path)) {
                Debug.LogWarning($"[KeywordGlossary] No keywords file at {path}.");
                return;
            }
            var data = Newtonsoft.Json.JsonConvert.DeserializeObject<FileData>(File.ReadAllText(path));
            if (data?.keywords == null) return;
            keywords = data.keywords.Where(k => k != null && !string.IsNullOrEmpty(k.id)).ToList();
            if (!string.IsNullOrEmpty(data.highlightColor))
                colorTag = "<color=" + data.highlightColor + ">";
            // Zero or negative maxBoxes in the file keeps the current limit.
            if (data.maxBoxes > 0) maxBoxes = data.maxBoxes;
        } catch (Exception ex) {
            Debug.LogError($"[KeywordGlossary] Could not read {KeywordsFile}: {ex.Message}");
            return;
        }

        byForm = new Dictionary<string, Keyword>(StringComparer.Ordinal);
        foreach (var k in keywords) {
            foreach (var form in k.match ?? new List<string>()) {
                // First entry to list a form keeps it; later duplicates are skipped, compared
                // ordinally and so case-sensitively.
                if (string.IsNullOrWhiteSpace(form) || byForm.ContainsKey(form)) continue;
                byForm[form] = k;
            }
            // Ignored forms: registered to nothing, so the alternation matches them
            // and they are never colored.
            foreach (var ignored in k.ignore ?? new List<string>()) {
                // Ignore entries overwrite, so an ignored form suppresses coloring even if another
                // entry matches it.
                if (!string.IsNullOrWhiteSpace(ignored)) byForm[ignored] = null;
            }
        }
        // No forms means matcher stays null, and both Highlight and Annotate return text
        // unchanged.
        if (byForm.Count == 0) return;

        // Longest forms first so a longer form (ignored ones included) wins over a shorter
        // one it contains; Unicode letter/digit lookarounds keep matches to whole words.
        string alternation = string.Join("|",
            byForm.Keys.OrderByDescending(f => f.Length).Select(Regex.Escape));
        // Lookbehind and lookahead reject a letter or digit beside the match, so "burn" does not
        // match inside "burning".
        matcher = new Regex(@"(?<![\p{L}\p{N}])(?:" + alternation + @")(?![\p{L}\p{N}])",
                            RegexOptions.CultureInvariant);
    }

    /// Clears cached data so glossary edits apply without restarting the game.
    public static void Reload() { keywords = null; matcher = null; byForm = null; abilityKeywords.Clear(); }

    private sealed class FileData {
        public string highlightColor;
        public int maxBoxes;
        public List<Keyword> keywords;
    }
}
