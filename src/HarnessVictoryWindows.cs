using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Wins a fight, checks that the reward windows are laid out side by side and
/// stacked on screen, then takes the spoils with TAKE ALL and checks that the
/// command window closes up around CONTINUE.
/// </summary>
public static class HarnessVictoryWindows
{
    const string Seed = "harness-seed-1";

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // The loot gate is forced open so the scenario does not depend on
        // earlier wins.
        VictoryLootPicker.ForceGate = true;
        // The try/finally puts ForceGate back to null whether the scenario ends, breaks early or
        // throws, so later scenarios see the gate as normal.
        try
        {
            IEnumerator run = Run(ctx);
            // Stepping the inner routine by hand keeps every yield inside the try, so the finally
            // runs after the last step and not when the coroutine is only started.
            while (run.MoveNext())
            {
                yield return run.Current;
            }
        }
        finally
        {
            VictoryLootPicker.ForceGate = null;
        }
    }

    static IEnumerator Run(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // A whole party, so the party panel is there.
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(1);

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;

        // An item drop, so there is something for TAKE ALL to take.
        BattleController.ExtraDropsForTest = new List<string> { "consumable:potion" };

        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;

        yield return ctx.WaitUntil(() => BattleView.Instance.IsVictoryScreenShowing, 30f,
            "the rewards screen comes up");
        if (!ctx.Passed) yield break;
        // Let the rewards screen settle.
        yield return ctx.Wait(3f);

        VictoryWindows windows = Object.FindAnyObjectByType<VictoryWindows>();
        if (!ctx.Check(windows != null, "the rewards are tiled windows"))
        {
            yield break;
        }
        VictoryLootPicker picker = VictoryLootPicker.Active;
        if (!ctx.Check(picker != null && picker.TakeAllButton != null && picker.TakeAllButton.isActiveAndEnabled,
                "TAKE ALL is up"))
        {
            yield break;
        }
        CheckStack(ctx, windows, "with spoils to take");
        CheckCommand(ctx, windows, (picker.TakeAllButton as Component)?.transform as RectTransform, "TAKE ALL");

        // The item under the cursor opens a card to the right of the windows.
        EventDetailCard card = picker.DetailCard;
        if (ctx.Check(card != null && card.isActiveAndEnabled, "the item under the cursor shows on a card"))
        {
            Rect cardFrame = ScreenRect(card.Rect);
            Rect spoilsFrame = ScreenRect(windows.transform as RectTransform);
            // The card must lie right of the whole stack, start in the lowest 15% of the screen
            // and end below the stack's top.
            ctx.Check(cardFrame.xMin > spoilsFrame.xMax
                          && cardFrame.yMin < Screen.height * 0.15f
                          && cardFrame.yMax < spoilsFrame.yMax,
                "the card sits beside the windows, down on the bottom line",
                $"card ({cardFrame.xMin:0},{cardFrame.yMin:0})-({cardFrame.xMax:0},{cardFrame.yMax:0}), " +
                $"stack ({spoilsFrame.xMin:0},{spoilsFrame.yMin:0})-({spoilsFrame.xMax:0},{spoilsFrame.yMax:0})");
        }
        yield return ctx.Screenshot("one_fighter");

        // Take All — the spoils are taken and TAKE ALL goes.
        yield return ctx.Press(KeyBindingManager.GameAction.TakeAll, 3);
        // A few frames let the button deactivate and the layout rebuild before the state is read.
        yield return ctx.Frames(3);
        ctx.Check(!picker.HasUntaken && !picker.TakeAllButton.isActiveAndEnabled,
            "Take All takes the spoils and TAKE ALL goes");
        CheckStack(ctx, windows, "once taken");

        // The command window closes up around its remaining button.
        Rect command = Frame(windows.Commands);
        // 112 units is the height the command window must fall below once only CONTINUE is left.
        ctx.Check(command.height < 112f, "the command window closes up to CONTINUE",
            $"{command.height:0} tall");

        yield return ctx.Screenshot("taken");
    }

    /// <summary>A window's NES frame, in world corners.</summary>
    static Rect Frame(RectTransform panel)
    {
        RectTransform inner = panel == null
            ? null
            : panel.Find("NesFrame") as RectTransform;
        // A missing panel or frame gives a zero rect; CheckStack counts that as a failure through
        // its width test.
        return inner == null ? default : ScreenRect(inner);
    }

    /// <summary>A rect's bottom-left and top-right world corners.</summary>
    static Rect ScreenRect(RectTransform rt)
    {
        Vector3[] corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0 and 2
        // are the opposite extremes.
        return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
    }

    /// <summary>The four windows tiled at the bottom — totals over the party
    /// window over the spoils window, and the command window beside the
    /// spoils window with their tops level.</summary>
    static void CheckStack(HarnessContext ctx, VictoryWindows windows, string when)
    {
        // Only the windows still up take part.
        RectTransform[] panels = new[] { windows.Totals, Find(windows, "Party panel"),
                                         Find(windows, "Item Panel"), windows.Commands };
        // Inactive or missing panels are dropped, so the count check below fails if any of the
        // four windows is gone.
        List<RectTransform> active = panels.Where(p => p != null && p.gameObject.activeInHierarchy).ToList();
        List<Rect> rects = active.Select(Frame).ToList();
        Rect screen = new Rect(0, 0, Screen.width, Screen.height);
        string layout = string.Join("; ",
            active.Select((p, i) => $"{p.name} ({rects[i].xMin:0},{rects[i].yMin:0})-" +
                $"({rects[i].xMax:0},{rects[i].yMax:0})"));

        // Index order follows panels: 0 totals, 1 party, 2 spoils, 3 commands; the layout test
        // below relies on it.
        ctx.Check(rects.Count == 4 && rects.All(r => r.width > 0), $"{when}: totals, party, spoils and command windows", layout);
        ctx.Check(rects.All(r => r.xMin >= screen.xMin && r.xMax <= screen.xMax
                              && r.yMin >= screen.yMin && r.yMax <= screen.yMax),
            $"{when}: every window on screen", layout);

        bool overlap = false;
        for (int i = 0; i < rects.Count; i++)
        {
            // Each pair is tested once; Rect.Overlaps is strict, so windows that share an edge
            // still pass.
            for (int j = i + 1; j < rects.Count; j++)
            {
                overlap |= rects[i].Overlaps(rects[j]);
            }
        }
        ctx.Check(!overlap, $"{when}: no window over another", layout);

        // Indexing assumes all four are present; with fewer the failure is already reported above.
        if (rects.Count == 4)
        {
            ctx.Check(rects[0].yMin > rects[1].yMax && rects[1].yMin > rects[2].yMax
                      && rects[1].yMin > rects[3].yMax
                      && rects[2].xMax < rects[3].xMin
                      && Mathf.Abs(rects[2].yMax - rects[3].yMax) < 1f,
                $"{when}: totals over party over spoils, the commands beside the spoils, tops level", layout);
        }

        // The stack is only as tall as its rows.
        RectTransform root = (RectTransform)windows.transform;
        float scale = root.lossyScale.y;
        // The height is in local units, before scale; the scale only goes into the message.
        ctx.Check(root.rect.height < 600, $"{when}: the stack is only as tall as its rows",
            $"{root.rect.height:0} units (scale {scale:0.00})");

        // The CONTINUE button is in the command window.
        RectTransform command = windows.Commands == null
            ? null : windows.Commands.Find("Continue Button") as RectTransform;
        CheckCommand(ctx, windows, command, "CONTINUE");
    }

    /// <summary>A command button sits inside its window's frame.</summary>
    static void CheckCommand(HarnessContext ctx, VictoryWindows windows, RectTransform command, string name)
    {
        if (command == null)
        {
            ctx.Check(false, $"{name} is in the command window", "missing");
            return;
        }
        Rect frame = Frame(windows.Commands);
        Rect corners = ScreenRect(command);
        // Only the two extreme corners are tested; inside a rectangle frame that is enough for the
        // whole button.
        ctx.Check(frame.Contains(corners.min) && frame.Contains(corners.max),
            $"{name} is in the command window",
            $"{name} ({corners.xMin:0},{corners.yMin:0})-({corners.xMax:0},{corners.yMax:0}), " +
            $"window ({frame.xMin:0},{frame.yMin:0})-({frame.xMax:0},{frame.yMax:0})");
    }

    static RectTransform Find(VictoryWindows windows, string name)
        => windows.transform.Find(name) as RectTransform;
}
