using UnityEngine;

// Attach to any SpriteRenderer.
// Call SetFill(ratio) to resize it independently of its parent.
[RequireComponent(typeof(SpriteRenderer))]
public class SpriteFiller : MonoBehaviour
{
    private SpriteRenderer _sr;
    private Vector3 _originalScale;
    private Vector3 _originalLocalPos;
    private float _fullWidth; // world-space width at scale = original

    void Awake()
    {
        _sr = GetComponent<SpriteRenderer>();
        _originalScale = transform.localScale;
        _originalLocalPos = transform.localPosition;
        // Needs a sprite assigned. This is the sprite width times the starting x scale.
        _fullWidth = _sr.sprite.bounds.size.x * _originalScale.x;
    }

    public void SetFill(float ratio)
    {
        // Out-of-range ratios pin to empty or full.
        ratio = Mathf.Clamp01(ratio);

        transform.localScale = new Vector3(
            _originalScale.x * ratio,
            _originalScale.y,
            _originalScale.z
        );

        // Keep the left edge where it was, so the sprite shrinks towards the left.
        float newWidth = _fullWidth * ratio;
        // For example, full width 4 and ratio 0.25 give width 1, so x = original − 2 + 0.5. The
        // left edge stays at original − 2. This assumes a centred pivot.
        float shift = _originalLocalPos.x - (_fullWidth * 0.5f) + (newWidth * 0.5f);

        transform.localPosition = new Vector3(
            shift,
            _originalLocalPos.y,
            _originalLocalPos.z
        );
    }
}
