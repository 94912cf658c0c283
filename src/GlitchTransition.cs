/*
 * Drives a per-run copy of glitchMaterial on the screen image, setting its _Intensity and
 * _Dissolve properties each frame. Working on a copy leaves the shared material asset unchanged,
 * and the copy is destroyed when the effect ends.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Entrance: the glitch intensity builds up over the screen.
/// Reveal: a full-screen glitch material dissolves the frozen background.
/// Assign the glitch Material to <c>glitchMaterial</c>.
/// </summary>
public class GlitchTransition : ScreenTransitionBase
{
    [SerializeField] private float duration = 0.5f;
    [SerializeField] private float maxIntensity = 1f;
    [SerializeField] private Material glitchMaterial;

    protected override IEnumerator RunReveal(float speed)
    {
        Material mat = new Material(glitchMaterial);
        screenImage.material = mat;
    
        foreach (float t in Timeline(duration, speed))
        {
            // Intensity rises from 0.2 to maxIntensity over the first two thirds of t, while
            // dissolve starts at t = 0.15 and reaches 1 at t = 1; at t = 0.5 with maxIntensity 1
            // these are 0.8 and about 0.41.
            mat.SetFloat("_Intensity", Mathf.Lerp(0.2f, maxIntensity, Mathf.Clamp01(t * 1.5f)));
            mat.SetFloat("_Dissolve", Mathf.Clamp01((t - 0.15f) / 0.85f));
            yield return null;
        }
    
        screenImage.material = null;
        Destroy(mat);
    }

    protected override IEnumerator RunEffect()
    {
        Material mat = new Material(glitchMaterial);
        screenImage.material = mat;
    
        // t advances by deltaTime/duration, so the ramp from 0 to maxIntensity takes about
        // duration seconds.
        for (float t = 0f; t < 1f; t += Time.deltaTime / duration)
        {
            float intensity = Mathf.Lerp(0f, maxIntensity, t);
            mat.SetFloat("_Intensity", intensity);
            yield return null;
        }
    
        yield return null;
        Destroy(mat);
    }
}
