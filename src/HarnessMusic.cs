using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Background music: which track each screen gets, that switching back to a
/// screen lands on the track instead of restarting it, that battle tracks
/// repeat a section rather than ending, and the Music setting.
///
/// These checks are about which tracks are wanted and where playback has got
/// to rather than about what the speakers do.
/// </summary>
public static class HarnessMusic
{
    const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Only the title screen plays anything before the first run starts, so
        // wait for it to load first.
        yield return ctx.WaitUntil(() =>
            UnityEngine.Object.FindAnyObjectByType<StartScreen>() != null, 60f,
            "title screen loads");
        if (!ctx.Passed) yield break;
        yield return Expect(ctx, "title", "the title plays the title track");

        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return Expect(ctx, "act1/map", "the act 1 map plays act 1's map track");

        // The Music setting. What's checked is the number the setting
        // produces: the music's output volume follows the setting's gain.
        float before = SoundSettings.MusicVolume;
        SoundSettings.SetMusicVolume(0.3f);
        yield return ctx.Wait(0.2f);
        // The volume must be above zero and match the gain to within 0.0005, so a muted output
        // can't pass by equal zeros.
        ctx.Check(MusicPlayer.OutputVolume > 0f &&
                Mathf.Abs(MusicPlayer.OutputVolume - SoundSettings.MusicGain) < 0.0005f,
            "the Music setting sets the music's volume",
            $"{MusicPlayer.OutputVolume:0.####} for gain {SoundSettings.MusicGain:0.####}");
        // The player's own setting is put back before the other checks run.
        SoundSettings.SetMusicVolume(before);
        VolumeCurve(ctx);
        OldProfileVolumes(ctx);

        // The shop is an overlay, not a screen, and opens without leaving the
        // map - so the map's track carries on.
        var shop = ShopMenu.Instance;
        if (ctx.Check(shop != null, "the map has a shop menu"))
        {
            shop.ShowForPool("act1_shop");
            yield return ctx.Wait(1.5f);
            ctx.Check(MusicPlayer.Playing == "act1/map" && MusicPlayer.Current == "act1/map",
                "the open shop keeps the map's track", MusicPlayer.Current);
            shop.Hide();
        }

        // Be part-way through the map track before the fight, so coming back
        // to it can be told from a restart.
        yield return ctx.Wait(2f);
        // Item1 of the cursor is the playback position, the same unit as the loop points.
        int mapPosition = MusicPlayer.Cursor.Item1;

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return Expect(ctx, "act1/battle", "a normal fight plays act 1's battle track");
        var (_, loopStart, loopEnd, hasLoop) = MusicPlayer.Cursor;
        ctx.Check(hasLoop && loopStart > 0 && loopEnd > loopStart,
            "the battle track has its loop points", $"{loopStart}..{loopEnd}");

        // Past the loop end the track carries on from the loop start instead of
        // ending.
        MusicPlayer.SeekNearLoopEnd(0.3f);
        yield return ctx.Wait(1.2f);
        int position;
        (position, loopStart, loopEnd, hasLoop) = MusicPlayer.Cursor;
        ctx.Check(MusicPlayer.Playing == "act1/battle" &&
                position > loopStart &&
                position < loopStart + 44100 * 3,
            "past its loop end the track carries on from its loop start",
            $"at {position}, loop {loopStart}..{loopEnd}");

        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return Expect(ctx, "act1/victory", "winning the fight plays the fanfare");
        yield return ctx.Screenshot("victory");

        // Through the rest of the victory and back to the map.
        yield return HarnessAscension.FinishVictory(ctx);
        if (!ctx.Passed) yield break;
        yield return Expect(ctx, "act1/map", "back on the map, the map's track again");
        int back = MusicPlayer.Cursor.Item1;
        // A later position than before the fight shows the track resumed; a restart would put it
        // near the start.
        ctx.Check(back > mapPosition,
            "and it carries on from where it was, not from its start",
            $"left at {mapPosition}, now {back}");

        // Boss and elite fights get their own tracks.
        if (ctx.Check(FormationPools.IsBossFormation("storm_eagle") ||
                FormationPools.IsEliteFormation("storm_eagle"),
                "storm_eagle is a boss or elite formation"))
        {
            yield return HarnessFlows.EnterFormation(ctx, "storm_eagle");
            if (!ctx.Passed) yield break;
            string track = FormationPools.IsBossFormation("storm_eagle")
                ? "act1/boss" : "act1/elite";
            yield return Expect(ctx, track, $"a storm_eagle fight plays {track}");
        }

        // Some formations play their own pieces instead of the act's music.
        // The formation the fight reads is set directly.
        var state = ExpeditionState.Instance;
        string fought = state.currentFormation;
        // The formation name is swapped in directly and restored afterwards to the one actually
        // fought.
        state.currentFormation = "necrophobe";
        yield return Expect(ctx, "fights/battle_on_the_bridge",
            "Necrophobe plays its own track, not the act's");
        state.currentFormation = "gilgamesh";
        yield return Expect(ctx, "fights/clash_on_the_big_bridge",
            "the Weapon Master plays FF5's Big Bridge");
        state.currentFormation = fought;

        // Every track the game asks for is in the build.
        foreach (string track in new[] { "title", "game_over", "act1/map", "act1/battle",
            "act1/elite", "act1/boss", "act1/final_boss", "act1/victory", "act2/map",
            "act3/map", "act4/map", "act4/final_boss", "fights/world_revolution" })
            ctx.Check(MusicPlayer.Exists(track), $"track {track} exists");
    }

    /// <summary>
    /// The volume bar's steps, and what a full bar plays at. Every step is the
    /// same number of decibels, 0% is silence, and old linear multipliers map
    /// onto the bar (0.1 lands on 50%).
    /// </summary>
    static void VolumeCurve(HarnessContext ctx)
    {
        var steps = new List<string>();
        bool uniform = true;
        for (int i = 1; i < 10; i++)
        {
            // The ratio of the loudness at neighbouring bar steps in decibels; with each step 4
            // dB, nine steps from 10% to 100% span 36 dB.
            float db = 20f * Mathf.Log10(
                SoundSettings.Loudness((i + 1) * 0.1f) / SoundSettings.Loudness(i * 0.1f));
            steps.Add(db.ToString("0.##"));
            uniform &= Mathf.Abs(db - 4f) < 0.01f;
        }
        ctx.Check(uniform, $"every volume step is {4f} dB",
            string.Join(", ", steps));
        // The 0.5 factor is the full-bar level the check expects, so a full bar plays at 0.5 and
        // 10% must be under 0.01.
        float full = 0.5f * SoundSettings.Loudness(1f);
        float tenth = 0.5f * SoundSettings.Loudness(0.1f);
        ctx.Check(Mathf.Approximately(full, 0.5f) && SoundSettings.Loudness(0f) == 0f &&
                tenth < 0.01f,
            "a full bar plays at half, 10% far under the old 10%, 0 is silent",
            $"100% {full:0.###}, 10% {tenth:0.####}");
        // A tiny nonzero multiplier maps to 0.1, the lowest step, so it is not turned into
        // silence; only exactly 0 maps to 0.
        ctx.Check(Mathf.Approximately(SoundSettings.FromLinear(0.1f), 0.5f) &&
                Mathf.Approximately(SoundSettings.FromLinear(1f), 1f) &&
                SoundSettings.FromLinear(0f) == 0f &&
                Mathf.Approximately(SoundSettings.FromLinear(0.0001f), 0.1f),
            "old multipliers map onto the bar (0.1 -> 50%, a tiny one keeps a step)",
            $"{SoundSettings.FromLinear(0.1f):0.##}, {SoundSettings.FromLinear(1f):0.##}, {SoundSettings.FromLinear(0.0001f):0.##}");
    }

    /// <summary>
    /// The migration of a v2 profile, through the service's load pipeline.
    /// The profile file is replaced for the check and restored afterwards.
    /// </summary>
    static void OldProfileVolumes(HarnessContext ctx)
    {
        string path = ProfileService.FilePathForTests;
        // A missing profile file is remembered as null so the finally deletes the test file
        // instead of leaving it behind.
        string original = System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null;
        try
        {
            System.IO.File.WriteAllText(path,
                "{\"version\":2,\"soundVolume\":0.1,\"menuSoundVolume\":0.1,\"musicVolume\":0.0}");
            ProfileService.ReloadForTests();
            var p = ProfileService.Profile;
            ctx.Check(p.version == 3 && Near(p.soundVolume, 0.5f) && Near(p.menuSoundVolume, 0.5f) &&
                    Near(p.musicVolume, 0f),
                "an old profile's 10% bars move to 50%, muted stays muted",
                $"v{p.version}: {p.soundVolume} / {p.menuSoundVolume} / {p.musicVolume}");
            // A migrated 0.5 bar at the 0.5 factor must play at 0.05, half the old linear 0.1.
            float perceived = 0.5f * SoundSettings.Loudness(p.soundVolume.GetValueOrDefault());
            ctx.Check(Mathf.Abs(perceived - 0.05f) < 0.0005f,
                "and sound plays at half its old 0.1", perceived.ToString("0.####"));
        }
        finally
        {
            if (original != null) System.IO.File.WriteAllText(path, original);
            else System.IO.File.Delete(path);
            // Reloading after restoring makes the service drop the test profile it loaded.
            ProfileService.ReloadForTests();
        }
    }

    /// <summary>
    /// A null volume never counts as near, so a field lost in migration fails the check.
    /// </summary>
    static bool Near(float? value, float want) =>
        value.HasValue && Mathf.Abs(value.Value - want) < 0.001f;

    static IEnumerator Expect(HarnessContext ctx, string track, string label)
    {
        yield return ctx.WaitUntil(() => MusicPlayer.Playing == track, 10f, label);
    }
}
