/*
 * Reveals a TextMeshPro line by raising maxVisibleCharacters, spending a time budget scaled by the
 * voice's speed. The character count is measured lazily on the first Advance or Finish. Letters
 * and digits request blips through VoiceBlips.Play, and sentence or clause punctuation inserts a
 * pause before the next character.
 */
using System;
using TMPro;
using UnityEngine;

/// <summary>
/// Paces a TMP_Text's maxVisibleCharacters through time — beats at
/// punctuation, pitched blips from VoiceBlips, and a skip that
/// settles the whole line.
/// </summary>
public sealed class DialogueTyper
{
    const float BaseCharsPerSecond = 45f;

    readonly VoiceBlips.Voice voice;
    readonly float volume;
    float budget;
    int shown;
    float pause;
    /// <summary>
    /// -1 means not yet measured, so Done stays false until Advance or Finish runs.
    /// </summary>
    int total = -1;

    public DialogueTyper(VoiceBlips.Voice voice, float volume = 1f)
    {
        this.voice = voice ?? VoiceBlips.Default;
        this.volume = volume;
    }

    public bool Done(TMP_Text text) => total >= 0 && shown >= total;

    /// <summary>Advances one frame of real time; true when fully shown.</summary>
    public bool Advance(TMP_Text text, float dt)
    {
        if (text == null) return true;
        if (total < 0) { text.ForceMeshUpdate(); total = text.textInfo.characterCount; }
        if (pause > 0f) { pause -= dt; return false; }
        // At speed 1, a 1/60 s frame adds 0.75 characters, so one appears roughly every other
        // frame; speeds below 0.2 count as 0.2.
        budget += dt * BaseCharsPerSecond * Mathf.Max(0.2f, voice.speed);
        var info = text.textInfo;
        while (budget >= 1f && shown < total)
        {
            budget -= 1f;
            var ch = shown < info.characterInfo.Length ? info.characterInfo[shown].character : ' ';
            shown++;
            if (char.IsLetterOrDigit(ch) && shown % Mathf.Max(1, voice.every) == 0)
                VoiceBlips.Play(voice, shown, volume);
            var beat = ch switch { '!' or '?' or '.' => 0.22f, ',' or ';' or ':' => 0.10f, _ => 0f };
            // a run of punctuation breathes once
            var repeats = shown < total && shown < info.characterInfo.Length
                && info.characterInfo[shown].character == ch;
            // No beat after the last character or inside a run like "...", where only the final
            // dot pauses. Zeroing the budget keeps leftover time from spilling past the pause.
            if (beat > 0f && shown < total && !repeats)
            {
                pause = beat / Mathf.Max(0.2f, voice.speed);
                budget = 0f;
                break;
            }
        }
        text.maxVisibleCharacters = shown;
        return shown >= total;
    }

    public void Finish(TMP_Text text)
    {
        if (total < 0 && text != null) { text.ForceMeshUpdate(); total = text.textInfo.characterCount; }
        shown = Math.Max(shown, total);
        if (text != null) text.maxVisibleCharacters = int.MaxValue;
    }
}
