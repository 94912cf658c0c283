/*
 * Appends per-screenshot text reports to files in an output directory: a list of layout problems
 * from Scan, and a tally of shown texts by on-screen pixel size. Scan takes the visible TMP_Text
 * objects from Shown, measures each one's glyph ink in screen pixels with InkRect, and checks it
 * for overflow, RectMask2D clipping, crossing the line of its own window frame, and being covered
 * by another window's frame drawn later. Window frames are the Images whose sprite is
 * NesWindow.FrameSprite. All rects are in screen pixels, with yMax as the top edge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The harness's own findings about text, recorded from the capture itself.</summary>
public static class HarnessTextAudit
{
    public static void Append(string outDir, string screenshot)
    {
        // If Scan throws, the report still gets a header, with the exception message counted as a
        // single problem.
        List<string> problems;
        try { problems = Scan(); }
        catch (Exception e) { problems = new List<string> { "audit failed: " + e.Message }; }

        var lines = new List<string> { $"== {screenshot}: {problems.Count} problem(s)" };
        lines.AddRange(problems.Select(p => "  " + p));
        File.AppendAllLines(Path.Combine(outDir, "text_audit.txt"), lines);

        try
        {
            // Rendered size is fontSize times the screen scale; for example, fontSize 16 in a rect
            // drawn at twice its local height gives 32px. Texts whose rect height is 0.01 or less
            // get scale 0 and are dropped. Groups are listed largest first, each naming up to
            // three sample texts.
            var lines2 = Shown()
                .Select(t => new { t, px = Mathf.RoundToInt(t.fontSize * ScaleToScreen(t)) })
                .Where(x => x.px > 0)
                .GroupBy(x => x.px).OrderByDescending(g => g.Key)
                .Select(g => $"{g.Key}px x{g.Count()} ({string.Join(", ", g.Take(3).Select(x => Short(x.t)))})");
            File.AppendAllLines(Path.Combine(outDir, "text_sizes.txt"), new[] { "== " + screenshot }.Concat(lines2.Select(l => "  " + l)));
        }
        catch (Exception e) { File.AppendAllLines(Path.Combine(outDir, "text_sizes.txt"), new[] { "== " + screenshot + ": failed " + e.Message }); }
    }

    /// <summary>
    /// Skips blank text and text whose own color alpha or inherited CanvasRenderer alpha is below
    /// 0.05, so nearly transparent text is not audited.
    /// </summary>
    static IEnumerable<TMP_Text> Shown() =>
        UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t.isActiveAndEnabled && t.canvas != null && !string.IsNullOrWhiteSpace(t.GetParsedText())
                        && t.color.a >= 0.05f && t.canvasRenderer.GetInheritedAlpha() >= 0.05f);

    /// <summary>Screen pixels per local unit, this text's rect taken over its height.</summary>
    static float ScaleToScreen(TMP_Text t)
    {
        // Only the height is compared, so the result is the vertical scale from local units to
        // screen pixels.
        var r = ScreenRect(t.rectTransform);
        var h = t.rectTransform.rect.height;
        return h > 0.01f ? r.height / h : 0;
    }

    static string Short(TMP_Text t)
    {
        var s = t.GetParsedText().Replace('\n', ' ').Trim();
        return s.Length <= 14 ? s : s.Substring(0, 14) + "...";
    }

    public static List<string> Scan()
    {
        var problems = new List<string>();
        // Frames are matched by sprite identity, and any frame 8px or smaller in either direction
        // on screen is ignored.
        var frames = UnityEngine.Object.FindObjectsByType<Image>(FindObjectsSortMode.None)
            .Where(i => i.isActiveAndEnabled && i.sprite == NesWindow.FrameSprite && i.canvas != null
                        && i.canvasRenderer.GetInheritedAlpha() > 0.05f)
            .Select(i => (image: i, rect: ScreenRect(i.rectTransform)))
            .Where(f => f.rect.width > 8f && f.rect.height > 8f)
            .ToList();

        foreach (var t in Shown())
        {
            var box = ScreenRect(t.rectTransform);
            // Boxes under 2px are skipped, as are texts with no measurable ink.
            if (box.width < 2f || box.height < 2f) continue;
            var ink = InkRect(t);
            if (ink.width <= 0.5f || ink.height <= 0.5f) continue;
            var what = Describe(t);

            // Overflow mode draws past the box, so overflow counts as a problem only in the other
            // modes.
            if (t.isTextOverflowing && t.overflowMode != TextOverflowModes.Overflow)
                problems.Add($"cut short by its box ({t.overflowMode}): {what}");

            // The visible area narrows through each active RectMask2D on the text or its
            // ancestors, with each mask's padding applied.
            var visible = ink;
            foreach (var m in t.GetComponentsInParent<RectMask2D>())
            {
                if (!m.isActiveAndEnabled) continue;
                var clip = ScreenRect(m.rectTransform, m.padding);
                if (Inside(clip, visible, 1f)) continue;
                // The share is measured against the full ink. For example, 100x20 ink with 40x20
                // inside the mask shows 40%. Text showing 5% or less is narrowed without being
                // reported.
                var shows = Area(Intersect(clip, visible)) / Area(ink);
                if (shows > 0.05f)
                    problems.Add(string.Format("clipped by {0} ({1:P0} shows, {2}): {3}", PathOf(m.transform, 3), shows, Sides(clip, visible), what));
                visible = Intersect(visible, clip);
                // Once 1 square pixel or less stays visible, the text counts as hidden and gets no
                // frame checks.
                if (Area(visible) <= 1f) break;
            }
            if (Area(visible) <= 1f) continue;

            // This loop covers only the text's own window: the text must sit under the frame or
            // under the frame's parent.
            foreach (var (frame, rect) in frames)
            {
                var owner = frame.transform.parent != null ? frame.transform.parent : frame.transform;
                if (!t.transform.IsChildOf(owner) && !t.transform.IsChildOf(frame.transform)) continue;
                // A text whose parent is named "Title" and sits directly under the frame is exempt
                // from line checks.
                if (t.transform.parent != null && t.transform.parent.name == "Title" && t.transform.parent.parent == frame.transform) continue;
                if (!Overlaps(rect, visible)) continue;
                var scale = rect.width / Mathf.Max(1f, frame.rectTransform.rect.width);
                // Worked numbers: a frame 200 units wide drawn 400px wide gives scale 2, and with
                // pixelsPerUnitMultiplier 1 the texel is 8px, so inner lies 24px inside each edge.
                var texel = 4f / Mathf.Max(0.0001f, frame.pixelsPerUnitMultiplier) * scale;
                var inner = Shrink(rect, 3f * texel);
                if (Inside(inner, visible, 0.5f))
                {
                    // Ink inside inner but outside this band, a further 0.75 texel in, is reported
                    // as touching the line, but only when its centre lies within the frame.
                    var line = Shrink(inner, texel * 0.75f);
                    if (rect.Contains(visible.center) && !Inside(line, visible, 0.5f))
                        problems.Add("touches its window's line (" + PathOf(frame.transform, 3) + ", " + Sides(line, visible) + " into the last texel): " + what);
                }
                else
                {
                    // The wording depends on whether the ink's centre lies inside the frame rect.
                    var how = rect.Contains(visible.center) ? "crosses its window's line" : "lies across a window's line";
                    problems.Add(how + " (" + PathOf(frame.transform, 3) + ", " + Sides(inner, visible) + "): " + what);
                }
            }

            // This loop covers frames of other windows that overlap the text and draw after it.
            foreach (var (frame, rect) in frames)
            {
                var owner = frame.transform.parent != null ? frame.transform.parent : frame.transform;
                if (t.transform.IsChildOf(owner) || !Overlaps(rect, visible) || !DrawsAfter(frame.transform, t.transform)) continue;
                var covered = Area(Intersect(rect, visible)) / Area(visible);
                // Coverage of 97% or more is treated as the text being fully hidden and is not
                // reported.
                if (covered < 0.97f)
                    problems.Add(string.Format("under a window ({0}, {1:P0} covered): {2}", PathOf(frame.transform, 3), covered, what));
            }
        }
        return problems;
    }

    /// <summary>
    /// Lists each side where ink passes clip by more than 0.5px, with the overshoot rounded to
    /// whole pixels. It returns an empty string when no side passes.
    /// </summary>
    static string Sides(Rect clip, Rect ink)
    {
        var sides = new List<string>();
        if (ink.yMax > clip.yMax + 0.5f) sides.Add($"top {ink.yMax - clip.yMax:0}px");
        if (ink.yMin < clip.yMin - 0.5f) sides.Add($"bottom {clip.yMin - ink.yMin:0}px");
        if (ink.xMin < clip.xMin - 0.5f) sides.Add($"left {clip.xMin - ink.xMin:0}px");
        if (ink.xMax > clip.xMax + 0.5f) sides.Add($"right {ink.xMax - clip.xMax:0}px");
        return string.Join(" ", sides);
    }

    /// <summary>The screen rect covered by the visible glyphs, or by the text bounds when no glyph is measurable.</summary>
    static Rect InkRect(TMP_Text t)
    {
        var any = false;
        float xMin = 0f, yMin = 0f, xMax = 0f, yMax = 0f;
        var info = t.textInfo;
        // Each glyph box is built in the text's local space from the character origin and
        // baseline, plus bearings and size scaled by the character's scale. For example, origin
        // 10, bearingX 1, width 6, scale 2 gives a span from 12 to 24.
        for (var i = 0; info != null && i < info.characterCount && i < info.characterInfo.Length; i++)
        {
            var c = info.characterInfo[i];
            var glyph = c.isVisible ? c.textElement?.glyph : null;
            if (glyph == null || glyph.metrics.width <= 0f || glyph.metrics.height <= 0f) continue;
            var m = glyph.metrics;
            var left = c.origin + m.horizontalBearingX * c.scale;
            var top = c.baseLine + m.horizontalBearingY * c.scale;
            var right = left + m.width * c.scale;
            var bottom = top - m.height * c.scale;
            if (!any)
            {
                xMin = left; xMax = right; yMin = bottom; yMax = top;
                any = true;
            }
            else
            {
                xMin = Mathf.Min(xMin, left);
                xMax = Mathf.Max(xMax, right);
                yMin = Mathf.Min(yMin, bottom);
                yMax = Mathf.Max(yMax, top);
            }
        }
        if (!any)
        {
            // When there are no visible glyphs, textBounds is used instead; empty bounds give
            // Rect.zero.
            var b = t.textBounds;
            if (b.size.x <= 0f || b.size.y <= 0f) return Rect.zero;
            xMin = b.min.x; yMin = b.min.y; xMax = b.max.x; yMax = b.max.y;
        }
        var cam = CameraFor(t.canvas);
        var p = RectTransformUtility.WorldToScreenPoint(cam, t.rectTransform.TransformPoint(new Vector3(xMin, yMin)));
        var q = RectTransformUtility.WorldToScreenPoint(cam, t.rectTransform.TransformPoint(new Vector3(xMax, yMax)));
        // The two corners are re-sorted so the rect stays valid even if the transform flips an
        // axis.
        return Rect.MinMaxRect(Mathf.Min(p.x, q.x), Mathf.Min(p.y, q.y), Mathf.Max(p.x, q.x), Mathf.Max(p.y, q.y));
    }

    public static Rect ScreenRect(RectTransform rt, Vector4 padding = default)
    {
        var r = rt.rect;
        // The padding order is x left, y bottom, z right, w top, each moved inward.
        r = Rect.MinMaxRect(r.xMin + padding.x, r.yMin + padding.y, r.xMax - padding.z, r.yMax - padding.w);
        var cam = CameraFor(rt.GetComponentInParent<Canvas>());
        var p = RectTransformUtility.WorldToScreenPoint(cam, rt.TransformPoint(new Vector3(r.xMin, r.yMin)));
        var q = RectTransformUtility.WorldToScreenPoint(cam, rt.TransformPoint(new Vector3(r.xMax, r.yMax)));
        return Rect.MinMaxRect(Mathf.Min(p.x, q.x), Mathf.Min(p.y, q.y), Mathf.Max(p.x, q.x), Mathf.Max(p.y, q.y));
    }

    static Camera CameraFor(Canvas canvas)
    {
        var root = canvas != null ? canvas.rootCanvas : null;
        // A null camera, used for overlay canvases or when there is no canvas, makes
        // RectTransformUtility treat world points as screen points.
        return root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
    }

    /// <summary>Whether a is drawn on top of b: by sorting canvas order first, then by hierarchy order.</summary>
    public static bool DrawsAfter(Transform a, Transform b)
    {
        var ca = a.GetComponentInParent<Canvas>();
        var cb = b.GetComponentInParent<Canvas>();
        if (ca == null || cb == null) return false;
        var sa = Sorting(ca);
        var sb = Sorting(cb);
        // Between different sorting canvases, the higher sortingOrder wins. Equal orders under
        // different root canvases give false, and under the same root they fall through to
        // hierarchy order.
        if (sa != sb)
        {
            if (sa.sortingOrder != sb.sortingOrder) return sa.sortingOrder > sb.sortingOrder;
            if (sa.rootCanvas != sb.rootCanvas) return false;
        }
        // Root-first sibling-index paths are compared element by element. For example, [0,2,1]
        // beats [0,1,5]. On a shared prefix the longer path wins, so a child draws after its
        // ancestor.
        var ia = Indices(a);
        var ib = Indices(b);
        for (var i = 0; i < Mathf.Min(ia.Count, ib.Count); i++)
            if (ia[i] != ib[i]) return ia[i] > ib[i];
        return ia.Count > ib.Count;
    }

    static Canvas Sorting(Canvas canvas)
    {
        // Walks up to the first canvas that is a root canvas or overrides sorting, since that
        // canvas decides the sort order.
        for (var c = canvas; c != null; )
        {
            if (c.isRootCanvas || c.overrideSorting) return c;
            c = c.transform.parent != null ? c.transform.parent.GetComponentInParent<Canvas>() : null;
        }
        return canvas;
    }

    static List<int> Indices(Transform t)
    {
        var indices = new List<int>();
        // Inserting at the front makes the list root-first.
        for (var p = t; p != null; p = p.parent) indices.Insert(0, p.GetSiblingIndex());
        return indices;
    }

    /// <summary>
    /// Slack lets inner extend up to that many pixels past each edge.
    /// </summary>
    public static bool Inside(Rect outer, Rect inner, float slack) =>
        inner.xMin >= outer.xMin - slack && inner.xMax <= outer.xMax + slack &&
        inner.yMin >= outer.yMin - slack && inner.yMax <= outer.yMax + slack;

    /// <summary>
    /// The comparisons are strict, so rects that only share an edge do not overlap.
    /// </summary>
    public static bool Overlaps(Rect a, Rect b) =>
        a.xMin < b.xMax && b.xMin < a.xMax && a.yMin < b.yMax && b.yMin < a.yMax;

    static Rect Intersect(Rect a, Rect b)
    {
        var xMin = Mathf.Max(a.xMin, b.xMin);
        var yMin = Mathf.Max(a.yMin, b.yMin);
        var xMax = Mathf.Min(a.xMax, b.xMax);
        var yMax = Mathf.Min(a.yMax, b.yMax);
        // An empty intersection comes back as Rect.zero, so Area gives 0.
        return xMax > xMin && yMax > yMin ? Rect.MinMaxRect(xMin, yMin, xMax, yMax) : Rect.zero;
    }

    static float Area(Rect r) => Mathf.Max(0f, r.width) * Mathf.Max(0f, r.height);

    /// <summary>
    /// If by is more than half the size, width or height goes negative; Area clamps that to 0.
    /// </summary>
    public static Rect Shrink(Rect r, float by) => Rect.MinMaxRect(r.xMin + by, r.yMin + by, r.xMax - by, r.yMax - by);

    static string Describe(TMP_Text t)
    {
        var s = t.GetParsedText().Replace('\n', ' ').Trim();
        if (s.Length > 40) s = s.Substring(0, 40) + "...";
        // Parsed text is cut to 40 characters and shown after the last four hierarchy names.
        return PathOf(t.transform, 4) + " \"" + s + "\"";
    }

    static string PathOf(Transform t, int depth)
    {
        var names = new List<string>();
        // Collects up to depth names starting from t upward, then reverses them so the outermost
        // name comes first.
        for (var p = t; p != null && names.Count < depth; p = p.parent) names.Add(p.name);
        names.Reverse();
        return string.Join("/", names);
    }
}
