using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Pulses an Image's color between two values. Attach to a graphic and
/// enable it to alternate between colorA and colorB at the configured speed.
/// </summary>
public class ImageFlasher : MonoBehaviour
{
    [SerializeField] private Image targetImage;
    [SerializeField] private Color colorA = new Color(0f, 0.6f, 0f, 1f);
    [SerializeField] private Color colorB = new Color(0.4f, 1f, 0.4f, 1f);
    [Tooltip("Pulses per second")]
    [SerializeField] private float speed = 1.5f;

    private float t;
    private bool flashing;

    private void Awake()
    {
        if (targetImage == null)
            targetImage = GetComponent<Image>();
    }

    private void OnEnable()
    {
        t = 0f;
        flashing = true;
    }

    private void OnDisable()
    {
        flashing = false;
        // Leaves the image at colorA when disabled, so a stopped flasher never freezes on a
        // mid-pulse shade.
        if (targetImage != null)
            targetImage.color = colorA;
    }

    private void Update()
    {
        if (!flashing || targetImage == null) return;
        // Unscaled time keeps the pulse running while the game is paused or time-scaled to zero;
        // one unit of t is one half-pulse from colorA to colorB.
        t += Time.unscaledDeltaTime * speed;
        float ping = Mathf.PingPong(t, 1f);
        targetImage.color = Color.Lerp(colorA, colorB, ping);
    }
}
