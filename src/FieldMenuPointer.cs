/*
 * Each LateUpdate, places a pointer graphic next to a target rect and hides it when the target
 * can't be seen. AttachTo sets the target and caches any ScrollRect above it. The frame update
 * turns the target's edge midpoint into screen space and adds either rectOffset or half the
 * pointer's own screen width. It then converts that point into the pointer parent's local space.
 * The pointer is hidden only through CanvasGroup alpha, when the target is inactive or its centre
 * lies outside the scroll viewport. A pointer with no RectTransform parent is placed in world
 * space through the camera instead.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class FieldMenuPointer : MonoBehaviour
{
    /// <summary>
    /// Alpha is the only switch for showing and hiding; Awake turns off raycasts and interaction so
    /// the pointer never takes clicks.
    /// </summary>
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private Image pointerImage;
    /// <summary>
    /// An offset in screen pixels from the target's edge midpoint; the default puts the pointer 20
    /// px to the right.
    /// </summary>
    [SerializeField] private Vector2 rectOffset = new Vector2(20f, 0f);
    [SerializeField] private GameObject actionRoot;
    [SerializeField] private TextMeshProUGUI actionText;

    private RectTransform targetRect;
    private RectTransform pointerRect;
    private Canvas rootCanvas; // cached for scale-aware conversions
    /// <summary>
    /// Static buffers shared by every pointer: LateUpdate fills Corners, and GetTargetMidpoint
    /// reads them in the same call, so that order must hold.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    private static readonly Vector3[] OwnCorners = new Vector3[4];
    private UnityEngine.UI.ScrollRect cachedScrollRect;
    private bool tipOnPoint;

    void Awake()
    {
        pointerRect = transform as RectTransform;

        if (canvasGroup == null)
        {
            canvasGroup = GetComponent<CanvasGroup>();
            // If no CanvasGroup is assigned or found, one is added so SetVisible has something to
            // act on.
            if (canvasGroup == null && gameObject != null)
            {
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }
        }
        if (canvasGroup != null)
        {
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }

        if (pointerImage == null)
        {
            pointerImage = GetComponentInChildren<Image>();
        }

        if (actionRoot == null)
        {
            var act = transform.Find("Action");
            actionRoot = act != null ? act.gameObject : null;
        }
        if (actionText == null && actionRoot != null)
        {
            actionText = actionRoot.GetComponentInChildren<TextMeshProUGUI>(true);
        }

        UpdateCanvasReference();
    }

    public void SetActionLabel(string label)
    {
        // A null, empty or whitespace label hides the Action root and leaves the old text
        // untouched.
        var hasLabel = !string.IsNullOrWhiteSpace(label);
        if (actionRoot != null)
            actionRoot.SetActive(hasLabel);
        if (hasLabel && actionText != null)
            actionText.text = label;
    }

    public void AttachTo(RectTransform rect)
    {
        targetRect = rect;
        cachedScrollRect = rect != null ? rect.GetComponentInParent<ScrollRect>() : null;
        // Attaching null hides the pointer straight away, and LateUpdate keeps it hidden.
        SetVisible(rect != null);
    }

    public void SetRectOffset(Vector2 offset)
    {
        rectOffset = offset;
    }
    public void SetTipOnPoint(bool value) { tipOnPoint = value; }

    // Half the finger's screen width in pixels, measured from its own rect.
    float HalfScreenWidth(Camera cam)
    {
        pointerRect.GetWorldCorners(OwnCorners);
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0 and 3
        // span the bottom edge; Abs covers a mirrored rect.
        float left = RectTransformUtility.WorldToScreenPoint(cam, OwnCorners[0]).x;
        float right = RectTransformUtility.WorldToScreenPoint(cam, OwnCorners[3]).x;
        return 0.5f * Mathf.Abs(right - left);
    }

    void LateUpdate()
    {
        if (targetRect == null)
        {
            SetVisible(false);
            return;
        }

        if (pointerRect == null)
        {
            pointerRect = transform as RectTransform;
        }
        if (pointerRect == null)
        {
            return;
        }

        UpdateCanvasReference();

        var parentRect = pointerRect.parent as RectTransform;
        if (parentRect == null)
        {
            PositionInWorldSpace();
            return;
        }

        targetRect.GetWorldCorners(Corners);
        var targetMid = GetTargetMidpoint();

        var cam = ResolveCamera();
        Vector2 targetPoint = RectTransformUtility.WorldToScreenPoint(cam, targetMid);
        // Corners 0 and 2 are opposite, so visibility is tested at the target's centre, while the
        // pointer is placed at its edge.
        Vector3 visibilityPoint = Vector3.Lerp(Corners[0], Corners[2], 0.5f);
        var visible = IsTargetVisible(RectTransformUtility.WorldToScreenPoint(cam, visibilityPoint), cam);
        // With tipOnPoint, a target point at x 300 and a pointer 80 px wide give x 340, which puts
        // a centre-pivoted pointer's left edge on the point.
        Vector2 screenPoint = tipOnPoint
            ? targetPoint + new Vector2(HalfScreenWidth(cam), rectOffset.y)
            : targetPoint + rectOffset;

        SetVisible(visible);
        if (!visible) return;

        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, screenPoint, cam, out var localPoint))
        {
            // The slight negative z keeps the pointer just in front of its siblings.
            pointerRect.localPosition = new Vector3(localPoint.x, localPoint.y, -0.01f);
        }
    }

    void PositionInWorldSpace()
    {
        var cam = ResolveCamera();
        // An overlay canvas resolves to no camera, so this world-space path does nothing there.
        if (cam == null) return;

        targetRect.GetWorldCorners(Corners);
        var targetMid = GetTargetMidpoint();

        Vector3 screenPoint = cam.WorldToScreenPoint(targetMid);
        screenPoint += new Vector3(rectOffset.x, rectOffset.y, 0f);

        Vector3 worldPoint = cam.ScreenToWorldPoint(screenPoint);

        // Keep pointer in front
        worldPoint.z = targetRect.position.z - 0.01f;

        transform.position = worldPoint;
    }

    private bool IsTargetVisible(Vector2 screenPoint, Camera cam)
    {
        if (targetRect == null || !targetRect.gameObject.activeInHierarchy) return false;

        if (cachedScrollRect == null && targetRect != null)
        {
            cachedScrollRect = targetRect.GetComponentInParent<ScrollRect>();
        }
        // Without a ScrollRect the target counts as visible whenever it is active.
        if (cachedScrollRect == null) return true;

        RectTransform viewportRect = cachedScrollRect.viewport != null
            ? cachedScrollRect.viewport
            : cachedScrollRect.transform as RectTransform;

        if (viewportRect == null) return true;

        return RectTransformUtility.RectangleContainsScreenPoint(viewportRect, screenPoint, cam);
    }

    private Vector3 GetTargetMidpoint()
    {
        // Normally takes the midpoint of the right edge (corners 3 and 2). With negative x scale
        // the corners mirror, so corners 0 and 1 are the edge that shows on the right.
        bool flipped = targetRect != null && targetRect.lossyScale.x < 0f;
        Vector3 left = flipped ? Corners[0] : Corners[3];
        Vector3 right = flipped ? Corners[1] : Corners[2];
        return Vector3.Lerp(left, right, 0.5f);
    }

    private void UpdateCanvasReference()
    {
        if (pointerRect == null)
        {
            return;
        }
        // Looked up again every frame, so a reparented pointer picks up its new canvas and camera.
        var parentCanvas = pointerRect.GetComponentInParent<Canvas>();
        if (parentCanvas != null)
        {
            rootCanvas = parentCanvas;
        }
    }

    private Camera ResolveCamera()
    {
        if (rootCanvas != null)
        {
            if (rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                // RectTransformUtility expects a null camera for screen-space overlay canvases.
                return null;
            }
            if (rootCanvas.worldCamera != null)
            {
                return rootCanvas.worldCamera;
            }
        }
        return Camera.main;
    }

    private void SetVisible(bool visible)
    {
        if (canvasGroup != null)
        {
            canvasGroup.alpha = visible ? 1f : 0f;
        }
    }
    public void SetGreyedOut(bool value)
    {
        if (pointerImage != null)
        {
            var c = pointerImage.color;
            // Half alpha marks the pointer as greyed out; full alpha restores it.
            c.a = value ? 0.5f : 1f;
            pointerImage.color = c;
        }
    }
}
