using UnityEngine;

/// <summary>
/// Keeps at least the design view of a 2D orthographic camera visible at any window
/// aspect ratio. A window wider than the design aspect keeps the design size and reveals
/// extra width; a narrower one scales the size up by designAspect / aspect so the design
/// width stays in view. Attach to a camera whose orthographicSize is the design size.
/// </summary>
[RequireComponent(typeof(Camera))]
public class ExpandOrthoCamera : MonoBehaviour
{
    [SerializeField] private float designAspect = 16f / 9f; // Design aspect; a matching window renders the design view exactly.

    private Camera cam;
    private float designSize;
    private float appliedAspect = -1f;

    /// <summary>The scene's design orthographic size (the camera's size at awake).</summary>
    public float DesignSize => designSize;

    private void Awake()
    {
        cam = GetComponent<Camera>();
        designSize = cam.orthographicSize;
        Apply();
    }

    // Re-applied every frame after the other scripts, so window resizes are followed.
    private void LateUpdate()
    {
        Apply();
    }

    private void Apply()
    {
        float aspect = cam.aspect;
        // The size is recomputed only when the aspect changes, so nothing is written in a steady
        // frame.
        if (Mathf.Approximately(aspect, appliedAspect)) return;

        appliedAspect = aspect;
        // For example, at a 4:3 window, 16/9 ÷ 4/3 = 1.333, so the size grows by a third. A wider
        // window gives a ratio below 1, which clamps to 1.
        cam.orthographicSize = designSize * Mathf.Max(1f, designAspect / aspect);
    }
}
