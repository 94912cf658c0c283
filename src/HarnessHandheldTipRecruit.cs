using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The handheld victory tip and a lone recruit offer.
///
/// The tip over the rewards screen must take the pad cursor, page with
/// Confirm/Left/Right and close without skipping the rewards. Under the
/// handheld layout, the lone recruit's label must sit below the info box.
/// </summary>
public static class HarnessHandheldTipRecruit
{
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // Forced on for the whole scenario; the finally block turns it off on every exit,
        // including early yield breaks.
        MetaProgression.ForceActive = true;
        // Stays null until it is read below (or if the options are missing), and the finally block
        // writes it back only once it was read.
        string layout = null;
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, "handheld-tip-recruit");
            if (!ctx.Passed) yield break;

            yield return VictoryTip(ctx);
            if (!ctx.Passed) yield break;

            // Everything after this point runs under the handheld layout; the
            // finally block restores the previous layout on every exit path.
            GameplayOptions layoutOptions = MasterSettings.Instance?.gameplayOptions;
            layout = layoutOptions?.uiLayout;
            if (layoutOptions != null) layoutOptions.uiLayout = "handheld";

            yield return LoneRecruit(ctx);
        }
        finally
        {
            GameplayOptions layoutOptions = MasterSettings.Instance?.gameplayOptions;
            if (layoutOptions != null && layout != null) layoutOptions.uiLayout = layout;
            // Null hands tip enabling back to the game's own setting after the scenario forced it
            // on and off.
            TutorialTips.ForceEnabled = null;
            MetaProgression.ForceActive = false;
        }
    }

    /// Win a battle and bring the victory tip up over the rewards screen:
    /// the cursor must start on NEXT, Left/Right must move across page 2,
    /// GOT IT must close it, and the rewards must still be up afterwards.
    static IEnumerator VictoryTip(HarnessContext ctx)
    {
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;

        yield return ctx.WaitUntil(
            () => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
            30f, "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        // The rewards screen gets a second to settle before the tip is forced over it.
        yield return ctx.Wait(1f);

        // Enabling is forced first so ForceShow is not blocked by the player's tip setting.
        TutorialTips.ForceEnabled = true;
        TutorialTips.ForceShow("victory");
        yield return ctx.WaitUntil(() => TutorialTips.IsShowing, 5f,
                                   "the victory tip comes up over the rewards");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f);

        ctx.Check(HarnessFlows.HoverName() == "NextButton", "the pad cursor sits on NEXT",
                  HarnessFlows.HoverName());
        var sel = EventSystem.current?.currentSelectedGameObject;
        // The selection is checked separately from the hover, because CONTINUE holding the
        // selection would let Confirm reach the rewards.
        ctx.Check(sel != null && sel.name == "NextButton",
                  "and the rewards' CONTINUE doesn't hold the selection under it",
                  sel != null ? sel.name : "none");
        yield return ctx.Screenshot("victory_tip_page1");

        // Confirm on page 1 turns the page.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.Wait(0.6f);
        // The button keeps the name NextButton on page 2, where it reads GOT IT.
        ctx.Check(TutorialTips.IsShowing && HarnessFlows.HoverName() == "NextButton",
                  "Confirm turns the page; the cursor is on GOT IT", HarnessFlows.HoverName());

        // Page 2's row is BACK / GOT IT.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft, 3);
        yield return ctx.Wait(0.3f);
        ctx.Check(HarnessFlows.HoverName() == "BackButton", "Left reaches BACK",
                  HarnessFlows.HoverName());
        yield return ctx.Screenshot("victory_tip_page2_back");

        yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight, 3);
        yield return ctx.Wait(0.3f);
        ctx.Check(HarnessFlows.HoverName() == "NextButton", "Right goes back to GOT IT",
                  HarnessFlows.HoverName());
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.WaitUntil(() => !TutorialTips.IsShowing, 3f, "GOT IT closes the tip");
        if (!ctx.Passed) yield break;

        // The press that closed the tip must not also have moved the rewards on.
        TutorialTips.ForceEnabled = false;  // nothing else may open
        ctx.Check(BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
                  "the rewards are still up, not skipped by the tip's press");

        yield return FinishVictory(ctx);
    }

    /// Enter the nearest recruit node and check the lone recruit's label
    /// against the info box.
    static IEnumerator LoneRecruit(HarnessContext ctx)
    {
        ctx.Check(HandheldUi.Active, "the handheld layout is on");

        // The lowest point.y is taken as the nearest node; with no recruit node this is null and
        // the scenario stops.
        Map.MapNode node = Map.MapView.Instance.MapNodes
            .Where(n => n.Node.nodeType == Map.NodeType.Recruit)
            .OrderBy(n => n.Node.point.y)
            .FirstOrDefault();
        if (!ctx.Check(node != null, "the map has a recruit node")) yield break;

        yield return ctx.WaitUntil(() => !Map.MapPlayerTracker.Instance.Locked, 10f,
                                   "the map is selectable");
        if (!ctx.Passed) yield break;
        // Re-entering only after the tracker unlocks; an earlier call could be ignored while the
        // map is locked.
        Map.MapPlayerTracker.Instance.ReenterNode(node.Node.point);

        yield return HarnessFlows.PassRecruitCamp(ctx);
        yield return ctx.WaitUntil(
            () => {
                SlayRecruitSceneController scene = Object.FindAnyObjectByType<SlayRecruitSceneController>();
                return scene != null && scene.IsInitialized;
            },
            30f, "the recruit screen opens");
        if (!ctx.Passed) yield break;
        // Without this wait the cards are mid-tween and positions would be measured wrong.
        yield return ctx.Wait(1.5f);  // cards tween in

        // Only active, enabled menus count, so hidden pooled menus don't inflate the number.
        int slain = Object.FindObjectsByType<RecruitSlayMenu>(FindObjectsSortMode.None)
                          .Count(m => m.isActiveAndEnabled);
        ctx.Check(slain == 1, "one recruit on offer", slain.ToString());

        RectTransform label = GameObject.Find("Recruit Hover Label")?.transform as RectTransform;
        RectTransform panel = InfoBoxController.Instance != null
            ? InfoBoxController.Instance.transform as RectTransform : null;
        if (ctx.Check(label != null && panel != null, "the RECRUIT label and the info box are both up"))
        {
            // Compared in screen space, as the player sees it.
            const float Gap = 60;

            // ScreenRect has y up, so the label's yMax is its top edge and the box's yMin is its
            // bottom edge.
            float labelBottom = ScreenRect(label).yMax;
            float boxTop = ScreenRect(panel).yMin;
            ctx.Check(labelBottom <= boxTop, "the RECRUIT label stays below the info box",
                      $"label top {labelBottom:0}, box bottom {boxTop:0} (screen px)");
            // Example: label top 400, box bottom 450 gives a gap of 50, under 60, so it passes;
            // 470 would fail.
            ctx.Check(boxTop - labelBottom < Gap, "and the card fills the room up to the box",
                      $"gap {boxTop - labelBottom:0} px");
        }
        yield return ctx.Screenshot("handheld_lone_recruit");
    }

    /// A RectTransform's rect, as screen pixels with y UP, read through its
    /// root canvas's camera unless the canvas is a screen-space overlay.
    static Rect ScreenRect(RectTransform rt)
    {
        // The root canvas decides the render mode; with no canvas or an overlay canvas the camera
        // is null, as WorldToScreenPoint expects for overlays.
        Canvas canvas = rt.GetComponentInParent<Canvas>()?.rootCanvas;
        Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay
            ? null : canvas.worldCamera;
        Vector3[] c = new Vector3[4];
        rt.GetWorldCorners(c);
        // Corner 0 is bottom-left and corner 2 is top-right, giving min and max directly.
        Vector2 min = RectTransformUtility.WorldToScreenPoint(cam, c[0]);
        Vector2 max = RectTransformUtility.WorldToScreenPoint(cam, c[2]);
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    /// Confirm past the victory flow and back to the map, committing any
    /// level-up panel that comes up on the way.
    static IEnumerator FinishVictory(HarnessContext ctx)
    {
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        FieldMenu menu = BattleController.Instance != null
            ? BattleController.Instance.fieldMenu : null;
        // At most 24 one-second rounds, so a stuck victory flow can't hold the scenario forever.
        for (int i = 0; i < 24; i++)
        {
            yield return ctx.Wait(1f);
            // The loop stops once the battle is gone or the field menu leaves the victory flow.
            if (BattleController.Instance == null || menu == null
                || !menu.isActiveAndEnabled || !menu.IsVictoryFlowActive) break;
            if (menu.IsLevelUpPanelActive)
            {
                // Clear the selected row's unspent points and commit the panel.
                PartyMember row = menu.GetSelectedEntry()?.partyMember;
                // The selected row's points are zeroed so committing the panel has nothing left to
                // place.
                if (row != null) row.UnspentStatPoints = 0;
                menu.OnAllStatsPutIn();
                continue;
            }
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        }

        // Back on the map also requires the tracker unlocked, so the next step can select a node.
        yield return ctx.WaitUntil(
            () => BattleController.Instance == null && HarnessFlows.MapReady()
                  && !Map.MapPlayerTracker.Instance.Locked, 30f, "back on the map");
        yield return ctx.Wait(0.5f);
    }
}
