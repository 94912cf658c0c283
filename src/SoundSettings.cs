using UnityEngine;

/// <summary>
/// The three volume bars (sound, menu sounds, music) and what each plays at. A bar runs 0..1 in
/// steps of 10%; every step is the same number of decibels, so the bar sounds even, 0 is
/// silence, and a full bar plays at half gain. The player's bars live in the profile; a bar the
/// player never moved reads the project default.
/// </summary>
public static class SoundSettings
{
    private const float DefaultVolume = 1f;
    private const float Step = 0.1f;
    private const float DecibelsPerStep = 4f;
    /// <summary>The gain of a full bar, leaving headroom for sounds that stack.</summary>
    private const float FullBarGain = 0.5f;

    public static float SoundVolume => ProfileService.SoundVolume ?? DefaultVolume;
    public static float MenuSoundVolume => ProfileService.MenuSoundVolume ?? DefaultVolume;
    public static float MusicVolume => ProfileService.MusicVolume ?? DefaultVolume;

    public static void SetSoundVolume(float volume) =>
        ProfileService.SetVolumes(Mathf.Clamp01(volume), MenuSoundVolume, MusicVolume);

    public static void SetMenuSoundVolume(float volume) =>
        ProfileService.SetVolumes(SoundVolume, Mathf.Clamp01(volume), MusicVolume);

    public static void SetMusicVolume(float volume) =>
        ProfileService.SetVolumes(SoundVolume, MenuSoundVolume, Mathf.Clamp01(volume));

    /// <summary>The gain battle and world sounds play at.</summary>
    public static float SoundGain => FullBarGain * Loudness(SoundVolume);
    /// <summary>The gain menu sounds play at.</summary>
    public static float MenuSoundGain => FullBarGain * Loudness(MenuSoundVolume);
    /// <summary>The gain the music plays at.</summary>
    public static float MusicGain => FullBarGain * Loudness(MusicVolume);

    /// <summary>
    /// A bar position as a linear amplitude: 1 at a full bar, DecibelsPerStep quieter per step
    /// down, 0 at an empty bar. With 4 dB steps, 50% is 20 dB down, a factor of 0.1.
    /// </summary>
    public static float Loudness(float bar)
    {
        if (bar <= 0f) return 0f;
        float decibels = (Mathf.Min(bar, 1f) - 1f) / Step * DecibelsPerStep;
        return Mathf.Pow(10f, decibels / 20f);
    }

    /// <summary>
    /// The bar position for an old linear multiplier (profiles before version 3 stored those), the
    /// inverse of Loudness rounded to a step: 1 stays a full bar, 0.1 lands on 50%. Only exactly 0
    /// maps to silence; anything quieter than the lowest step keeps the lowest step.
    /// </summary>
    public static float FromLinear(float multiplier)
    {
        if (multiplier <= 0f) return 0f;
        float bar = 1f + 20f * Mathf.Log10(multiplier) / DecibelsPerStep * Step;
        bar = Mathf.Round(bar / Step) * Step;
        return Mathf.Clamp(bar, Step, 1f);
    }
}
