/*
 * Forces each battle transition effect in turn, entering a fight from the map and ending it,
 * checked through TransitionManager, BattleSceneLoader and ScreenHost. The first fight is entered
 * by clicking a map node and its formation is saved; each later effect re-enters that formation
 * directly. Screenshots are taken at set times into each reveal. ForcedEffect is static, so a
 * finally clears it even if a check stops the loop early.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

// Each battle transition effect is forced in turn: into a fight from the map and back out,
// with screenshots along the reveal and a check that no cover is left behind.
public static class HarnessBattleTransitions
{
    /// <summary>
    /// Passed to StartNewRun so the run begins from a fixed seed.
    /// </summary>
    private const string Seed = "harness-seed-1";
    /// <summary>
    /// These are type names, compared against LastBattleEffect and shortened into screenshot names.
    /// </summary>
    private static readonly string[] Effects =
        { "GlitchTransition", "PixelateTransition", "SpiralTileTransition", "TwirlTransition", "GlassBreakTransition" };

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);

        TransitionManager transitions = TransitionManager.Instance;
        if (!ctx.Check(transitions != null, "the transitions are up")) yield break;

        // Null until the first fight's reveal begins, and set once then.
        string formation = null;
        try
        {
            foreach (string effect in Effects)
            {
                TransitionManager.ForcedEffect = effect;

                Map.MapPlayerTracker tracker = Map.MapPlayerTracker.Instance;
                // Each pass waits for the map to be unlocked and for any earlier transition to end
                // before starting the next fight.
                yield return ctx.WaitUntil(() => tracker != null && !tracker.Locked && !transitions.InTransition, 15f, $"{effect}: the map is selectable");
                if (!ctx.Passed) yield break;

                if (formation == null)
                {
                    // First one by a node click; the same formation is entered directly after.
                    yield return HarnessFlows.SelectFirstBattleNode(ctx);
                    if (!ctx.Passed) yield break;
                }
                else if (!ctx.Check(Map.MapPlayerTracker.EnterBattle(formation), $"{effect}: the fight starts from the map")) yield break;

                yield return ctx.WaitUntil(() => transitions.IsRevealing, 15f, $"{effect}: the cover starts coming off");
                if (!ctx.Passed) yield break;
                float revealStart = Time.realtimeSinceStartup;
                // The formation is only taken on the first pass, so every later effect enters the
                // same fight.
                formation ??= ExpeditionState.Instance.currentFormation;
                ctx.Check(transitions.LastBattleEffect == effect, $"{effect}: the fight came in with it", transitions.LastBattleEffect);

                // The scene should already be built but not yet started while the cover is coming
                // off.
                ctx.Check(BattleSceneLoader.IsBuilt && !BattleSceneLoader.IsStarted, $"{effect}: built behind the cover, held");

                // Samples at 0.2, 0.45 and 0.7 s; a reveal that ends sooner stops the screenshots
                // early.
                foreach (float at in new float[] { 0.2f, 0.45f, 0.7f })
                {
                    while (transitions.IsRevealing && Time.realtimeSinceStartup < revealStart + at) yield return null;
                    if (!transitions.IsRevealing) break;
                    yield return ctx.Screenshot($"{Short(effect)}_in_{Mathf.RoundToInt(at * 100)}");
                }

                yield return ctx.WaitUntil(() => BattleSceneLoader.IsStarted && !transitions.InTransition, 10f, $"{effect}: the fight starts and the reveal ends");
                if (!ctx.Passed) yield break;
                ctx.Check(!CoverShowing(), $"{effect}: nothing of the cover is left");

                // The battle on its own, not the reveal behind it.
                yield return ctx.Wait(0.5f);
                yield return ctx.Screenshot($"{Short(effect)}_battle");

                // Ending the fight starts the transition back to the map, which the next wait
                // picks up.
                GameFlowController.Instance.EndBattle();

                yield return ctx.WaitUntil(() => transitions.IsRevealing, 15f, $"{effect}: the way back starts revealing the map");
                if (!ctx.Passed) yield break;
                float backStart = Time.realtimeSinceStartup;
                ctx.Check(ScreenHost.IsFront(GameScreen.Map) && !ScreenHost.IsOpen(GameScreen.Battle),
                    $"{effect}: the map is behind the cover, the fight closed", ScreenHost.Describe());

                while (transitions.IsRevealing && Time.realtimeSinceStartup < backStart + 0.25f) yield return null;
                // Taken at 0.25 s into the reveal back, or sooner if the reveal ends first.
                yield return ctx.Screenshot($"{Short(effect)}_out");

                yield return ctx.WaitUntil(() => !transitions.InTransition, 10f, $"{effect}: the way back ends");
                ctx.Check(!CoverShowing(), $"{effect}: and leaves nothing on screen");
            }
        }
        finally
        {
            // Runs even when a failed check breaks out of the loop, so later scenarios get their
            // own effects.
            TransitionManager.ForcedEffect = null;
        }

        yield return ctx.Screenshot("map_after");
    }

    /// <summary>
    /// "GlitchTransition" gives "glitch", so screenshots are named like "glitch_in_20".
    /// </summary>
    private static string Short(string effect) => effect.Replace("Transition", "").ToLowerInvariant();

    /// An in-transition cover that's still up, looked for on every ScreenTransitionBase.
    private static bool CoverShowing()
    {
        // Any cover image still active in the hierarchy counts, whichever transition owns it.
        foreach (ScreenTransitionBase transition in Object.FindObjectsByType<ScreenTransitionBase>(FindObjectsSortMode.None))
            if (transition.CoverImage != null && transition.CoverImage.gameObject.activeInHierarchy) return true;
        return false;
    }
}
