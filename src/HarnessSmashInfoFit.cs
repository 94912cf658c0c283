using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>
/// The info box keeps its full height while the ability list is open. While aiming it shrinks to fit
/// a single line, its top stays where it was, and its foot still clears the foe's head.
/// </summary>
public static class HarnessSmashInfoFit
{
    private const string Seed = "harness-seed-1";

    /// <summary>
    /// Runs as a coroutine; each step stops as soon as a check fails, so later reads never touch a
    /// missing box or battle.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // The Card style is used: with it his chatter runs to a second line, which is what makes the
        // box grow.
        SmashAbilityMenu.SetChosen(SmashAbilityMenu.Style.Card);
        // The finally puts the menu style and HUD back even when the scenario stops early, so
        // later scenarios start from the defaults.
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, Seed);
            if (!ctx.Passed) yield break;
            SmashHud.SetEnabled(true);
            MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

            var state = ExpeditionState.Instance;
            state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
            foreach (var m in state.party.PartyMembers)
                foreach (var id in new[] { "fireball", "ice_shard", "cure" }) m.LearnActive(id);

            yield return HarnessFlows.EnterFormation(ctx, "watcher");
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.6f);

            var box = InfoBoxController.Instance != null
                ? InfoBoxController.Instance.transform as RectTransform : null;
            if (!ctx.Check(box != null, "the info box is there")) yield break;

            // The ability menu is his widest page, and the box has to hold a two-line line over it.
            yield return HarnessFlows.ActivateBattleCommand(ctx, "ABILITY");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.6f);
            // Height and top are read with the list open, since this is the reference the aiming
            // checks compare against.
            float before = box.sizeDelta.y;
            float fullTop = Top(box);
            ctx.Check(before >= 127f, "with the ability list open the box keeps its full height",
                $"{before:0.0}");
            yield return ctx.Screenshot("info_fit_list");
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
            yield return ctx.Wait(0.5f);

            // Aiming shortens his chatter to one line, and the box shrinks to fit it.
            yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
            if (!ctx.Passed) yield break;
            yield return ctx.WaitUntil(() => BattleController.Instance.IsTargetSelecting, 5f,
                "Attack asks for a target");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.8f);

            string line = InfoBoxController.Instance.CurrentMessage;
            float aimed = box.sizeDelta.y;
            // The 127 and 80 thresholds bracket the two sizes: a box that failed to shrink would
            // stay near 127 and fail here.
            ctx.Check(aimed <= 80f,
                "aiming, the box fits its line", $"{aimed:0.0} for \"{line}\"");
            // Shrinking must not move its top.
            ctx.Check(Mathf.Abs(Top(box) - fullTop) < 1f,
                "its top stays put under the NEXT bar", $"top {Top(box):0.0} vs {fullTop:0.0} (screen px)");

            // And its foot must still clear the foe's head.
            var foe = Object.FindObjectsByType<BattleEnemyActor>(FindObjectsSortMode.None)
                .FirstOrDefault(a => a.unit != null && a.unit.CurrHP > 0f && a.spriteRenderer != null);
            // Only a camera rendering to the screen and drawing the foe's layer gives screen
            // positions comparable with the box's.
            var cam = Camera.allCameras.FirstOrDefault(c => c.targetTexture == null &&
                foe != null && (c.cullingMask & (1 << foe.spriteRenderer.gameObject.layer)) != 0);
            // With no living foe or no such camera the head check is skipped rather than failed.
            if (foe != null && cam != null)
            {
                var headTop = foe.spriteRenderer.bounds;
                float top = cam.WorldToScreenPoint(new Vector3(headTop.center.x, headTop.max.y,
                    foe.transform.position.z)).y;
                // Screen y grows upward, so the foot must sit at or above the head; 2 px of slack
                // absorbs rounding.
                ctx.Check(Foot(box) >= top - 2f, "the box's foot clears the foe's head",
                    $"foot {Foot(box):0.0}, {foe.unit.UnitName}'s head {top:0.0} (screen px, up)");
            }
            yield return ctx.Screenshot("info_fit_aim");
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
            yield return ctx.Wait(0.4f);
        }
        finally
        {
            SmashAbilityMenu.SetChosen(SmashAbilityMenu.Style.Stats);
            SmashHud.SetEnabled(false);
        }
    }

    /// <summary>
    /// Shared buffer for GetWorldCorners, reused so each read does not allocate; it is not safe for
    /// overlapping calls.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    /// <summary>
    /// GetWorldCorners orders corners bottom-left, top-left, top-right, bottom-right, so 1 is a top
    /// corner and 0 a bottom one.
    /// </summary>
    private static float Top(RectTransform rt) => ScreenY(rt, 1);
    private static float Foot(RectTransform rt) => ScreenY(rt, 0);

    private static float ScreenY(RectTransform rt, int corner)
    {
        rt.GetWorldCorners(Corners);
        // Overlay canvases map world to screen without a camera and take null; other modes need
        // the canvas's camera.
        var canvas = rt.GetComponentInParent<Canvas>()?.rootCanvas;
        var p = RectTransformUtility.WorldToScreenPoint(
            canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null,
            Corners[corner]);
        return p.y;
    }
}
