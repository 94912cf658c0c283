using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The dimmed background art behind the title screen, fading in and slowly
/// swaying from side to side.
/// </summary>
/// <remarks>
/// Built at runtime, clipped to the screen (the art is wider than it). If the art
/// is missing the backdrop simply isn't there, and nothing crashes.
/// </remarks>
public class TitleBackdrop : MonoBehaviour
{
    /// <summary>
    /// Dark because the title and its menu stand on it.
    /// </summary>
    private static readonly Color Dim = new Color(0.30f, 0.31f, 0.36f);

    private const float FadeSeconds = 0.5f;

    /// <summary>
    /// Seconds for one full sway.
    /// </summary>
    private const float DriftPeriod = 48f;

    /// <summary>
    /// Scaled past the screen so the drift has room to travel.
    /// </summary>
    private const float Overscan = 1.12f;

    private RectTransform art;
    private CanvasGroup fadeGroup;
    private float fadeElapsed;
    private float driftStart;

    public static TitleBackdrop Create(RectTransform canvasRoot, CanvasGroup group)
    {
        if (canvasRoot == null)
        {
            return null;
        }

        var art = BattleBackgroundLibrary.GetBackground(null, true);

        // Stretched over the whole canvas, behind everything else on it.
        var host = CodeUIBuilder.CreateRect(canvasRoot, "TitleBackdrop");
        // As the first sibling it draws behind everything else on the canvas.
        host.SetAsFirstSibling();
        host.anchorMin = Vector2.zero;
        host.anchorMax = Vector2.one;
        host.offsetMin = host.offsetMax = Vector2.zero;
        // The mask clips the overscanned art to the canvas.
        host.gameObject.AddComponent<RectMask2D>();

        var backdrop = host.gameObject.AddComponent<TitleBackdrop>();
        backdrop.fadeGroup = group;

        if (art != null)
        {
            var image = CodeUIBuilder.CreatePanel(host, "Art", Dim, false, false);
            image.sprite = art;
            image.raycastTarget = false;
            // The fitter keeps the sprite's aspect instead.
            image.preserveAspect = false;
            backdrop.art = image.rectTransform;

            // Centred, and sized to cover the whole screen in the sprite's own
            // aspect; the drift reads the resulting width to find its slack.
            backdrop.art.anchorMin = backdrop.art.anchorMax = new Vector2(0.5f, 0.5f);
            backdrop.art.pivot = new Vector2(0.5f, 0.5f);

            var fitter = image.gameObject.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            fitter.aspectRatio = art.rect.height > 0
                ? art.rect.width / art.rect.height
                : 2f;
            backdrop.art.localScale = Vector3.one * Overscan;
        }

        if (group != null)
        {
            // The group starts hidden so that the first frame does not flash before the fade
            // begins.
            group.alpha = 0f;
        }

        return backdrop;
    }

    private void OnEnable()
    {
        fadeElapsed = 0f;
        driftStart = Time.unscaledTime; // by the clock, never a tally of frames
    }

    private void Update()
    {
        var dt = Time.unscaledDeltaTime; // independent of the game's time scale

        if (fadeGroup != null && fadeElapsed < FadeSeconds)
        {
            fadeElapsed += dt;
            // Ease out.
            float e = Mathf.Clamp01(fadeElapsed / FadeSeconds);
            // This is an ease-out curve: at e = 0.5 the alpha is 1 - 0.25 = 0.75.
            fadeGroup.alpha = 1f - (1f - e) * (1f - e);
        }

        if (art == null)
        {
            return;
        }

        // At most as far as the extra width goes: a backdrop pulled in past its
        // mask would open a gap on a wide screen.
        var host = (RectTransform) art.parent;
        // Example: 2000 px of art times 1.12 is 2240 px; on a 1920 px host that leaves (2240 -
        // 1920)/2 = 160 px of slack each way.
        float slack = Mathf.Max(0f, (art.rect.width * art.localScale.x - host.rect.width) * 0.5f);
        // The sway completes one sine cycle every DriftPeriod seconds, which means 48 seconds from
        // one side back to the same side.
        float angle = (Time.unscaledTime - driftStart) * (2f * Mathf.PI / DriftPeriod);
        art.anchoredPosition = new Vector2(Mathf.Sin(angle) * slack, 0f);
    }

    /// <summary>Test hook: has the fade finished settling?</summary>
    public bool FadedIn => fadeGroup == null || fadeGroup.alpha >= 1f;

    /// <summary>The drift's current horizontal offset.</summary>
    public float Drift => art != null ? art.anchoredPosition.x : 0f;
}
