/*
 * Twists the full-screen image around its center by animating the twirl material's _TwirlAngle
 * between 0 and maxAngle. Each run copies twirlMaterial into a new Material, assigns it to
 * screenImage and destroys the copy at the end, so the asset is not changed. RunReveal steps
 * through the base Timeline at the given speed with EaseIn; RunEffect winds the angle up linearly
 * in scaled time; PlayReverse captures the screen into rt and unwinds the twirl over it, then
 * hides the image and releases the texture.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// Twirl: the screen twists around its center through the twirl material.
/// </summary>
public class TwirlTransition : ScreenTransitionBase, IReversibleTransitionEffect, IVariableDurationTransitionEffect
{
    [SerializeField] private float duration = 0.5f;
    [SerializeField] private float maxAngle = 30f; // angle at which the twirl completes
    [SerializeField] private Material twirlMaterial;

    public float Duration { get => duration; set => duration = value; }

    protected override IEnumerator RunReveal(float speed)
    {
        Material mat = new Material(twirlMaterial);
        screenImage.material = mat;
        foreach (float t in Timeline(duration, speed))
        {
            mat.SetFloat("_TwirlAngle", Mathf.Lerp(0f, maxAngle, EaseIn(t)));
            yield return null;
        }

        screenImage.material = null;
        Destroy(mat);
    }

    protected override IEnumerator RunEffect()
    {
        Material mat = new Material(twirlMaterial);
        screenImage.material = mat;

        // t grows after each yield, so the first frame shows angle 0; at 60 fps a 0.5-second
        // duration takes about 30 frames.
        float t = 0f;
        while (t < 1f)
        {
            float angle = Mathf.Lerp(0, maxAngle, t);
            mat.SetFloat("_TwirlAngle", angle);

            yield return null;
            t += Time.deltaTime / duration;
        }

        // One extra frame holds the last angle before the copy is destroyed.
        yield return null;
        Destroy(mat);
    }

    public System.Collections.IEnumerator PlayReverse()
    {
        // Capture the screen and unwind the twirl over it.
        rt = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        screenImage.texture = rt;
        screenImage.gameObject.SetActive(true);

        screenImage.color = Color.white;

        yield return RunEffectReverse();

        // hide after reveal
        screenImage.color = Color.clear;
        screenImage.material = null;
        screenImage.gameObject.SetActive(false);
        screenImage.texture = null;
        rt.Release();
        Destroy(rt);
    }

    private System.Collections.IEnumerator RunEffectReverse()
    {
        Material mat = new Material(twirlMaterial);
        screenImage.material = mat;

        // Unwind the twirl using the material's _TwirlAngle (same behavior as RunEffect)
        float t = 0f;
        while (t < 1f)
        {
            // Runs RunEffect backwards, from maxAngle down to 0.
            float angle = Mathf.Lerp(maxAngle, 0f, t);
            mat.SetFloat("_TwirlAngle", angle);

            yield return null;
            t += Time.deltaTime / duration;
        }

        yield return null;
        Destroy(mat);
    }
}
