/*
 * One tooltip object is shared by the bar and its slots; it is found lazily through Instance and
 * hidden on Awake. Show sets the text, passing it through a KeywordBoxStack attached on first use,
 * then rebuilds the layout and positions the tooltip, and it keeps repositioning every frame while
 * shown. In keyboard mode it sits just below the given slot, or below the bar rect from
 * SetBarAnchor when no slot is given; otherwise it follows the mouse with a fixed offset. The
 * position is then clamped against the canvas's right and bottom edges.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// A singleton tooltip for the key item relic bar.
/// Positions itself near the mouse cursor, or below the focused slot in keyboard mode,
/// clamped to stay within the canvas bounds.
/// </summary>
public class KeyItemBarTooltip : MonoBehaviour
{
    private static KeyItemBarTooltip instance;
    /// <summary>
    /// Places the tooltip 24 units right of and 24 below the mouse point.
    /// </summary>
    private static readonly Vector2 CursorOffset = new Vector2(24f, -24f);
    private const float BelowBarGap = 8f;

    [SerializeField] private TextMeshProUGUI text;

    private RectTransform selfRect;
    private KeywordBoxStack keywordBoxes;
    private RectTransform canvasRect;
    private RectTransform barAnchor;
    private RectTransform slotAnchor;
    private bool isShown;
    private readonly Vector3[] anchorCorners = new Vector3[4];

    public static KeyItemBarTooltip Instance
    {
        get
        {
            if (instance == null)
            {
                // Inactive objects are included in the search, since Awake deactivates the
                // tooltip.
                instance = FindObjectOfType<KeyItemBarTooltip>(true);
            }
            return instance;
        }
    }

    private void Awake()
    {
        instance = this;
        selfRect = (RectTransform)transform;
        // Positions are computed in the parent's local space, so the parent is treated as the
        // canvas.
        canvasRect = transform.parent as RectTransform;

        if (TryGetComponent<Image>(out Image bg))
        {
            NesWindow.Restyle(bg, 0f);
        }
        if (TryGetComponent<VerticalLayoutGroup>(out VerticalLayoutGroup layout))
        {
            // Add 12 units of padding on every side.
            RectOffset original = layout.padding;
            layout.padding = new RectOffset(original.left + 12, original.right + 12, original.top + 12, original.bottom + 12);
        }

        gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        // Clears the static reference only if it still points here, so a newer instance isn't
        // dropped.
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Called by the bar once its rect is resolved, so the tooltip knows where to appear on controller.</summary>
    public void SetBarAnchor(RectTransform anchor)
    {
        barAnchor = anchor;
    }

    public void Show(string message)
    {
        Show(message, null);
    }

    public void Show(string message, RectTransform anchor)
    {
        // A null anchor means keyboard mode falls back to the bar anchor.
        slotAnchor = anchor;
        // Floating keyword boxes (see KeywordBoxStack): right, then below, then left of the card.
        if (keywordBoxes == null && text != null)
        {
            // Attached on the first Show and reused afterwards.
            keywordBoxes = KeywordBoxStack.Attach(selfRect, text, 380f, KeywordBoxStack.FontSizeFor(text), KeywordBoxStack.Side.Right, KeywordBoxStack.Side.Below, KeywordBoxStack.Side.Left);
        }
        if (text != null)
        {
            text.text = keywordBoxes != null ? keywordBoxes.ShowFor(message) : message;
        }
        isShown = true;
        gameObject.SetActive(true);
        // Forces the layout so selfRect has the new text's size before UpdatePosition clamps with
        // it.
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(selfRect);
        UpdatePosition();
    }

    public void Hide()
    {
        keywordBoxes?.Hide();
        isShown = false;
        // Cleared so a later Show(message) falls back to the bar anchor.
        slotAnchor = null;
        gameObject.SetActive(false);
    }

    private void Update()
    {
        if (isShown)
        {
            // Re-run every frame so the tooltip follows the cursor or a moving anchor.
            UpdatePosition();
        }
    }

    private void UpdatePosition()
    {
        if (canvasRect == null)
        {
            return;
        }

        RectTransform anchor = slotAnchor != null ? slotAnchor : barAnchor;
        Vector2 localPosition = CursorModeService.IsKeyboardModeActive && anchor != null
            ? GetBelowAnchorPosition(anchor)
            : GetCursorPosition();

        Vector2 canvasHalf = canvasRect.rect.size * 0.5f;
        Vector2 tooltipSize = selfRect.rect.size;
        // Only the right and bottom edges are clamped, around the canvas centre: on a 1920x1080
        // canvas with a 400x200 tooltip, x is capped at 960 - 400 = 560 and y is floored at -540 +
        // 200 = -340.
        localPosition.x = Mathf.Min(localPosition.x, canvasHalf.x - tooltipSize.x);
        localPosition.y = Mathf.Max(localPosition.y, -canvasHalf.y + tooltipSize.y);
        selfRect.anchoredPosition = localPosition;
    }

    private Vector2 GetCursorPosition()
    {
        // A null camera maps screen points directly, as for an overlay canvas.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            canvasRect, Input.mousePosition, null, out Vector2 localPoint);
        return localPoint + CursorOffset;
    }

    private Vector2 GetBelowAnchorPosition(RectTransform anchor)
    {
        anchor.GetWorldCorners(anchorCorners);
        // Bottom-left corner, just below the hovered slot / bar edge.
        Vector2 bottomLeftScreen = RectTransformUtility.WorldToScreenPoint(null, anchorCorners[0]);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, bottomLeftScreen, null, out Vector2 localBottomLeft);
        // Drops 8 units below that corner so the tooltip clears the slot or bar edge.
        return new Vector2(localBottomLeft.x, localBottomLeft.y - BelowBarGap);
    }
}
