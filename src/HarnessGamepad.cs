using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Controller Icons. Checks how pads are recognised, the PlayStation button names
/// and where those buttons sit, the Input Manager's axes, and then the live game:
/// the Controls page's cells, the Controller Icons setting, and the battle's
/// prompts, which must follow the pad in use or the forced style.
/// </summary>
public static class HarnessGamepad
{
    /// <summary>
    /// Handed to StartNewRun with 0 as its second argument; because it is a constant, every run of
    /// this scenario asks for the same seed.
    /// </summary>
    const string Seed = "harness-seed-1";

    /// <summary>
    /// Static checks on names, the button table and axes come first. Then the live checks follow
    /// one screen path: new run, field menu, Config, Controls, Gameplay, back out, battle. After
    /// each navigation step the coroutine stops once ctx.Passed is false, because every later step
    /// expects the screen the earlier one opened.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        // These three run before the new run starts and do not stop the scenario on failure; their
        // results are only recorded in ctx.
        CheckNames(ctx);
        CheckButtonTable(ctx);
        CheckAxes(ctx);

        yield return HarnessFlows.StartNewRun(ctx, Seed, 0);
        if (!ctx.Passed) yield break;

        // Play as if on a DualSense.
        CursorModeService.SimulateController(GamepadInput.Family.PlayStation);
        // Checked in the same frame as SimulateController, so the family and the art folder must
        // switch synchronously rather than on a later frame.
        ctx.Check(GamepadInput.ActiveFamily == GamepadInput.Family.PlayStation
                  && InputIconLibrary.ControllerStyle == "playstation",
            "a PlayStation pad picks the playstation art", InputIconLibrary.ControllerStyle);

        // The names the Controls page prints for the pad's buttons.
        string[] psNames = new[] { 0, 1, 4, 7 }.Select(i => ControlsPage.KeyName((KeyCode)(330 + i))).ToArray();
        // In Unity's KeyCode enum, 330 is JoystickButton0, so 330 + i is engine button i. psNames
        // (buttons 0, 1, 4 and 7) only feeds the failure message.
        ctx.Check(ControlsPage.KeyName((KeyCode)330) == "Cross"
                  && ControlsPage.KeyName((KeyCode)331) == "Circle"
                  && ControlsPage.KeyName((KeyCode)334) == "L1"
                  && ControlsPage.KeyName((KeyCode)337) == "Options",
            "buttons are called by their PlayStation names", string.Join(", ", psNames));

        // Each action's prompt comes from the playstation folder, named after the
        // button the engine reports.
        foreach (var (action, glyph) in new[] {
                     (KeyBindingManager.GameAction.Confirm, "joystickbutton0"),
                     (KeyBindingManager.GameAction.Cancel, "joystickbutton1"),
                     (KeyBindingManager.GameAction.ToggleMultiTarget, "joystickbutton4"),
                     (KeyBindingManager.GameAction.ToggleBattleSpeed, "joystickbutton5"),
                     (KeyBindingManager.GameAction.ToggleTickDisplay, "joystickbutton6"),
                     (KeyBindingManager.GameAction.FieldMenu, "joystickbutton7"),
                     (KeyBindingManager.GameAction.ToggleKeyItemBarLock, "joystickbutton8")})
        {
            // Every glyph is named after the engine's button number, not the PlayStation label.
            // For example, Confirm must resolve to playstation/joystickbutton0, the button KeyName
            // calls Cross.
            var icon = InputIconLibrary.GetIconForAction(action);
            ctx.Check(icon != null && icon.name == "playstation/" + glyph,
                $"{action} shows playstation/{glyph}", icon != null ? icon.name : "no art");
        }
        // Buttons 10, 11 and 13 are bound to no action here, so they are only checked for having
        // PlayStation art at all.
        foreach (int i in new[] { 10, 11, 13 })
        {
            ctx.Check(InputIconLibrary.GetIcon("playstation", (KeyCode)(330 + i)) != null,
                $"playstation/joystickbutton{i} has art", ControlsPage.KeyName((KeyCode)(330 + i)));
        }

        // Open the field menu.
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        // Passing needs both a FieldMenu instance and an active one in the hierarchy; a 5 second
        // timeout fails the check instead of hanging.
        yield return ctx.WaitUntil(() => FieldMenu.Instance != null
                                         && FieldMenu.Instance.gameObject.activeInHierarchy, 5f,
            "menu key opens the field menu");
        if (!ctx.Passed) yield break;
        // A short fixed pause before the first navigation press.
        yield return ctx.Wait(0.6f);

        // Config ▸ Controls.
        yield return HarnessFlows.Activate(ctx, "Config", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.8f);
        yield return HarnessFlows.Activate(ctx, "Controls", KeyBindingManager.GameAction.NavigateDown);
        if (!ctx.Passed) yield break;

        // Looked up once, after Controls is activated. If no ConfigPanel exists, page stays null
        // and the WaitUntil below times out and fails instead of throwing, because its lambda
        // checks page != null. The lambda reads this captured local, so a panel created later is
        // never seen.
        ConfigPanel config = UnityEngine.Object.FindAnyObjectByType<ConfigPanel>();
        ControlsPage page = config != null ? config.Controls : null;
        yield return ctx.WaitUntil(() => page != null && page.IsOpen, 3f,
            "the Controls row opens the Controls page");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);

        // Cells are named "<Action>_Controller", and each is expected to show the same
        // playstation/joystickbutton sprite that GetIconForAction gave for that action above.
        CheckCell(ctx, "Confirm_Controller", "playstation/joystickbutton0");
        CheckCell(ctx, "Cancel_Controller", "playstation/joystickbutton1");
        CheckCell(ctx, "FieldMenu_Controller", "playstation/joystickbutton7");
        CheckCell(ctx, "ToggleMultiTarget_Controller", "playstation/joystickbutton4");
        yield return ctx.Screenshot("controls_playstation");

        // An Xbox pad swaps the cells' art, and the PlayStation pad swaps it back.
        CursorModeService.SimulateController(GamepadInput.Family.Xbox);
        // Unlike the library state checked at the start, the cells are allowed two frames to pick
        // up the pad change.
        yield return ctx.Frames(2);
        CheckCell(ctx, "Confirm_Controller", "xbox/joystickbutton0");
        CheckCell(ctx, "FieldMenu_Controller", "xbox/joystickbutton7");
        yield return ctx.Screenshot("controls_xbox");
        CursorModeService.SimulateController(GamepadInput.Family.PlayStation);
        yield return ctx.Frames(2);
        CheckCell(ctx, "Confirm_Controller", "playstation/joystickbutton0");

        // Leave the page before opening Gameplay.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        // page is known non-null here, because the earlier WaitUntil only passed with a non-null,
        // open page.
        yield return ctx.WaitUntil(() => !page.IsOpen, 3f, "Cancel leaves the Controls page");
        if (!ctx.Passed) yield break;

        // The Controller Icons setting, then leave the menu so the battle's
        // prompts are on screen when the art changes under them.
        yield return ControllerIcons(ctx, page);
        if (!ctx.Passed) yield break;
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.3f);
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        // Either a destroyed or a merely deactivated menu counts as closed.
        yield return ctx.WaitUntil(() => FieldMenu.Instance == null
                                         || !FieldMenu.Instance.gameObject.activeInHierarchy, 5f,
            "the menu key closes the field menu");
        if (!ctx.Passed) yield break;

        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);

        // The Count > 0 guard matters because All() is true for an empty list; without it, a
        // battle with no prompts on screen would pass.
        var psPrompts = PromptArt();
        ctx.Check(psPrompts.Count > 0 && psPrompts.All(n => n.StartsWith("playstation/")),
            "every battle prompt shows PlayStation art", string.Join(", ", psPrompts));
        yield return ctx.Screenshot("battle_playstation");

        // Swap the pad: the prompts are on screen now and must change on their own.
        CursorModeService.SimulateController(GamepadInput.Family.Xbox);
        // No prompt is re-created here, so the sprites must swap on already-visible images within
        // three frames.
        yield return ctx.Frames(3);
        var xboxPrompts = PromptArt();
        ctx.Check(xboxPrompts.Count > 0 && xboxPrompts.All(n => n.StartsWith("xbox/")),
            "an Xbox pad taking over mid-battle swaps every prompt", string.Join(", ", xboxPrompts));
        yield return ctx.Screenshot("battle_xbox");

        // Forcing a style while an Xbox pad is in use has to redraw prompts that
        // already exist.
        GamepadInput.SetIcons(GamepadInput.IconStyle.PlayStation);
        yield return ctx.Frames(3);
        CheckPrompts(ctx, "playstation/", "Controller Icons set to PlayStation redraws every " +
                     "battle prompt under an Xbox pad");
        yield return ctx.Screenshot("battle_forced_playstation");

        // And the pads taking turns leaves a forced style alone.
        CursorModeService.SimulateController(GamepadInput.Family.PlayStation);
        CursorModeService.SimulateController(GamepadInput.Family.Xbox);
        yield return ctx.Frames(3);
        CheckPrompts(ctx, "playstation/", "pads taking turns leave forced PlayStation art alone");

        // And Xbox forced keeps Xbox art under a PlayStation pad.
        GamepadInput.SetIcons(GamepadInput.IconStyle.Xbox);
        // State after these two lines: Xbox forced, PlayStation pad in use; the prompts must stay
        // xbox/.
        CursorModeService.SimulateController(GamepadInput.Family.PlayStation);
        yield return ctx.Frames(3);
        CheckPrompts(ctx, "xbox/", "Controller Icons set to Xbox keeps Xbox art under a " +
                     "PlayStation pad");

        // The PlayStation pad set above is still active, so Auto is expected to bring back
        // playstation/ art.
        GamepadInput.SetIcons(GamepadInput.IconStyle.Auto);
        yield return ctx.Frames(3);
        CheckPrompts(ctx, "playstation/", "Auto hands the art back to the pad in use");
    }

    /// <summary>The Gameplay page's cycler, swapped and forced, then back on Auto.</summary>
    static IEnumerator ControllerIcons(HarnessContext ctx, ControlsPage page)
    {
        // This only records a failure; the rest of the method still runs if the setting does not
        // start on Auto.
        ctx.Check(GamepadInput.Icons == GamepadInput.IconStyle.Auto,
            "Controller Icons starts on Auto (gameplay_options.json)", GamepadInput.Icons.ToString());

        yield return ToIconsRow(ctx);
        if (!ctx.Passed) yield break;
        // The row shows the setting in upper case: AUTO, XBOX or PLAYSTATION.
        CheckRow(ctx, "AUTO");

        // Counter and handler are locals so the finally block can remove the same handler.
        // Delegate equality compares method and target, so the `-=` matches the `+=`.
        int raised = 0;
        void Count() => raised++;
        KeyBindingManager.BindingsChanged += Count;
        // The finally also runs on the yield break exits inside the try when the iterator
        // finishes, so the handler is not left subscribed to BindingsChanged.
        try
        {
            // Right while Auto is showing an Xbox pad: Xbox.
            CursorModeService.SimulateController(GamepadInput.Family.Xbox);
            yield return ctx.Frames(2);
            // Right steps Auto, then Xbox, then PlayStation. The first step keeps Xbox art under
            // an Xbox pad, so raised is reset afterward; the count then measures only the
            // Xbox-to-PlayStation step, which does change the art.
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
            CheckRow(ctx, "XBOX");
            raised = 0;

            // Right again: PlayStation art under an Xbox pad.
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
            CheckRow(ctx, "PLAYSTATION");
            ctx.Check(raised > 0, "changing the art raises BindingsChanged, so prompts on " +
                      "screen redraw", $"{raised} time(s)");
            // Left/Right changed the setting, not the cell's selection.
            ctx.Check(HarnessFlows.HoverName() == "ControllerIcons",
                "left/right change the setting instead of moving the cursor", "on " + HarnessFlows.HoverName());
            // Pad Xbox, art PlayStation: the forced style wins over the pad in use.
            CheckForced(ctx, GamepadInput.Family.Xbox, GamepadInput.Family.PlayStation);
            yield return ctx.Screenshot("config_icons_playstation");
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.3f);

            // Open Controls again: the forced art shows there too, whichever pad is in use.
            yield return HarnessFlows.Activate(ctx, "Controls", KeyBindingManager.GameAction.NavigateDown);
            yield return ctx.WaitUntil(() => page.IsOpen, 3f, "the Controls row opens the Controls page");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.3f);
            CheckCell(ctx, "Confirm_Controller", "playstation/joystickbutton0");
            CheckCell(ctx, "FieldMenu_Controller", "playstation/joystickbutton7");
            // A PlayStation pad and then an Xbox pad produce pad events while PlayStation art is
            // forced; the cell must not change.
            CursorModeService.SimulateController(GamepadInput.Family.PlayStation);
            CursorModeService.SimulateController(GamepadInput.Family.Xbox);
            yield return ctx.Frames(2);
            CheckCell(ctx, "Confirm_Controller", "playstation/joystickbutton0");
            yield return ctx.Screenshot("controls_forced_playstation");
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.WaitUntil(() => !page.IsOpen, 3f, "Cancel leaves the Controls page");
            if (!ctx.Passed) yield break;
            yield return ToIconsRow(ctx);
            if (!ctx.Passed) yield break;
            // The pad is set to PlayStation here, so the Left below (PLAYSTATION to XBOX) changes
            // the visible art and must raise BindingsChanged.
            CursorModeService.SimulateController(GamepadInput.Family.PlayStation);
            yield return ctx.Frames(2);

            // Left twice: Xbox, then Auto.
            raised = 0;
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft);
            CheckRow(ctx, "XBOX");
            ctx.Check(raised > 0, "forcing Xbox art raises BindingsChanged", $"{raised} time(s)");
            CheckForced(ctx, GamepadInput.Family.PlayStation, GamepadInput.Family.Xbox);
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft);
            CheckRow(ctx, "AUTO");
            // Back on Auto with a PlayStation pad, the art follows the pad again. The next line's
            // Xbox switch is checked without waiting a frame.
            CheckForced(ctx, GamepadInput.Family.PlayStation, GamepadInput.Family.PlayStation);
            CursorModeService.SimulateController(GamepadInput.Family.Xbox);
            CheckForced(ctx, GamepadInput.Family.Xbox, GamepadInput.Family.Xbox);
            CursorModeService.SimulateController(GamepadInput.Family.PlayStation);

            // Confirm steps the setting forward too.
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            CheckRow(ctx, "XBOX");
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft);
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft);
            CheckRow(ctx, "PLAYSTATION");
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
            CheckRow(ctx, "AUTO");
            ctx.Check(GamepadInput.Icons == GamepadInput.IconStyle.Auto,
                "back on Auto", GamepadInput.Icons.ToString());
        }
        finally
        {
            // Runs on every exit from the try, including the early yield breaks.
            KeyBindingManager.BindingsChanged -= Count;
        }

        // Leave the Gameplay page and go back to the Controls category.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.3f);
        // Presses Down at most four times, stopping as soon as the hovered row is Controls; after
        // four misses, the check below reports the row the cursor ended on.
        for (int i = 0; i < 4 && HarnessFlows.HoverName() != "Controls"; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        }
        ctx.Check(HarnessFlows.HoverName() == "Controls", "back on the Controls category",
            "on " + HarnessFlows.HoverName());
    }

    /// <summary>Gameplay ▸ Controller Icons, from wherever the menu last opened.</summary>
    static IEnumerator ToIconsRow(HarnessContext ctx)
    {
        // Gameplay is reached with NavigateUp, while Config and Controls are reached with
        // NavigateDown elsewhere in this scenario.
        yield return HarnessFlows.Activate(ctx, "Gameplay", KeyBindingManager.GameAction.NavigateUp);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        // The same bounded search as in ControllerIcons: at most four Down presses until
        // ControllerIcons is hovered.
        for (int i = 0; i < 4 && HarnessFlows.HoverName() != "ControllerIcons"; i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        }
        ctx.Check(HarnessFlows.HoverName() == "ControllerIcons", "the Gameplay page has Controller Icons",
            "on " + HarnessFlows.HoverName());
    }

    static void CheckForced(HarnessContext ctx, GamepadInput.Family pad, GamepadInput.Family art)
    {
        // Any family other than PlayStation maps to the xbox folder.
        string folder = art == GamepadInput.Family.PlayStation ? "playstation" : "xbox";
        string what = $"{art} art on {(pad == GamepadInput.Family.PlayStation ? "a PlayStation" : "an Xbox")} pad";
        ctx.Check(GamepadInput.ActiveFamily == pad && InputIconLibrary.ControllerStyle == folder,
            $"{what}: the {folder} folder",
            $"pad {GamepadInput.ActiveFamily}, style {InputIconLibrary.ControllerStyle}");
        // Button names follow the art style, not the pad in use. For example, pad Xbox with art
        // PlayStation must give "Cross, Options"; the reverse must give "A, Menu".
        string names = GamepadInput.ButtonName(KeyCode.JoystickButton0) + ", "
                       + GamepadInput.ButtonName(KeyCode.JoystickButton7);
        ctx.Check(names == (art == GamepadInput.Family.PlayStation ? "Cross, Options" : "A, Menu"),
            $"{what}: its button names", names);
        var icon = InputIconLibrary.GetIconForAction(KeyBindingManager.GameAction.Confirm);
        ctx.Check(icon != null && icon.name == folder + "/joystickbutton0",
            $"{what}: Confirm's prompt", icon != null ? icon.name : "no art");
    }

    /// <summary>What the Controller Icons row reads.</summary>
    static void CheckRow(HarnessContext ctx, string value)
    {
        // GameObject.Find only returns active objects. If the row, its Value child or the TMP_Text
        // is absent, the chain yields "missing", which then appears in the failure message.
        string shown = GameObject.Find("ControllerIcons")?.transform.Find("Value")?.GetComponent<TMP_Text>()?.text
                       ?? "missing";
        ctx.Check(shown == value, "the Controller Icons row reads " + value, shown);
    }

    static void CheckPrompts(HarnessContext ctx, string prefix, string what)
    {
        var prompts = PromptArt();
        // Count > 0 keeps an empty screen from passing through All()'s vacuous truth.
        ctx.Check(prompts.Count > 0 && prompts.All(n => n.StartsWith(prefix)), what,
            string.Join(", ", prompts));
    }

    // ---------------------------------------------------------------- pads

    static void CheckNames(HarnessContext ctx)
    {
        // A local helper, so each failure names both the input string and the family FamilyOf
        // returned.
        void Expect(string name, GamepadInput.Family want)
        {
            var got = GamepadInput.FamilyOf(name);
            ctx.Check(got == want, $"\"{name}\" reads as {want}", got.ToString());
        }

        // What Input.GetJoystickNames reports for these.
        Expect("DualSense Wireless Controller", GamepadInput.Family.PlayStation);
        Expect("DualSense Edge Wireless Controller", GamepadInput.Family.PlayStation);
        Expect("Wireless Controller", GamepadInput.Family.PlayStation);
        Expect("DUALSHOCK®4 USB Wireless Adaptor", GamepadInput.Family.PlayStation);
        Expect("Xbox Wireless Controller", GamepadInput.Family.Xbox);
        Expect("Controller (Xbox One For Windows)", GamepadInput.Family.Xbox);
        Expect("Controller (XBOX 360 For Windows)", GamepadInput.Family.Xbox);
        // In these last two cases, a name containing PS5 and an empty name are both expected to
        // read as Xbox.
        Expect("PS5 Controller", GamepadInput.Family.Xbox);
        Expect("", GamepadInput.Family.Xbox);
    }

    static void CheckButtonTable(HarnessContext ctx)
    {
        // Where each PlayStation button sits, in the order the labels are listed.
        int[] labels = { 1, 2, 0, 3, 4, 5, 8, 9, 10, 11 };
        // ToPhysical is queried for indices 0 to 9 and must return exactly the labels array. For
        // example, index 0 must give 1 and index 2 must give 0.
        int[] presses = Enumerable.Range(0, labels.Length).Select(
            i => GamepadInput.ToPhysical(GamepadInput.Family.PlayStation, i)).ToArray();
        ctx.Check(presses.SequenceEqual(labels), "Cross/Circle/Square/Triangle/L1/R1/Create/Options/L3/R3" +
                  " sit at A/B/X/Y/LB/RB/View/Menu/L3/R3", string.Join(",", presses));

        // Every mapping goes both ways; an Xbox pad maps to itself.
        bool posture = true, xbox = true;
        // The loop runs past the ten listed buttons, up to 20. A negative ToPhysical result is
        // treated as unmapped and skipped for the round trip. For Xbox, both directions must
        // return the same index.
        for (int i = 0; i < 20; i++)
        {
            int physical = GamepadInput.ToPhysical(GamepadInput.Family.PlayStation, i);
            // The round trip is ToButton(ToPhysical(i)) == i for every mapped i; one mismatch
            // clears posture for the whole table.
            if (physical >= 0 && GamepadInput.ToButton(GamepadInput.Family.PlayStation, physical) != i) posture = false;
            if (GamepadInput.ToPhysical(GamepadInput.Family.Xbox, i) != i ||
                GamepadInput.ToButton(GamepadInput.Family.Xbox, i) != i) xbox = false;
        }
        ctx.Check(posture, "every PlayStation button maps back to the button it stands for", null);
        ctx.Check(xbox, "an Xbox pad's buttons are read as they are", null);
    }

    static void CheckAxes(HarnessContext ctx)
    {
        // Every pad's axes must be defined: reading one that is not throws.
        var missing = new List<string>();
        // 8 pads × 8 axes gives 64 names, Joy1Axis1 through Joy8Axis8. Unity's Input.GetAxisRaw
        // throws ArgumentException for an axis the Input Manager lacks. Each miss is collected, so
        // a single check lists all of them.
        for (int pad = 1; pad <= 8; pad++)
        for (int axis = 1; axis <= 8; axis++)
        {
            try { Input.GetAxisRaw($"Joy{pad}Axis{axis}"); }
            catch (ArgumentException) { missing.Add($"Joy{pad}Axis{axis}"); }
        }
        ctx.Check(missing.Count == 0, "the Input Manager has every pad's axes",
            string.Join(", ", missing));

        // With no pad connected, every stick reads zero.
        ctx.Check(GamepadInput.LeftStick == Vector2.zero && GamepadInput.DPad == Vector2.zero
                  && GamepadInput.RightStick == Vector2.zero, "no pads, no stick input", null);

        // Logged whatever the results, to show the input state in the output.
        ctx.Log(GamepadInput.Describe());
    }

    /// <summary>What a Controls cell is showing: the key icon's sprite-swap child.</summary>
    static void CheckCell(HarnessContext ctx, string cell, string art)
    {
        // The art lives on the cell's "Icon" child. "missing" means the cell or its Image was not
        // found, while "no art" means the Image is disabled or has no sprite, so a failure shows
        // which it was.
        var image = GameObject.Find(cell)?.transform.Find("Icon")?.GetComponent<Image>();
        string shown = image == null ? "missing"
                     : image.enabled && image.sprite != null ? image.sprite.name : "no art";
        ctx.Check(shown == art, cell + " shows " + art, shown);
    }

    /// <summary>The button art on screen, by sprite name: xbox/joystickbutton0, playstation/joystickbutton7.</summary>
    static List<string> PromptArt()
    {
        // FindObjectsByType leaves out inactive objects by default, and isActiveAndEnabled also
        // drops disabled images. Only sprites from the xbox/ or playstation/ folders count.
        // Sorting by name keeps the joined failure message in the same order from run to run.
        return UnityEngine.Object.FindObjectsByType<Image>(FindObjectsSortMode.None)
            .Where(image => image.isActiveAndEnabled && image.sprite != null
                            && (image.sprite.name.StartsWith("xbox/")
                                || image.sprite.name.StartsWith("playstation/")))
            .Select(image => image.sprite.name)
            .OrderBy(name => name)
            .ToList();
    }
}
