using UnityEngine;
using TMPro;

/// <summary>
/// Owns the single hand cursor. Its pointer and owner are static, so every manager shares one hand.
/// </summary>
public class FieldMenuPointerManager : MonoBehaviour
{
    private static FieldMenuPointerManager instance;
    public static FieldMenuPointerManager Instance
    {
        get
        {
            if (instance == null)
                instance = FindObjectOfType<FieldMenuPointerManager>(true);
            return instance;
        }
        private set { instance = value; }
    }

    [SerializeField] private GameObject pointerPrefab;
    [SerializeField] private Transform pointerRoot;

    private static FieldMenuPointer currentPointer;
    private static RectTransform currentPointerOwner;
    private static GameObject currentPointerPrefabSource;

    /// The rect that currently carries the hand, or null when no pointer is up.
    public static RectTransform CurrentOwner
        => currentPointer != null ? currentPointerOwner : null;

    // Gap between the words and the tip of the pointing finger, in canvas units.
    private const float WordsGap = 12f;

    // Screen width of the finger outside the pointer root, and the scale applied
    // to it when no handheld UI is active.
    private const float MenuFingerWidth = 90f;
    private const float MenuShownScale = 0.75f;

    private float ScreenFingerScale()
    {
        // Example: with a prefab 120 wide and no handheld UI, 90 * 0.75 / 120 = 0.5625. A prefab
        // without a positive width gives scale 1.
        float handheldFactor = HandheldUi.Active ? Mathf.Min(1f, 0.9375f) : MenuShownScale;
        float prefabWidth = pointerPrefab != null && pointerPrefab.transform is RectTransform prefabRect
            ? prefabRect.sizeDelta.x : 0f;
        return prefabWidth > 0f ? MenuFingerWidth * handheldFactor / prefabWidth : 1f;
    }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// anchor is created on first use and handed back for reuse. Pass it to ClearPointerAt as well,
    /// since either it or row may own the hand.
    /// </summary>
    public void ShowPointerAt(RectTransform row, TMP_Text label, ref RectTransform anchor)
    {
        // Words in a centred label sit in the middle of the label, with no fixed
        // place for the finger. Point from the words instead.
        var wordsAnchor = label != null && label.horizontalAlignment == HorizontalAlignmentOptions.Center
            ? AfterWords(label, ref anchor) : null;
        if (wordsAnchor != null) ShowPointer(wordsAnchor, tipOnPoint: true);
        else ShowPointer(row);
    }

    public void ShowPointerAfterWords(RectTransform row, TMP_Text label, ref RectTransform anchor, bool grey = false)
    {
        var wordsAnchor = label != null ? AfterWords(label, ref anchor) : null;
        if (wordsAnchor != null) ShowPointer(wordsAnchor, grey, tipOnPoint: true);
        else ShowPointer(row, grey);
    }

    public void ClearPointerAt(RectTransform row, RectTransform anchor)
    {
        ClearPointer(row);
        if (anchor != null) ClearPointer(anchor);
    }

    private static RectTransform AfterWords(TMP_Text label, ref RectTransform anchor)
    {
        if (anchor == null)
        {
            var anchorObj = new GameObject("Finger Anchor", typeof(RectTransform));
            anchor = anchorObj.GetComponent<RectTransform>();
            anchor.SetParent(label.rectTransform, false);
            anchorObj.AddComponent<WordsAnchor>();
        }

        var points = anchor.GetComponent<WordsAnchor>();
        points.Label = label;
        // Null when the label renders no width, e.g. empty text, so callers fall back to the row.
        return points.Place() ? anchor : null;
    }

    // Tracks the words so the finger follows if they change, and places the anchor
    // just past the right edge of their rendered bounds.
    private sealed class WordsAnchor : MonoBehaviour
    {
        public TMP_Text Label;
        private string measured;
        private Vector2 measuredSize;
        private float measuredFontSize;

        public bool Place()
        {
            if (Label == null) return false;
            // Forces a mesh rebuild so textBounds matches the current text.
            Label.ForceMeshUpdate();
            measured = Label.text;
            measuredSize = Label.rectTransform.rect.size;
            measuredFontSize = Label.fontSize;
            var bounds = Label.textBounds;
            if (bounds.size.x <= 0f) return false;
            var rect = (RectTransform)transform;
            // Anchoring at the label's pivot makes anchoredPosition match the local space of
            // textBounds. The right-side pivot puts the anchor's right edge WordsGap past the
            // words: words ending at x = 80 put it at 92.
            rect.anchorMin = rect.anchorMax = Label.rectTransform.pivot;
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(2f, Mathf.Max(2f, bounds.size.y));
            rect.anchoredPosition = new Vector2(bounds.max.x + WordsGap, bounds.center.y);
            return true;
        }

        private void LateUpdate()
        {
            // Re-measures only while this anchor owns the hand and the text, rect size or font
            // size has changed.
            if (Label != null && CurrentOwner == (RectTransform)transform
                && (Label.text != measured || Label.rectTransform.rect.size != measuredSize
                    || !Mathf.Approximately(Label.fontSize, measuredFontSize)))
                Place();
        }
    }

    public void ShowPointer(RectTransform rect, bool grey = false, Vector2? rectOffsetOverride = null,
        string actionLabel = null, bool tipOnPoint = false)
    {
        if (rect == null || pointerPrefab == null) return;

        var targetCanvas = rect.GetComponentInParent<Canvas>();

        // Use the pointer root when it is live and on the same screen as the target;
        // otherwise render inside the target's own canvas.
        Transform ResolveParent()
        {
            if (pointerRoot != null && pointerRoot.gameObject.activeInHierarchy && SameScreen(pointerRoot, targetCanvas))
                return pointerRoot;
            return targetCanvas != null ? targetCanvas.transform : transform;
        }

        var layer = ResolveParent();
        // A new pointer is made only when none exists or the prefab has changed. Otherwise the
        // same pointer moves to the new layer.
        if (currentPointer == null || currentPointerPrefabSource != pointerPrefab)
        {
            if (currentPointer != null) Destroy(currentPointer.gameObject);
            currentPointer = Instantiate(pointerPrefab, layer != null ? layer : transform).GetComponent<FieldMenuPointer>();
            currentPointerPrefabSource = pointerPrefab;
        }
        else if (layer != null && currentPointer.transform.parent != layer)
        {
            currentPointer.transform.SetParent(layer, false);
        }

        // Inside a target canvas, the hand is drawn last, above its siblings, and scaled to the
        // menu finger size.
        var inPopout = layer != pointerRoot && layer != transform;
        if (inPopout) currentPointer.transform.SetAsLastSibling();
        var scale = inPopout ? ScreenFingerScale() : 1f;
        currentPointer.transform.localScale = new Vector3(scale, scale, 1f);

        currentPointer.AttachTo(rect);
        currentPointer.SetTipOnPoint(tipOnPoint);
        currentPointerOwner = rect;
        currentPointer.SetGreyedOut(grey);
        currentPointer.SetActionLabel(actionLabel);
        // Without an override, the last offset stays in effect, even one set by an earlier call.
        if (rectOffsetOverride.HasValue)
            currentPointer.SetRectOffset(rectOffsetOverride.Value);
    }

    // True when the layer and the target share a root canvas, or when either has none.
    private static bool SameScreen(Transform layer, Canvas targetCanvas)
    {
        if (targetCanvas == null) return true;
        var layerCanvas = layer.GetComponentInParent<Canvas>();
        return layerCanvas == null || layerCanvas.rootCanvas == targetCanvas.rootCanvas;
    }

    public void ClearPointer() => ClearCurrentPointer();

    /// Releases the hand only if this rect is the one holding it.
    public void ClearPointer(RectTransform owner)
    {
        if (owner == null || currentPointerOwner != owner) return;
        ClearCurrentPointer();
    }

    /// <summary>
    /// Resetting the prefab source makes the next ShowPointer instantiate a new pointer.
    /// </summary>
    private static void ClearCurrentPointer()
    {
        if (currentPointer != null)
        {
            Destroy(currentPointer.gameObject);
            currentPointer = null;
        }
        currentPointerOwner = null;
        currentPointerPrefabSource = null;
    }
}
