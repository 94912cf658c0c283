using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The speed track: a line whose position is seconds-until-turn. Unit entries sit along it at the tick
/// they are due, with tick marks and second labels drawn on the line.
/// </summary>
public sealed partial class HudRail : MonoBehaviour
{
    float pxPerSecond = 40f;
    float lineY;
    float left;
    Vector2 entrySize;
    bool cards;
    JToken labelStyle;
    HudPack pack;
    float max = 40f;
    float gap = 6f;
    float stack = 30f;
    readonly Dictionary<(int seconds, bool enemy), int> taken = new Dictionary<(int, bool), int>();

    // Cards mode: each entry is a free card on a track running the width of the panel — the left edge
    // is now, the right edge is the horizon — packed into rows so that cards on the same row don't overlap.
    float cardHeight = 40f, rowGap = 6f, top = 8f, padX = 14f;
    Color stemColour = new Color(1f, 1f, 1f, 0.45f);
    readonly Dictionary<TurnEntry, (TMP_Text label, Image stem)> cardParts = new Dictionary<TurnEntry, (TMP_Text, Image)>();
    readonly List<(float x, float right, int row)> placed = new List<(float x, float right, int row)>();
    // Merging: several entries due at the same instant and the same side read as one — one label and
    // stem, a count, and only the first card gets laid out.
    readonly Dictionary<(int seconds, bool enemy, string label), TurnEntry> groupHead = new Dictionary<(int, bool, string), TurnEntry>();
    readonly Dictionary<TurnEntry, int> groupCount = new Dictionary<TurnEntry, int>();

    static string LabelOf(TurnEntry entry)
    {
        var forecast = entry.Forecast;
        string action = entry.ActionText != null ? entry.ActionText.text : "";
        if (forecast.Unit.IsEnemy)
            return string.IsNullOrWhiteSpace(action) ? forecast.Unit.UnitName : action;
        return string.IsNullOrWhiteSpace(action) ? forecast.Unit.UnitName : $"{forecast.Unit.UnitName}: {action}";
    }

    /// <summary>Whole seconds until the entry's event is due, as the forecast counts them; never below zero.</summary>
    static int SecondsOf(TurnEntry entry) => Mathf.Max(0, entry.Forecast.TicksUntilEvent);

    /// <summary>The turn list refills its entries during the frame; the rail places them once they are set.</summary>
    void LateUpdate()
    {
        if (cards) { LayOutCards(); return; }
        LayOutLine();
    }

    /// <summary>Line mode: each entry sits on the line at its due second, foes above the line and the party
    /// below it, <see cref="gap"/> clear of it; entries due at the same second on the same side stack
    /// away from the line by <see cref="stack"/>.</summary>
    void LayOutLine()
    {
        taken.Clear();
        foreach (Transform child in transform)
        {
            if (!child.TryGetComponent(out TurnEntry entry) || entry.Forecast?.Unit == null || !child.gameObject.activeInHierarchy)
                continue;
            int sec = SecondsOf(entry);
            bool enemy = entry.Forecast.Unit.IsEnemy;
            taken.TryGetValue((sec, enemy), out int below);
            taken[(sec, enemy)] = below + 1;
            var box = (RectTransform)entry.transform;
            // Placed like the pack's parts: from the top-left corner, y growing downward.
            box.anchorMin = box.anchorMax = new Vector2(0, 1);
            box.pivot = new Vector2(0, 1);
            box.sizeDelta = entrySize;
            // Due times past the horizon are held at its edge.
            float x = left + Mathf.Min(sec, max) * pxPerSecond;
            float at = enemy ? lineY - gap - entrySize.y - below * stack : lineY + gap + below * stack;
            var want = new Vector2(x, -at);
            if ((box.anchoredPosition - want).sqrMagnitude > 0.01f) box.anchoredPosition = want;
        }
    }

    /// <summary>The card's label and stem, created once and moved along the track afterwards — a card
    /// keeps its piece for as long as it stays on the rail.</summary>
    (TMP_Text label, Image stem) PartsOf(TurnEntry entry)
    {
        // A cached pair is reused only while its label still exists; a destroyed label reads as
        // null here, so the parts are built again.
        if (cardParts.TryGetValue(entry, out var parts) && parts.label != null) return parts;
        var label = PackBattleHud.AddText(entry.ContentWrapper != null ? entry.ContentWrapper
            : (RectTransform)entry.transform, "CardLabel", labelStyle);
        var lr = label.rectTransform;
        lr.anchorMin = new Vector2(0, 0);
        lr.anchorMax = new Vector2(1, 1);
        // The stem goes at the card's left edge, and the label sits to its right.
        lr.offsetMin = new Vector2(cardHeight + 2, 0);
        lr.offsetMax = new Vector2(-6, 0);
        label.alignment = TextAlignmentOptions.Left;
        var stem = PackBattleHud.AddImage((RectTransform)entry.transform, "Stem");
        stem.color = stemColour;
        // First sibling draws the stem behind the card's own graphics.
        stem.transform.SetAsFirstSibling();
        stem.rectTransform.anchorMin = stem.rectTransform.anchorMax = new Vector2(0, 0);
        // Pivot at the top centre, anchored at the card's bottom-left corner, so the stem hangs
        // down from the card's bottom edge and grows towards the line.
        stem.rectTransform.pivot = new Vector2(0.5f, 1);
        return cardParts[entry] = (label, stem);
    }

    /// <summary>Card mode: position the queue as a set of rows reading down the panel, each card as wide
    /// as its label, with a stem drawn down from each one's tick to the speed bar; cards that still
    /// collide on the last row are pushed right.</summary>
    void LayOutCards()
    {
        placed.Clear();
        groupHead.Clear();
        groupCount.Clear();
        var queue = new List<TurnEntry>();
        foreach (Transform child in transform)
            if (child.TryGetComponent(out TurnEntry entry) && entry.Forecast?.Unit != null && child.gameObject.activeInHierarchy)
                queue.Add(entry);
        // Identical entries merge.
        foreach (var entry in queue)
        {
            // The key uses the label text, so two entries due at the same second on the same side
            // stay apart when their labels differ.
            var key = (SecondsOf(entry), entry.Forecast.Unit.IsEnemy, LabelOf(entry));
            if (groupHead.TryGetValue(key, out var head)) { groupCount[head]++; continue; }
            groupHead[key] = entry;
            groupCount[entry] = 1;
        }
        foreach (var entry in queue)
        {
            var box = (RectTransform)entry.transform;
            var (label, stem) = PartsOf(entry);
            bool lead = groupCount.TryGetValue(entry, out var count);
            // Only group heads are laid out; merged entries are scaled to zero rather than
            // deactivated, so they still pass the activeInHierarchy filter on the next pass.
            box.localScale = lead ? Vector3.one : Vector3.zero;
            if (!lead) continue;
            string text = LabelOf(entry) + (count > 1 ? $" ×{count}" : "");
            if (label.text != text) label.text = text;
            // Example: cardHeight 40, label 90 px wide, padX 14 gives a card 146 px wide.
            float width = cardHeight + 2 + label.GetPreferredValues(text).x + padX;
            int sec = SecondsOf(entry);
            // Due times past the horizon are clamped to max, so late entries pile up at the right
            // edge.
            float tick = left + Mathf.Min(sec, max) * pxPerSecond;
            // The card is shifted left by half its height so that its left square centres on the
            // tick.
            float x = tick - cardHeight * 0.5f;
            // Rows that fit above the line. Example: lineY 150, top 8, rowGap 6, cardHeight 40
            // gives floor(148/46) = 3 rows. At least one row is always used.
            int rowsFit = Mathf.Max(1, Mathf.FloorToInt((lineY - top + rowGap) / (cardHeight + rowGap)));
            int row = 0;
            // Two cards collide when their spans come within 4 px of each other. Only the last row
            // is left out of this search, so a card tries rows 0..rowsFit-2 before settling there.
            while (row < rowsFit - 1 && placed.Any(p => p.row == row && !(x + width + 4 < p.x || x > p.right + 4)))
                row++;
            // Still colliding on the last row: nudge right until it clears (the last one clips).
            while (placed.Any(p => p.row == row && !(x + width + 4 < p.x || x > p.right + 4)))
                x = placed.Where(p => p.row == row && !(x + width + 4 < p.x || x > p.right + 4)).Max(p => p.right) + 6;
            placed.Add((x, x + width, row));
            float at = top + row * (cardHeight + rowGap);
            box.anchorMin = box.anchorMax = new Vector2(0, 1);
            box.pivot = new Vector2(0, 1);
            box.sizeDelta = new Vector2(width, cardHeight);
            var want = new Vector2(x, -at);
            // Writes only on a real change, to avoid dirtying the layout every frame.
            if ((box.anchoredPosition - want).sqrMagnitude > 0.01f) box.anchoredPosition = want;
            // Stem at the tick, spanning the gap down to the speed bar.
            var sr = stem.rectTransform;
            // Stem height is the gap from the card's bottom to the line, clamped at zero when a
            // row reaches below the line.
            sr.sizeDelta = new Vector2(2, Mathf.Max(0, lineY - at - cardHeight));
            // This is the offset of the tick from the card's left edge; it differs from
            // cardHeight/2 only after a nudge to the right.
            sr.anchoredPosition = new Vector2(tick - x, 0f);
        }
    }

    public void Bind(JObject spec, Vector2 size, HudPack pack)
    {
        this.pack = pack;
        entrySize = size;
        cards = spec["cards"] != null && (bool)spec["cards"];
        cardHeight = spec["cardHeight"] != null ? (float)spec["cardHeight"] : size.y;
        rowGap = spec["rowGap"] != null ? (float)spec["rowGap"] : 6;
        top = spec["top"] != null ? (float)spec["top"] : 8;
        padX = spec["padX"] != null ? (float)spec["padX"] : 14;
        labelStyle = spec["cardText"];
        if (spec["stemColor"] != null) stemColour = pack.Color(spec["stemColor"], stemColour);
        var box = (RectTransform)transform;
        max = spec["seconds"] != null ? (float)spec["seconds"] : 40f;
        left = spec["left"] != null ? (float)spec["left"] : 0f;
        gap = spec["gap"] != null ? (float)spec["gap"] : 6f;
        stack = spec["stack"] != null ? (float)spec["stack"] : size.x * 0.6f;
        float width = box.rect.width > 0 ? box.rect.width : 1600f;
        // Example: width 1600, left 0, entry width 80, max 40 gives 38 px per second. max is
        // clamped to 1 so that zero seconds can't divide by zero.
        pxPerSecond = (width - left - size.x) / Mathf.Max(1, max);
        lineY = spec["lineY"] != null ? (float)spec["lineY"] : box.rect.height * 0.5f;
        var line = PackBattleHud.AddImage(box, "RailLine");
        line.color = pack.Color(spec["lineColor"], new Color(1, 1, 1, 0.45f));
        PackBattleHud.PlacePart(line.rectTransform, new JArray(left, lineY - 1.5f, width - left, 3), 0);
        float every = spec["every"] != null ? (float)spec["every"] : 5;
        // Cards mode recomputes the scale with a fixed 200 px right margin instead of the entry
        // width.
        if (cards) pxPerSecond = (width - left - 200) / Mathf.Max(1, max);  // leave room for the last card's label
        // Cards mode starts at 0 for the "now" mark. The +0.01 keeps the last mark when float
        // steps land just under max.
        for (float t = cards ? 0 : every; t <= max + 0.01f; t += every)
        {
            // Outside cards mode, ticks are offset by half an entry so that they line up with
            // entry centres.
            float x = cards ? left + t * pxPerSecond : left + entrySize.x * 0.5f + t * pxPerSecond;
            var tick = (Graphic)PackBattleHud.AddImage(box, "RailTick");
            tick.color = line.color;
            PackBattleHud.PlacePart(tick.rectTransform, new JArray(x - 1, lineY - 6, 2, 12), 0);
            var text = PackBattleHud.AddText(box, "RailLabel", spec["labels"]);
            text.text = cards && t == 0 ? "now" : $"{t:0}s";
            if (cards)
            {
                PackBattleHud.PlacePart(text.rectTransform, new JArray(x - 30, lineY + 6, 60, 18), 0);
                text.alignment = TextAlignmentOptions.Center;
            }
            else
            {
                PackBattleHud.PlacePart(text.rectTransform, new JArray(x + 4, lineY - 22, 60, 20), 0);
            }
        }
        // A layout group would reposition the absolutely placed ticks and labels, so any on this
        // object are removed.
        foreach (var layout in GetComponents<LayoutGroup>()) Destroy(layout);   // the ticks refuse to sit still
    }
}
