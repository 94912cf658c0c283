/*
 * Fades a full-screen image from a given colour to transparent. Flash stops every coroutine on
 * this component before starting a new fade, so at most one fade runs. Unscaled time keeps the
 * fade going while the time scale is zero.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class ScreenFlashManager : MonoBehaviour
{
    public static ScreenFlashManager Instance { get; private set; }

    [SerializeField]
    private Image flashImage;

    [SerializeField]
    private float flashDuration = 0.2f;

    private void Awake()
    {
        Instance = this;
        flashImage.color = new Color(1f, 1f, 1f, 0f);
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void Flash(Color color, float duration = -1f)
    {
        if (flashImage == null || !isActiveAndEnabled)
        {
            return;
        }

        StopAllCoroutines();
        StartCoroutine(FlashRoutine(color, duration > 0f ? duration : flashDuration));
    }

    private IEnumerator FlashRoutine(Color color, float duration)
    {
        float startAlpha = color.a;
        flashImage.color = color;

        float t = 0f;
        while (t < duration)
        {
            t += Time.unscaledDeltaTime;
            // For a duration of 0.2 and a start alpha of 0.8, alpha is 0.4 after 0.1 seconds; Lerp
            // clamps at 0 past the end.
            float a = Mathf.Lerp(startAlpha, 0f, t / duration);
            flashImage.color = new Color(color.r, color.g, color.b, a);
            yield return null;
        }

        flashImage.color = new Color(color.r, color.g, color.b, 0f);
    }
}
