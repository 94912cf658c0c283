/*
 * Draws a UI plate as a triangle mesh: a rounded rectangle when corner is positive, otherwise a
 * right-pointing arrow when arrow is positive, otherwise a parallelogram leaning right.
 * OnPopulateMesh builds the outline once at full size and again inset by the border, then stacks
 * layers in draw order: offset shadow, border ring between the two outlines, body fill, then
 * stripe and band cut from the inner outline by a half-plane. Each setter marks vertices dirty
 * only on a real change, so the mesh is rebuilt only then. Overshoot and AddBehind reuse the same
 * shape for queries and setup.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public class SlantedPlate : MaskableGraphic
{
    /// <summary>
    /// Each quarter arc gets 8 segments, so 9 points per corner and 36 per rounded outline.
    /// </summary>
    const int CornerSegments = 8;

    // Sizes are fractions of the rect height, or pixels when units is set.
    [SerializeField] float slant = 0.3f;
    public float Slant
    {
        get { return slant; }
        set { if (slant != value) { slant = value; SetVerticesDirty(); } }
    }

    [SerializeField] bool units;
    public bool Units
    {
        get { return units; }
        set { if (units != value) { units = value; SetVerticesDirty(); } }
    }

    [SerializeField] float corner;
    public float Corner
    {
        get { return corner; }
        set { if (corner != value) { corner = value; SetVerticesDirty(); } }
    }

    [SerializeField] float arrow;
    public float Arrow
    {
        get { return arrow; }
        set { if (arrow != value) { arrow = value; SetVerticesDirty(); } }
    }

    [SerializeField] float border;
    public float Border
    {
        get { return border; }
        set { if (border != value) { border = value; SetVerticesDirty(); } }
    }

    [SerializeField] Color borderColor = Color.white;
    public Color BorderColor
    {
        get { return borderColor; }
        set { if (borderColor != value) { borderColor = value; SetVerticesDirty(); } }
    }

    [SerializeField] float stripe;
    public float Stripe
    {
        get { return stripe; }
        set { if (stripe != value) { stripe = value; SetVerticesDirty(); } }
    }

    [SerializeField] Color stripeColor = Color.white;
    public Color StripeColor
    {
        get { return stripeColor; }
        set { if (stripeColor != value) { stripeColor = value; SetVerticesDirty(); } }
    }

    [SerializeField] float band;
    public float Band
    {
        get { return band; }
        set { if (band != value) { band = value; SetVerticesDirty(); } }
    }

    [SerializeField] Color bandColor = Color.black;
    public Color BandColor
    {
        get { return bandColor; }
        set { if (bandColor != value) { bandColor = value; SetVerticesDirty(); } }
    }

    /// <summary>
    /// Offset in the same units as the other sizes, so it is multiplied by Scale too.
    /// </summary>
    [SerializeField] Vector2 shadow;
    public Vector2 Shadow
    {
        get { return shadow; }
        set { if (shadow != value) { shadow = value; SetVerticesDirty(); } }
    }

    [SerializeField] Color shadowColor = new Color(0, 0, 0, 0.7f);
    public Color ShadowColor
    {
        get { return shadowColor; }
        set { if (shadowColor != value) { shadowColor = value; SetVerticesDirty(); } }
    }

    // Multiplier for sizes: the rect height, or 1 when sizes are in pixels.
    float Scale(Rect r) => units ? 1f : r.height;

    /// <summary>
    /// A rounded plate never leans. Otherwise the lean is capped at half the width: height 40 with
    /// slant 0.3 gives 12, but a width of 20 caps it at 10.
    /// </summary>
    float LeanFor(Rect r)
    {
        if (corner > 0f) return 0f;
        return Mathf.Min(slant * Scale(r), r.width * 0.5f);
    }

    /// <summary>
    /// Capped at half the shorter side, so corner 0.5 on a 100×40 rect gives a radius of 20, a full
    /// half-round end.
    /// </summary>
    float RadiusFor(Rect r) => Mathf.Min(corner * Scale(r), Mathf.Min(r.width, r.height) * 0.5f);

    /// <summary>
    /// Measured on the unadjusted rect, while the mesh uses the pixel-adjusted rect.
    /// </summary>
    public float Lean => LeanFor(rectTransform.rect);

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        var r = GetPixelAdjustedRect();
        // An empty or inverted rect leaves the mesh empty.
        if (r.height <= 0f || r.width <= 0f) return;
        float scale = Scale(r);

        var main = Outline(r, 0f);

        // Drawn first so every later layer covers it. Shadow (0.1, -0.1) at height 40 shifts it 4
        // px right and 4 px down.
        if (shadow != Vector2.zero && shadowColor.a > 0f)
        {
            var offset = shadow * scale;
            var s = new List<Vector2>(main.Count);
            foreach (var p in main) s.Add(p + offset);
            Fan(vh, s, shadowColor);
        }

        // Clamped below half the height so the inner outline can never invert.
        float b = Mathf.Min(Mathf.Max(0f, border * scale), r.height * 0.45f);
        // Both outlines come from the same branch of Outline, so their point counts match, which
        // Ring needs. Without a border the body fill covers the full outline.
        var inner = b > 0f ? Outline(r, b) : main;
        if (b > 0f && borderColor.a > 0f)
            Ring(vh, main, inner, borderColor);

        if (color.a > 0f)
            Fan(vh, inner, color);

        // The stripe fills the inner shape from the left up to a line parallel
        // to the slant, stripe being the fraction of the width it covers.
        if (stripe > 0f && stripeColor.a > 0f)
        {
            // w is the horizontal lean per unit of height. The kept half-plane is x - w·y <= c,
            // whose edge lies k px right of the inner left side at the bottom and runs parallel to
            // the sides. Width 200 and stripe 0.25 put it 50 px in. A rounded plate has w = 0,
            // giving a vertical line.
            float w = LeanFor(r) / r.height;
            float k = stripe * r.width;
            float c = r.xMin + b + k - w * r.yMin;
            Fan(vh, Clip(inner, new Vector2(1f, -w), c), stripeColor);
        }

        // The band fills the inner shape from the bottom up to the band
        // fraction of its height. Drawn last so it shows on top.
        if (band > 0f && bandColor.a > 0f)
        {
            // Keeps y <= lo + band·(hi - lo). With lo 0, hi 40 and band 0.5, everything up to y =
            // 20 is filled.
            float lo = r.yMin + b;
            float hi = r.yMax - b;
            Fan(vh, Clip(inner, new Vector2(0f, 1f), lo + band * (hi - lo)), bandColor);
        }
    }

    /// <summary>
    /// Points run counter-clockwise in y-up space, which Overshoot relies on for outward normals.
    /// Left and Right read lean and slope, so they are called only after the parallelogram branch
    /// sets them.
    /// </summary>
    List<Vector2> Outline(Rect r, float inset)
    {
        float lean, slope;
        var pts = new List<Vector2>();
        float Left(float y) => r.xMin + slope * (y - r.yMin) + inset;
        float Right(float y) => r.xMax - lean + slope * (y - r.yMin) - inset;

        // Rounded rectangle.
        if (corner > 0f)
        {
            float xMin = r.xMin + inset, xMax = r.xMax - inset;
            float yMin = r.yMin + inset, yMax = r.yMax - inset;
            // The radius shrinks by the inset so inner and outer arcs share centres. It is clamped
            // again to the inset rect's shorter half-side.
            float rad = Mathf.Max(0f, RadiusFor(r) - inset);
            void Arc(float cx, float cy, float from)
            {
                for (int i = 0; i <= CornerSegments; i++)
                {
                    float a = (from + 90f * i / CornerSegments) * Mathf.Deg2Rad;
                    pts.Add(new Vector2(cx + Mathf.Cos(a) * rad, cy + Mathf.Sin(a) * rad));
                }
            }
            rad = Mathf.Min(rad, Mathf.Max(0f, Mathf.Min(xMax - xMin, yMax - yMin) * 0.5f));
            Arc(xMin + rad, yMin + rad, 180f);
            Arc(xMax - rad, yMin + rad, 270f);
            Arc(xMax - rad, yMax - rad, 0f);
            Arc(xMin + rad, yMax - rad, 90f);
            return pts;
        }

        // Square on the left, pointed on the right.
        if (arrow > 0f)
        {
            // xBreak is where the flat top and bottom edges end and the point begins, d px from
            // the right. The tip sits at mid-height.
            float d = Mathf.Min(arrow * Scale(r), r.width * 0.5f);
            float xMinI = r.xMin + inset;
            float yMin = r.yMin + inset;
            float yMax = r.yMax - inset;
            float xMaxI = r.xMax - inset * 1.4f;
            float xBreak = r.xMax - d - inset * 0.4f;
            pts.Add(new Vector2(xMinI, yMin));
            pts.Add(new Vector2(xBreak, yMin));
            pts.Add(new Vector2(xMaxI, (yMin + yMax) * 0.5f));
            pts.Add(new Vector2(xBreak, yMax));
            pts.Add(new Vector2(xMinI, yMax));
            return pts;
        }

        // Parallelogram: both sides lean to the right going up.
        lean = LeanFor(r);
        // Each side shifts lean px across the full height. For x 0..100, y 0..40 and lean 12 the
        // points are (0,0), (88,0), (100,40), (12,40). The inset moves the slanted sides
        // horizontally, so their perpendicular border is slightly thinner.
        slope = lean / r.height;
        float yMin0 = r.yMin + inset;
        float yMax0 = r.yMax - inset;
        pts.Add(new Vector2(Left(yMin0), yMin0));
        pts.Add(new Vector2(Right(yMin0), yMin0));
        pts.Add(new Vector2(Right(yMax0), yMax0));
        pts.Add(new Vector2(Left(yMax0), yMax0));
        return pts;
    }

    // How far a local-space point lies outside the outline, in plate pixels;
    // zero when it is inside.
    public float Overshoot(Vector2 local)
    {
        // Takes the largest signed distance from the point to any edge line. Inside a convex
        // outline every distance is at most 0, so the result is 0. Beyond a corner the result is
        // the larger edge distance, not the distance to the corner point.
        var pts = Outline();
        if (pts.Count < 3) return 0f;
        float over = 0f;
        for (int i = 0; i < pts.Count; i++)
        {
            var a = pts[i];
            var e = pts[(i + 1) % pts.Count] - a;
            // Skips repeated points, such as the arc points of a zero radius.
            if (e.sqrMagnitude < 1e-8f) continue;
            var n = new Vector2(e.y, -e.x).normalized;
            over = Mathf.Max(over, Vector2.Dot(local - a, n));
        }
        return over;
    }

    public List<Vector2> Outline() => Outline(rectTransform.rect, 0f);

    /// <summary>
    /// Clips a polygon by a single half-plane, keeping the side where dot(p, n) &lt;= c. A convex
    /// input stays convex. The output can drop below 3 points, and Fan then skips it.
    /// </summary>
    static List<Vector2> Clip(List<Vector2> poly, Vector2 n, float c)
    {
        var outPts = new List<Vector2>();
        for (int i = 0; i < poly.Count; i++)
        {
            Vector2 a = poly[i], b = poly[(i + 1) % poly.Count];
            float da = Vector2.Dot(a, n) - c, db = Vector2.Dot(b, n) - c;
            if (da <= 0) outPts.Add(a);
            // Adds the crossing point when the edge strictly crosses the plane.
            if ((da < 0 && db > 0) || (da > 0 && db < 0)) outPts.Add(Vector2.Lerp(a, b, da / (da - db)));
        }
        return outPts;
    }

    /// <summary>
    /// Fans out from the first vertex. This is valid because every polygon drawn here is convex.
    /// </summary>
    static void Fan(VertexHelper vh, List<Vector2> poly, Color32 c)
    {
        if (poly.Count < 3) return;
        int start = vh.currentVertCount;
        foreach (var p in poly) vh.AddVert(new Vector3(p.x, p.y), c, Vector2.zero);
        for (int i = 1; i < poly.Count - 1; i++)
            vh.AddTriangle(start, start + i, start + i + 1);
    }

    /// <summary>
    /// Interleaves the vertices, outer at start+2i and inner at start+2i+1. Two triangles span each
    /// edge, and the modulo closes the ring. Mismatched counts draw nothing.
    /// </summary>
    static void Ring(VertexHelper vh, List<Vector2> outer, List<Vector2> inner, Color32 c)
    {
        if (outer.Count != inner.Count || outer.Count < 3) return;
        int start = vh.currentVertCount;
        for (int i = 0; i < outer.Count; i++)
        {
            vh.AddVert(new Vector3(outer[i].x, outer[i].y), c, Vector2.zero);
            vh.AddVert(new Vector3(inner[i].x, inner[i].y), c, Vector2.zero);
        }
        int n = outer.Count;
        for (int i = 0; i < n; i++)
        {
            int o0 = start + i * 2, i0 = o0 + 1;
            int nxt = (i + 1) % n;
            int o1 = start + nxt * 2, i1 = o1 + 1;
            vh.AddTriangle(o0, o1, i1);
            vh.AddTriangle(i1, i0, o0);
        }
    }

    // Places a plate behind its siblings, stretched over the parent, and lets
    // a layout group ignore it.
    public static SlantedPlate AddBehind(Transform parent, string name = "Plate")
    {
        var go = new GameObject(name,
            typeof(RectTransform), typeof(CanvasRenderer), typeof(LayoutElement))
        {
            layer = parent.gameObject.layer,
        };
        go.GetComponent<LayoutElement>().ignoreLayout = true;
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        // Canvas UI draws in hierarchy order, so the first sibling renders behind the rest.
        rt.SetAsFirstSibling();
        // Full anchors with zero offsets stretch the plate over the parent's whole rect.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        var plate = go.AddComponent<SlantedPlate>();
        // Keeps the plate from catching pointer hits meant for the controls drawn over it.
        plate.raycastTarget = false;
        return plate;
    }
}
