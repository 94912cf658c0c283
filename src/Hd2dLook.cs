using UnityEngine;

/// <summary>
/// One battle's shading knobs, set per venue by <see cref="Hd2dLooks.For"/>.
/// </summary>
public sealed class Hd2dLook
{
    public string Id;                         // the backdrop's name, lower-cased: the key hd2d.json's backgrounds are under

    /// <summary>
    /// Without this flag the rim colour falls back to a lightened haze instead of the sun colour.
    /// </summary>
    public bool HasSun;                       // set when a venue writes a sun position
    public bool Floor = true;
    public float Horizon = 0.38f;             // as a fraction of the backdrop's height
    public float Gap = 0.1f;
    public Vector2 SunPosition = new Vector2(0.76f, 1.1f);
    public Color SunColor = new Color(1f, 0.86f, 0.6f);
    public float Glow = 0;
    public float Rays = 0;
    public float Haze = 0.18f;
    public Color HazeColor = new Color(0.8f, 0.85f, 0.9f);
    public float Drift = 0;
    public Hd2dMotion Motion;                 // what moves across the wall, if anything does
    public Color Light = Color.white;
    public float Rim = 0.22f;
    public Color RimColor = new Color(1f, 0.95f, 0.85f);
    public float FarBlur = 3.4f;
    public float NearBlur = 3.6f;
    public float BloomThreshold = 0.7f;
    public float Bloom = 0.45f;
    /// <summary>
    /// The channels are offsets, so they can go below zero.
    /// </summary>
    public Color Shadows = new Color(-0.016f, 0, 0.04f, 0);
    public Color Highlights = new Color(0.03f, 0.01f, -0.03f, 0);
    public float Contrast = 0.35f;
    public float Saturation = 1.12f;
    public float Exposure = 1;
    public float Vignette = 0.55f;
    public float Motes = 0.45f;
    public Color MotesColor = new Color(1f, 0.95f, 0.8f);
    public float Shadow = 0.55f;
    public float ShadowLength = 0.42f;
    public float Lean = 0.012f;
    public float Zoom = 0.05f;
}
