/*
 * Plays a short entrance bounce on a single digit, either a scale pulse or a vertical hop, delayed
 * by the digit's index. Each mode runs as a coroutine and restores the pose captured when Play was
 * called.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class DigitBounce : MonoBehaviour
{
    [HideInInspector] public float delayPerDigit = 0.05f;
    [HideInInspector] public float bounceScale = 1.4f;
    [HideInInspector] public float bounceHeight = 25f;
    [HideInInspector] public float duration = 0.3f;

    private Vector3 originalScale;
    private Vector3 originalPos;

    public void Play(int digitIndex, DigitEnterAnimation mode)
    {
        // The current pose is captured on each Play and restored at the end of the animation.
        originalScale = transform.localScale;
        originalPos = transform.localPosition;

        // Example: index 3 with 0.05 s per digit starts 0.15 s after Play, so the digits bounce
        // one after another.
        float delay = digitIndex * delayPerDigit;

        switch (mode)
        {
            case DigitEnterAnimation.ScaleBounce:
                StartCoroutine(ScaleBounce(delay));
                break;

            case DigitEnterAnimation.PositionBounce:
                StartCoroutine(PositionBounce(delay));
                break;
        }
    }

    private IEnumerator ScaleBounce(float delay)
    {
        yield return new WaitForSeconds(delay);

        float timer = 0f;

        while (timer < duration)
        {
            timer += Time.deltaTime;
            float t = timer / duration;

            // Scale rises linearly from 1 to bounceScale over the first half of the animation and
            // falls back over the second half. A final t above 1 clamps to 1 in Lerp.
            float s = t < 0.5f
                ? Mathf.Lerp(1f, bounceScale, t / 0.5f)
                : Mathf.Lerp(bounceScale, 1f, (t - 0.5f) / 0.5f);

            transform.localScale = originalScale * s;
            yield return null;
        }

        transform.localScale = originalScale;
    }

    private IEnumerator PositionBounce(float delay)
    {
        yield return new WaitForSeconds(delay);

        float timer = 0f;

        while (timer < duration)
        {
            timer += Time.deltaTime;
            float t = timer / duration;

            // quick up + down
            float offset = Mathf.Sin(t * Mathf.PI) * bounceHeight;
            transform.localPosition = originalPos + new Vector3(0, offset, 0);

            yield return null;
        }

        transform.localPosition = originalPos;
    }
}
