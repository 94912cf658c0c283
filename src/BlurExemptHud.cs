using UnityEngine;
using UnityEngine.UI;

/// Gameplay HUD that must stay sharp while dialog/shop blur backdrops cover the scene.
/// Attach to a Screen Space - Overlay Canvas GameObject; its sorting order is raised
/// above the blur backdrops.
[RequireComponent(typeof(Canvas))]
public class BlurExemptHud : MonoBehaviour
{
    /// Sorting order that draws above the blur backdrops.
    public const int HudSortingOrder = 1100;

    /// <summary>
    /// Off leaves the canvas's own sorting unchanged.
    /// </summary>
    [Tooltip("Force this canvas's sorting order so it draws above blur backdrops.")]
    [SerializeField] private bool overrideSortingOrder = true;

    private void Awake()
    {
        if (!overrideSortingOrder)
            return;

        Canvas canvas = GetComponent<Canvas>();
        if (canvas == null)
            return;
        // overrideSorting is needed for sortingOrder to take effect on a nested canvas.
        canvas.overrideSorting = true;
        canvas.sortingOrder = HudSortingOrder;
    }
}
