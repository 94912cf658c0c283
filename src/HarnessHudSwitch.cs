using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Switching the Battle HUD in Config must swap the whole HUD, field menu and title as one
/// object, and never leave the old HUD's screens on top of the new one.
///
/// A pack HUD's live screens are its own <see cref="UiScreen"/>s. Each press of Right on the
/// Battle HUD row steps the setting. A pack with its own Options replaces the live screens
/// with its own, on that row. A pack without one brings the classic screens back on it.
/// Either way, exactly one HUD's screens are left. Stepping through the whole list comes
/// round to the classic HUD again.
///
/// The row is reached both from the open field menu's Config and from the title's OPTIONS.
/// </summary>
public static class HarnessHudSwitch
{
    public static IEnumerator Field(HarnessContext ctx)
    {
        // The test starts from the classic HUD so that stepping through every id, one Right press
        // each, ends back on classic.
        HudPacks.SetChosen("classic");
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, "harness-hud-switch");
            if (!ctx.Passed) yield break;
            CursorModeService.RequestKeyboardMode(true);
            yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
            yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "the menu key opens the classic field menu");
            if (!ctx.Passed) yield break;

            // Config is the first row and onward is the generic Down. A wait before
            // each press keeps a press from landing while the menu shutter is shut.
            yield return ctx.Wait(0.6f);
            yield return HarnessFlows.Activate(ctx, "Config", KeyBindingManager.GameAction.NavigateDown);
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.6f);
            // OpenAt puts the cursor straight on the Battle HUD row. The check below confirms it
            // before any Right is pressed.
            FieldMenu.Instance.GetComponentInChildren<ConfigPanel>(true).OpenAt("Graphics", "BattleHud");
            yield return ctx.Wait(0.3f);
            ctx.Check(HarnessFlows.HoverName() == "BattleHud",
                "Config > Graphics with the cursor on Battle HUD", HarnessFlows.HoverName());

            yield return StepThrough(ctx, "field");
        }
        finally
        {
            // Restoring classic in finally means a failed or aborted run never leaves a pack HUD
            // chosen for the scenarios after it.
            HudPacks.SetChosen("classic");
        }
    }

    public static IEnumerator Title(HarnessContext ctx)
    {
        // Same starting point as Field: classic first, so the loop in StepThrough comes round to
        // classic.
        HudPacks.SetChosen("classic");
        try
        {
            yield return ctx.WaitUntil(() => StartScreen.Current != null, 60f, "the title loads");
            if (!ctx.Passed) yield break;
            // Let it settle out of the fade before the screen comes down.
            yield return ctx.Wait(0.8f);
            CursorModeService.RequestKeyboardMode(true);
            // Options is opened directly rather than by navigating the title menu, so only the
            // Battle HUD row's behaviour is under test.
            StartScreen.Current.OpenOptions();
            yield return ctx.WaitUntil(() => OptionsScreen.IsOpen, 3f,
                "OPTIONS opens (classic)");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.4f);
            OptionsScreen.OpenAt("Graphics", "BattleHud");
            yield return ctx.Wait(0.3f);
            ctx.Check(HarnessFlows.HoverName() == "BattleHud",
                "Graphics with the cursor on Battle HUD", HarnessFlows.HoverName());
            yield return StepThrough(ctx, "title");
        }
        finally
        {
            // Runs even when a check breaks out early, so the chosen HUD is always put back to
            // classic.
            HudPacks.SetChosen("classic");
        }
    }

    // Right on the Battle HUD row reaches every HUD, and the classic HUD loops back round.
    // On each HUD, the hovered row must be the Battle HUD row of that HUD's own Options.
    // Only one HUD's screens may be alive at a time.
    private static IEnumerator StepThrough(HarnessContext ctx, string where)
    {
        // One press per id. With N packs, N presses step through every HUD once and land on the
        // starting one again.
        List<string> ids = HudPacks.Ids;
        for (int i = 0; i < ids.Count; i++)
        {
            string before = HudPacks.Chosen;
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
            string now = HudPacks.Chosen;
            // If a press fails to change the setting, the later checks would test the wrong HUD,
            // so the loop stops here.
            if (!ctx.Check(now != before, where + ": Right on Battle HUD steps the HUD", before + " -> " + now))
                yield break;

            // A pack with no host, or a host without an "options" screen, takes the classic branch
            // below.
            UiHost host = UiHost.For(now);
            if (host != null && host.HasScreen("options"))
            {
                // Not an immediate read: the field menu close animates, so the screen is
                // checked once it has come up rather than at the press itself.
                yield return ctx.WaitUntil(() =>
                {
                    UiScreen s = UiScreen.Top;
                    // The pack id must match as well, since an Options screen from the HUD just
                    // left could still be on top.
                    return s != null && s.Id == "options" && s.Host.PackId == now;
                }, 5f, where + ": " + now + "'s own Options comes up at once");
                if (!ctx.Passed) yield break;
                // Gives the cursor time to settle on the new screen before the hovered row is
                // read.
                yield return ctx.Wait(0.6f);

                UiFrame hover = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
                // The row id comes from the hovered frame's Lua "item" table. A frame with no
                // table gives null, reported as "(no row)".
                string row = hover != null && hover.Lua.Get("item").Type == MoonSharp.Interpreter.DataType.Table
                    ? hover.Lua.Get("item").Table.Get("id").CastToString() : null;
                ctx.Check(row == "BattleHud",
                    where + ": " + now + " opens on the Battle HUD row", row ?? "(no row)");
                if (where == "field")
                {
                    ctx.Check(FieldInputHandler.PackMenuOpen && FieldInputHandler.PackMenuScreen.Host.PackId == now,
                        "field: " + now + "'s own field menu is under it", FieldInputHandler.PackMenuScreen?.Host.PackId ?? "none");
                    ctx.Check(!HarnessFlows.FieldMenuOpen(), "field: the classic menu is gone", null);
                }
                else
                {
                    ctx.Check(!OptionsScreen.IsOpen, "title: the classic OPTIONS is gone", null);
                    bool hasTitle = UiHost.For(now).HasScreen("title");
                    // A pack without a title screen passes this check. Only a pack that has one
                    // must show its own.
                    ctx.Check(!hasTitle || UiScreen.Opened("title")?.Host.PackId == now,
                        "title: " + now + "'s own title is under it", UiScreen.Opened("title")?.Host.PackId ?? "none");
                }
                // The main rule: every shown screen belongs to the current pack, so nothing of the
                // previous HUD is left.
                ctx.Check(UiScreen.Shown().All(s => s.Host.PackId == now),
                    where + ": no screen of the old HUD is left",
                    string.Join(", ", UiScreen.Shown().Select(s => s.Id + "@" + s.Host.PackId)));
                yield return ctx.Screenshot("hud_switch_" + where + "_" + now);
            }
            else
            {
                if (where == "field")
                {
                    yield return ctx.WaitUntil(() => HarnessFlows.FieldMenuOpen()
                            && FieldMenu.Instance.currentState == global::FieldMenu.FieldMenuState.Config
                            && HarnessFlows.HoverName() == "BattleHud", 5f,
                        "field: " + now + " brings the classic menu back on Config > Graphics > Battle HUD");
                    ctx.Check(!FieldInputHandler.PackMenuOpen, "field: no pack field menu is left", null);
                }
                else
                {
                    yield return ctx.WaitUntil(() => OptionsScreen.IsOpen
                        && HarnessFlows.HoverName() == "BattleHud", 5f,
                        "title: " + now + " brings the classic OPTIONS back on Graphics > Battle HUD");
                    ctx.Check(UiScreen.Opened("title") == null, "title: the classic ladder, no pack title left", null);
                }
                // Stops here if the classic screen never returned, so the count check below is not
                // read from a half-built state.
                if (!ctx.Passed) yield break;
                // Zero shown screens means the classic HUD keeps no pack screens alive.
                ctx.Check(UiScreen.Shown().Count == 0, where + ": no pack screen is left",
                    string.Join(", ", UiScreen.Shown().Select(s => s.Id + "@" + s.Host.PackId)));
                // Let the classic open fade land before the picture, since that is what is read.
                yield return ctx.Wait(0.4f);
                yield return ctx.Screenshot("hud_switch_" + where + "_" + now);
            }
        }
        // After ids.Count presses, the setting must be back where Field or Title set it.
        ctx.Check(HudPacks.Chosen == "classic", where + ": round to CLASSIC again", HudPacks.Chosen);
    }
}
