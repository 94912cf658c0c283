/*
 * Drives end-to-end rename scenarios with simulated gamepad, keyboard and mouse input against the
 * live field menu, the name entry grid, the save service and the battle screens, and checks each
 * step through the harness context. Scenario and Handheld both enter Run, which owns one
 * HarnessDevices for the whole body and disposes it in a finally block; the handheld path also
 * restores the layout setting it changes. Body renames the second party member by every input
 * path, reloads the run through Continue, then measures the names on the card, in battle and on
 * the rewards screen. HandheldBody only checks that the grid fits the screen and is scaled up.
 * Small helpers read the shared cursor state and step input toward targets, and a failed wait
 * usually ends the body at once through ctx.Passed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Harness scenarios for renaming a party member: the open card's name in
/// the field menu opens a letter grid that the gamepad, the keyboard and the
/// mouse can all type into, and only DONE (or Enter) commits the name.
/// </summary>
public static class HarnessRename
{
    /// <summary>
    /// Both bodies pass this seed to StartNewRun.
    /// </summary>
    const string Seed = "harness-seed-1";

    /// <summary>
    /// Desktop-layout entry point. It returns Run's enumerator unstarted, so nothing happens until
    /// the harness iterates it.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        return Run(ctx, false);
    }

    /// <summary>
    /// Same flow as Scenario, but with the handheld layout switched on inside the body.
    /// </summary>
    public static IEnumerator Handheld(HarnessContext ctx)
    {
        return Run(ctx, true);
    }

    /// <summary>
    /// The layout is read before the body runs so the finally block can put it back. The
    /// null-conditional chain leaves layout null when settings or options are absent.
    /// </summary>
    static IEnumerator Run(HarnessContext ctx, bool handheld)
    {
        HarnessDevices devices = HarnessDevices.Create();
        string layout = MasterSettings.Instance?.gameplayOptions?.uiLayout;
        try
        {
            // Every wait in the body nests under this yield, so the finally below runs only once
            // the body has ended or the enumerator is disposed.
            if (handheld) yield return HandheldBody(ctx, devices);
            else yield return Body(ctx, devices);
        }
        finally
        {
            // The layout is restored only on the handheld path, because only HandheldBody writes
            // it.
            devices.Dispose();
            // Put the layout back for the other scenarios.
            if (handheld && MasterSettings.Instance != null)
                MasterSettings.Instance.gameplayOptions.uiLayout = layout;
        }
    }

    /// <summary>
    /// The pad cursor's current hover, cast to Component. A hover target that is not a Component
    /// reads as null, so callers treat it as nothing hovered.
    /// </summary>
    static Component Hovered()
    {
        return FieldCursorNavigator.Instance.CurrentHover as Component;
    }

    /// <summary>
    /// Diagnostic text for failed checks: the hovered GameObject's name, or 'nothing'.
    /// </summary>
    static string HoverName()
    {
        return Hovered() != null ? Hovered().gameObject.name : "nothing";
    }

    /// <summary>
    /// A null CurrentText is shown as '(closed)'. An empty string therefore still means the grid is
    /// open with no letters, which the checks rely on.
    /// </summary>
    static string Text()
    {
        return NameEntryWindow.CurrentText ?? "(closed)";
    }

    /// <summary>
    /// Presses the field menu action and waits up to five seconds for the menu. The 0.6 s settle
    /// pause happens only when the menu opened.
    /// </summary>
    static IEnumerator OpenMenu(HarnessContext ctx)
    {
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f,
            "the menu key opens the field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
    }

    /// <summary>
    /// Presses Cancel up to five times, half a second apart, and stops as soon as the menu is gone.
    /// The check runs whether or not the loop ran out.
    /// </summary>
    static IEnumerator CloseMenu(HarnessContext ctx)
    {
        for (int i = 0; i < 5 && HarnessFlows.FieldMenuOpen(); i++)
        { yield return ctx.Press(KeyBindingManager.GameAction.Cancel); yield return ctx.Wait(0.5f); }
        ctx.Check(!HarnessFlows.FieldMenuOpen(), "Cancel closes the field menu");
    }

    /// <summary>Walk the d-pad toward a button until the finger is on it.</summary>
    static IEnumerator PadTo(HarnessContext ctx, HarnessDevices devices, GameObject target, string label)
    {
        // At most 40 presses. With nothing hovered it presses right. Otherwise a vertical gap of
        // more than one unit is closed first, and left or right is chosen only once the rows line
        // up. Example: from (0, 0) to (60, -40) it presses down until y matches, then right.
        for (int i = 0; i < 40 && (Hovered() == null || Hovered().gameObject != target); i++)
        {
            Vector2 dir = Vector2.right;
            if (Hovered() != null)
            {
                Vector2 from = ((RectTransform)Hovered().transform).anchoredPosition;
                Vector2 to = ((RectTransform)target.transform).anchoredPosition;
                dir = Mathf.Abs(from.y - to.y) > 1f
                    ? (to.y < from.y ? Vector2.down : Vector2.up)
                    : (to.x > from.x ? Vector2.right : Vector2.left);
            }
            yield return devices.DPad(dir);
        }
        // Reports the final hover, so a run of 40 presses that misses the target shows where it
        // ended.
        ctx.Check(Hovered() != null && Hovered().gameObject == target,
            "the d-pad reaches " + label, HoverName());
    }

    /// <summary>
    /// Converts the rect's centre to screen pixels for the simulated mouse. RectTransformUtility
    /// needs a null camera for overlay canvases. Other render modes use the root canvas's world
    /// camera, and a rect with no Canvas parent also gets null.
    /// </summary>
    static Vector2 ScreenPoint(RectTransform rect)
    {
        Canvas canvas = rect.GetComponentInParent<Canvas>();
        Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.rootCanvas.worldCamera : null;
        return RectTransformUtility.WorldToScreenPoint(cam, rect.TransformPoint(rect.rect.center));
    }

    /// <summary>Aim at a button and click it — the finger goes there first.</summary>
    static IEnumerator ClickOn(HarnessDevices devices, GameObject target, int button = 0)
    {
        // The pointer moves onto the target before the press. Button 0 is the left button, and the
        // right-click step below passes 1.
        yield return devices.MoveTo(ScreenPoint((RectTransform)target.transform));
        yield return devices.ClickHere(button);
    }

    /// <summary>Type a string through the keyboard, shifted the way a person types.</summary>
    static IEnumerator Type(HarnessDevices devices, string text)
    {
        // Digits map by their offset from Alpha0 and four punctuation marks map by name. Every
        // other character maps by its lowercase offset from KeyCode.A. Example: 'W' lowers to 'w',
        // 22 past 'a', which gives KeyCode.W with Shift held.
        foreach (char c in text)
        {
            KeyCode key;
            if ((c >= '0') && (c <= '9')) key = KeyCode.Alpha0 + (c - '0');
            else switch (c)
            {
                case ' ': key = KeyCode.Space; break;
                case '-': key = KeyCode.Minus; break;
                case '.': key = KeyCode.Period; break;
                case '\'': key = KeyCode.Quote; break;
                default: key = KeyCode.A + (char.ToLowerInvariant(c) - 'a'); break;
            }
            // Shift is held only around the tap of an uppercase letter and released right after,
            // so the next character starts unshifted.
            bool shift = char.IsUpper(c);
            if (shift) SimulatedInput.Hold(KeyCode.LeftShift);
            yield return devices.Tap(key);
            if (shift) SimulatedInput.Release(KeyCode.LeftShift);
        }
    }

    /// <summary>Walk the pad to the open card's name and press A on it.</summary>
    static IEnumerator OpenGridByPad(HarnessContext ctx, HarnessDevices devices, FieldMenu menu, string label)
    {
        // Stops early when the open page has no name button. It then makes up to eight presses:
        // left while a party card is hovered, because the name sits left of the card, and up
        // otherwise. Finally it presses pad button 0 and waits up to three seconds for the grid.
        FieldMenuNameButton button = menu.NameButton;
        if (!ctx.Check(button != null, label + ": the open card's name is a button")) yield break;
        for (int i = 0; i < 8 && (Hovered() == null || Hovered().gameObject != button.gameObject); i++)
            yield return devices.DPad(Hovered() is FieldMenuPartyEntry ? Vector2.left : Vector2.up);
        if (!ctx.Check(Hovered() != null && Hovered().gameObject == button.gameObject,
            label + ": the pad reaches the name", HoverName())) yield break;
        yield return devices.PadTap(0);
        yield return ctx.WaitUntil(() => NameEntryWindow.IsOpen, 3f,
            label + ": A on the name opens the name entry grid");
    }

    static IEnumerator Body(HarnessContext ctx, HarnessDevices devices)
    {
        // The map tracker unlocking is the sign that the new run accepts input. Each wait ends the
        // body if it fails.
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => !Map.MapPlayerTracker.Instance.Locked, 10f, "map is selectable");
        if (!ctx.Passed) yield break;

        ExpeditionState state = ExpeditionState.Instance;
        // Replaces the run's party with a simulated one. The member at index 1 is the one renamed
        // throughout, which is why later save checks read PartyMembers[1].
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 3);
        List<PartyMember> members = state.party.PartyMembers.ToList();
        PartyMember member = members[1];
        string oldName = member.Name;
        // The other members' names are recorded now so later steps can show that only one member
        // was renamed, both live and after Continue.
        List<string> others = members.Where(m => m != member).Select(m => m.Name).ToList();
        ctx.Log("party: " + string.Join(", ", members.Select(m => m.Name).ToArray()) +
                "; renaming " + oldName);

        yield return OpenMenu(ctx);
        if (!ctx.Passed) yield break;
        FieldMenu menu = FieldMenu.Instance;

        // The main screen's cards carry no name button.
        ctx.Check(menu.NameButton == null
            && menu.GetComponentsInChildren<FieldMenuNameButton>(false).Length == 0,
            "the main screen's cards have no name button");

        // The member's own page does the naming.
        yield return HarnessFlows.OpenMemberPage(ctx, menu, member, "Status",
            FieldMenu.FieldMenuState.Status);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => !menu.IsAnimating, 3f, "the page settles");
        yield return ctx.Wait(0.3f);

        FieldMenuPartyEntry card = menu.selectedEntry;
        FieldMenuNameButton button = menu.NameButton;
        // The test stops here if the Status page shows no name button, or one bound to another
        // member.
        if (!ctx.Check(button != null && button.Member == member,
            "the open card's name is a button for its member")) yield break;

        // The button hugs the name's letters, and only the open card has one.
        RectTransform buttonRect = (RectTransform)button.transform;
        // ForceMeshUpdate makes textBounds match the current text before it is measured. The
        // button must be at least as wide as the letters and less than 40 units wider. Example:
        // letters 120 wide pass with a button from 120 up to just under 160.
        card.NameLabel.ForceMeshUpdate();
        Bounds textBounds = card.NameLabel.textBounds;
        ctx.Check(buttonRect.rect.width >= textBounds.size.x
            && buttonRect.rect.width < textBounds.size.x + 40f,
            "the button hugs the name's letters",
            "button " + buttonRect.rect.width.ToString("0") +
            ", name " + textBounds.size.x.ToString("0"));
        ctx.Check(menu.GetComponentsInChildren<FieldMenuNameButton>(false).Length == 1,
            "only the open card has one");

        // --- Open it with the pad's A on the name; the cursor starts on A. ---
        yield return OpenGridByPad(ctx, devices, menu, "pad");
        if (!ctx.Passed) yield break;
        // The grid must be bound to the chosen member and start with that member's current name.
        ctx.Check(NameEntryWindow.Member == member && Text() == oldName,
            "the grid opens on the member's name", Text());
        // CellFor maps a character to its grid cell. The start is compared with the capital A
        // cell.
        ctx.Check(Hovered() != null && Hovered().gameObject == NameEntryWindow.CellFor('A'),
            "the cursor starts on A", HoverName());
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("grid_open");

        // --- Rub the old name off with B, letter by letter. ---
        for (int i = 0; i < oldName.Length; i++) yield return devices.PadTap(1);
        // After one B press per letter of the old name the text must be empty, which shows each
        // press removed exactly one letter.
        ctx.Check(NameEntryWindow.IsOpen && Text() == "", "B rubs the name out, letter by letter", Text());

        // --- Start jumps to DONE, and DONE refuses an empty name. ---
        yield return devices.PadTap(7);
        // Pad button 7 is the one the labels call Start. The next check confirms the field menu
        // kept its page and card, even though Start did not act on the menu.
        ctx.Check(Hovered() != null && Hovered().gameObject == NameEntryWindow.DoneButton,
            "Start jumps to DONE", HoverName());
        ctx.Check(HarnessFlows.FieldMenuOpen() && menu.currentState == FieldMenu.FieldMenuState.Status
            && menu.selectedEntry == card, "the menu key leaves the field menu alone");
        // Pressing A while on DONE with an empty name must leave the grid open and empty.
        yield return devices.PadTap(0);
        ctx.Check(NameEntryWindow.IsOpen && Text() == "", "DONE refuses an empty name", Text());

        // --- Spell the new name with the d-pad and A. ---
        foreach (char c in "Rex")
        {
            // Each letter is reached by PadTo from wherever the previous one left the cursor, then
            // typed with button 0. CellFor gets the exact case, so 'R' and 'e' are separate cells.
            yield return PadTo(ctx, devices, NameEntryWindow.CellFor(c), c.ToString());
            yield return devices.PadTap(0);
        }
        ctx.Check(Text() == "Rex", "the d-pad and A spell a name", Text());

        // --- And the keyboard: capitals with Shift, and neither the pad's
        //     cursor moving nor the member switching. ---
        GameObject cellX = NameEntryWindow.CellFor('x');
        // The typed text begins with a space. The pad cursor must stay on the 'x' cell, where
        // spelling left it, even though W, A and D are typed.
        yield return Type(devices, " Wad");
        ctx.Check(Text() == "Rex Wad", "the keyboard types, capitals with Shift", Text());
        ctx.Check(Hovered() != null && Hovered().gameObject == cellX,
            "typing W, A, D moves nothing", HoverName());

        yield return Type(devices, "z");
        // Z is typed alone so its check can also confirm that the page and selected card are
        // unchanged.
        ctx.Check(Text() == "Rex Wadz" && menu.selectedEntry == card
            && menu.currentState == FieldMenu.FieldMenuState.Status,
            "Z types a z and switches no member",
            Text() + "; " + menu.selectedEntry?.partyMember?.Name);
        yield return devices.Tap(KeyCode.Backspace);
        ctx.Check(Text() == "Rex Wad", "Backspace rubs out", Text());
        yield return Type(devices, "e");
        // E is typed after Backspace so the check shows it adds a letter and activates nothing.
        ctx.Check(Text() == "Rex Wade", "typing E presses nothing", Text());

        // A full name takes no more letters.
        yield return Type(devices, "ab");
        // 'Rex Wade' is already eight characters, so typing 'ab' must leave it unchanged. The grid
        // then moves the pad finger to DONE.
        ctx.Check(Text() == "Rex Wade" && Text().Length == 8,
            "the name stops at " + 8, Text());
        ctx.Check(Hovered() != null && Hovered().gameObject == NameEntryWindow.DoneButton,
            "a full name puts the finger on DONE", HoverName());

        // Retype " Wade": no doubled space anywhere.
        for (int i = 0; i < " Wade".Length; i++) yield return devices.Tap(KeyCode.Backspace);
        // Five Backspaces strip ' Wade' and leave 'Rex'. Typing two spaces must then produce only
        // a single trailing space.
        yield return Type(devices, "  ");
        ctx.Check(Text() == "Rex ", "one space between words, never two", "'" + Text() + "'");
        yield return Type(devices, "Wade");
        ctx.Check(Text() == "Rex Wade", "and the name back", Text());
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("grid_typed");

        // --- Clicking BACK rubs out; clicking a letter types it. ---
        yield return ClickOn(devices, NameEntryWindow.BackButton);
        // BACK removes the last letter, 'e', just as Backspace does.
        ctx.Check(Text() == "Rex Wad", "clicking BACK rubs out", Text());
        yield return ClickOn(devices, NameEntryWindow.CellFor('e'));
        ctx.Check(Text() == "Rex Wade", "clicking a letter types it", Text());

        // --- The mouse lights the cell it is on. ---
        Component hover = HoverSelectable.PointerHover as Component;
        // HoverSelectable.PointerHover is the mouse's hover, which is separate from the pad
        // cursor's hover.
        ctx.Check(hover != null && hover.gameObject == NameEntryWindow.CellFor('e'),
            "the mouse lights the cell it's on");
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("grid_mouse");

        // A right click rubs the name out and never presses the letter under it.
        yield return devices.ClickHere(1);
        // The right button is pressed where the pointer still rests, on the 'e' cell, so the text
        // must lose a letter rather than gain one.
        ctx.Check(Text() == "Rex Wad", "a right click rubs out", Text());
        // A left click on 'e' restores 'Rex Wade' for the steps below.
        yield return ClickOn(devices, NameEntryWindow.CellFor('e'));    // ...and back.

        // A click off the window, on the menu under it, does nothing.
        devices.Place(new Vector2(12, 12));
        yield return devices.ClickHere(0);
        // Screen point (12, 12) is near the bottom-left corner, off the grid window but over the
        // menu. The click must change neither the text nor the page.
        ctx.Check(NameEntryWindow.IsOpen && Text() == "Rex Wade"
            && menu.currentState == FieldMenu.FieldMenuState.Status, "a click off the window does nothing", Text());

        // --- Enter is the keyboard's DONE: it names the member and changes
        //     nothing else. ---
        yield return devices.DPad(Vector2.right);       // wherever the pad's finger is, toward DONE
        // Enter commits from the keyboard wherever the pad finger is. The d-pad press above only
        // moves that finger.
        yield return devices.Tap(KeyCode.Return);
        yield return ctx.WaitUntil(() => !NameEntryWindow.IsOpen, 2f, "Enter closes the grid");
        if (!ctx.Passed) yield break;
        // Five frames let the card and the field menu refresh before their text and state are
        // read.
        yield return ctx.Frames(5);
        ctx.Check(member.Name == "Rex Wade", "Enter names the member", member.Name);
        ctx.Check(card.NameLabel.text == "Rex Wade", "the card shows the new name", card.NameLabel.text);
        ctx.Check(!NameEntryWindow.IsOpen && menu.currentState == FieldMenu.FieldMenuState.Status
            && menu.selectedEntry == card, "Enter does nothing else (the page stays, the grid stays shut)");

        // The save on disk carries the new name at once.
        ctx.Check(others.SequenceEqual(members.Where(m => m != member).Select(m => m.Name)),
            "nobody else is renamed");
        // Load reads the save on disk, so the commit must have written the party at once. Index 1
        // is the renamed member.
        RunSaveData saved = RunSaveService.Load();
        ctx.Check(saved != null && saved.PartyMembers.Count == members.Count
            && saved.PartyMembers[1].Name == "Rex Wade", "between nodes the save on disk has the new name at once",
            saved == null ? "no save" : string.Join(", ", saved.PartyMembers.Select(m => m.Name).ToArray()));

        // The cursor is back where it was: on the name, gold, with the
        // finger after it.
        yield return ctx.Wait(0.4f);
        // The name's colour is compared with NesWindow.CursorText, and the pointer owner must be
        // the name button's own rect.
        ctx.Check(Hovered() == (Component)menu.NameButton
            && card.NameLabel.color == NesWindow.CursorText
            && FieldMenuPointerManager.CurrentOwner == (RectTransform)menu.NameButton.transform,
            "the cursor is back on the name: gold, the finger after it",
            HoverName() + ", finger on " + FieldMenuPointerManager.CurrentOwner?.name);
        yield return ctx.Screenshot("renamed");

        // --- Clicking the name opens the grid too. ---
        yield return ClickOn(devices, menu.NameButton.gameObject);
        // Clicking the name button with the mouse must open the grid just as pad button 0 does.
        yield return ctx.WaitUntil(() => NameEntryWindow.IsOpen, 3f, "clicking the name opens the grid");
        if (!ctx.Passed) yield break;
        yield return ctx.Frames(2);
        // Typing starts two frames after the grid opens. Backspace then 'z' turns 'Rex Wade' into
        // 'Rex Wadz'.
        yield return devices.Tap(KeyCode.Backspace);
        yield return Type(devices, "z");
        ctx.Check(Text() == "Rex Wadz", "typed before Escape", Text());

        // Escape closes the grid without committing the name.
        yield return devices.Tap(KeyCode.Escape);
        yield return ctx.Frames(5);
        // Escape discards the typed 'Rex Wadz', so the member keeps 'Rex Wade' and the Status page
        // stays open.
        ctx.Check(!NameEntryWindow.IsOpen && member.Name == "Rex Wade", "Escape closes keeping the old name", member.Name);
        ctx.Check(HarnessFlows.FieldMenuOpen() && menu.currentState == FieldMenu.FieldMenuState.Status,
            "and doesn't back out of the page");

        // --- B empties the name, and B on an empty name closes the grid,
        //     still keeping the old name. ---
        yield return OpenGridByPad(ctx, devices, menu, "again");
        if (!ctx.Passed) yield break;
        for (int i = 0; i < "Rex Wade".Length; i++) yield return devices.PadTap(1);
        ctx.Check(NameEntryWindow.IsOpen && Text() == "", "B empties the name", Text());
        // One more B press on empty text closes the grid without committing. DONE, by contrast,
        // stays open on an empty name.
        yield return devices.PadTap(1);       // on an empty name: it closes
        yield return ctx.Frames(5);
        ctx.Check(!NameEntryWindow.IsOpen && member.Name == "Rex Wade", "B on an empty name closes keeping the old name", member.Name);
        ctx.Check(HarnessFlows.FieldMenuOpen() && menu.currentState == FieldMenu.FieldMenuState.Status,
            "and doesn't back out of the page");

        // --- On another page the d-pad reaches the name from the card
        //     beside it, and goes back to the card. ---
        HarnessFlows.Click(HarnessFlows.MainButton(menu, "Jobs"));
        // Jobs must open on the same member's card. The settle wait also covers the page
        // animation.
        yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Jobs && !menu.IsAnimating,
            3f, "JOBS opens on the same member");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.4f);
        // One press down, then up to four presses up until a party card is hovered, puts the
        // cursor inside the party box before it moves left onto the name.
        yield return devices.DPad(Vector2.down);
        for (int i = 0; i < 4 && !(Hovered() is FieldMenuPartyEntry); i++)
            yield return devices.DPad(Vector2.up);             // up the party box to a card
        yield return devices.DPad(Vector2.left);               // and from there, onto the name
        ctx.Check(Hovered() != null && Hovered() == (Component)menu.NameButton,
            "on Jobs, left of the card is the name", HoverName());
        yield return devices.DPad(Vector2.right);              // back to the card
        ctx.Check(Hovered() is FieldMenuPartyEntry, "and right goes back to the card", HoverName());
        yield return devices.DPad(Vector2.left);               // back onto the name

        // --- Mid-node the save takes the name and nothing else: gold earned
        //     since the last save is not written. ---
        Map.MapPlayerTracker.Instance.Locked = true;
        // With the map tracker locked, the rename happens mid-node. The gold on disk is read now,
        // and 11 gold is added only in memory, so a save that wrote more than the name would show
        // the extra 11.
        int savedGold = RunSaveService.Load().Gold;
        state.Gold += 11;
        yield return OpenGridByPad(ctx, devices, menu, "mid-node");
        if (!ctx.Passed) yield break;
        // Eight B presses clear 'Rex Wade' before the new name, which is also eight characters, is
        // typed.
        for (int i = 0; i < "Rex Wade".Length; i++) yield return devices.PadTap(1);
        yield return Type(devices, "Mid Node");
        yield return devices.Tap(KeyCode.Return);
        yield return ctx.Frames(5);
        saved = RunSaveService.Load();
        ctx.Check(member.Name == "Mid Node", "renamed mid-node", member.Name);
        // Saved gold must equal the earlier disk value. Example: 100 on disk and 111 live must
        // still read 100.
        ctx.Check(saved != null && saved.PartyMembers[1].Name == "Mid Node"
            && saved.Gold == savedGold, "mid-node the save takes the name and nothing else",
            saved == null ? "no save" : saved.PartyMembers[1].Name + ", gold " + saved.Gold + " (saved " + savedGold + ", live " + state.Gold + ")");

        // --- Back to the title, and Continue loads what is on disk. ---
        menu.Close();
        yield return ctx.Wait(0.5f);
        // Returning to the title and pressing Continue reloads the run from disk, so every value
        // read afterwards comes from the save.
        RunLauncher.ReturnToMainMenu();
        yield return ctx.WaitUntil(() => Object.FindAnyObjectByType<StartScreen>() != null, 30f, "the title comes up");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);
        Object.FindAnyObjectByType<StartScreen>().ContinueRun();
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 60f, "Continue reaches the map");
        if (!ctx.Passed) yield break;

        // ExpeditionState.Instance is fetched again after the reload, and the member list is
        // rebuilt from it.
        state = ExpeditionState.Instance;
        members = state.party.PartyMembers.ToList();
        // Only index 1 may differ from the names recorded before any rename. Gold must match the
        // disk value from before the mid-node change, without the live 11.
        ctx.Check(members.Count == 3 && members[1].Name == "Mid Node"
            && others.SequenceEqual(members.Where((m, i) => i != 1).Select(m => m.Name)),
            "Continue brings the new name back, and only it",
            string.Join(", ", members.Select(m => m.Name).ToArray()));
        ctx.Check(state.Gold == savedGold, "and the run from before the node", "gold " + state.Gold);

        // --- The widest name: eight of the font's widest letter, measured
        //     on the live TMP asset rather than guessed. ---
        Canvas probeCanvas = CodeUIBuilder.CreateCanvas(null, "Name Probe", 0);
        // A 72-point text on its own canvas is used only for measuring glyph widths. The canvas is
        // destroyed at the body's last step.
        TMP_Text probe = CodeUIBuilder.CreateText(
            probeCanvas.transform, "Probe", "", 72f, Color.white, TextAlignmentOptions.Left);
        // The widest allowed letter is repeated eight times, matching the name limit checked
        // earlier.
        string widest = new string(WidestLetter(probe), 8);
        ctx.Log("widest name in the game's font: " + widest);
        // Rename reports whether it accepted the name. A blank name must leave the widest name in
        // place.
        ctx.Check(MemberNames.Rename(members[0], widest) && members[0].Name == widest,
            "a widest-letter name of full length");
        ctx.Check(!MemberNames.Rename(members[0], "   ") && members[0].Name == widest, "a blank name is refused");
        // Clean must collapse spaces and drop angle brackets: '  a  b<>c  ' trims to 'a  b<>c',
        // collapses to 'a b<>c', and loses the brackets to give 'a bc'.
        ctx.Check(MemberNames.Clean("  a  b<>c  ") == "a bc", "names are cleaned", MemberNames.Clean("  a  b<>c  "));
        // These are the names Measure looks for, taken after the widest rename: index 0 is the
        // widest name and index 1 is 'Mid Node'.
        HashSet<string> names = new HashSet<string>(members.Select(m => m.Name));
        yield return ctx.WaitUntil(() => !Map.MapPlayerTracker.Instance.Locked, 10f,
            "map is selectable after Continue");

        yield return OpenMenu(ctx);
        if (!ctx.Passed) yield break;
        menu = FieldMenu.Instance;
        // Each card in the party list must show its member's name, in list order.
        ctx.Check(menu.partyList.GetEntries().Select(e => e.NameLabel.text).SequenceEqual(
            members.Select(m => m.Name)), "every card shows its member's name",
            string.Join(", ", menu.partyList.GetEntries().Select(e => e.NameLabel.text).ToArray()));

        yield return HarnessFlows.OpenMemberPage(ctx, menu, members[0], "Status",
            FieldMenu.FieldMenuState.Status);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => !menu.IsAnimating, 3f, "the page settles");
        yield return ctx.Wait(0.3f);

        // The widest name on the card and in the grid.
        Measure(ctx, "field menu card", menu.selectedEntry.transform, names);
        // The grid is opened on the widest-named member only for a screenshot, then closed with
        // Escape. Pressing right then left brings the cursor back to the name before the card
        // screenshot.
        yield return OpenGridByPad(ctx, devices, menu, "widest");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("grid_widest");
        yield return devices.Tap(KeyCode.Escape);
        yield return ctx.Frames(3);
        yield return devices.DPad(Vector2.right);
        yield return devices.DPad(Vector2.left);
        yield return ctx.Wait(0.4f);
        yield return ctx.Screenshot("card_widest");

        // And a fight: the battle HUD prints the same names.
        yield return CloseMenu(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        // Measuring from the root of BattleView's hierarchy covers every active text under it. The
        // returned set must contain both new names.
        Transform battle = BattleView.Instance.transform.root;
        HashSet<string> seen = Measure(ctx, "battle", battle, names);
        ctx.Check(seen.Contains("Mid Node") && seen.Contains(widest),
            "the fight shows the new names", string.Join(", ", seen.ToArray()));
        yield return ctx.Screenshot("battle_names");
        yield return HarnessFlows.WinFight(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => BattleView.Instance != null && BattleView.Instance.IsVictoryScreenShowing,
            10f, "the rewards come up", false);
        // Rewards texts are measured after a 1.5 s pause once the victory screen shows.
        yield return ctx.Wait(1.5f);
        Measure(ctx, "rewards", BattleView.Instance.transform.root, names);
        yield return ctx.Screenshot("rewards_names");

        // The widest name must fit the party box of the alternate look.
        TMP_Text fps = WeirdLookKit.Text(
            (RectTransform)probeCanvas.transform, "Weird Probe", "", 44f, TextAlignmentOptions.Center);
        // The alternate look's 44-point text may rank letters differently, so its widest letter is
        // found again rather than reused.
        string widestMapName = new string(WidestLetter(fps), 8);
        float widestWidth = fps.GetPreferredValues(widestMapName).x;
        // The box width is fixed at 264 units. The width of one extra letter is only logged, to
        // show how close the name is to the limit.
        float boxWidth = 264f;
        float oneMore = fps.GetPreferredValues(widestMapName + widestMapName[0]).x;
        ctx.Check(widestWidth <= boxWidth, "the widest name (" + widestMapName + ") fits an EarthBound party box",
            "needs " + widestWidth.ToString("0") + " of " + boxWidth.ToString("0") +
            "; one letter more would need " + oneMore.ToString("0"));
        // Removes the probe canvas together with both probe texts under it.
        Object.Destroy(probeCanvas.gameObject);
    }

    /// <summary>The widest allowed letter in the probe's font.</summary>
    static char WidestLetter(TMP_Text probe)
    {
        // Scans printable ASCII from space to tilde, skipping space and any character MemberNames
        // rejects, and keeps the first character with the strictly greatest preferred width. 'W'
        // is returned only when nothing allowed measures wider than zero.
        char widest = 'W';
        float width = 0f;
        for (char c = ' '; c <= '~'; c++)
        {
            if (c == ' ' || !MemberNames.IsAllowed(c)) continue;
            float w = probe.GetPreferredValues(c.ToString()).x;
            if (w > width) { width = w; widest = c; }
        }
        return widest;
    }

    /// <summary>Measure every name shown under `root`: an autosized text must
    /// not shrink below 0.7 of the biggest text of its kind, any other text
    /// must fit its box, and neither may be truncated.</summary>
    static HashSet<string> Measure(HarnessContext ctx, string where, Transform root, HashSet<string> names)
    {
        // Only active, enabled texts are judged. Kind joins the parent's name and the text's own
        // name, so matching labels across different cards or rows are grouped together.
        List<TMP_Text> texts = root.GetComponentsInChildren<TMP_Text>(false)
            .Where(t => t.isActiveAndEnabled).ToList();
        string Kind(TMP_Text t)
        {
            return t.transform.parent != null ? t.transform.parent.name + "/" + t.name : t.name;
        }
        // Every mesh is refreshed first so that font size, truncation and preferred width reflect
        // the current text.
        foreach (TMP_Text t in texts) t.ForceMeshUpdate();

        // The biggest of its kind — each kind of text is judged by itself.
        Dictionary<string, float> biggest = texts
            .GroupBy(Kind).ToDictionary(g => g.Key, g => g.Max(t => t.fontSize));

        HashSet<string> shown = new HashSet<string>();
        foreach (TMP_Text t in texts)
        {
            // Only texts exactly equal to a known name are judged. A name inside a longer line is
            // skipped.
            if (!names.Contains(t.text)) continue;
            shown.Add(t.text);
            string kind = Kind(t);
            // The name's own box, less its margins.
            float width = t.rectTransform.rect.width - t.margin.x - t.margin.z;
            float size = t.fontSize;
            float big = biggest[kind];
            // Preferred width is measured without limits. For autosized text it is scaled by the
            // current size over fontSizeMax, with the max floored at 1. Example: 200 wide at max
            // 40, shown at 30, needs 150.
            float need = t.GetPreferredValues(t.text, float.PositiveInfinity, float.PositiveInfinity).x
                       * (t.enableAutoSizing ? size / Mathf.Max(1f, t.fontSizeMax) : 1f);
            string note = where + " " + kind + " '" + t.text + "': size " + size.ToString("0.#") +
                          " (biggest of its kind " + big.ToString("0.#") + ")" +
                          (t.enableAutoSizing ? " auto" : "") +
                          ", needs " + need.ToString("0") + " of " + width.ToString("0");
            ctx.Log(note);
            // An autosized text passes when its size is at least 70% of the biggest of its kind,
            // less half a point; with a biggest of 40 the floor is 27.5. Any other text passes
            // when its need is at most one unit over its width. No text may be truncated.
            bool whole = !t.isTextTruncated
                      && (t.enableAutoSizing ? size >= big * 0.7f - 0.5f : need <= width + 1f);
            ctx.Check(whole, where + ": " + kind + " shows '" + t.text + "' whole", note);
        }
        return shown;
    }

    static IEnumerator HandheldBody(HarnessContext ctx, HarnessDevices devices)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // The layout is switched after the run starts, and Run restores the old value in its
        // finally.
        MasterSettings.Instance.gameplayOptions.uiLayout = "handheld";
        if (!ctx.Check(HandheldUi.Active, "the handheld layout is on")) yield break;
        yield return ctx.WaitUntil(() => !Map.MapPlayerTracker.Instance.Locked, 10f, "map is selectable");
        yield return OpenMenu(ctx);
        if (!ctx.Passed) yield break;
        FieldMenu menu = FieldMenu.Instance;
        PartyMember member = ExpeditionState.Instance.party.PartyMembers[0];

        yield return HarnessFlows.OpenMemberPage(ctx, menu, member, "Status",
            FieldMenu.FieldMenuState.Status);
        if (!ctx.Passed) yield break;
        yield return ctx.WaitUntil(() => !menu.IsAnimating, 3f, "the page settles");

        // The grid is opened on the first party member's Status page, using the same pad route as
        // the desktop scenario.
        yield return OpenGridByPad(ctx, devices, menu, "handheld");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.4f);

        // On the handheld layout the grid fits the screen and is scaled up.
        RectTransform panel = NameEntryWindow.Panel;
        // GetWorldCorners fills bottom-left at index 0 and top-right at index 2. Both corners are
        // converted into the root canvas's local space and compared with its rect.
        RectTransform root = (RectTransform)panel.GetComponentInParent<Canvas>().rootCanvas.transform;
        Vector3[] corners = new Vector3[4];
        panel.GetWorldCorners(corners);
        Vector2 bl = root.InverseTransformPoint(corners[0]);
        Vector2 tr = root.InverseTransformPoint(corners[2]);
        Rect screen = root.rect;
        ctx.Check(bl.x >= screen.xMin && tr.x <= screen.xMax && bl.y >= screen.yMin && tr.y <= screen.yMax,
            "the grid fits the screen", "window " + bl + ".." + tr + " in " + screen.min + ".." + screen.max +
            ", scale " + panel.localScale.x.ToString("0.###"));
        // A scale above 1 shows that the grid was enlarged for the handheld layout.
        ctx.Check(panel.localScale.x > 1f, "and grows as the handheld HUD does",
            panel.localScale.x.ToString("0.###"));
        yield return ctx.Screenshot("grid_handheld");
        yield return devices.Tap(KeyCode.Escape);
        yield return ctx.Frames(3);
        // Escape must close the grid on this layout as well.
        ctx.Check(!NameEntryWindow.IsOpen, "Escape closes it");
    }
}
