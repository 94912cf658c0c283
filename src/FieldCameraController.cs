using UnityEngine;
using UnityEngine.U2D;

[RequireComponent(typeof(Camera))]
[RequireComponent(typeof(PixelPerfectCamera))]
public class FieldCameraController : MonoBehaviour
{
    [Header("Follow")]
    public Transform target;         // assign your Player in Inspector
    public Vector3 offset = new Vector3(0, 0, -10);

    [Header("Zoom (via Pixel Perfect)")]
    public int minAssetsPixelsPerUnit = 16;
    public int maxAssetsPixelsPerUnit = 64;
    public int zoomStep = 8;         // how much each scroll notch changes PPU

    /// <summary>
    /// Static, so the zoom lasts across scene loads for the whole session. Zero means no zoom has
    /// been set yet.
    /// </summary>
    public static int SavedPPU;

    private PixelPerfectCamera ppc;

    void Awake()
    {
        ppc = GetComponent<PixelPerfectCamera>();
        if (ppc == null)
            Debug.LogError("Add a PixelPerfectCamera component!");

        // Re-apply the session's zoom when returning from a battle (or after any scene reload).
        if (ppc != null && SavedPPU > 0)
            ppc.assetsPPU = Mathf.Clamp(SavedPPU, minAssetsPixelsPerUnit, maxAssetsPixelsPerUnit);
    }

    void LateUpdate()
    {
        // --- Follow the player ---
        if (target != null)
            transform.position = target.position + offset;

        // --- Zoom only while not in a menu and not mid-transition ---
        bool menuClosed = FieldMenu.Instance == null || !FieldMenu.Instance.isActiveAndEnabled;
        bool notTransitioning = TransitionManager.Instance == null || !TransitionManager.Instance.InTransition;
        if (menuClosed && notTransitioning)
        {
            float scroll = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scroll) > 0.01f)
            {
                // Scroll is rounded to whole notches, so a half-notch scroll on a touchpad can
                // round to zero and do nothing.
                int delta = Mathf.RoundToInt(scroll) * zoomStep;
                // This throws if the PixelPerfectCamera is missing, since only Awake checks it.
                ppc.assetsPPU = Mathf.Clamp(ppc.assetsPPU + delta, minAssetsPixelsPerUnit, maxAssetsPixelsPerUnit);
                FieldCameraController.SavedPPU = ppc.assetsPPU;
            }
        }
    }
}
