using System;
using System.Collections;

/// Plays the story's scenes at the start of a run and between acts.
public static class StoryInterludes
{
    public static bool HarnessSkip;

    public static bool Presenting { get; private set; }

    public static IEnumerator RunStart()
    {
        if (!Story.Enabled || HarnessSkip) yield break;
        bool done = false;
        Presenting = true;
        try
        {
            // The act 1 title card follows the opening scene; the run waits until the card reports
            // it is done.
            ScenePlayer.Play("opening", () => ActTitleCard.Show(1, () => done = true));
            yield return new UnityEngine.WaitUntil(() => done);
        }
        finally { Presenting = false; }
    }

    // The scenes that introduce a new stretch of the story. Acts the story
    // does not speak to simply get their title card.
    static string SceneInto(int act)
    {
        switch (act)
        {
            case 2: return "leaving_eden";
            case 4: return "ark_descends";
            default: return null;
        }
    }

    public static void ActChanged(int act, Action done)
    {
        // done must always be called, or the caller waits forever; this covers both skipping and
        // throwing.
        if (act <= 0 || !Story.Enabled || HarnessSkip) { done?.Invoke(); return; }
        try
        {
            var scene = SceneInto(act);
            if (scene != null)
                ScenePlayer.Play(scene, () => ActTitleCard.Show(act, done));
            else
                ActTitleCard.Show(act, done);
        }
        catch (Exception ex) { UnityEngine.Debug.LogException(ex); done?.Invoke(); }
    }
}
