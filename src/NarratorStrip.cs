/*
 * Shows one narrated line at a time on its own canvas: a dark gradient band and italic text fade
 * in, hold, and fade out. Show builds a persistent singleton on demand and stores the line in a
 * single pending slot. Update drives the Idle, In, Hold, Out cycle on unscaled time, and freezes
 * the clock and hides the group while Covered reports anything up. It drops lines that waited over
 * twenty seconds, lays out and sizes the text when a line starts, and lays it out again if an Auto
 * line's spot changes.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Narration that fades in over the scene and fades out, holding the center
/// a few seconds — so a line of story isn't one flash between two dialogue
/// boxes. It draws over the field and the battle, and steps back while a
/// dialogue box, menu or overlay is covering the screen. One line at a time.
/// </summary>
public sealed class NarratorStrip : MonoBehaviour
{
    /// <summary>
    /// Used for Top, Bottom and StageRight; Layout swaps in SummarySortingOrder for Summary and a
    /// separate value for Scene.
    /// </summary>
    public const int SortingOrder = 1400;
    public const int SummarySortingOrder = 3050;
    const float FadeIn = .3f, FadeOut = .45f;
    /// <summary>
    /// Hold is 2.4 s plus 0.05 s per character, clamped to 3.5 to 9 s. A 40-character line holds
    /// 4.4 s, 10 characters are lifted to 3.5 s, and 200 characters stop at 9 s.
    /// </summary>
    const float BaseSeconds = 2.4f, SecondsPerChar = .05f, MinSeconds = 3.5f, MaxSeconds = 9f;
    const float StaleSeconds = 20f;       // a queued line nobody can read anymore is dropped
    const float FontSize = 46f, MinFontSize = 34f;
    static readonly Color TextColor = new Color(.9254902f, .8862745f, .76862746f, 1f);
    static readonly Color ShadowColor = new Color(0f, 0f, 0f, .8f);

    /// <summary>
    /// notBefore is the earliest unscaled time the line may start, after its delay. queuedAt is
    /// when Show ran and feeds the stale check.
    /// </summary>
    class Pending { public string text; public Narrator.Spot spot; public float notBefore, queuedAt; }
    enum Phase { Idle, In, Hold, Out }

    Narrator.Spot spot = Narrator.Spot.Top;
    static NarratorStrip instance;
    /// <summary>Harness: keep the current line from expiring while a test
    /// measures it. Never set in real play.</summary>
    public static bool HarnessHold;
    Canvas canvas;
    CanvasGroup group;
    RectTransform band;
    Image bandImage;
    TextMeshProUGUI body, shadow;  // shadow is a second pass behind
    Pending pending;
    Phase phase = Phase.Idle;
    float phaseTime, hold;
    string current;                // what the strip is showing, for the tests
    Narrator.Spot requested;

    Sprite fadeDown, fadeUp, fadeMid;

    /// <summary>
    /// Requiring alpha above half makes this false in the first half of a fade-in, the last half of
    /// a fade-out, and while covered.
    /// </summary>
    public static bool IsShowing => instance != null && instance.phase != Phase.Idle && instance.group.alpha > .5f;
    public static bool IsBusy => instance != null && (instance.phase != Phase.Idle || instance.pending != null);
    public static string Text => instance != null && instance.phase != Phase.Idle ? instance.current : null;
    public static Narrator.Spot CurrentSpot => instance != null ? instance.spot : Narrator.Spot.Top;
    public static RectTransform TextRect => instance != null ? instance.body.rectTransform : null;
    public static float Alpha => instance != null ? instance.group.alpha : 0f;

    public static void Show(string text, Narrator.Spot spot, float delay)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        Ensure();
        // There is one slot, so a second Show before the first line starts replaces it. A line
        // already on screen keeps its cycle, though Hold ends early for the newcomer.
        instance.pending = new Pending { text = text, spot = spot, notBefore = Time.unscaledTime + Mathf.Max(0f, delay), queuedAt = Time.unscaledTime };
    }

    /// <summary>Drops the strip back to nothing — used when a screen change makes the line stale.</summary>
    public static void Clear()
    {
        if (instance == null) return;
        instance.pending = null;
        instance.phase = Phase.Idle;
        instance.group.alpha = 0;
    }

    static void Ensure()
    {
        if (instance != null) return;
        var go = new GameObject("NarratorStrip");
        DontDestroyOnLoad(go);
        instance = go.AddComponent<NarratorStrip>();
        instance.Build();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Build()
    {
        canvas = CodeUIBuilder.CreateCanvas(transform, "NarratorCanvas", SortingOrder);
        var gr = canvas.GetComponent<GraphicRaycaster>();
        // With the raycaster gone, and neither the group nor the band blocking raycasts, the strip
        // does not catch pointer input meant for UI beneath it.
        if (gr != null) Destroy(gr);
        var scaler = canvas.GetComponent<CanvasScaler>();
        if (HandheldUi.Active) HandheldUi.ScaleCanvas(scaler);
        var root = CodeUIBuilder.CreateRect(canvas.transform, "Narrator");
        CodeUIBuilder.Stretch(root);
        group = root.gameObject.AddComponent<CanvasGroup>();
        group.alpha = 0; group.interactable = false; group.blocksRaycasts = false;

        // fadeDown is darkest at texture row 0 (its bottom) and clear at the top, fadeUp is the
        // reverse, and fadeMid peaks in the middle. Layout picks one per spot.
        fadeDown = MakeFade(true);
        fadeUp = MakeFade(false);
        fadeMid = MakeFade(true, middle: true);
        bandImage = CodeUIBuilder.CreatePanel(root, "Fade", Color.white, false, false);
        bandImage.raycastTarget = false;
        bandImage.sprite = fadeDown;
        band = bandImage.rectTransform;

        var font = NarratorFont();
        // Created before the body, so as an earlier sibling it draws behind it; Layout offsets it
        // 3 px right and down.
        shadow = CodeUIBuilder.CreateText(root, "Shadow", string.Empty, FontSize, ShadowColor, TextAlignmentOptions.Top);
        body = CodeUIBuilder.CreateText(root, "Line", string.Empty, FontSize, TextColor, TextAlignmentOptions.Top);
        foreach (var t in new[] { shadow, body })
        {
            if (font != null) t.font = font;
            t.fontStyle = FontStyles.Italic;
            t.enableWordWrapping = true;
            t.overflowMode = TextOverflowModes.Overflow;
            t.characterSpacing = 2f;
            t.lineSpacing = -6f;
        }
        Layout(Narrator.Spot.Top);
    }

    static Sprite MakeFade(bool downward, bool middle = false)
    {
        var tex = new Texture2D(128, 32, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            name = "NarratorFade",
        };
        var pixels = new Color32[128 * 32];
        for (var y = 0; y < 32; y++)
        {
            // t is the row strength from 0 to 1. For fadeDown, row 0 gives 1 and row 31 gives 0;
            // for middle, row 15 gives about 0.97.
            float t = middle ? 1f - Mathf.Abs(2f * y / 31f - 1f) : (downward ? 1f - y / 31f : y / 31f);
            // The ease rises fast then flattens: t = 0.5 gives 0.74 × (1 − 0.5^1.6) ≈ 0.50, and
            // full strength is 0.74.
            var rowAlpha = .74f * (1f - Mathf.Pow(1f - t, 1.6f));
            for (var x = 0; x < 128; x++)
            {
                // Alpha ramps over the outer columns at each end: column 0 is clear, column 11 is
                // about half, and from column 24 inward edge exceeds 1 and clamps.
                var edge = Mathf.Min(x, 127 - x) / 23.04f;   // fade the ends flat so no hard rectangle
                var a = rowAlpha * Mathf.Clamp01(edge);
                pixels[y * 128 + x] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(a * 255f));
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply(false, true);
        return Sprite.Create(tex, new Rect(0, 0, 128, 32), new Vector2(.5f, .5f), 100f);
    }

    // The narrator's own pixel font, falling back to the UI font.
    public static TMP_FontAsset Font => NarratorFont();

    static bool fontTried;
    static TMP_FontAsset narratorFont;
    static TMP_FontAsset NarratorFont()
    {
        // fontTried is set before the attempt, so a missing resource or an exception is not
        // retried, and the result falls back to the UI font.
        if (fontTried) return narratorFont;
        fontTried = true;
        try
        {
            var src = Resources.Load<UnityEngine.Font>("Fonts & Materials/PixelOperator");
            if (src != null)
            {
                // A dynamic SDF atlas from the bundled font, sampled at 64 with padding 6, gaining
                // glyphs as text needs them.
                narratorFont = TMP_FontAsset.CreateFontAsset(src, 64, 6,
                    UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 1024, 1024,
                    AtlasPopulationMode.Dynamic, true);
                // Borrow the UI font's own shader.
                var ui = CodeUIBuilder.DefaultFont;
                if (narratorFont != null && ui != null && ui.material != null)
                    narratorFont.material.shader = ui.material.shader;
                if (narratorFont != null && ui != null)
                    narratorFont.fallbackFontAssetTable = new List<TMP_FontAsset> { ui };
                if (narratorFont != null) narratorFont.name = "Pixel Operator (narrator)";
            }
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[Narrator] Couldn't make the font: " + e.Message);
            narratorFont = null;
        }
        return narratorFont ?? (narratorFont = CodeUIBuilder.DefaultFont);
    }

    void Layout(Narrator.Spot where)
    {
        spot = where;
        canvas.sortingOrder = where == Narrator.Spot.Scene ? 2445
            : where == Narrator.Spot.Summary ? SummarySortingOrder : SortingOrder;
        // Each spot is anchored to an edge of the screen.
        Vector2 edge;
        Vector2 bandPos, bandSize, textPos, textSize;
        TextAlignmentOptions align;
        switch (where)
        {
            case Narrator.Spot.StageRight:
                edge = new Vector2(1f, 1f);
                bandSize = new Vector2(860f, 210f);
                // The band hangs from the top-right corner with its centre 560 px (130 + 430) in
                // from the right edge and half its height down, so its top touches the screen top.
                bandPos = new Vector2(-130f - bandSize.x / 2f, -bandSize.y / 2f);
                textSize = new Vector2(700f, 180f);
                textPos = new Vector2(-130f - bandSize.x / 2f, -22f - textSize.y / 2f);
                align = TextAlignmentOptions.Top;
                break;
            case Narrator.Spot.Summary:
                edge = new Vector2(0.5f, 0f);
                bandSize = new Vector2(1500f, 260f);
                bandPos = new Vector2(0f, 300f);
                textSize = new Vector2(1300f, 150f);
                textPos = new Vector2(0f, 300f);
                align = TextAlignmentOptions.Center;
                break;
            case Narrator.Spot.Bottom:
                edge = new Vector2(0.5f, 0f);
                bandSize = new Vector2(1500f, 150f);
                bandPos = new Vector2(0f, bandSize.y / 2f);
                textSize = new Vector2(1300f, 120f);
                textPos = new Vector2(0f, 16f + textSize.y / 2f);
                align = TextAlignmentOptions.Bottom;
                break;
            default:
                edge = new Vector2(0.5f, 1f);
                bandSize = new Vector2(1500f, 180f);
                bandPos = new Vector2(70f, -bandSize.y / 2f);
                textSize = new Vector2(1300f, 150f);
                textPos = new Vector2(70f, -20f - textSize.y / 2f);
                align = TextAlignmentOptions.Top;
                break;
        }
        CodeUIBuilder.Place(band, edge, new Vector2(0.5f, 0.5f), bandPos, bandSize);
        bandImage.sprite = where == Narrator.Spot.Summary ? fadeMid
            : where == Narrator.Spot.Bottom ? fadeUp : fadeDown;
        CodeUIBuilder.Place(body.rectTransform, edge, new Vector2(0.5f, 0.5f), textPos, textSize);
        CodeUIBuilder.Place(shadow.rectTransform, edge, new Vector2(0.5f, 0.5f), textPos + new Vector2(3f, -3f), textSize);
        body.alignment = align; shadow.alignment = align;
    }

    void SetText(string text)
    {
        current = text;
        body.text = text; shadow.text = text;
        // shrink the type until the line fits its lines
        var maxLines = spot == Narrator.Spot.StageRight ? 3.3f : 2.3f;
        var size = FontSize;
        float w = body.rectTransform.rect.width;
        // Steps down by 4 from 46 until the wrapped height fits: at 46 with 2.3 lines the limit is
        // 105.8. Sizes 46, 42 and 38 are measured, and 34 is used unmeasured if none fit.
        for (; size > MinFontSize; size -= 4f)
        {
            body.fontSize = size;
            var p = body.GetPreferredValues(text, w, 0f);
            if (p.y <= size * maxLines) break;
        }
        body.fontSize = size; shadow.fontSize = size;
    }

    // Anything covering the screen: the dialogue panel, a menu, an overlay.
    // The strip just waits — the message stays queued until the screen clears.
    static bool Covered()
    {
        if (BattlePauseMenu.IsUp || TutorialTips.IsShowing || BattleDialogue.IsOpen) return true;
        if (DebugConsole.Instance != null && DebugConsole.Instance.isOpen) return true;
        if (TransitionManager.Instance != null && TransitionManager.Instance.InTransition) return true;
        var field = FieldMenu.Instance;
        return field != null && field.gameObject.activeInHierarchy && BattleController.Instance == null;
    }

    /// <summary>
    /// Picks the spot for an automatic line: low over an event screen, to the
    /// right on the victory screen, otherwise at the top.
    /// </summary>
    static Narrator.Spot Auto()
    {
        var overlay = EventScreenController.Instance;
        if (overlay != null && overlay.IsShowing && overlay.isActiveAndEnabled) return Narrator.Spot.Bottom;
        var bv = BattleView.Instance;
        if (bv != null && bv.IsVictoryScreenShowing) return Narrator.Spot.StageRight;
        return Narrator.Spot.Top;
    }

    void Update()
    {
        bool covered = Covered();
        // A zero step freezes the phase clock while covered or under HarnessHold, so a covered
        // line resumes where it stopped instead of running out unseen.
        float dt = covered || HarnessHold ? 0f : Time.unscaledDeltaTime;

        if (phase == Phase.Idle)
        {
            group.alpha = 0;
            if (pending == null) return;
            // The stale test comes before the covered test, so a line held back by a long cover is
            // dropped after 20 s rather than played late.
            if (Time.unscaledTime - pending.queuedAt > StaleSeconds && !HarnessHold) { pending = null; return; }
            if (covered || Time.unscaledTime < pending.notBefore) return;
            requested = pending.spot;
            Layout(requested == Narrator.Spot.Auto ? Auto() : requested);
            SetText(pending.text);
            pending = null;
            hold = Mathf.Clamp(BaseSeconds + SecondsPerChar * current.Length, MinSeconds, MaxSeconds);
            phase = Phase.In; phaseTime = 0;
        }

        // Auto lines are resolved again every frame in any phase; a change lays out and resizes
        // the text without restarting the fade.
        if (requested == Narrator.Spot.Auto)
        {
            var wanted = Auto();
            if (wanted != spot) { Layout(wanted); SetText(current); }   // screen changed mid-line
        }
        phaseTime += dt;
        switch (phase)
        {
            case Phase.In:
                if (phaseTime >= FadeIn) { phase = Phase.Hold; phaseTime = 0; }
                break;
            case Phase.Hold:
                // A new line waiting behind us shortens this one: no wall of text.
                if (phaseTime >= hold || (pending != null && phaseTime >= 1.5f && Time.unscaledTime >= pending.notBefore))
                { phase = Phase.Out; phaseTime = 0; }
                break;
            case Phase.Out:
                if (phaseTime >= FadeOut) { phase = Phase.Idle; phaseTime = 0; }
                break;
        }
        // For example, 0.15 s into the fade-in gives 0.5, and 0.45 s into the fade-out reaches 0.
        var showing = phase switch
        {
            Phase.In => Mathf.Clamp01(phaseTime / FadeIn),
            Phase.Hold => 1f,
            Phase.Out => 1f - Mathf.Clamp01(phaseTime / FadeOut),
            _ => 0f,
        };
        // Covering hides the strip outright without changing the phase, so it reappears at the
        // same point of its fade.
        group.alpha = covered ? 0f : showing;
    }
}
