using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A character's two battle shadows: a cast shadow, which is the sprite itself
/// handed to the shadow shader to be laid onto the floor, and a soft contact
/// shadow where the feet meet the floor.
///
/// Both are placed from the sprite's opaque pixels rather than its bounds, since
/// the box a sprite is packed into need not match what it draws.
/// </summary>
public sealed class Hd2dUnitShadow
{
    /// <summary>
    /// Whether the shader is given the sprite's leg height (<c>_Hd2dShadowLegs</c>); when off it gets zero.
    /// </summary>
    public static bool FoldLegs = true;

    /// <summary>
    /// Scales the cast shadow's coverage; at 0.5, half of its nominal extent.
    /// </summary>
    const float BaseCoverage = 0.5f;

    // Past this share of the opaque height, the narrow run below the first broad
    // row is not read as legs.
    const float MaxLegShare = 0.35f;

    /// <summary>
    /// Where the feet meet the floor, carried from where the actor stands now to its home position on the stage.
    /// </summary>
    public Vector3 HomeGround { get; private set; }

    /// <summary>
    /// Whether the last <see cref="Sync"/> set <see cref="HomeGround"/>.
    /// </summary>
    public bool HasGround { get; private set; }

    /// <summary>The cast shadow actually drawing this frame; false while its squash is zero, so a figure drawn without it isn't said to be.</summary>
    public bool Visible => cast != null && cast.enabled;

    public SpriteRenderer Cast => cast;

    public SpriteRenderer Contact => contact;

    public readonly BattleActor Actor;
    readonly GameObject castGo;
    readonly GameObject contactGo;
    readonly SpriteRenderer cast;
    readonly SpriteRenderer contact;
    readonly Material castMaterial;

    /// <summary>
    /// One Texture2D.GetPixels per distinct sprite.
    /// </summary>
    static readonly Dictionary<Sprite, Vector4> Measures = new Dictionary<Sprite, Vector4>();

    /// <summary>
    /// Where a sprite's opaque pixels run, in its local units, read from the pixels themselves; the bounds are the fallback for an unreadable texture.
    /// x=lowest opaque row, y=horizontal centre, z=width, w=height of the narrow run below the first broad row (0 where it is too tall to be legs).
    /// </summary>
    static Vector4 Measure(Sprite sprite)
    {
        if (Measures.TryGetValue(sprite, out var known)) return known;

        var bounds = sprite.bounds;
        var measured = new Vector4(bounds.min.y, bounds.center.x, bounds.size.x, 0);
        var tex = sprite.texture;
        if (tex != null && tex.isReadable)
        {
            var rect = sprite.textureRect;
            int w = (int)rect.width, h = (int)rect.height;
            var px = tex.GetPixels((int)rect.x, (int)rect.y, w, h);
            int top = -1, bottom = -1, left = w, right = -1, broadest = 0;
            var rows = new int[h];
            for (int y = 0; y < h; y++)
            {
                int run = 0;
                for (int x = 0; x < w; x++)
                {
                    // Alpha at or below 0.1 counts as empty and breaks the current run, so rows[y]
                    // ends as the longest unbroken opaque span in that row, not its total count.
                    if (px[y * w + x].a <= 0.1f) { run = 0; continue; }
                    if (top < 0) top = y;
                    bottom = y;
                    // Rows are read bottom up (GetPixels starts at the lowest row), so top is in
                    // fact the lowest opaque row, which is where the feet are.
                    rows[y] = Mathf.Max(rows[y], ++run);
                    left = Mathf.Min(left, x);
                    right = Mathf.Max(right, x);
                }
                broadest = Mathf.Max(broadest, rows[y]);
            }

            // A fully transparent sprite keeps the bounds-based fallback.
            if (top >= 0)
            {
                // The legs end at the first row whose longest run is at least half
                // the widest one.
                int solid = top;
                while (solid < bottom && rows[solid] < broadest * 0.5f) solid++;
                // Example: broadest 40, rows from the feet run 6, 8, 25, so solid stops at the
                // third row and the legs are two rows tall.
                int leg = solid - top;
                // For a 100-row figure, a run taller than 35 rows is dropped to 0 rather than
                // treated as legs.
                if (leg > (bottom - top + 1) * MaxLegShare) leg = 0;

                float ppu = sprite.pixelsPerUnit;
                var offset = sprite.textureRectOffset;   // pivot's distance into the rect, so this stays sheet-native
                // The pivot is measured from the full sprite, but the pixels come from the packed
                // rect, so the trim offset is subtracted to bring both into the same frame.
                float px0 = sprite.pivot.x - offset.x, py0 = sprite.pivot.y - offset.y;
                measured = new Vector4(
                    (top - py0) / ppu,
                    ((left + right + 1) * 0.5f - px0) / ppu,
                    (right - left + 1) / ppu,
                    leg / ppu);
            }
        }
        // Clearing everything is the simple eviction; sprites then get measured again on their
        // next use.
        if (Measures.Count > 512) Measures.Clear();   // keeps the cache bounded
        Measures[sprite] = measured;
        return measured;
    }

    static Sprite contactSprite;

    /// <summary>
    /// The contact shadow's blob: solid toward the middle, gone by its edge.
    /// One asset however many figures and scenes use it.
    /// </summary>
    static Sprite ContactSprite()
    {
        if (contactSprite != null) return contactSprite;

        const int s = 64;
        var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { name = "HD-2D Contact Shadow" };
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        var px = new Color32[s * s];
        for (int y = 0; y < s; y++)
        for (int x = 0; x < s; x++)
        {
            // Pixel centres are mapped to -1..1, so r is 0 at the middle and reaches 1 at the edge
            // of the inscribed circle.
            float dx = (x + 0.5f) / s * 2 - 1, dy = (y + 0.5f) / s * 2 - 1;
            float r = dx * dx + dy * dy;
            // The 1.6 power softens the falloff; everything past r=1, including the corners, is
            // fully transparent.
            float a = Mathf.Pow(Mathf.Clamp01(1 - r), 1.6f);
            px[y * s + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255));
        }
        tex.SetPixels32(px);
        // A true second argument frees the CPU copy, which is never read again once the texture is
        // uploaded.
        tex.Apply(false, true);
        contactSprite = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), s);
        contactSprite.name = "HD-2D Contact Shadow";
        return contactSprite;
    }

    public Hd2dUnitShadow(BattleActor actor, Transform parent, Shader shadowShader, Material contactMaterial)
    {
        Actor = actor;

        castGo = new GameObject("Cast Shadow");
        castGo.transform.SetParent(parent, false);
        cast = castGo.AddComponent<SpriteRenderer>();
        // Each figure gets its own material because the ground, squash and leg values it carries
        // are per figure.
        castMaterial = new Material(shadowShader) { name = "HD-2D Cast Shadow" };
        cast.sharedMaterial = castMaterial;

        // The soft blob under the feet.
        contactGo = new GameObject("Contact Shadow");
        contactGo.transform.SetParent(parent, false);
        contact = contactGo.AddComponent<SpriteRenderer>();
        contact.sharedMaterial = contactMaterial;
        contact.sprite = ContactSprite();
    }

    /// <summary>
    /// Take the shadows, and the cast shadow's own material, away with their figure.
    /// </summary>
    public void Destroy()
    {
        if (castGo != null) Object.Destroy(castGo);
        if (contactGo != null) Object.Destroy(contactGo);
        // The material was made with new, not loaded, so it has to be destroyed here or it
        // outlives the figure.
        if (castMaterial != null) Object.Destroy(castMaterial);
    }

    /// <param name="squash">0 draws no cast shadow.</param>
    public void Sync(SpriteBattleStage stage, float strength, float shear, float squash, int contactOrder, int castOrder)
    {
        var actorRend = Actor != null ? Actor.spriteRenderer : null;
        var subject = Actor != null ? Actor.SpriteTransform : null;
        // Any missing or hidden piece hides both shadows and clears HasGround, so a stale
        // HomeGround isn't used.
        if (actorRend == null || subject == null || !Actor.isActiveAndEnabled || !actorRend.enabled || !actorRend.gameObject.activeInHierarchy || actorRend.sprite == null)
        {
            cast.enabled = false;
            contact.enabled = false;
            HasGround = false;
            return;
        }

        float alpha = actorRend.color.a * Mathf.Clamp01(Actor.TintAlpha);
        var material = actorRend.sharedMaterial;
        // Materials with a noise texture and _Cutoff dissolve through that cutoff, and the shadow
        // fades along with them.
        if (material != null && material.HasProperty("_NoiseTex") && material.HasProperty("_Cutoff"))
            alpha *= Mathf.Clamp01(material.GetFloat("_Cutoff"));

        // The idle pose is measured so that the feet and width stay put while attack frames change
        // shape.
        var sprite = Actor.GetIdleSprite() ?? actorRend.sprite;
        var measured = Measure(sprite);

        // The body's rest position: the sprite's place without the actor's own sprite offset.
        var parent = subject.parent;
        var pos = subject.localPosition - (Vector3)Actor.GetSpriteLocalOffset();
        Vector3 center = parent != null ? parent.TransformPoint(pos) : subject.position;
        float feetY = center.y + subject.TransformVector(new Vector3(0, measured.x, 0)).y;

        float width = Mathf.Abs(subject.TransformVector(new Vector3(measured.z, 0, 0)).x);
        // Airborne is subtracted so the shadow stays on the floor while the figure jumps.
        float groundY = feetY - Actor.Airborne;

        // Mirrored with the renderer, which is where the flip lives.
        float lateral = actorRend.flipX ? -measured.y : measured.y;
        Vector3 foot = subject.TransformPoint(new Vector3(lateral, measured.x, 0));
        foot.y = groundY;

        // How far the sprite is raised above its rest position, plus the jump height.
        float lift = Mathf.Max(0, subject.position.y - center.y) + Mathf.Max(0, Actor.Airborne);

        // The stand-to-foot offset is carried over to the home position, which gives where the
        // feet will meet the floor once the actor is back home.
        HomeGround = stage.GetHomePosition(Actor.unit) + (new Vector3(foot.x, feetY, foot.z) - Actor.transform.position);
        HasGround = true;

        var worldParent = castGo.transform.parent;
        var ws = worldParent != null ? worldParent.lossyScale : Vector3.one;

        // The small threshold also hides the cast shadow when the squash is only rounding noise.
        cast.enabled = squash > 0.001f;
        cast.sprite = actorRend.sprite;
        cast.flipX = actorRend.flipX;
        cast.flipY = actorRend.flipY;
        cast.sortingLayerID = actorRend.sortingLayerID;
        cast.sortingOrder = castOrder;

        castGo.transform.SetPositionAndRotation(subject.position, subject.rotation);
        // Dividing by the parent's world scale makes the shadow's world scale match the subject's;
        // a parent axis near 0 counts as 1.
        castGo.transform.localScale = Divide(subject.lossyScale, ws);

        // The sprite's height in world units, floored so a degenerate scale still gives the shader something.
        float along = Mathf.Max(0.05f, Mathf.Abs(subject.TransformVector(new Vector3(0, sprite.bounds.size.y, 0)).y));
        castMaterial.SetVector("_Hd2dShadowGround", new Vector4(groundY, shear, squash, along));
        castMaterial.SetFloat("_Hd2dShadowLegs", FoldLegs ? Mathf.Abs(subject.TransformVector(new Vector3(0, measured.w, 0)).y) : 0);

        // Fades as the figure rises off the floor.
        float fade = Mathf.Clamp01(1 - lift / 0.8f);
        cast.color = new Color(0, 0, 0, DisplayAlpha(strength * alpha * fade));

        contact.enabled = true;
        contact.sortingLayerID = actorRend.sortingLayerID;
        contact.sortingOrder = contactOrder;
        contactGo.transform.position = new Vector3(foot.x, groundY, foot.z);
        float wide = Mathf.Max(0.02f, width * 0.85f);
        // A flat ellipse 85% of the opaque width and 24% of that as tall, never under 0.02 units
        // wide.
        contactGo.transform.localScale = Divide(new Vector3(wide, wide * 0.24f, 1), ws);

        // Drops faster than the cast shadow and never reaches zero: a lift of 0.5 gives 0.25.
        float contactFade = 1 / (1 + lift * 6);
        contact.color = new Color(0, 0, 0, DisplayAlpha(strength * 0.95f * alpha * contactFade));
    }

    /// <summary>
    /// On a linear colour space the darkening is remapped with a 2.2 power so a
    /// translucent black darkens about as much as it would in gamma space.
    /// Identity otherwise.
    /// </summary>
    static float DisplayAlpha(float darkening)
    {
        darkening = Mathf.Clamp01(darkening);
        return QualitySettings.activeColorSpace == ColorSpace.Linear
            ? 1 - Mathf.Pow(1 - darkening, 2.2f)
            : darkening;
    }

    static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(a.x / NonZero(b.x), a.y / NonZero(b.y), a.z / NonZero(b.z));

    /// <summary>
    /// Near-zero divisors count as 1, so a collapsed scale never produces infinities.
    /// </summary>
    static float NonZero(float v) => Mathf.Abs(v) < 0.00001f ? 1 : v;
}
