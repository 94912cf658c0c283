using UnityEngine;

/// <summary>
/// A simple component to smoothly transition an object's scale.
/// Add this to any GameObject you want to animate.
/// </summary>
public class SmoothScale : MonoBehaviour
{
    /// <summary>
    /// Overwritten by every ScaleTo call, so leaving out the argument there sets it back to 10.
    /// </summary>
    private float speed = 10f; // Speed multiplier for lerping

    private Vector3 targetScale;
    private bool isAnimating = false;

    private void Awake()
    {
        // Initialize target scale to current scale
        targetScale = transform.localScale;
    }

    /// <summary>
    /// Vector3.Lerp clamps its factor to 1, so a long frame (deltaTime × speed ≥ 1) lands on the
    /// target at once. Shorter frames close a fixed fraction of the gap.
    /// </summary>
    private void Update()
    {
        if (!isAnimating)
            return;

        // Smoothly interpolate current scale towards target scale
        transform.localScale = Vector3.Lerp(
            transform.localScale,
            targetScale,
            Time.deltaTime * speed
        );

        // Snap to target when close enough (to avoid endless tiny adjustments)
        if (Vector3.Distance(transform.localScale, targetScale) < 0.01f)
        {
            transform.localScale = targetScale;
            isAnimating = false;
        }
    }

    /// <summary>
    /// Start animating to the target scale.
    /// </summary>
    /// <param name="newScale">Target scale</param>
    /// <param name="speedMultiplier">Optional: modify animation speed</param>
    public void ScaleTo(Vector3 newScale, float speedMultiplier = 10f)
    {
        targetScale = newScale;
        speed = speedMultiplier;
        isAnimating = true;
    }

    /// <summary>
    /// Stop animating and keep the current scale.
    /// </summary>
    public void ResetScale()
    {
        targetScale = transform.localScale;
        isAnimating = false;
    }
}
