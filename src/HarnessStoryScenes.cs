using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Every story scene plays through the scene player: it comes up dressed (a line in its box,
/// who says it, its cast on stage), Confirm reads it line by line to its end, and the player
/// hands back to whoever asked for it.
/// </summary>
public static class HarnessStoryScenes
{
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return ctx.WaitUntil(() => Object.FindAnyObjectByType<StartScreen>() != null, 60f, "title screen loads");
        if (!ctx.Passed) yield break;

        List<string> ids = Story.Scenes.Keys.OrderBy(id => id, System.StringComparer.Ordinal).ToList();
        if (!ctx.Check(ids.Count > 0, "the story has scenes")) yield break;
        CursorModeService.RequestKeyboardMode(true);

        var unplayed = new List<string>();
        foreach (string id in ids)
        {
            if (Story.PickScene(id) == null)
            {
                // A scene whose every version needs what this profile hasn't got has nothing to play.
                unplayed.Add(id);
                continue;
            }
            bool done = false;
            int steps = ScenePlayer.StepsRun;
            ScenePlayer.Play(id, () => done = true);
            yield return ctx.WaitUntil(() => done || ScenePlayer.IsPlaying, 5f, $"'{id}' comes up");
            if (!ctx.Passed) yield break;
            yield return ctx.WaitUntil(() => done || ScenePlayer.LineText != null, 10f, $"'{id}' says its first line", required: false);
            ctx.Check(done || !string.IsNullOrEmpty(ScenePlayer.LineText), $"'{id}' speaks",
                $"{ScenePlayer.LineSpeaker}: {ScenePlayer.LineText} ({ScenePlayer.ActorCount} on stage)");
            yield return ctx.Screenshot("scene_" + id);

            // Each Confirm shows the rest of a line or moves to the next; at most 200 of them.
            var lines = new List<string>();
            for (int i = 0; i < 200 && !done; i++)
            {
                if (ScenePlayer.LineText is string line && (lines.Count == 0 || lines[lines.Count - 1] != line)) lines.Add(line);
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                yield return ctx.Wait(0.1f);
            }
            ctx.Check(done && !ScenePlayer.IsPlaying, $"'{id}' plays to its end and hands back",
                $"{lines.Count} lines, {ScenePlayer.StepsRun - steps} steps");
        }
        ctx.Log("scenes with nothing to play here: " + (unplayed.Count == 0 ? "none" : string.Join(", ", unplayed)));
        ctx.Check(unplayed.Count < ids.Count, "a scene played", $"{ids.Count - unplayed.Count} of {ids.Count}");
    }
}
