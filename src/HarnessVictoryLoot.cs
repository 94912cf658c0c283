using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The post-victory Take screen end to end, through the same input the game is played with.
///
/// Each row carries an item, and the screen takes one item at a time:
///
///   - The cursor opens on the first item, with the finger on it, and a card for the item
///     under the cursor beside the panel.
///   - Confirm takes the item under the cursor, and the cursor moves to the next item.
///   - CONTINUE is inert while an item is untaken and points the cursor back at an item.
///   - A click takes the item under the pointer.
///   - TAKE ALL takes everything left and lands the cursor on CONTINUE.
///   - From CONTINUE, up puts the cursor back on a taken item, which keeps its card.
///
/// The level-up screens that follow are then worked through, by keys and by mouse.
/// </summary>
public static class HarnessVictoryLoot
{
    const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // ForceGate stays set for the whole run and goes back to null in the finally block, so a
        // failed or abandoned scenario leaves the picker as the game would have it.
        VictoryLootPicker.ForceGate = true;
        try
        {
            // The inner run is stepped by hand so that the finally block below runs even when the
            // scenario stops partway through.
            IEnumerator run = Run(ctx);
            while (run.MoveNext())
                yield return run.Current;
        }
        finally
        {
            VictoryLootPicker.ForceGate = null;
            // A pointer left simulated would keep later scenarios in mouse mode over a spot on the
            // screen.
            CursorModeService.SimulatePointer(null);
        }
    }

    static IEnumerator Run(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // A party four floors in, so the battle carries exp to take on the rewards screen.
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;

        // Each member one point short of the next level, so the level-up screens open
        // after the rewards.
        foreach (BattlePlayer member in BattleController.Instance.playerUnits)
        {
            var pm = member.partyMember;
            // Max keeps any exp above the threshold, so a member already past it is never pulled
            // back. For a threshold of 120, exp becomes 119 unless it is already higher.
            pm.Exp = Mathf.Max(pm.Exp, LuaLevelingRules.GetExpForLevel(pm, pm.Level + 1) - 1);
        }

        // The drops this scenario takes are added on top of the battle's own.
        BattleController.ExtraDropsForTest = new List<string>
        {
            "consumable:potion", "weapon:bamboo_katana", "consumable:toxic_potion",
        };

        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;

        // Only a win gets this far, so a rewards screen that never shows fails the scenario
        // outright.
        yield return ctx.WaitUntil(() => BattleView.Instance.IsVictoryScreenShowing,
            30f, "the rewards screen comes up", required: true);
        if (!ctx.Passed) yield break;

        yield return Rewards(ctx);
        if (!ctx.Passed) yield break;

        // The stat screens come after the rewards.
        FieldMenu menu = BattleController.Instance.fieldMenu;
        yield return ctx.WaitUntil(
            () => menu.isActiveAndEnabled && menu.IsVictoryFlowActive,
            15f, "the level-up screens come up", required: true);
        if (!ctx.Passed) yield break;
        // This pause lets the first level-up screen settle before any input is sent.
        yield return ctx.Wait(1f);
        yield return LevelUps(ctx, menu);
    }

    // --- The rewards screen -------------------------------------------------

    static IEnumerator Rewards(HarnessContext ctx)
    {
        FieldCursorNavigator nav = FieldCursorNavigator.Instance;
        VictoryLootPicker picker = VictoryLootPicker.Active;
        // With no active picker the rewards would not wait to be taken, and every later check
        // would be meaningless.
        if (!ctx.Check(picker != null, "the rewards wait for their items to be taken")) yield break;

        // Three rows are needed, because rows[0], rows[1] and rows[2] are each used on their own
        // below.
        yield return ctx.WaitUntil(() => picker.Rows.Count >= 3,
            10f, "the item rows come in", required: true);
        if (!ctx.Passed) yield break;
        // Past the entrance's animation: what is measured below is the finished placement.
        yield return ctx.Wait(1.5f);

        List<VictoryLootRow> rows = picker.Rows.ToList();
        PostVictoryContinueButton cont = Object.FindAnyObjectByType<PostVictoryContinueButton>();
        ctx.Log("rows: " + string.Join(", ",
            rows.Select(r => r.GetComponentInChildren<TMP_Text>()?.text)));

        // Both sides are cast to UnityEngine.Object, so the comparison is between references to
        // the same object.
        ctx.Check(nav.CurrentHover == (UnityEngine.Object)rows[0],
            "the cursor starts on the first item", HarnessFlows.HoverName());
        ctx.Check(BattleFingersManager.Instance.ActiveFingers.Count > 0,
            "with the finger on it");
        ctx.Check(picker.TakeAllButton != null && picker.TakeAllButton.isActiveAndEnabled,
            "TAKE ALL is up");
        CheckCard(ctx, picker, rows[0], "the item under the cursor shows on a card");
        CheckCardPlacement(ctx, picker);
        yield return ctx.Screenshot("rewards_to_take");

        // Down walks to CONTINUE, the card letting go as it does.
        for (int i = 0; i < 8 && nav.CurrentHover != (UnityEngine.Object)cont; i++)
            yield return ctx.Press(i < 5 ? KeyBindingManager.GameAction.NavigateDown
                                         : KeyBindingManager.GameAction.NavigateUp);
        if (!ctx.Check(nav.CurrentHover == (UnityEngine.Object)cont, "the cursor reaches CONTINUE",
                       HarnessFlows.HoverName())) yield break;
        CheckNoCard(ctx, picker, "the card goes away off the items");

        // CONTINUE is inert while an item is still to take.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.5f);
        // Both parts are needed: the screen must still be up, and something must still be untaken,
        // for the press to count as refused.
        ctx.Check(BattleView.Instance.IsVictoryScreenShowing && picker.HasUntaken,
            "CONTINUE does nothing with items left");
        ctx.Check(nav.CurrentHover == (UnityEngine.Object)rows[0],
            "and points back at the first item", HarnessFlows.HoverName());
        CheckCard(ctx, picker, rows[0], "with its card back");

        // Confirm takes that item, and the cursor moves to the next one.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.3f);
        // Checking that rows[1] is untaken shows that Confirm took one item and not several.
        ctx.Check(rows[0].Taken && !rows[1].Taken, "Confirm takes that item, and only it");
        ctx.Check(nav.CurrentHover == (UnityEngine.Object)rows[1],
            "the cursor moves to the next item", HarnessFlows.HoverName());
        CheckCard(ctx, picker, rows[1], "the card follows the cursor");
        ctx.Check(BattleView.Instance.IsVictoryScreenShowing, "the rewards stay up");

        // A weapon, pointed at by mouse: its card swaps to it, with its description and
        // stat lines.
        VictoryLootRow weapon = rows.FirstOrDefault(r => r.Item is WeaponJson);
        // The weapon may also be rows[1] or rows[2]. Pointing at it only shows its card and takes
        // nothing.
        if (ctx.Check(weapon != null, "a weapon dropped", string.Join(", ",
                      rows.Select(r => r.Item?.id))))
        {
            yield return PointAt(weapon);
            string text = CardText(picker.DetailCard);
            CheckCard(ctx, picker, weapon, "by mouse: the item under the pointer shows on the card");
            // Tags are stripped from both sides, so the stat text matches on its visible words
            // whatever markup each side uses.
            ctx.Check(text.Contains("Power:") && StripRichText(text).Contains(
                          StripRichText(ShopItemTooltipHelper.BuildModifierText(weapon.Item))),
                "with its description and stats, as the equip screen has them", text);
            yield return ctx.Screenshot("rewards_weapon_card");
        }

        // And the click itself: it takes what is under the pointer.
        yield return PointAt(rows[2]);
        // The click is sent straight to the row, so it does not depend on a raycast hitting it.
        UnityEngine.EventSystems.ExecuteEvents.Execute(rows[2].gameObject,
            new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current)
                { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left },
            UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
        yield return ctx.Wait(0.3f);
        // rows[1] must stay untaken here, so the check below can see Take All pick it up.
        ctx.Check(rows[2].Taken && !rows[1].Taken, "a click takes the clicked item");
        CheckCard(ctx, picker, rows[2], "its card stays up under the pointer");
        yield return ctx.Screenshot("rewards_one_left");

        // The simulated pointer is cleared first, so the keys below drive the cursor and the
        // pointer does not hold it on rows[2].
        CursorModeService.SimulatePointer(null);

        // Take All scoops what is left, arriving on CONTINUE.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp);
        yield return ctx.Press(KeyBindingManager.GameAction.TakeAll);
        yield return ctx.Wait(0.4f);
        ctx.Check(rows.All(r => r.Taken) && !picker.HasUntaken, "Take All takes everything left");
        ctx.Check(!picker.TakeAllButton.isActiveAndEnabled, "TAKE ALL goes away");
        ctx.Check(nav.CurrentHover == (UnityEngine.Object)cont,
            "the cursor lands on CONTINUE", HarnessFlows.HoverName());
        CheckNoCard(ctx, picker, "no card on CONTINUE");
        ctx.Check(BattleView.Instance.IsVictoryScreenShowing, "nothing continues by itself");
        yield return ctx.Screenshot("rewards_taken");

        // Up from CONTINUE puts the cursor back on a taken item, which keeps its card.
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateUp);
        var fromBelow = nav.CurrentHover as VictoryLootRow;
        if (ctx.Check(fromBelow != null && fromBelow.Taken,
                "the cursor goes back up onto a taken item", HarnessFlows.HoverName()))
        {
            CheckCard(ctx, picker, fromBelow, "which still shows its card");
            // The battle's own cursor must not hold a hover on the rewards.
            MonoBehaviour battleHover = BattleView.Instance.CursorNavigator?.CurrentHover as MonoBehaviour;
            ctx.Check(BattleFingersManager.Instance.ActiveFingers.Count > 0
                      && battleHover == null, "and its finger: the battle cursor stands down on the rewards",
                      "battle cursor on " + Name(battleHover));
        }
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.3f);
        ctx.Check(BattleView.Instance.IsVictoryScreenShowing, "Confirm on a taken item does nothing");
        // This uses the same down-then-up walk as above, to come back to CONTINUE from whichever
        // taken row the cursor is on.
        for (int i = 0; i < 8 && nav.CurrentHover != (UnityEngine.Object)cont; i++)
            yield return ctx.Press(i < 5 ? KeyBindingManager.GameAction.NavigateDown
                                         : KeyBindingManager.GameAction.NavigateUp);
        ctx.Check(nav.CurrentHover == (UnityEngine.Object)cont,
            "and back down to CONTINUE", HarnessFlows.HoverName());

        // With everything taken, this Confirm leaves the rewards screen. Run then waits for the
        // level-up screens.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
    }

    /// <summary>Points the cursor at a row, the way the mouse would over it.</summary>
    static IEnumerator PointAt(VictoryLootRow row)
    {
        RectTransform rt = (RectTransform)row.transform;
        // The null camera suits a screen-space overlay canvas, where world position maps straight
        // to screen pixels.
        CursorModeService.SimulatePointer(RectTransformUtility.WorldToScreenPoint(null, rt.position));
        CursorModeService.InternalRequestMouseMode(true);
        // Two frames pass so that mouse mode and the hover can catch up before anything is
        // checked.
        yield return null;
        yield return null;
    }

    static void CheckCard(HarnessContext ctx, VictoryLootPicker picker,
        VictoryLootRow row, string what)
    {
        EventDetailCard card = picker.DetailCard;
        string text = CardText(card);
        // The card must be tied to this row and must also show the item's name. Text left over
        // from another item fails the check.
        ctx.Check(card != null && card.isActiveAndEnabled && picker.DetailRow == row
                  && row.Item != null && text.Contains(row.Item.displayName),
            what, row.Item?.displayName + ": " + text);
    }

    static void CheckNoCard(HarnessContext ctx, VictoryLootPicker picker, string what)
    {
        EventDetailCard card = picker.DetailCard;
        // Off the items, the card counts as gone if it is destroyed or only disabled.
        ctx.Check(picker.DetailRow == null && (card == null || !card.isActiveAndEnabled),
            what, CardText(card));
    }

    /// <summary>
    /// The card sits to the right of the panel and inside the screen, and its top edge is
    /// a faint rim rather than a stripe.
    /// </summary>
    static void CheckCardPlacement(HarnessContext ctx, VictoryLootPicker picker)
    {
        EventDetailCard card = picker.DetailCard;
        // If no card is shown, placement is not judged here; CheckCard reports that case instead.
        if (card == null || !card.isActiveAndEnabled) return;
        var corners = new Vector3[4];
        card.Rect.GetWorldCorners(corners);
        var panel = new Vector3[4];
        ((RectTransform)picker.transform).GetWorldCorners(panel);
        var screen = new Vector3[4];
        ((RectTransform)card.GetComponentInParent<Canvas>().rootCanvas.transform)
            .GetWorldCorners(screen);

        // The corners run 0 bottom-left, 1 top-left, 2 top-right. The card's left edge must lie
        // past the panel's right edge, and the card must fit inside the root canvas.
        ctx.Check(corners[0].x > panel[2].x && corners[2].x <= screen[2].x
                  && corners[0].y >= screen[0].y && corners[1].y <= screen[1].y,
            "the card sits beside the panel, on screen",
            $"card ({corners[0].x:0},{corners[0].y:0})-({corners[2].x:0},{corners[2].y:0}), "
            + $"panel right {panel[2].x:0}, screen {screen[2].x:0}x{screen[1].y:0}");

        Image edge = card.TopEdge;
        // An alpha of at most 0.2 and a height of at most 2 units count as a rim. Anything thicker
        // or more opaque counts as a stripe.
        ctx.Check(edge != null && edge.color.a <= 0.2f && edge.rectTransform.rect.height <= 2f,
            "the card's top edge is a faint rim, not a stripe",
            edge != null ? $"colour {edge.color}, height {edge.rectTransform.rect.height}"
                         : "no top edge");
    }

    static string CardText(EventDetailCard card)
    {
        return card == null || !card.isActiveAndEnabled
            ? "(no card)"
            : string.Join(" | ", card.GetComponentsInChildren<TMP_Text>().Select(t => t.text));
    }

    // --- The level-up screens -----------------------------------------------

    static IEnumerator LevelUps(HarnessContext ctx, FieldMenu menu)
    {
        int confirms = 0;
        // Forty passes cap the loop, so a flow that never ends cannot hang the scenario. The loop
        // ends early once the menu closes or the victory flow ends.
        for (int i = 0; i < 40; i++)
        {
            if (BattleController.Instance == null || menu == null
                || !menu.isActiveAndEnabled || !menu.IsVictoryFlowActive) break;

            // The first screen is worked by keys, the second by mouse.
            bool byMouse = confirms == 1;
            PostVictoryContinueButton cont = menu.GetComponentsInChildren<PostVictoryContinueButton>().FirstOrDefault();
            if (cont != null && cont.isActiveAndEnabled)
            {
                yield return ctx.Wait(0.5f);

                string how = byMouse ? "mouse" : "keys";
                ctx.Log("continue (" + how + "): hover " + HarnessFlows.HoverName()
                        + ", finger on " + Name(FieldMenuPointerManager.CurrentOwner) + ", "
                        + $"screen fingers {BattleFingersManager.Instance?.ActiveFingers.Count}, "
                        + $"selected {EventSystem.current?.currentSelectedGameObject?.name}");
                yield return ctx.Screenshot("level_up_continue_" + how);

                if (!byMouse)
                {
                    // The cursor and the menu finger land on CONTINUE once the points are spent.
                    ctx.Check(FieldCursorNavigator.Instance.CurrentHover == (UnityEngine.Object)cont,
                        $"by {how}: the cursor lands on CONTINUE once the points are spent",
                        HarnessFlows.HoverName());
                    ctx.Check(FieldMenuPointerManager.CurrentOwner == (UnityEngine.Object)cont.transform,
                        $"by {how}: the menu finger points at CONTINUE",
                        Name(FieldMenuPointerManager.CurrentOwner));
                }
                else
                {
                    // Mouse clicks do not promise where the keyboard cursor lands, so only
                    // CONTINUE's presence is checked.
                    ctx.Check(cont.isActiveAndEnabled && !menu.IsLevelUpPanelActive,
                        "by mouse: clicking the last point brings up CONTINUE");
                }
                confirms++;

                // The pointer is cleared first, so the Confirm key acts on the keyboard cursor
                // rather than on the spot where the mouse was simulated.
                CursorModeService.SimulatePointer(null);
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            }
            else if (menu.IsLevelUpPanelActive)
            {
                PartyMember pm = menu.GetSelectedEntry()?.partyMember;
                if (byMouse)
                {
                    // By mouse: point at a stat and click it.
                    CoreStatEntry stat = menu.GetComponentsInChildren<CoreStatEntry>().FirstOrDefault();
                    if (stat != null)
                    {
                        RectTransform rt = (RectTransform)stat.transform;
                        CursorModeService.SimulatePointer(
                            RectTransformUtility.WorldToScreenPoint(null, rt.position));
                        CursorModeService.InternalRequestMouseMode(true);
                        yield return null;
                        yield return null;
                        ExecuteEvents.Execute(stat.gameObject, new PointerEventData(
                                EventSystem.current) { button = PointerEventData.InputButton.Left },
                            ExecuteEvents.pointerClickHandler);
                        ctx.Log($"clicked {stat.BaseStatKey}: {pm?.UnspentStatPoints} points left");
                    }
                }
                else
                {
                    ctx.Log($"stat points: {pm?.UnspentStatPoints} left, Confirm on {HarnessFlows.HoverName()}");
                    yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                }
            }
            else
            {
                // A sigil pick: take what the cursor is on.
                ctx.Log($"sigil pick: taking {HarnessFlows.HoverName()}");
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            }
            yield return ctx.Wait(0.6f);
        }
        // At least two are needed, because the party has several members, each one point short of
        // a level.
        ctx.Check(confirms >= 2, "both stat screens reached CONTINUE", confirms.ToString());
    }

    static string Name(Component c) => c != null ? c.name : "nothing";

    /// <summary>Rich text out of a string, to judge a card's words on what shows.</summary>
    internal static string StripRichText(string t) => Regex.Replace(t ?? "", @"<.*?>", "");
}
