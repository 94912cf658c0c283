using System.Collections.Generic;
using UnityEngine;
using TMPro;

/// <summary>
/// Draws a unit's timer bar as one mesh, shaped as a ring or as a chip. The mesh is
/// built from simple pieces: a dark rim, the track, a groove, and the fill and CP
/// fills. A ring is a circle of 56 segments. The bar's own sprite renderers are
/// hidden. The shape reads the eased scales of the bar's Fill and CpFill children.
/// A ring can also draw a plate and a backing behind its caption.
/// </summary>
public class RingTimer : MonoBehaviour
{
    public enum Shape
    {
        Ring,
        Chip
    }

    private Shape shape;
    private Transform fill, cpFill;
    private SpriteRenderer fillRenderer, cpRenderer, trackRenderer;
    private float fillFull = 1f, cpFull = 1f;
    /// <summary>
    /// -1 means nothing has been shown yet, so the first Approach snaps straight to the target.
    /// </summary>
    private float shownFill = -1f, shownCp = -1f;
    private Vector2 size;
    private Mesh mesh;
    private Transform at;
    private Rect drawnBacking;
    private Color drawnTab;
    private Rect drawnPlate;
    private Color drawnFillColor, drawnCpColor;
    /// <summary>
    /// The -1 values never match a real fill, so the first LateUpdate always builds the mesh.
    /// </summary>
    private float drawnFill = -1f, drawnCp = -1f;

    // The text whose bounds place the backing behind the name (ring only).
    public TMP_Text Caption { get; set; }
    // The tab colour behind the caption. A transparent one draws a rounded
    // backing instead.
    public Color TabColor { get; set; }
    // The plate's rect in the mesh's local space. Empty when there is no plate.
    public Rect Plate { get; set; }
    // The transform that carries the mesh.
    public Transform Mark { get { return at; } }

    // The plate's rect in world space. Empty when there is no plate.
    public Rect PlateWorld
    {
        get
        {
            Rect plate = Plate;
            if (at == null || plate.width <= 0f) return new Rect();

            Corners[0] = at.TransformPoint(new Vector3(plate.xMin, plate.yMin));
            Corners[1] = at.TransformPoint(new Vector3(plate.xMax, plate.yMax));
            return UnityEngine.Rect.MinMaxRect(Mathf.Min(Corners[0].x, Corners[1].x),
                                   Mathf.Min(Corners[0].y, Corners[1].y),
                                   Mathf.Max(Corners[0].x, Corners[1].x),
                                   Mathf.Max(Corners[0].y, Corners[1].y));
        }
    }
    // The ring's OUTER radius in world units, rim ring included (drawn at 1.12 *
    // size.x in BuildRing).
    public float RadiusWorld { get { return at != null ? size.x * 1.12f * Mathf.Abs(at.lossyScale.x) : 0f; } }

    public static RingTimer AttachRing(Transform bar, Transform at, float radius, SpriteRenderer sortLike)
    {
        return Attach(bar, at, Shape.Ring, new Vector2(radius, radius * TabLean), sortLike);
    }

    public static RingTimer AttachChip(Transform bar, Transform at, float width, float height, SpriteRenderer sortLike)
    {
        return Attach(bar, at, Shape.Chip, new Vector2(width, height), sortLike);
    }

    private static RingTimer Attach(Transform bar, Transform at, Shape shape, Vector2 size, SpriteRenderer sortLike)
    {
        RingTimer ring = bar.gameObject.AddComponent<RingTimer>();
        ring.shape = shape;
        ring.size = size;
        ring.fill = bar.Find("Fill");
        ring.cpFill = bar.Find("CpFill");
        ring.fillRenderer = ring.fill != null ? ring.fill.GetComponent<SpriteRenderer>() : null;
        ring.cpRenderer = ring.cpFill != null ? ring.cpFill.GetComponent<SpriteRenderer>() : null;
        ring.trackRenderer = bar.Find("Container")?.GetComponent<SpriteRenderer>();
        // The scale at attach time counts as full, and later scales are read as a share of it. A
        // full scale of 2 and a current scale of 0.5 give 0.25. The floor avoids a divide by zero
        // when the fill starts at zero scale.
        ring.fillFull = ring.fill != null ? Mathf.Max(0.00001f, ring.fill.localScale.x) : 1f;
        ring.cpFull = ring.cpFill != null ? Mathf.Max(0.00001f, ring.cpFill.localScale.x) : 1f;
        ring.mesh = new Mesh { name = shape == Shape.Ring ? "Ring" : "Chip" };
        ring.mesh.MarkDynamic();

        // The mesh is drawn on the given transform. It is sorted just above
        // sortLike and uses its material.
        ring.at = at;
        at.gameObject.AddComponent<MeshFilter>().sharedMesh = ring.mesh;
        MeshRenderer meshRenderer = at.gameObject.AddComponent<MeshRenderer>();
        if (sortLike != null)
        {
            meshRenderer.sharedMaterial = sortLike.sharedMaterial;
            meshRenderer.sortingLayerID = sortLike.sortingLayerID;
            meshRenderer.sortingOrder = sortLike.sortingOrder + 1;
        }

        // Builds the mesh at once, so it has content before its first frame.
        ring.LateUpdate();
        return ring;
    }

    public float ShownFill
    {
        get { return shownFill; }
    }

    private const int Segments = 56;
    private const float Ease = 9f;                   // exponential approach, per second
    private static readonly Color TrackColor = new Color32(18, 18, 26, 235);
    private static readonly Color RimColor = new Color32(8, 8, 12, 255);
    private static readonly Color GrooveColor = new Color(0.24f, 0.24f, 0.3f, 1f);
    private static readonly Color CaptionBacking = new Color32(12, 12, 18, 245);
    private static readonly Color PlateColor = new Color32(22, 22, 32, 235);

    private void LateUpdate()
    {
        // The bar's own renderers stay hidden. The mesh draws in their place.
        Hide(fillRenderer);
        Hide(cpRenderer);
        Hide(trackRenderer);

        float targetFill = fill != null ? Mathf.Clamp01(fill.localScale.x / fillFull) : 0f;
        // The CP fill counts only while its object is active.
        float targetCp = cpFill != null && cpFill.gameObject.activeInHierarchy ? Mathf.Clamp01(cpFill.localScale.x / cpFull) : 0f;
        shownFill = Approach(shownFill, targetFill);
        shownCp = Approach(shownCp, targetCp);

        // The fills take the renderers' colours at full alpha.
        Color fillColor = fillRenderer != null ? fillRenderer.color : Color.white;
        Color cpColor = cpRenderer != null ? cpRenderer.color : Color.white;
        fillColor.a = cpColor.a = 1f;

        // Only a ring has a caption backing and a plate. The mesh is rebuilt only
        // when something it shows has changed.
        Rect backing = shape == Shape.Ring ? CaptionRect() : new Rect();
        Rect plate = shape == Shape.Ring ? PlateRect() : new Rect();
        // The 0.001 tolerance skips rebuilds for changes too small to see. The eased values stop
        // moving once they snap.
        if (Mathf.Abs(shownFill - drawnFill) < 0.001f
            && Mathf.Abs(shownCp - drawnCp) < 0.001f
            && fillColor == drawnFillColor
            && cpColor == drawnCpColor
            && backing == drawnBacking
            && plate == drawnPlate
            && TabColor == drawnTab) return;
        drawnBacking = backing;
        drawnPlate = plate;
        drawnTab = TabColor;
        drawnFill = shownFill;
        drawnCp = shownCp;
        drawnFillColor = fillColor;
        drawnCpColor = cpColor;

        if (shape == Shape.Ring)
            BuildRing(shownFill, fillColor, shownCp, cpColor);
        else
            BuildChip(shownFill, fillColor, shownCp, cpColor);
    }

    // Eases the shown value toward its target. The first value snaps at once, and
    // so does any drop of more than a quarter. The last tiny step also snaps.
    private static float Approach(float shown, float target)
    {
        // Only falls of more than a quarter jump. Rises and small falls ease. A value going from
        // 0.8 to 0.5 snaps, and one going from 0.8 to 0.6 glides.
        if (shown < 0f || target < shown - 0.25f) return target;

        // The step is frame-rate independent. At 60 fps it is 1 - e^(-9/60), about 0.14 of the
        // remaining gap per frame.
        float step = 1f - Mathf.Exp(-Ease * Time.unscaledDeltaTime);
        float next = Mathf.Lerp(shown, target, step);
        return Mathf.Abs(next - target) < 0.002f ? target : next;
    }

    private static void Hide(SpriteRenderer r)
    {
        // Checking `enabled` first avoids writing the flag every frame.
        if (r != null && r.enabled) r.enabled = false;
    }

    // Builds the ring. First comes the plate, a rimmed parallelogram. Then comes the
    // caption backing: a rimmed leaning tab in the tab colour, or a rounded rect when
    // there is no tab colour. Last come the rim, the track, the groove and the fill
    // arcs, each running clockwise from 12 o'clock.
    private void BuildRing(float fillRatio, Color fillColor, float cpRatio, Color cpColor)
    {
        List<Vector3> v = new List<Vector3>();
        List<Color> col = new List<Color>();
        List<int> tri = new List<int>();

        // For a ring, size.y is the band's thickness, 0.3 of the radius (TabLean). The band runs
        // from 0.7 to 1.0 of the radius.
        float outer = size.x, inner = size.y;
        float rim = outer * 0.12f;   // the dark rim's width
        // Pieces are appended in draw order. Later triangles in the same mesh are painted over
        // earlier ones, so the plate sits under everything else.
        if (drawnPlate.width > 0f)
        {
            float outlineLean = drawnPlate.height * PlateLean;
            Leaning(v, col, tri,
                    UnityEngine.Rect.MinMaxRect(drawnPlate.xMin - rim, drawnPlate.yMin - rim,
                                    drawnPlate.xMax + rim, drawnPlate.yMax + rim),
                    outlineLean, RimColor);
            Leaning(v, col, tri, drawnPlate, outlineLean, PlateColor);
        }
        if (drawnBacking.width > 0f)
        {
            if (drawnTab.a > 0f)
            {
                // The tab leans like the plate and is widened by half its lean on
                // each side. It is drawn in the tab colour at full alpha, over a rim.
                float earLean = drawnBacking.height * TabLean;
                // Adding half the lean on each side keeps the caption clear of the slanted ends.
                Rect tagSilhouette = UnityEngine.Rect.MinMaxRect(drawnBacking.xMin - earLean * 0.5f, drawnBacking.yMin,
                                                     drawnBacking.xMax + earLean * 0.5f, drawnBacking.yMax);
                Color tabFace = drawnTab;
                tabFace.a = 1f;
                Leaning(v, col, tri,
                        UnityEngine.Rect.MinMaxRect(tagSilhouette.xMin - rim, tagSilhouette.yMin - rim,
                                        tagSilhouette.xMax + rim, tagSilhouette.yMax + rim),
                        earLean, RimColor);
                Leaning(v, col, tri, tagSilhouette, earLean, tabFace);
            }
            else
            {
                // A dark rounded rect behind the name. Its radius is half its height,
                // capped at 0.35 of the ring's radius.
                float radius = Mathf.Min(drawnBacking.height * 0.5f, outer * 0.35f);
                RoundRect(v, col, tri, drawnBacking, radius, CaptionBacking);
            }
        }

        // The dark rim reaches 12% past the track.
        Arc(v, col, tri, 0f, outer * 1.12f, 1f, RimColor);
        Arc(v, col, tri, 0f, outer, 1f, TrackColor);
        // The groove runs the whole way round the band, and the fills cover it from
        // 12 o'clock.
        Arc(v, col, tri, outer - inner, outer, 1f, GrooveColor);
        if (fillRatio > 0f) Arc(v, col, tri, outer - inner, outer, fillRatio, fillColor);
        // The CP arc is drawn after the fill, so it covers the fill where both reach.
        if (cpRatio > 0f) Arc(v, col, tri, outer - inner, outer, cpRatio, cpColor);
        Apply(v, col, tri);
    }

    // Builds the chip: a rimmed rectangle with a groove band along the bottom. The
    // band fills left to right, the fill first and the CP fill over it.
    private void BuildChip(float fillRatio, Color fillColor, float cpRatio, Color cpColor)
    {
        List<Vector3> v = new List<Vector3>();
        List<Color> col = new List<Color>();
        List<int> tri = new List<int>();

        float w = size.x, h = size.y;
        float halo = h * 0.08f;      // the rim's width
        float notch = h * 0.2f;      // the groove band's height

        Rect(v, col, tri, -w * 0.5f - halo, -h * 0.5f - halo, w * 0.5f + halo, h * 0.5f + halo, RimColor);
        Rect(v, col, tri, -w * 0.5f, -h * 0.5f, w * 0.5f, h * 0.5f, TrackColor);

        // The groove: a dark band along the bottom.
        float left = -w * 0.5f, right = w * 0.5f;
        float bottom = -h * 0.5f, top = bottom + notch;
        Rect(v, col, tri, left, bottom, right, top, GrooveColor);
        if (fillRatio > 0f)
            Rect(v, col, tri, left, bottom, Mathf.Lerp(left, right, fillRatio), top, fillColor);
        // Drawn after the fill, so the CP bar sits on top where they overlap.
        if (cpRatio > 0f)
            Rect(v, col, tri, left, bottom, Mathf.Lerp(left, right, cpRatio), top, cpColor);
        Apply(v, col, tri);
    }

    // The plate, snapped to a grid. Empty when there is no plate.
    private const float Grid = 0.002f;               // the snapping grid
    private const float PlateLean = 0.27f;           // the parallelogram's top lean per unit of height
    private const float TabLean = 0.3f;              // the tab's lean per unit of height
    private Rect PlateRect()
    {
        if (Plate.width <= 0f || Plate.height <= 0f) return new Rect();
        // Snapping to the 0.002 grid stops tiny float jitter from failing the rect equality check
        // in LateUpdate and forcing a rebuild every frame.
        return UnityEngine.Rect.MinMaxRect(Mathf.Round(Plate.xMin / Grid) * Grid, Mathf.Round(Plate.yMin / Grid) * Grid,
                               Mathf.Round(Plate.xMax / Grid) * Grid, Mathf.Round(Plate.yMax / Grid) * Grid);
    }

    // The caption's text bounds in the mesh's local space, grown by a margin and
    // snapped to the grid. Empty when there is no caption to show.
    private Rect CaptionRect()
    {
        if (Caption == null || at == null || !Caption.isActiveAndEnabled ||
            string.IsNullOrWhiteSpace(Caption.text) ||
            Caption.textInfo == null || Caption.textInfo.characterCount == 0 ||
            Caption.color.a < 0.05f) return new Rect();

        Bounds b = Caption.textBounds;
        if (b.size.x <= 0f || b.size.y <= 0f) return new Rect();
        Transform rt = Caption.transform;
        // textBounds are in the caption's local space. They go through world space into the mesh
        // transform's space, and min and max are re-sorted after that.
        Vector2 min = at.InverseTransformPoint(rt.TransformPoint(b.min));
        Vector2 max = at.InverseTransformPoint(rt.TransformPoint(b.max));
        // The margin is wider at the sides than at the top and bottom.
        float growSide = size.x * 0.22f, growVert = size.x * 0.1f;
        Rect raw = UnityEngine.Rect.MinMaxRect(Mathf.Min(min.x, max.x) - growSide, Mathf.Min(min.y, max.y) - growVert,
                                   Mathf.Max(min.x, max.x) + growSide, Mathf.Max(min.y, max.y) + growVert);
        return UnityEngine.Rect.MinMaxRect(Mathf.Round(raw.xMin / Grid) * Grid, Mathf.Round(raw.yMin / Grid) * Grid,
                               Mathf.Round(raw.xMax / Grid) * Grid, Mathf.Round(raw.yMax / Grid) * Grid);
    }

    // A parallelogram as two triangles. The top edge starts `lean` to the right
    // of the bottom-left corner, and the bottom edge ends `lean` short of the
    // bottom-right corner.
    private static void Leaning(List<Vector3> v, List<Color> col, List<int> tri,
                                Rect r, float lean, Color c)
    {
        int q = v.Count;
        v.Add(new Vector3(r.xMin, r.yMin));
        // The vertices run bottom-left, top-left, top-right, bottom-right, so both triangles share
        // one winding.
        v.Add(new Vector3(r.xMin + lean, r.yMax));
        v.Add(new Vector3(r.xMax, r.yMax));
        v.Add(new Vector3(r.xMax - lean, r.yMin));
        for (int k = 0; k < 4; k++) col.Add(c);
        tri.Add(q); tri.Add(q + 1); tri.Add(q + 2);
        tri.Add(q + 2); tri.Add(q + 3); tri.Add(q);
    }

    // A rounded rect as a triangle fan around the center, with 6 segments per
    // corner.
    private static void RoundRect(List<Vector3> v, List<Color> col, List<int> tri, Rect r, float radius, Color c)
    {
        int center = v.Count;
        v.Add(r.center);
        col.Add(c);

        (Vector2 pivot, float start)[] corners =
        {
            (new Vector2(r.xMax - radius, r.yMax - radius), 0f),
            (new Vector2(r.xMin + radius, r.yMax - radius), 90f),
            (new Vector2(r.xMin + radius, r.yMin + radius), 180f),
            (new Vector2(r.xMax - radius, r.yMin + radius), 270f),
        };

        int first = v.Count;
        foreach (var (pivot, start) in corners)
        {
            // Each corner gets 7 points, including both ends, so 28 points in all. A corner's end
            // and the next corner's start sit on different pivots, and the fan triangle between
            // them forms the straight edge.
            for (int s = 0; s <= 6; s++)
            {
                float a = (start + 90f * s / 6f) * Mathf.Deg2Rad;
                v.Add(new Vector3(pivot.x + Mathf.Cos(a) * radius, pivot.y + Mathf.Sin(a) * radius));
                col.Add(c);
            }
        }

        int count = v.Count - first;
        for (int i = 0; i < count; i++)
        {
            tri.Add(center);
            // The modulo joins the last point back to the first, which closes the outline.
            tri.Add(first + (i + 1) % count);
            tri.Add(first + i);
        }
    }

    // Under a linear colour space, vertex colours are converted to linear.
    // Alpha is left alone.
    private void Apply(List<Vector3> v, List<Color> col, List<int> tri)
    {
        // Colours are authored in sRGB, and vertex colours are not converted for you, so without
        // this they would look washed out in linear space. Color.linear also touches alpha, so it
        // is restored.
        if (QualitySettings.activeColorSpace == ColorSpace.Linear)
        {
            for (int i = 0; i < col.Count; i++)
            {
                Color lin = col[i].linear;
                lin.a = col[i].a;
                col[i] = lin;
            }
        }

        // Clearing first drops the old triangles, so new vertex data never meets stale indices
        // that point past its end.
        mesh.Clear();
        mesh.SetVertices(v);
        mesh.SetColors(col);
        mesh.SetTriangles(tri, 0);
        mesh.RecalculateBounds();
    }

    private static void Rect(List<Vector3> v, List<Color> col, List<int> tri,
                             float x0, float y0, float x1, float y1, Color c)
    {
        int q = v.Count;
        v.Add(new Vector3(x0, y0));
        v.Add(new Vector3(x0, y1));
        v.Add(new Vector3(x1, y1));
        v.Add(new Vector3(x1, y0));
        for (int k = 0; k < 4; k++) col.Add(c);
        tri.Add(q); tri.Add(q + 1); tri.Add(q + 2);
        tri.Add(q + 2); tri.Add(q + 3); tri.Add(q);
    }

    private static readonly Vector3[] Corners = new Vector3[4];

    // A band between `inner` and `outer` covering `share` of the circle. It runs
    // clockwise from 12 o'clock.
    private static void Arc(List<Vector3> v, List<Color> col, List<int> tri, float inner, float outer, float share, Color c)
    {
        // A share of 0.5 gives 28 segments. A very small share still gets 2, for example 0.01
        // gives ceil(0.56) = 1, raised to 2.
        int count = Mathf.Max(2, Mathf.CeilToInt(Segments * share));
        int q = v.Count;
        for (int k = 0; k <= count; k++)
        {
            // Starting at π/2 puts the first point at 12 o'clock. Subtracting the angle makes the
            // arc run clockwise.
            float a = (Mathf.PI * 0.5f) - (2f * Mathf.PI * share * k / count);
            Vector3 dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
            v.Add(dir * outer);
            v.Add(dir * inner);
            col.Add(c);
            col.Add(c);
        }
        for (int k = 0; k < count; k++)
        {
            int p = q + k * 2;
            // Vertices alternate outer and inner, so each segment's quad is p, p+1, p+2 and p+3,
            // split into two triangles.
            tri.Add(p); tri.Add(p + 2); tri.Add(p + 1);
            tri.Add(p + 1); tri.Add(p + 2); tri.Add(p + 3);
        }
    }
}
