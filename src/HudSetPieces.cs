using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class HudForget : MonoBehaviour
{
    public TMP_Text Text;

    // Labels added here outlive these forms: destroying the form's boxes
    // destroys their labels, and without this the next hp number goes to a
    // widget that no longer exists.
    void OnDestroy() { BattleUnitBars.MaxShownElsewhere.Remove(Text); }
}

/// <summary>A drawn list's head: the scene's own headers are switched off and one
/// title is seated over each column of the first visible row, taking that column's
/// alignment and inset. The ability side reads NAME, COST, TIME and CD; the items
/// side reads NAME and COUNT.</summary>
public sealed class HudListColumns : MonoBehaviour
{
    readonly Dictionary<string, TMP_Text> labels = new Dictionary<string, TMP_Text>();
    RectTransform list;
    RectTransform content;
    TMP_Text abilityHeader;
    TMP_Text itemHeader;
    float height;
    float top;

    static readonly (string part, string text)[] AbilityColumns =
    {
        ("Name",     "NAME"),
        ("Cost",     "COST"),
        ("Speed",    "TIME"),
        ("Cooldown", "CD"),
    };

    static readonly (string part, string text)[] ItemColumns =
    {
        ("Name",  "NAME"),
        ("Count", "COUNT"),
    };

    public void Bind(RectTransform l, JObject spec, HudPack pack)
    {
        list = l;
        content = l.GetComponentInChildren<ScrollRect>(true)?.content;
        abilityHeader = l.Find("Header/AbilityHeaderText")?.GetComponent<TMP_Text>();
        itemHeader = l.Find("Header/ItemHeaderText")?.GetComponent<TMP_Text>();
        // Height and top inset default to 34 and 8 when the pack gives none.
        height = spec["headerHeight"] != null ? (float)spec["headerHeight"] : 34f;
        top = spec["headerTop"] != null ? (float)spec["headerTop"] : 8f;
        foreach (var name in new[] { "NAME", "COST", "TIME", "CD", "COUNT" })
        {
            var label = PackBattleHud.AddText(l, "Heading_" + name, spec["header"]);
            label.text = name;
            label.enableAutoSizing = false; // a sized-down header reads as a different rank
            label.gameObject.SetActive(false); // hidden until a drawn column has taken the scene's header away
            labels[name] = label;
        }
    }

    void LateUpdate()
    {
        if (list == null || content == null) return;
        // The visible scene header tells which table is showing. Items win if both are active.
        bool items = itemHeader != null && itemHeader.gameObject.activeInHierarchy;
        bool abilities = abilityHeader != null && abilityHeader.gameObject.activeInHierarchy;
        // The scene's own headers are disabled every frame, since scene code may turn them back
        // on.
        foreach (var scene in new[] { abilityHeader, itemHeader })
            if (scene != null && scene.enabled) scene.enabled = false;
        var columns = items ? ItemColumns : AbilityColumns;

        // One row is enough: the list lays every row out in the same columns, which is the
        // same reason the scene could put a single header row over them at all.
        Transform row = null;
        // Only active rows with a Name child count, which skips spacers and templates.
        foreach (Transform t in content)
            if (t.gameObject.activeInHierarchy && t.Find("Name") != null) { row = t; break; }

        // A column the table no longer has comes away with its header.
        foreach (var label in labels.Values)
            if (label.gameObject.activeSelf && !columns.Any(c => c.text == label.text))
                label.gameObject.SetActive(false);

        // Stale headings are cleared above this check, so an empty list still ends with no wrong
        // headings.
        if (row == null || !(abilities || items)) return;
        foreach (var (part, text) in columns)
        {
            var label = labels[text];
            var cell = row.Find(part) as RectTransform;
            bool on = cell != null && cell.gameObject.activeInHierarchy;
            if (label.gameObject.activeSelf != on) label.gameObject.SetActive(on);
            if (!on) continue;

            var source = cell.GetComponent<TMP_Text>();
            // The cell centre is taken into list space so the heading lines up even when rows sit
            // under scroll offsets or scaling.
            Vector3 center = list.InverseTransformPoint(cell.TransformPoint(cell.rect.center));
            // The width is converted between scales, with a floor on the divisor that guards
            // against a zero scale.
            float width = cell.rect.width * cell.lossyScale.x / Mathf.Max(1e-5f, list.lossyScale.x);
            var box = label.rectTransform;
            box.anchorMin = box.anchorMax = new Vector2(0.5f, 1f);
            box.pivot = new Vector2(0.5f, 1f);
            // Never narrower than 40, so short titles like CD are not clipped.
            box.sizeDelta = new Vector2(Mathf.Max(width, 40f), height);
            float x = center.x - list.rect.center.x;
            box.anchoredPosition = new Vector2(x, -top);
            // Carry the column's own alignment across: a right-aligned count takes a
            // right-aligned header, and the header keeps the cell's inset.
            if (source != null)
            {
                var align = source.alignment.ToString();
                // TextMeshPro alignment names combine vertical and horizontal parts, so the
                // horizontal part is matched by substring.
                label.alignment = align.Contains("Right") ? TextAlignmentOptions.Right
                                : align.Contains("Center") ? TextAlignmentOptions.Center
                                : align.Contains("Midline") && !align.Contains("Left") ? TextAlignmentOptions.Center
                                : TextAlignmentOptions.Left;
                label.margin = new Vector4(source.margin.x, 0, source.margin.z, 0);
            }
        }
    }
}

/// <summary>Ability and item rows dressed in the pack's card art: each row gets its own
/// frame behind it, lit while the cursor is on it, and its text parts styled by the
/// pack.</summary>
public sealed class HudAbilityRows : MonoBehaviour
{
    JObject spec;
    HudPack pack;
    RectTransform content;

    // One card art per row, with the state it last showed.
    readonly List<(RectTransform row, Image frame, int state)> rows = new List<(RectTransform, Image, int)>();
    bool dirty = true;

    public void Bind(JObject s, HudPack p)
    {
        spec = s; pack = p;
        content = GetComponentInChildren<ScrollRect>(true)?.content;
        // Rows come and go on this content; dress the new ones when it changes.
        if (content != null)
            content.gameObject.AddComponent<HudChildWatch>().Changed += () => dirty = true;
    }

    void LateUpdate()
    {
        if (content == null) return;
        if (dirty)
        {
            dirty = false;
            foreach (Transform t in content)
                if (t is RectTransform row && row.Find("HudRowFrame") == null) Dress(row);
            // Destroyed rows compare equal to null and are dropped here.
            rows.RemoveAll(r => r.row == null);
        }
        var hovered = BattleCursorNavigator.Instance != null
            ? BattleCursorNavigator.Instance.CurrentHover as MonoBehaviour : null;
        for (int i = 0; i < rows.Count; i++)
        {
            var (row, frame, shown) = rows[i];
            int next = hovered != null && hovered.gameObject == row.gameObject ? 1 : 0;
            if (next == shown) continue;
            rows[i] = (row, frame, next);
            var art = pack.Frame(next == 1 ? (spec["lit"] ?? spec["frame"]) : spec["frame"]);
            // Without art the frame is disabled, so the row keeps its scene look.
            if (art != null) art.Apply(frame); else frame.enabled = false;
            // Text is restyled only when the pack gives a lit text style. Leaving the row puts
            // each part back to its own part style.
            if (spec["litText"] == null) continue;
            // Retext every cell, label and all.
            foreach (var part in new[] { "Name", "Cost", "Speed", "Cooldown", "Count" })
            {
                var text = row.Find(part)?.GetComponent<TMP_Text>();
                if (text != null)
                    HudText.Apply(text, next == 1 ? spec["litText"] : (spec["parts"] as JObject)?[part.ToLowerInvariant()]?["text"], pack);
            }
        }
    }

    void Dress(RectTransform row)
    {
        // A pack owns the height it sets.
        if (spec["height"] != null && row.TryGetComponent<LayoutElement>(out var size))
            size.preferredHeight = size.minHeight = (float)spec["height"];
        var frame = PackBattleHud.AddImage(row, "HudRowFrame");
        frame.transform.SetAsFirstSibling();
        PackBattleHud.Stretch(frame.rectTransform, 0, 0, 0, 0);
        frame.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        var art = pack.Frame(spec["frame"]);
        if (art != null) art.Apply(frame); else frame.enabled = false;

        var parts = spec["parts"] as JObject ?? new JObject();
        foreach (var name in new[] { "Name", "Cost", "Speed", "Cooldown", "Count" })
            PackBattleHud.TextPart(row.Find(name), parts[name.ToLowerInvariant()]);

        // New rows start in state 0, which matches the idle art just applied.
        rows.Add((row, frame, 0));
    }
}

public sealed class HudChildWatch : MonoBehaviour
{
    public event Action Changed;
    void OnTransformChildrenChanged() => Changed?.Invoke();
    /// <summary>
    /// Firing on enable catches rows added while the content was inactive.
    /// </summary>
    void OnEnable() => Changed?.Invoke();
}

/// <summary>Hides the grid's children that are neither unit entries nor art kept
/// out of the layout.</summary>
public sealed class HudHideBlankCells : MonoBehaviour
{
    /// <summary>
    /// Children are rechecked only after the hierarchy changes, not every frame.
    /// </summary>
    bool dirty = true;
    void OnTransformChildrenChanged() => dirty = true;
    void LateUpdate()
    {
        if (!dirty) return;
        dirty = false;
        foreach (Transform slot in transform)
        {
            // Unit entries and out-of-layout art stay. Everything else is switched off, and it is
            // never switched back on here.
            if (slot.GetComponent<LowerEntryUI>() != null || (slot.TryGetComponent(out LayoutElement e) && e.ignoreLayout))
                continue;
            if (slot.gameObject.activeSelf) slot.gameObject.SetActive(false);
        }
    }
}

/// <summary>Holds one colour on a graphic against scene code that writes it: the
/// colour is re-asserted just before the canvases render.</summary>
public sealed class HudKeepColor : MonoBehaviour
{
    Graphic g;
    Color c;

    public void Bind(Graphic graphic, Color color) { g = graphic; c = color; g.color = c; }
    /// <summary>
    /// The hook is removed on disable so a destroyed graphic is not kept subscribed to rendering.
    /// </summary>
    void OnEnable() => Canvas.willRenderCanvases += Keep;
    void OnDisable() => Canvas.willRenderCanvases -= Keep;
    /// <summary>
    /// The colour is only written when it differs, which avoids dirtying the graphic every frame.
    /// </summary>
    void Keep() { if (g != null && g.color != c) g.color = c; }
}

/// <summary>One portrait tile: the frame art is picked by what the entry is doing,
/// and that lookup runs every frame to keep up with the turn and with damage.</summary>
public sealed class HudUnitEntry : MonoBehaviour
{
    float shownMax = -1f;
    BattleUnit unit;
    LowerEntryUI entry;
    Image frame, portrait;
    TMP_Text hpMax;
    JObject spec, portraitSpec;
    HudPack pack;
    Image box;
    string state;
    public int Index;

    public void Bind(BattleUnit u, LowerEntryUI e, Image f, Image pic, TMP_Text max, JObject s, HudPack p, float rotate, JObject ps)
    {
        unit = u; entry = e; frame = f; portrait = pic; hpMax = max; spec = s; pack = p; portraitSpec = ps;
        box = GetComponent<Image>();
        if (rotate != 0) transform.localRotation = Quaternion.Euler(0, 0, rotate);
        // Runs once at once so the tile shows the right art before its first frame.
        LateUpdate();
    }

    void LateUpdate()
    {
        if (unit == null) return;
        if (box != null && box.enabled) box.enabled = false; // art is per-state; the scene's graphic would draw over it
        var bc = BattleController.Instance;
        bool acting = bc != null && bc.isTakingTurn && bc.currentUnit == unit;
        // Priority is down, then acting, then hovered, then normal. Health below 1 counts as down
        // even mid-turn.
        string next = unit.CurrHP < 1f ? "down" : acting ? "acting" : entry != null && entry.Hovered ? "hovered" : "normal";
        if (next != state)
        {
            state = next;
            // Per-state art first, then the entry's team art, then the plain frame.
            var frames = spec["frames"] as JObject;
            var teams = spec["teams"] as JArray;
            var teamChild = teams != null && teams.Count > 0
                ? teams[Mathf.Abs(Index) % teams.Count] : null;
            var child = frames?[next] ?? teamChild ?? spec["frame"];
            var art = pack.Frame(child);
            if (art != null) art.Apply(frame); else frame.enabled = false;
            frame.raycastTarget = true;
            // Kept faintly visible so the entry still catches the cursor.
            if (frame.color.a < 0.01f) frame.color = new Color(1, 1, 1, 0.001f);
        }

        if (portrait != null)
        {
            // A pack's own bust wins.
            Sprite src = null;
            if ((string)portraitSpec?["kind"] == "bust" && unit is BattlePlayer p)
                src = PartyPortraits.BustFor(p.partyMember);
            // The stage view's portrait is the fallback when no bust applies or none is found.
            if (src == null) src = BattleStage.ViewFor(unit)?.GetPortrait(true);
            if (portrait.sprite != src) portrait.sprite = src;
            portrait.enabled = src != null;
            // A downed entry keeps its picture and loses its colour.
            portrait.color = unit.CurrHP < 1f ? new Color(0.35f, 0.35f, 0.4f, 1f) : Color.white;
        }

        // Max moves when buffs do and the hud has no view of that, so it is polled.
        if (hpMax != null && !Mathf.Approximately(unit.MaxHP, shownMax))
        {
            shownMax = unit.MaxHP;
            // The format takes the rounded maximum, so with the default and a max of 120.4 it
            // shows "/120".
            var fmt = (string)spec["parts"]?["hpMax"]?["format"] ?? "/{0}";
            hpMax.text = string.Format(fmt, Mathf.RoundToInt(unit.MaxHP));
        }
    }
}
