using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The page spoken in sound: a short synthesized blip per letter, pitched by
/// the speaker from voices.json in the story folder (lookup: speaker id → race id →
/// default). Clips are made in code — no audio assets to ship — and played
/// through a small pool of sources.
/// Tempo lives with the text, not here: see DialogueTyper.
/// </summary>
public sealed class VoiceBlips : MonoBehaviour
{
    public sealed class Voice
    {
        public string wave = "square"; // square | pulse | triangle | noise
        public float pitch = 1f;
        public float wobble = .06f;   // deterministic pitch wobble, ±fraction
        public int every = 2;         // blip every Nth letter
        public float speed = 1f;      // typing rate multiplier, read by DialogueTyper
        public float volume = 1f;
    }

    sealed class VoicesFile
    {
        public Voice @default;
        public Dictionary<string, Voice> speakers = new Dictionary<string, Voice>();
        public Dictionary<string, Voice> races = new Dictionary<string, Voice>();
    }

    public static readonly Voice Default = new Voice();

    static VoicesFile voices;
    static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    static VoiceBlips instance;
    readonly List<AudioSource> sources = new List<AudioSource>();
    int next;

    /// <summary>Test counter — blips requested since start (silent in batch/stub runs).</summary>
    public static int Played { get; private set; }
    public static bool CountSilent; // harness: count even in -batchmode runs

    public static Voice For(string speaker, string race = null)
    {
        Load();
        // Lookup order is speaker id, then race id, then the file's default, then the built-in
        // Default; null entries fall through.
        if (!string.IsNullOrEmpty(speaker) && voices.speakers != null
            && voices.speakers.TryGetValue(speaker, out var bySpeaker) && bySpeaker != null) return bySpeaker;
        if (!string.IsNullOrEmpty(race) && voices.races != null
            && voices.races.TryGetValue(race, out var byRace) && byRace != null) return byRace;
        return voices.@default ?? Default;
    }

    public static Voice For(BattleUnit unit) => unit switch
    {
        BattleEnemy e => For(e.enemyMember?.enemyHeader?.Id, null),
        BattlePlayer p => For(null, PartyRaces.Of(p.partyMember)?.id),
        _ => For(null, null),
    };

    static void Load()
    {
        // The file is read once per session; a later edit to voices.json isn't picked up.
        if (voices != null) return;
        try
        {
            var path = Path.Combine(Story.Folder, "voices.json");
            voices = File.Exists(path) ? JsonConvert.DeserializeObject<VoicesFile>(File.ReadAllText(path)) : null;
        }
        catch (Exception e) { Debug.LogError("[Voices] voices.json: " + e.Message); }
        // A missing, unreadable or null-parsing file leaves an empty VoicesFile so lookups fall
        // back to Default instead of failing.
        if (voices == null) voices = new VoicesFile();
    }

    /// <summary>One letter's blip. Silent in batch/stub runs — and the test harness.</summary>
    public static void Play(Voice voice, int letter, float volume = 1f)
    {
        voice ??= Default;
        // Batch, presenter-override and agent runs make no sound; they only count when CountSilent
        // is set.
        if (Application.isBatchMode || BattleController.PresenterOverride != null
            || AgentMode.Active) { if (CountSilent) Played++; return; }
        // Master sound gain and per-call times per-voice volume are each clamped to 0..1, then
        // scaled to 0.35 overall.
        var gain = Mathf.Clamp01(SoundSettings.SoundGain) * Mathf.Clamp01(volume * voice.volume) * 0.35f;
        if (gain <= 0f) return;
        // The player object is made on first audible blip and kept across scene loads.
        if (instance == null)
        {
            var go = new GameObject("VoiceBlips");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<VoiceBlips>();
        }
        var clip = Clip(voice.wave);
        if (clip == null) return;
        var src = instance.Next();
        src.clip = clip;
        src.volume = gain;
        // Sine of the letter index gives the same wobble for the same letter every time; wobble is
        // capped at ±0.3.
        var wob = Mathf.Sin(letter * 12.9898f) * Mathf.Clamp(voice.wobble, 0f, .3f);
        src.pitch = Mathf.Clamp(voice.pitch * (1f + wob), .2f, 3f);
        src.Play();
        Played++;
    }

    AudioSource Next()
    {
        // Four sources round-robin, so a new blip cuts off the oldest of four instead of the one
        // still ringing.
        while (sources.Count < 4)
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            // Blips keep sounding while the listener is paused, so dialogue over a pause menu is
            // still voiced.
            s.ignoreListenerPause = true;
            sources.Add(s);
        }
        var src = sources[next];
        next = (next + 1) % sources.Count;
        return src;
    }

    static AudioClip Clip(string wave)
    {
        // Wave names are case-insensitive; an unknown name still falls to square but is cached
        // under its own key.
        wave = string.IsNullOrEmpty(wave) ? "square" : wave.ToLowerInvariant();
        if (clips.TryGetValue(wave, out var made) && made != null) return made;
        const int rate = 22050, n = 992;       // ~45ms
        var pcm = new float[n];
        uint lfsr = 0xACE1; float noise = 0f;
        for (var i = 0; i < n; i++)
        {
            var phase = i * 880f / rate % 1f;   // 880 Hz reference; pitch scaled on play
            float s = wave switch
            {
                "pulse" => phase < 0.25f ? 1f : -1f,
                "triangle" => 4f * Mathf.Abs(phase - .5f) - 1f,
                "noise" => NoiseStep(ref lfsr, ref noise, i),
                _ => phase < .5f ? 1f : -1f,    // square
            };
            // The attack ramps over 66.15 samples, 3 ms at 22050 Hz, then decays to zero at the
            // end of the clip.
            var env = Mathf.Min(1f, i / 66.15f) * Mathf.Pow(1f - i / (float)n, 1.5f); // click-free, fast decay
            pcm[i] = s * env * 0.6f;            // amplitude floats; volume is the knob
        }
        var clip = AudioClip.Create("Voice_" + wave, n, 1, rate, false);
        clip.SetData(pcm, 0);
        clips[wave] = clip;
        return clip;
    }

    static float NoiseStep(ref uint lfsr, ref float value, int i)
    {
        // The register steps every 6 samples, holding each value so the noise is lower and coarser
        // than one step per sample.
        if (i % 6 == 0)
        {
            var bit = (lfsr ^ (lfsr >> 2) ^ (lfsr >> 3) ^ (lfsr >> 5)) & 1u;
            lfsr = (lfsr >> 1) | (bit << 15);
            value = (lfsr & 1u) == 1u ? 1f : -1f;
        }
        return value;
    }
}
