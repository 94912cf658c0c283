using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BattleFinger : MonoBehaviour {
    [Header("Visuals")]
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private Image fingerImage;

    private Transform anchorTransform;
    private RectTransform rectTransformOverride;

    public const float ListRowNudge = 36f;
    private const float LineTrim = 0.2f;
    private const float LineGrowSeconds = 0.18f;
    private const float LineArc = 0.15f;
    private const int LineArcSteps = 16;
    private const float LoopRadiusPixels = 7f;

    private Transform lineFromRoot;
    private Transform lineFromTop;
    private Transform lineToRoot;
    private Transform lineToTop;
    private Transform loopAnchor;
    private IntentLineGraphic line;
    private float linePixel;
    private float lineStartTime;

    public ActionInstance Action { get; set; }
    public bool IsTelegraph { get; set; }

    public Transform Anchor => anchorTransform;

    public Vector3 StackOffset { get; set; }

    /// <summary>
    /// Moves the finger to the right by a pixel count at the 1080p reference
    /// the spacing was tuned at, scaled to the live screen height.
    /// </summary>
    public void NudgeRight(float referencePixels) {
        // For example, 36 reference pixels on a 720-pixel-high screen moves the finger 24 pixels.
        // The value is added to rectOffset, so it only affects fingers placed against a
        // RectTransform.
        rectOffset.x += referencePixels * Screen.height / 1080f;
    }

    public bool IsLine => line != null;
    /// <summary>
    /// A loop is always a line too, so IsLine is true for both.
    /// </summary>
    public bool IsLoop => line != null && loopAnchor != null;

    public (Vector3 from, Vector3 to) LineEnds { get; private set; }

    public int LineBlocks => line != null ? line.BlockCount : 0;

    /// <summary>The line's path, empty while no line is shown.</summary>
    public IReadOnlyList<Vector3> LinePath =>
        line != null && line.enabled ? (IReadOnlyList<Vector3>)linePath : System.Array.Empty<Vector3>();

    /// <summary>
    /// The finger's own extent along the world's up axis, measured from its
    /// own position, over every enabled graphic but the line.
    /// </summary>
    public (float bottom, float top) VerticalExtent() {
        // These start inverted, so with no enabled graphic min stays above max and (0, 0) is
        // returned.
        float min = float.MaxValue;
        float max = float.MinValue;
        Vector3[] corners = new Vector3[4];
        foreach (Graphic graphic in GetComponentsInChildren<Graphic>()) {
            // The line is left out. Otherwise its length would count toward the finger's height
            // when fingers are stacked.
            if (!graphic.enabled || graphic == line) continue;
            graphic.rectTransform.GetWorldCorners(corners);
            foreach (Vector3 corner in corners) {
                min = Mathf.Min(min, corner.y);
                max = Mathf.Max(max, corner.y);
            }
        }
        float baseY = transform.position.y;
        return min > max ? (0f, 0f) : (min - baseY, max - baseY);
    }

    public void AttachTo(Transform anchor, RectTransform optionalRect = null) {
        anchorTransform = anchor;
        rectTransformOverride = optionalRect;
    }

    /// <summary>
    /// Draws a line between two units' bodies, from just inside the near side
    /// of the first to the near side of the second.
    ///
    /// <paramref name="fromTop"/> and <paramref name="toTop"/> are the bodies'
    /// tops and measure how deep each line end reaches in.
    /// </summary>
    public void DrawAsLine(Transform fromRoot, Transform fromTop, Transform toRoot, Transform toTop, float pixel) {
        lineFromRoot = fromRoot;
        lineFromTop = fromTop;
        lineToRoot = toRoot;
        lineToTop = toTop;
        loopAnchor = null;
        // Line mode persists once started. Nothing shown clears line, so later frames keep
        // redrawing it.
        StartLine(pixel);
    }

    /// <summary>
    /// Draws the loop a unit's action takes on itself, at the finger's anchor.
    /// </summary>
    public void DrawAsLoop(float pixel) {
        loopAnchor = anchorTransform;
        StartLine(pixel);
    }

    private void StartLine(float pixel) {
        linePixel = pixel;
        lineStartTime = Time.time;
        Color color = fingerImage != null ? fingerImage.color : Color.white;
        // The line takes over the finger image's colour and replaces the image itself.
        if (fingerImage != null) fingerImage.enabled = false;

        if (line != null) Destroy(line.gameObject);
        GameObject go = new GameObject("IntentLine", typeof(RectTransform));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(transform, false);
        // First sibling means it draws behind the finger's other graphics, such as the action
        // label.
        rt.SetAsFirstSibling();
        line = go.AddComponent<IntentLineGraphic>();
        line.raycastTarget = false;
        line.SetColor(color);
        PlaceLine();
    }

    /// <summary>
    /// A unit's body centre and its height. The height sets how far from the
    /// centre the line ends.
    /// </summary>
    private static Vector3 BodyCenter(Transform root, Transform top, out float height) {
        // With no top transform the height is zero, so that end is not pulled in at all.
        if (top == null) {
            height = 0f;
            return root.position;
        }
        height = Vector3.Distance(root.position, top.position);
        return Vector3.Lerp(root.position, top.position, 0.5f);
    }

    private void PlaceLine() {
        linePath.Clear();
        if (loopAnchor != null) {
            BuildLoop();
        } else if (lineFromRoot != null && lineToRoot != null) {
            BuildStraight();
        }

        // A path with fewer than two points, from ends that are too close or missing, hides the
        // line instead of drawing it.
        bool show = linePath.Count >= 2;
        if (line.enabled != show) line.enabled = show;
        if (!show) return;

        // Growth runs from 0 to 1 over 0.18 s with an ease-out of 1-(1-t)². At half time, 0.09 s,
        // the line is already 75% drawn.
        float eased = Mathf.Clamp01((Time.time - lineStartTime) / LineGrowSeconds);
        LineEnds = (linePath[0], linePath[linePath.Count - 1]);
        line.SetPath(linePath, linePixel, 1f - (1f - eased) * (1f - eased));
    }

    private void BuildStraight() {
        Vector3 fromCenter = BodyCenter(lineFromRoot, lineFromTop, out float fromHeight);
        Vector3 toCenter = BodyCenter(lineToRoot, lineToTop, out float toHeight);

        Vector3 delta = toCenter - fromCenter;
        // Depth is dropped so the arc and the trims are worked out in the screen plane.
        delta.z = 0f;
        float perUnit = delta.magnitude;
        // The line is skipped when the trimmed ends would overlap or leave less than six game
        // pixels between them.
        if (perUnit <= (fromHeight + toHeight) * LineTrim + linePixel * 6f) return;

        delta /= perUnit;
        // Each end is pulled in from its body centre by 20% of that body's height, along the line.
        Vector3 from = fromCenter + delta * fromHeight * LineTrim;
        Vector3 to = toCenter - delta * toHeight * LineTrim;

        // Perpendicular to the line.
        Vector3 perpendicular = new Vector3(-delta.y, delta.x, 0f);
        // The normal is flipped to point upward, or left when the line is vertical, so every arc
        // bows the same way whatever the direction.
        if (perpendicular.y < 0f || Mathf.Approximately(perpendicular.y, 0f) && perpendicular.x > 0f) {
            perpendicular = -perpendicular;
        }

        // The quadratic control point is offset by 30% of the length. A Bézier peaks at half its
        // control offset, so the bow is 15% of the length, matching LineArc.
        Vector3 control = (from + to) * 0.5f + perpendicular * (Vector3.Distance(from, to) * LineArc * 2f);
        // The loop runs to LineArcSteps inclusive, giving 17 points with both ends exact.
        for (int i = 0; i <= LineArcSteps; i++) {
            float t = i / (float)LineArcSteps;
            float mt = 1f - t;
            linePath.Add(mt * mt * from + 2f * mt * t * control + t * t * to);
        }
    }

    /// <summary>
    /// A half circle beside the anchor, leaving from above it and returning
    /// below it.
    /// </summary>
    private void BuildLoop() {
        // Scaled by game pixels. With a 0.01 pixel the radius is 0.07 world units.
        float radius = LoopRadiusPixels * linePixel;
        Vector3 bottom = loopAnchor.position;
        Vector3 center = bottom + new Vector3(radius, 0f, 0f);
        // Lead-in and lead-out points sit half a radius left of the anchor, so the loop reads as
        // leaving and returning to the unit.
        linePath.Add(bottom + new Vector3(-radius * 0.5f, radius, 0f));
        for (int i = 0; i <= LineArcSteps; i++) {
            // Angles sweep from 90° down to -90°, the right half of a circle centred one radius to
            // the anchor's right.
            float angle = Mathf.Lerp(90f, -90f, i / (float)LineArcSteps) * Mathf.Deg2Rad;
            linePath.Add(center + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * radius);
        }
        linePath.Add(bottom + new Vector3(-radius * 0.5f, -radius, 0f));
    }
    private void Awake() {
        // The prefab's colour is captured before any override, so SetColor(null) can restore it.
        if (fingerImage != null) defaultColor = fingerImage.color;
    }

    public void SetFollowAnchor(bool shouldFollow) {
        followAnchor = shouldFollow;
        // The current position is frozen so the finger stays put while unfollowed.
        if (!followAnchor) staticAnchorPosition = transform.position;
    }

    [Header("Offset Settings")]
    [SerializeField] private Vector3 worldOffset = new Vector3(0.3f, 0f, 0f);
    [SerializeField] private Vector2 rectOffset = new Vector2(20f, 0f);

    private readonly List<Vector3> linePath = new List<Vector3>();
    private Color defaultColor = Color.white;
    private bool followAnchor = true;
    private float wiggleAmplitude = 0.05f;
    private float wiggleSpeed = 10f;

    private void LateUpdate() {
        Vector3 targetPosition = transform.position;

        if (followAnchor) {
            if (rectTransformOverride != null) {
                // Calculate position for UI elements
                Vector3[] corners = new Vector3[4];
                rectTransformOverride.GetWorldCorners(corners);
                Vector3 leftSideCenter = (corners[3] + corners[2]) * 0.5f; // Middle between bottom-right and top-right corners

                // Find the root canvases of the anchor rect and of this finger
                Canvas fingerCanvas = rectTransformOverride.GetComponentInParent<Canvas>()?.rootCanvas;
                Canvas managerCanvas = GetComponentInParent<Canvas>()?.rootCanvas;

                // Here the finger is positioned in screen pixels, so the anchor rect's world point
                // goes through its own canvas camera. Camera.main is used when that canvas has
                // none.
                if (managerCanvas != null && managerCanvas.renderMode == RenderMode.ScreenSpaceOverlay &&
                    fingerCanvas != null && fingerCanvas.renderMode != RenderMode.ScreenSpaceOverlay) {
                    // Manager is ScreenSpaceOverlay, finger canvas is not - Convert world to screen point with offset
                    Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(fingerCanvas.worldCamera != null ? fingerCanvas.worldCamera : Camera.main, leftSideCenter) + rectOffset;
                    targetPosition = new Vector3(screenPoint.x, screenPoint.y, transform.position.z);
                } else {
                    // Standard World space conversion when canvases are either ScreenSpaceCamera or World.
                    Camera cam = Camera.main;

                    Vector3 screenPoint = cam.WorldToScreenPoint(leftSideCenter);
                    screenPoint += new Vector3(rectOffset.x, rectOffset.y, 0f);

                    // Convert the offsetted screen point back into world coordinates with the desired Z depth
                    targetPosition = cam.ScreenToWorldPoint(screenPoint);

                    // Ensure we preserve the depth so it remains properly in front/behind
                    targetPosition.z = rectTransformOverride.position.z - 0.01f;
                }
            }
            else if (anchorTransform != null) {
                targetPosition = anchorTransform.position + worldOffset + StackOffset;
            }
        } else {
            targetPosition = staticAnchorPosition;
        }

        // Apply wiggle
        if (wiggleActive) {
            float elapsed = Time.time - wiggleStartTime;
            // A duration of zero or less wiggles until StopWiggle is called.
            if (wiggleDuration > 0f && elapsed >= wiggleDuration) {
                wiggleActive = false;
            }
            else if (!IsLine) {
                float offset = Mathf.Sin(elapsed * wiggleSpeed) * wiggleAmplitude;
                targetPosition += new Vector3(offset, 0f, 0f);
            }
        }

        transform.position = targetPosition;

        // The path is rebuilt every frame so it tracks moving units and keeps growing.
        if (IsLine) PlaceLine();
    }

    public void SetGreyedOut(bool value) {
        if (fingerImage != null) {
            Color c = fingerImage.color;
            c.a = value ? 0.5f : 1f;
            fingerImage.color = c;
        }
    }

    public void SetColor(Color? colorOverride) {
        if (fingerImage == null) return;
        Color c = colorOverride ?? defaultColor;
        // Alpha is kept, so greying survives a colour change.
        c.a = fingerImage.color.a;
        fingerImage.color = c;
    }

    private bool wiggleActive = false;
    private float wiggleDuration = 0f;
    private float wiggleStartTime = 0f;
    private Vector3 staticAnchorPosition;

    public void StartWiggle(float amplitude, float speed, float duration = 0f) {
        wiggleAmplitude = amplitude;
        wiggleSpeed = speed;
        wiggleDuration = duration;
        wiggleStartTime = Time.time;
        wiggleActive = true;
    }

    public void StopWiggle() {
        wiggleActive = false;
    }
}
