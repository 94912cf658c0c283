using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The sound of each transition. The clips are named after the transition
/// effect, so one clip serves every screen pairing.
/// </summary>
public static class TransitionSounds
{
    public const string Slide = "transition/slide";

    /// Which clip a transition effect uses.
    /// Effects with no clip of their own fall back to the slide.
    public static string For(Object effect)
    {
        if (effect != null && ByEffect.TryGetValue(effect.GetType().Name, out var name))
        {
            return name;
        }

        return Slide;
    }

    /// Plays the sound of a reveal, pitched up to match the reveal's speed.
    /// The pitch is clamped between 1 and 1.6.
    public static void PlayReveal(Object effect, float speed)
    {
        // Clamps speed into pitch: 0.5 plays at 1, 1.3 plays at 1.3, and 2 plays at 1.6.
        SoundPlayer.Play(For(effect), 1f, Mathf.Clamp(speed, 1f, 1.6f));
    }

    /// The Recruit scene's slide, pitched lower when leaving.
    public static void PlaySlide(bool coming)
    {
        SoundPlayer.Play(Slide, 1f, coming ? 1f : 0.85f);
    }

    private static readonly Dictionary<string, string> ByEffect = new()
    {
        { "FadeTransition", "transition/fade" },
        { "FallingBlocksTransition", "transition/blocks" },
        { "FlipTransition", "transition/flip" },
        { "GlassBreakTransition", "transition/glass" },
        { "GlitchTransition", "transition/glitch" },
        { "PixelateTransition", "transition/pixelate" },
        { "RotateTransition", "transition/rotate" },
        { "SpiralTileTransition", "transition/spiral" },
        { "TwirlTransition", "transition/twirl" },
        { "ZoomTransition", "transition/zoom" },
        { "BoxCloseTransition", "transition/box" }
    };
}
