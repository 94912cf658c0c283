/*
 * Pulses a SpriteRenderer's colour between two colours while enabled, and leaves it at colorA when
 * disabled.
 */
using UnityEngine;

public class SpriteFlasher : MonoBehaviour
{
    [SerializeField] private SpriteRenderer targetRenderer;
    [SerializeField] private Color colorA = new Color(0f, 0.6f, 0f, 1f);
    [SerializeField] private Color colorB = new Color(0.4f, 1f, 0.4f, 1f);
    [Tooltip("Pulses per second")]
    [SerializeField] private float speed = 1.5f;

    private bool flashing = false;

    void OnEnable()
    {
        flashing = true;
    }

    void OnDisable()
    {
        flashing = false;
        if (targetRenderer != null)
        {
            targetRenderer.color = colorA;
        }
    }

    void Update()
    {
        if (!flashing || targetRenderer == null) return;

        // PingPong rises from 0 to 1 and back again; at a speed of 1.5 each half of the pulse
        // takes about 0.67 s.
        float t = Mathf.PingPong(Time.time * speed, 1f);
        targetRenderer.color = Color.Lerp(colorA, colorB, t);
    }
}
