/*
 * Draws a fallen monster's remains with one bones sprite, loaded once from streaming assets and
 * tinted for rest, candidate and hover states. Update rechecks the shared selectability and
 * corpse-action rules every frame and toggles the renderer and colliders to match. Setup must be
 * called first, to bind the fallen unit, cache its components and create the finger and overhead
 * anchors. The animation, movement and tint members inherited from BattleUnitViewBase do nothing
 * here, and the current animation always reads "dead".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// A fallen monster's remains as the battle view draws them: a bones sprite
/// standing in for the body. The remains are only shown while the party can
/// select them or has a learned, active action that targets corpses, and
/// only pickable while remains are selectable.
/// </summary>
public class BattleRemainsView : BattleUnitViewBase
{
    public static string SpritePath => Path.Combine(Application.streamingAssetsPath, "Sprites", "Battle", "remains.png");

    // Loaded once, shared by every monster's remains.
    private static Sprite sharedSprite;
    /// <summary>
    /// Set on first access, so a missing or unreadable file is tried only once and null is returned
    /// after that.
    /// </summary>
    private static bool spriteLoadTried;

    public const float PixelsPerUnit = 128f;
    public static Sprite BonesSprite
    {
        get
        {
            if (spriteLoadTried)
            {
                return sharedSprite;
            }

            spriteLoadTried = true;
            try
            {
                string path = SpritePath;
                if (!File.Exists(path))
                {
                    Debug.LogWarning($"[BattleRemainsView] No bones art at {path}");
                    return null;
                }

                // A 2×2 placeholder. LoadImage resizes it to the PNG's real dimensions.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
                {
                    return null;
                }

                // Clamp + point filter for crisp pixel art.
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Point;
                texture.anisoLevel = 0;
                texture.name = "remains";

                // The pivot at bottom-center puts the sprite above the transform's position.
                Vector2 pivot = new Vector2(0.5f, 0f);
                float ppu = PixelsPerUnit;
                if (EnemyArtStyle.Enabled)
                {
                    // Restyle with the enemy art style.
                    Texture2D original = texture;
                    texture = EnemyArtStyle.Restyle(original, pivot, out pivot);
                    texture.name = "remains";
                    UnityEngine.Object.Destroy(original);
                    // 128 becomes 192, so each texture pixel covers two-thirds as much world
                    // space.
                    ppu *= 1.5f;
                }

                sharedSprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    pivot,
                    ppu,
                    0,
                    SpriteMeshType.FullRect);
                sharedSprite.name = "remains";
            }
            catch (Exception e)
            {
                // On an exception the warning is logged. sharedSprite keeps whatever value it had.
                Debug.LogWarning($"[BattleRemainsView] Couldn't load the bones art: {e.Message}");
            }

            return sharedSprite;
        }
    }

    private Renderer bodyRenderer;
    private Collider2D collider2d;
    private Collider collider3d;
    private Transform fingerAnchor;
    private Transform overheadAnchor;
    private bool hovered;
    private bool candidate;
    /// <summary>
    /// A per-frame cache shared by every remains object. The value -1 forces the first call to
    /// compute.
    /// </summary>
    private static int visibleFrame = -1;
    private static bool visibleCached;
    private static readonly Color RestColor = new Color(0.78f, 0.76f, 0.72f, 1f);
    private static readonly Color CandidateColor = Color.white;
    private static readonly Color HoverColor = new Color(1f, 0.86f, 0.55f, 1f);

    public void Setup(BattleUnit fallen, float height)
    {
        Bind(fallen);
        bodyRenderer = GetComponent<Renderer>();
        collider2d = GetComponent<Collider2D>();
        collider3d = GetComponent<Collider>();
        // With height 0.3, the finger anchor sits at 0.32 and the overhead anchor at 0.36 above
        // the transform.
        fingerAnchor = NewAnchor("Finger", height + 0.02f);
        overheadAnchor = NewAnchor("Overhead", height + 0.06f);
        // Applies the tint, pickability and visibility right away instead of waiting for the first
        // Update.
        ApplyColor();
        UpdatePickable();
        UpdateVisible();
    }

    private Transform NewAnchor(string anchorName, float height)
    {
        Transform anchor = new GameObject(anchorName).transform;
        anchor.SetParent(transform, false);
        anchor.localPosition = new Vector3(0f, height, 0f);
        return anchor;
    }

    private void Update()
    {
        UpdatePickable();
        UpdateVisible();
    }

    private void UpdateVisible()
    {
        bool show = PartyCanUseRemains();
        if (bodyRenderer != null && bodyRenderer.enabled != show)
        {
            bodyRenderer.enabled = show;
        }
    }

    /// <summary>
    /// Remains are visible only when the party can select them or has a live
    /// corpse action able to target a dead monster. Cached once per frame.
    /// </summary>
    public static bool PartyCanUseRemains()
    {
        // Many remains objects may ask in the same frame, and only the first asker computes the
        // answer.
        if (visibleFrame == Time.frameCount)
        {
            return visibleCached;
        }

        visibleFrame = Time.frameCount;
        // The roster is scanned for a corpse action only when remains are not already selectable.
        visibleCached = BattleUnitHover.IsRemainsSelectable() || PartyHasCorpseAction();
        return visibleCached;
    }

    private static bool PartyHasCorpseAction()
    {
        IReadOnlyList<BattleUnit> roster = BattleController.Instance?.Roster;
        if (roster == null)
        {
            return false;
        }

        foreach (BattleUnit unit in roster)
        {
            if (unit == null || unit.IsEnemy)
            {
                continue;
            }

            // Needs an active, learned action that targets corpses on a non-enemy unit. The first
            // match ends the search.
            foreach (ActionInstance action in unit.ActiveActions.Values)
            {
                if (action?.member != null
                    && action.member.isActive
                    && action.member.learned
                    && action.Targeting == TargetingRule.Corpse)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The colliders are enabled only while remains are selectable.
    /// </summary>
    private void UpdatePickable()
    {
        bool pickable = BattleUnitHover.IsRemainsSelectable();
        // Compares before writing, so the colliders are toggled only when the state changes.
        if (collider2d != null && collider2d.enabled != pickable)
        {
            collider2d.enabled = pickable;
        }

        if (collider3d != null && collider3d.enabled != pickable)
        {
            collider3d.enabled = pickable;
        }
    }

    public (int Col, int Block) Slot { get; set; }
    public Vector3 SlotCenter { get; set; }

    private void ApplyColor()
    {
        // Hover takes priority over candidate, which takes priority over rest.
        Color tint = hovered ? HoverColor : candidate ? CandidateColor : RestColor;
        // Sprites tint through their own color; other renderers through the material.
        if (bodyRenderer is SpriteRenderer spriteRenderer)
        {
            spriteRenderer.color = tint;
        }
        else if (bodyRenderer != null && bodyRenderer.material != null)
        {
            // Renderer.material makes a copy of the material for this renderer.
            bodyRenderer.material.color = tint;
        }
    }

    // ---- BattleUnitViewBase — a remains has no motion or life of its own ----

    public override Transform GetAnchor(BattleAnchor anchor)
    {
        switch (anchor)
        {
            case BattleAnchor.Finger:
            case BattleAnchor.TurnPointer:
                // Falls back to the object's own transform if Setup has not created the anchors.
                return fingerAnchor != null ? fingerAnchor : transform;
            case BattleAnchor.CombatText:
            case BattleAnchor.Overhead:
                return overheadAnchor != null ? overheadAnchor : transform;
            case BattleAnchor.IntentEnd:
                // IntentEnd has no point on remains, so null is returned.
                return null;
            default:
                return transform;
        }
    }

    public override void SetHoverTint(bool on)
    {
        hovered = on;
        ApplyColor();
    }

    public override void SetTargetHighlight(bool on)
    {
        candidate = on;
        ApplyColor();
    }

    /// <summary>
    /// Remains do not animate, so every animation call does nothing or finishes at once.
    /// </summary>
    public override void PlayAnimation(string clip, float speed = 1f) { }

    public override IEnumerator PlayAnimationForDurationBlocking(string clip, float duration, float speed = 1f)
    {
        yield break;
    }

    public override void PlayAnimationWithDuration(string clip, float duration, float speed = 1f, string revertTo = "")
    {
    }

    public override IEnumerator WaitForAnimationEnd(string clip)
    {
        yield break;
    }

    /// <summary>
    /// Always reports "dead", whatever animation was requested.
    /// </summary>
    public override string CurrentAnimation => "dead";

    public override void PlayIdlePose() { }

    public override bool TryGetDrawnBounds(out Bounds bounds)
    {
        // Bounds come from the body renderer alone.
        return DrawnBoundsOf(bodyRenderer, out bounds);
    }

    public override IEnumerator FlashColor(Color color, float duration, float strength)
    {
        yield break;
    }

    /// <summary>
    /// Tint overrides are ignored. The color comes only from the hover and candidate states through
    /// ApplyColor.
    /// </summary>
    public override void SetTint(Color tint) { }

    public override void ClearTint() { }

    public override void PushTint(Color tint) { }

    public override void PopTint() { }

    /// <summary>
    /// Remains never move, so every movement coroutine ends immediately.
    /// </summary>
    public override IEnumerator MoveByOffset(Vector2 offset, float duration)
    {
        yield break;
    }

    public override IEnumerator MoveToPosition(Vector3 position, float duration)
    {
        yield break;
    }

    public override IEnumerator MoveArcToPosition(Vector3 position, float height, float duration)
    {
        yield break;
    }

    public override IEnumerator MoveHome(float duration)
    {
        yield break;
    }
}
