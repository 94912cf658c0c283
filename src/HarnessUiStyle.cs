/*
 * Runs UI-style checks as coroutine scenarios against a HarnessContext. Each public scenario
 * starts a seeded run and sets up game state (party, inventory, settings). It then drives the
 * field menu, a battle, the recruit card screen or the font's sharpness through simulated presses
 * and clicks, and records screenshots, notes and pass/fail checks on the context. After most
 * awaited steps the scenario reads ctx.Passed and stops, so later steps never run against a screen
 * that failed to appear. Global settings a scenario changes (the UI layout, the font material's
 * sharpness) are put back in finally blocks, which also run on an early yield break. The internal
 * helpers read recruit card geometry by child path, and Bars is the shared scrollbar check that
 * ScrollbarScenario calls on each page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Map;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class HarnessUiStyle
{
    /// <summary>
    /// Seed for StartNewRun in Run, RecruitScenario and FontSharpnessScenario; ScrollbarScenario
    /// passes its own seed string instead.
    /// </summary>
    private const string Seed = "harness-ui-style";

    /// <summary>
    /// Desktop pass: the same party setup, menu pages and battle as HandheldScenario, but the UI
    /// layout setting is left alone.
    /// </summary>
    public static IEnumerator Scenario(HarnessContext ctx)
    {
        return Run(ctx, false);
    }

    /// <summary>
    /// Handheld pass: switches the UI layout to "handheld" after the run starts, then repeats the
    /// desktop steps; Run's finally restores the previous layout.
    /// </summary>
    public static IEnumerator HandheldScenario(HarnessContext ctx)
    {
        return Run(ctx, true);
    }

    /// <summary>
    /// Order matters: the run must exist before settings and ExpeditionState are touched, the
    /// layout is switched before the party is built, and Battle runs only after FieldMenuPages has
    /// closed the menu. Because this is an iterator, the finally block runs on completion, on any
    /// yield break and when the enumerator is disposed.
    /// </summary>
    private static IEnumerator Run(HarnessContext ctx, bool handheld)
    {
        // Stays null until Handheld runs, and the finally block only writes it back once Handheld
        // has kept it, so the desktop pass never touches uiLayout.
        string layout = null;
        // A separate flag is needed because the saved layout may itself be null, so a null layout
        // can't tell "nothing saved" from "saved null".
        bool kept = false;
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, Seed);
            if (!ctx.Passed) yield break;

            // Set before Battle, so the wait for the player's turn there isn't paced by enemy
            // turns.
            MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

            if (handheld)
            {
                // Iterator methods can't take ref or out parameters, so the old layout comes back
                // through this callback, which writes the captured locals that the finally block
                // reads.
                yield return Handheld(ctx, (value) => { layout = value; kept = true; });
                if (!ctx.Passed) yield break;
            }

            ExpeditionState state = ExpeditionState.Instance;
            // Replaces the run's party wholesale; FieldMenuPages then uses PartyMembers[1], so the
            // simulated party needs at least two members.
            state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
            // These items give the Items page and the battle's ITEM list something to show.
            state.Inventory.Add("potion", 3);
            state.Inventory.Add("ether", 2);
            state.Inventory.Add("grenade", 1);

            yield return FieldMenuPages(ctx, state.party.PartyMembers[1]);
            if (!ctx.Passed) yield break;

            yield return Battle(ctx);
        }
        finally
        {
            // The finally block can run while the harness tears down, so the settings singleton is
            // checked before the layout is written back.
            if (kept && MasterSettings.Instance != null)
                MasterSettings.Instance.gameplayOptions.uiLayout = layout;
        }
    }

    /// <summary>
    /// Switches the layout and then enlarges the field menu's shown scale, so the handheld
    /// screenshots show the menu at the new size.
    /// </summary>
    private static IEnumerator Handheld(HarnessContext ctx, Action<string> keepLayout)
    {
        GameplayOptions options = MasterSettings.Instance.gameplayOptions;
        // The old value is handed out before it is overwritten, so kept is already true if the
        // check below fails and Run's finally still restores it.
        keepLayout(options.uiLayout);
        options.uiLayout = "handheld";

        // Inactive objects are included because the field menu is not open at this point; inspect
        // copies are skipped so the live menu's scaler is used.
        FieldMenu menu = UnityEngine.Object.FindObjectsByType<FieldMenu>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .FirstOrDefault(m => !m.IsInspectCopy);
        SmoothScaler scaler = menu != null ? menu.GetComponent<SmoothScaler>() : null;
        // This only passes if assigning uiLayout switches HandheldUi.Active at once, with no frame
        // in between.
        if (!ctx.Check(HandheldUi.Active && scaler != null, "the handheld layout is on")) yield break;

        // Grows the scale by a quarter, capped at 1: a shown scale of 0.6 becomes 0.75, while 0.9
        // would give 1.125 and is clamped to 1.
        scaler.SetShownScale(Mathf.Min(1f, scaler.ShownScale.x * 1.25f));
        ctx.Log($"field menu shown at {scaler.ShownScale.x:0.####}, screen {Screen.width}x{Screen.height}");
        yield return null; // SmoothScaler scales its transform on Update
    }

    /// The derived stat names on the status page: Stoneform's multiplier is
    /// among them as "Magic Damage Taken", each fits its row, and that one
    /// reads at the page's detail size.
    private static void CheckStatNamesFit(HarnessContext ctx, FieldMenu menu)
    {
        // Only active DerivedStatEntry rows are searched, each through its child named "Name";
        // rows without that text, or with empty or disabled text, are dropped before any check.
        List<TMP_Text> names = menu.GetComponentsInChildren<DerivedStatEntry>(false)
            .Select(row => row.transform.Find("Name")?.GetComponent<TMP_Text>())
            .Where(text => text != null && text.isActiveAndEnabled && !string.IsNullOrEmpty(text.text))
            .ToList();
        // An exact match on the displayed string, so any change to the label's wording fails the
        // first check.
        TMP_Text magic = names.FirstOrDefault(text => text.text == "Magic Damage Taken");
        // The detail lists every name that was found, so a failure shows what the page showed
        // instead.
        ctx.Check(magic != null, "Stoneform's multiplier shows as Magic Damage Taken",
            string.Join(", ", names.Select(text => text.text)));

        List<string> cut = new List<string>();
        foreach (TMP_Text name in names)
        {
            // Forces TMP to rebuild its mesh now, so that isTextOverflowing and textBounds reflect
            // the current text and rect in this same frame.
            name.ForceMeshUpdate();
            // Usable width is the rect width less the left (x) and right (z) margins; for example,
            // width 300 with margins 10 and 10 gives 280, so text 283 wide passes within the
            // 4-unit slack and 285 fails.
            float room = name.rectTransform.rect.width - name.margin.x - name.margin.z;
            if (name.isTextOverflowing || name.textBounds.size.x > room + 4f)
                cut.Add($"{name.text} ({name.textBounds.size.x:0} of {room:0})");
        }
        ctx.Check(cut.Count == 0, "every derived stat name fits its row", string.Join(", ", cut));
        // A missing row passes here because its absence was already reported by the first check,
        // so it isn't counted twice.
        ctx.Check(magic == null || magic.fontSize >= 52.833332f,
            "Magic Damage Taken reads at the page's detail size",
            magic != null ? magic.fontSize.ToString("0.#") : "missing");
    }

    /// Where a card's core stats list ends on the right.
    internal static float StatsListRight(RecruitSlayMenu card)
    {
        Transform list = card.transform.Find("Panels/Core Stats/CoreStatsList");
        // NaN when the list isn't at this path; Mathf.Approximately is false for NaN, so a missing
        // list fails the comparison in RecruitScenario.
        return list != null ? ((RectTransform)list).offsetMax.x : float.NaN;
    }

    /// How far the group title sits from the left of its card.
    internal static float TitleMargin(RecruitSlayMenu card)
    {
        // Each null-conditional step falls through to NaN when the header or its TMP_Text is
        // missing, and that fails the same comparison.
        return card.transform.Find("Panels/Core Stats/CoreStatsHeader")?.GetComponent<TMP_Text>()?.margin.x ?? float.NaN;
    }

    /// The stat rows a card shows with a value that has more than ten units
    /// of room in its row.
    internal static int VisibleStatRows(RecruitSlayMenu card)
    {
        // Inactive entries are walked too, but a row only counts if its Value text is active and
        // enabled; a value 30 wide with margins 12 and 12 leaves 6 and is not counted.
        return card.GetComponentsInChildren<CoreStatEntry>(true)
            .Count(e =>
            {
                TMP_Text value = e.transform.Find("Value")?.GetComponent<TMP_Text>();
                return value != null && value.isActiveAndEnabled
                    && value.rectTransform.rect.width - value.margin.x - value.margin.z > 10f;
            });
    }

    /// The card's job title, whose colour tells a grey card from a picked one.
    internal static TMP_Text Identity(RecruitSlayMenu card)
    {
        return card.transform.Find("Main/Recruit Entry/JobTitle")?.GetComponent<TMP_Text>();
    }

    /// Grey: a colour with no saturation.
    internal static bool IsGrey(Color c)
    {
        // Compares channels within 0.01, so (0.5, 0.505, 0.51) counts as grey. Pure white and pure
        // black pass as well, which is why the final check in RecruitScenario also bounds the red
        // channel.
        return Mathf.Abs(c.r - c.g) < 0.01f && Mathf.Abs(c.g - c.b) < 0.01f;
    }

    /// <summary>
    /// Both lookups depend on private member names of RecruitSlayMenu. If a name isn't found, the
    /// static field is null and the first GetValue or Invoke on it throws.
    /// </summary>
    private static readonly FieldInfo Desaturated = typeof(RecruitSlayMenu)
        .GetField("cardIsDesaturated", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Invoked with two bools; going by the calls below, a first argument of true picks the card
    /// and false turns it grey, and the second is always passed as true here.
    /// </summary>
    private static readonly MethodInfo Highlight = typeof(RecruitSlayMenu)
        .GetMethod("SetPanelHighlighted", BindingFlags.Instance | BindingFlags.NonPublic);

    private static IEnumerator FieldMenuPages(HarnessContext ctx, PartyMember member)
    {
        // Opens the menu by the bound key rather than a direct call, so the input path is
        // exercised as well.
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "the menu key opens the field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.8f); // the menu frame's pop-in

        yield return ctx.Screenshot("menu_main");
        FieldMenu menu = FieldMenu.Instance;

        // Learned before the Status page opens so the page is built with it; CheckStatNamesFit
        // then looks for the multiplier this passive adds.
        member.LearnPassive("stoneform");
        yield return HarnessFlows.OpenMemberPage(ctx, menu, member, "Status", FieldMenu.FieldMenuState.Status);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        yield return ctx.Screenshot("menu_status");

        // Checked before the menu moves on: the page's panels are only shown
        // while it's open.
        CheckStatNamesFit(ctx, menu);

        (string Label, FieldMenu.FieldMenuState State)[] mainPages =
        {
            ("Equip", FieldMenu.FieldMenuState.Equipment),
            ("Passives", FieldMenu.FieldMenuState.Passives),
            ("Actives", FieldMenu.FieldMenuState.Abilities),
            ("Jobs", FieldMenu.FieldMenuState.Jobs),
        };
        // The pages are visited in this order, each click made from the page the previous one left
        // open.
        foreach ((string label, FieldMenu.FieldMenuState page) in mainPages)
        {
            HarnessFlows.Click(HarnessFlows.MainButton(menu, label));
            yield return ctx.WaitUntil(() => menu.currentState == page, 3f,
                $"{label} opens {member.Name}'s {page} page");
            if (!ctx.Passed) yield break;
            if (page == FieldMenu.FieldMenuState.Equipment)
            {
                // Equipment is shot mid-slide as well as at rest.
                yield return ctx.Wait(0.12f); // mid-slide, so a lost jump shows
                yield return ctx.Screenshot("menu_equipment_sliding");
            }
            yield return ctx.Wait(0.6f);
            // Names come from the enum value, not the label: Abilities gives "menu_abilities"
            // although its button reads "Actives".
            yield return ctx.Screenshot("menu_" + page.ToString().ToLowerInvariant());
        }

        (string Label, FieldMenu.FieldMenuState State)[] globalPages =
        {
            ("Items", FieldMenu.FieldMenuState.Items),
            ("Config", FieldMenu.FieldMenuState.Config),
        };
        // These pages are not tied to a member, so their wait message names no one; Items is shot
        // mid-slide too.
        foreach ((string label, FieldMenu.FieldMenuState page) in globalPages)
        {
            HarnessFlows.Click(HarnessFlows.MainButton(menu, label));
            yield return ctx.WaitUntil(() => menu.currentState == page, 3f, $"{label} opens its page");
            if (!ctx.Passed) yield break;
            if (page == FieldMenu.FieldMenuState.Items)
            {
                yield return ctx.Wait(0.12f);
                yield return ctx.Screenshot("menu_items_sliding");
            }
            yield return ctx.Wait(0.6f);
            yield return ctx.Screenshot("menu_" + page.ToString().ToLowerInvariant());
        }

        // Each slide container is a viewbox that clips what it holds.
        foreach (string container in new[] { "LeftRight Panels", "Bottom Panels", "Fullscreen Panels" })
        {
            // Includes inactive children and takes the first transform with the exact name, so a
            // duplicate name further down would be ignored.
            Transform slides = menu.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == container);
            // Both the viewbox and the clipping mask must sit on that same container transform.
            ctx.Check(slides != null && slides.GetComponent<NesViewbox>() != null
                && slides.GetComponent<RectMask2D>() != null,
                $"{container} slide inside the party window");
        }

        // Back out of everything rather than trusting one page's positions.
        for (int i = 0; i < 6 && HarnessFlows.FieldMenuOpen(); i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.5f);
        }
        ctx.Check(!HarnessFlows.FieldMenuOpen(), "Cancel closes the field menu");
    }

    private static IEnumerator Battle(HarnessContext ctx)
    {
        // Starts a fixed formation and waits for the first player turn before any battle window is
        // measured.
        yield return HarnessFlows.EnterFormation(ctx, "four_soldiers_two_bulldogs");
        if (!ctx.Passed) yield break;
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.4f);

        BattleView view = BattleView.Instance;
        // The container that holds the left-hand and lower UI is taken as the grandparent of the
        // command list root.
        Transform left = view.CommandListMenuRoot != null ? view.CommandListMenuRoot.parent.parent : null;

        CheckWindow(ctx, view.CommandMenuRoot, "the command menu");
        CheckWindow(ctx, view.CommandListMenuRoot.parent.Find("InfoBox"), "the info box");
        CheckWindow(ctx, left != null ? left.Find("Left UI/TurnsList") : null, "TURNS");

        // Each lower panel has its window beside it, sitting the panel's inset
        // outside it.
        foreach (string slide in new[] { "Lower Party UI", "Lower Enemy UI" })
        {
            // The "as" casts give null rather than throwing when the found transform isn't a
            // RectTransform, so a wrong node fails the check below.
            RectTransform panel = left != null ? left.Find("Lower UI/" + slide) as RectTransform : null;
            RectTransform window = panel != null
                ? panel.parent.Find(slide + " NesFrame") as RectTransform
                : null;
            // Skips the corner maths for this slide when either rect is missing; the failed check
            // is still recorded.
            if (!ctx.Check(panel != null && window != null, $"{slide} has a window beside it")) continue;
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 0
            // compares left edges and index 2 compares top edges.
            Vector3[] p = new Vector3[4], w = new Vector3[4];
            panel.GetWorldCorners(p);
            window.GetWorldCorners(w);
            // Twelve local units converted to world units; at lossyScale.x 0.5 the window must sit
            // 6 units further left and 6 units higher than the panel, each within 1.
            float inset = 12f * panel.lossyScale.x; // what the window sits in from the panel
            ctx.Check(Mathf.Abs(p[0].x - w[0].x - inset) < 1f && Mathf.Abs(w[2].y - p[2].y - inset) < 1f,
                $"{slide}'s window sits 12 units outside it",
                $"panel {p[0]}..{p[2]}, window {w[0]}..{w[2]}");
        }

        // Matched by command id or by object name, and inactive buttons are included.
        CommandButton attack = view.CommandMenuRoot.GetComponentsInChildren<CommandButton>(true)
            .FirstOrDefault(c => c.commandId == "attack" || c.name == "ATTACK");
        if (ctx.Check(attack != null && attack.TryGetComponent<Button>(out _), "ATTACK is a button"))
        {
            // A command is its button: the tint lights its label, with no box
            // behind it.
            Button button = attack.GetComponent<Button>();
            TMP_Text label = attack.GetComponentInChildren<TMP_Text>(true);
            // With the label as target graphic, the Button's colour tint is applied to the text
            // itself.
            ctx.Check(button.targetGraphic == label,
                "a command's tint lights its label");
            Image backing = attack.GetComponent<Image>();
            // Passes with no Image at all, or with one whose alpha is under 0.01.
            ctx.Check(backing == null || backing.color.a < 0.01f, "a command has no box behind it");
        }
        yield return ctx.Screenshot("battle_commands");

        // Opens the ability list, moves the cursor once so a selection shows, screenshots, then
        // cancels back to the command menu.
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ABILITY");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);
        yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
        yield return ctx.Wait(0.3f);
        yield return ctx.Screenshot("battle_ability_list");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.5f);

        // The item list gets the same open, screenshot and cancel, without the cursor move.
        yield return HarnessFlows.ActivateBattleCommand(ctx, "ITEM");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.5f);
        yield return ctx.Screenshot("battle_item_list");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.5f);
    }

    /// A panel has a window when it holds a frame, by name or by sprite.
    private static void CheckWindow(HarnessContext ctx, Transform panel, string what)
    {
        // A null panel fails. Otherwise either a child named "NesFrame" or any Image below it,
        // inactive ones included, using the shared frame sprite counts as a window.
        ctx.Check(panel != null && (panel.Find("NesFrame") != null
            || panel.GetComponentsInChildren<Image>(true).Any(i => i.sprite == NesWindow.FrameSprite)),
            what + " has a window");
    }

    /// The card page with two recruits: which is picked, how its colours hold
    /// while the cursor lights and leaves them, and what crossing the window
    /// leaves behind.
    public static IEnumerator RecruitScenario(HarnessContext ctx)
    {
        // Reaches the recruit screen from a fresh run, then checks that the two cards are measured
        // alike and how the job title's colour behaves through cursor and pick changes. It ends
        // with a keyboard crossing and checks that the picked card's texts are not left grey.
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;
        // Set after the run starts and before the camp is entered, so the camp offers two
        // recruits.
        ExpeditionState.Instance.Meta.recruitOffers = 2;

        // The lowest recruit node on the map.
        MapNode camp = Map.MapView.Instance.MapNodes
            .Where(n => n.Node.nodeType == NodeType.Recruit)
            .OrderBy(n => n.Node.point.y)
            .FirstOrDefault();
        // With no recruit node the scenario ends here.
        if (!ctx.Check(camp != null, "the map has a recruit node")) yield break;
        yield return ctx.WaitUntil(() => !MapPlayerTracker.Instance.Locked, 10f, "the map is selectable");
        if (!ctx.Passed) yield break;
        // Keyboard mode is requested before re-entering the node, so the later
        // NavigateRight/Down/Left presses move the recruit screen's cursor.
        CursorModeService.RequestKeyboardMode(true);
        MapPlayerTracker.Instance.ReenterNode(camp.Node.point);

        yield return HarnessFlows.PassRecruitCamp(ctx);
        yield return ctx.WaitUntil(
            () =>
            {
                // Looked up on every poll, because the controller only exists once the recruit
                // scene has loaded.
                SlayRecruitSceneController controller = UnityEngine.Object.FindAnyObjectByType<SlayRecruitSceneController>();
                return controller != null && controller.IsInitialized;
            },
            30f, "the recruit screen opens");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(1f); // Start()'s deferred layout

        // FindObjectsByType leaves out inactive objects by default; disabled components are
        // filtered out as well.
        List<RecruitSlayMenu> cards = UnityEngine.Object.FindObjectsByType<RecruitSlayMenu>(FindObjectsSortMode.None)
            .Where(c => c.isActiveAndEnabled).ToList();
        if (!ctx.Check(cards.Count == 2, "two recruit cards", cards.Count.ToString())) yield break;

        // Reads the private flag through reflection and unboxes it; exactly one card must be
        // picked and the other grey for the scenario to go on.
        RecruitSlayMenu picked = cards.FirstOrDefault(c => !(bool)Desaturated.GetValue(c));
        RecruitSlayMenu grey = cards.FirstOrDefault(c => (bool)Desaturated.GetValue(c));
        if (!ctx.Check(picked != null && grey != null, "one card is picked, the other grey")) yield break;
        yield return ctx.Screenshot("recruit_two_cards");

        // Both cards have to measure the same: stats list edge and title indent.
        ctx.Check(
            Mathf.Approximately(StatsListRight(cards[0]), StatsListRight(cards[1]))
            && Mathf.Approximately(TitleMargin(cards[0]), TitleMargin(cards[1])),
            "both cards are styled the same (the copy isn't styled twice)",
            $"stats list right {StatsListRight(cards[0])} / {StatsListRight(cards[1])}, title indent {TitleMargin(cards[0])} / {TitleMargin(cards[1])}");
        // Each card must show exactly six usable rows.
        ctx.Check(VisibleStatRows(cards[0]) == 6 && VisibleStatRows(cards[1]) == 6,
            "each card's six stats have room for their value",
            $"{VisibleStatRows(cards[0])} / {VisibleStatRows(cards[1])}");

        // The grey card's window keeps its default material.
        Image greyBorder = grey.transform.Find("NesFrame")?.GetComponent<Image>();
        // Graphic.material returns defaultMaterial when no custom material is assigned, so
        // equality means the grey card's frame has none of its own.
        ctx.Check(greyBorder != null && greyBorder.material == greyBorder.defaultMaterial,
            "the grey card's window keeps its own material (solid)",
            greyBorder != null ? greyBorder.material.name : "no window");

        // Lit while grey, then picked and left: it ends in the picked colour.
        Color kept = HarnessUiStyle.Identity(picked).color;
        TMP_Text replacement = HarnessUiStyle.Identity(grey);
        // Both premises must hold before the sequence below is meaningful; otherwise the scenario
        // stops.
        if (!ctx.Check(replacement != null && !IsGrey(kept) && IsGrey(replacement.color),
                "the picked card's job title is coloured, the grey card's grey",
                $"#{ColorUtility.ToHtmlStringRGBA(kept)} / #{(replacement != null ? ColorUtility.ToHtmlStringRGBA(replacement.color) : "-")}"))
            yield break;
        // Light the grey card's title, pick that card while it is lit, and confirm the text still
        // shows the cursor colour. Then unlight it: it must settle on the picked colour, not the
        // grey it had when first lit.
        NesWindow.Light(replacement, true);
        Highlight.Invoke(grey, new object[] { true, true });
        bool wasWhite = replacement.color == NesWindow.CursorText;
        NesWindow.Light(replacement, false);
        ctx.Check(wasWhite && replacement.color == kept,
            "reached while grey: its own colour once picked and left",
            $"#{ColorUtility.ToHtmlStringRGBA(replacement.color)}, want #{ColorUtility.ToHtmlStringRGBA(kept)}");

        // And the other way round: lit while its card is grey ends grey once the
        // cursor leaves, and its own colour once the card is picked again.
        TMP_Text pickedIdentity = HarnessUiStyle.Identity(picked);
        // The reverse order: lit while picked, the card is greyed under the cursor, and unlighting
        // must give grey. Picking the card again must give back its stored colour.
        NesWindow.Light(pickedIdentity, true);
        Highlight.Invoke(picked, new object[] { false, true }); // its card goes grey
        NesWindow.Light(pickedIdentity, false);
        ctx.Check(IsGrey(pickedIdentity.color),
            "lit as its card turned grey: grey once the cursor leaves",
            ColorUtility.ToHtmlStringRGBA(pickedIdentity.color));
        Highlight.Invoke(picked, new object[] { true, true });
        ctx.Check(pickedIdentity.color == kept,
            "and its own colour when picked again", ColorUtility.ToHtmlStringRGBA(pickedIdentity.color));

        // Back onto the card's own text, via the slot and around the window.
        yield return ctx.Wait(0.3f);
        // Right, down, down, left moves from the skills into the slots and back onto the card's
        // text.
        KeyBindingManager.GameAction[] crossing =
        {
            KeyBindingManager.GameAction.NavigateRight, // skills -> slots
            KeyBindingManager.GameAction.NavigateDown,
            KeyBindingManager.GameAction.NavigateDown,  // slots -> skills
            KeyBindingManager.GameAction.NavigateLeft,
        };
        foreach (KeyBindingManager.GameAction key in crossing)
        {
            yield return ctx.Press(key);
            yield return ctx.Wait(0.25f);
        }
        yield return ctx.Screenshot("recruit_after_crossing");

        // Checked on whichever card is picked after the crossing: its name and
        // job title must not be left grey.
        RecruitSlayMenu current = cards.FirstOrDefault(c => !(bool)Desaturated.GetValue(c));
        // Texts showing the cursor colour are skipped. The red range 0.03–0.97 leaves out pure
        // white and pure black, which IsGrey also accepts, so only mid greys on Name or JobTitle
        // count.
        List<string> grey2 = cards
            .Where(c => c == current)
            .SelectMany(c => c.GetComponentsInChildren<TMP_Text>(true))
            .Where(t => t.isActiveAndEnabled && t.color != NesWindow.CursorText && HarnessUiStyle.IsGrey(t.color)
                && t.color.r < 0.97f && t.color.r > 0.03f)
            .Where(t => t.name is "JobTitle" or "Name")
            .Select(t => t.text)
            .ToList();
        ctx.Check(grey2.Count == 0,
            "no name or job title is left grey on the picked card", string.Join(", ", grey2));
    }

    /// Screenshots the field menu and a battle at font sharpness 0, 0.5 and 1,
    /// then puts the font's own sharpness back.
    public static IEnumerator FontSharpnessScenario(HarnessContext ctx)
    {
        // The default font's material is shared by the texts that use this font, so the changes
        // below show across the whole UI; that is why the original value is restored in finally.
        TMP_FontAsset font = CodeUIBuilder.DefaultFont;
        if (!ctx.Check(font != null && font.material != null && font.material.HasProperty("_Sharpness"),
                "the game's font has an SDF material"))
            yield break;

        Material mat = font.material;
        // Read before the try block, so the finally always has a value to write back.
        float was = mat.GetFloat("_Sharpness");
        ctx.Log($"font {font.name}, shader {mat.shader.name}, sharpness {was}, point size {font.faceInfo.pointSize}, padding {font.atlasPadding}");

        try
        {
            yield return HarnessFlows.StartNewRun(ctx, Seed);
            if (!ctx.Passed) yield break;
            MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
            ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);

            yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
            yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "the menu key opens the field menu");
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.8f);

            foreach (float sharpness in new[] { 0f, 0.5f, 1f })
            {
                // Each value is set and then given two frames before the shot; the names format as
                // 0.0, 0.5 and 1.0.
                mat.SetFloat("_Sharpness", sharpness);
                yield return ctx.Frames(2); // the new value has to reach a drawn frame
                yield return ctx.Screenshot($"menu_sharpness_{sharpness:0.0}");
            }

            for (int i = 0; i < 6 && HarnessFlows.FieldMenuOpen(); i++)
            {
                yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
                yield return ctx.Wait(0.5f);
            }

            // The same three over a battle's windows.
            mat.SetFloat("_Sharpness", was);
            yield return HarnessFlows.EnterFormation(ctx, "four_soldiers_two_bulldogs");
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;
            yield return ctx.Wait(0.4f);

            foreach (float sharpness in new[] { 0f, 0.5f, 1f })
            {
                mat.SetFloat("_Sharpness", sharpness);
                yield return ctx.Frames(2);
                yield return ctx.Screenshot($"battle_sharpness_{sharpness:0.0}");
            }
        }
        finally
        {
            // Runs on completion, on any early yield break inside the try, and when the enumerator
            // is disposed.
            mat.SetFloat("_Sharpness", was);
        }
    }

    /// Scrollbars across every list the menu has one on, on the run that gives
    /// them something to show: more members than the party window fits, every
    /// job unlocked, and enough in the bag to scroll Items and Key Items.
    public static IEnumerator ScrollbarScenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, "harness-ui-scrollbars");
        if (!ctx.Passed) yield break;
        MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;

        ExpeditionState state = ExpeditionState.Instance;
        // A party built through floor 7; the member count is only checked, not enforced, and
        // members[0] is used below.
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 7);
        List<PartyMember> members = state.party.PartyMembers;
        ctx.Check(members.Count >= 6, "the party has more members than its window shows", members.Count.ToString());

        // Every member gets every job in JobDb.All, so the Jobs page list is as long as it can be.
        foreach (PartyMember each in members)
            foreach (JobJson job in GameDatabase.Instance.JobDb.All)
                each.UnlockJob(job.id);
        // Three jobs' actives and passives, so the first member's lists have
        // something to scroll.
        foreach (JobJson job in GameDatabase.Instance.GetAll<JobJson>().Take(3))
        {
            // A job with no actives or passives gives null; the cast lets ?? fall back to an empty
            // list of the same type.
            foreach (string ability in job.actives ?? (IEnumerable<string>)new List<string>())
                members[0].LearnActive(ability);
            foreach (string passive in job.passives ?? (IEnumerable<string>)new List<string>())
                members[0].LearnPassive(passive);
        }
        // Enough kinds of each item for the bag's lists to scroll.
        foreach (ConsumableJson consumable in GameDatabase.Instance.GetAll<ConsumableJson>().Take(14))
            state.Inventory.Add(consumable.GetScopedId(), 2);
        foreach (EquipmentJson equipment in GameDatabase.Instance.GetAll<EquipmentJson>().Take(24))
            state.Inventory.Add(equipment.GetScopedId(), 1);
        foreach (KeyItemJson keyItem in GameDatabase.Instance.GetAll<KeyItemJson>().Take(14))
            state.AddKeyItem(keyItem.id);

        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "the menu key opens the field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.8f);

        FieldMenu menu = FieldMenu.Instance;
        // "Main/Party" is matched as a substring of each bar's path, so the party list's bar must
        // be among those shown.
        yield return Bars(ctx, menu, "bars_main", "Main/Party"); // the party list scrolls

        PartyMember member = members[0];
        yield return HarnessFlows.OpenMemberPage(ctx, menu, member, "Status", FieldMenu.FieldMenuState.Status);
        // Here the page state is tested directly rather than ctx.Passed, and the scenario ends if
        // Status didn't open.
        if (menu.currentState != FieldMenu.FieldMenuState.Status) yield break;
        yield return ctx.Wait(0.6f);
        yield return Bars(ctx, menu, "bars_status", null);

        HarnessFlows.Click(HarnessFlows.MainButton(menu, "Equip"));
        // Also waits for the slide animation to finish, so the chest slot is in place before it is
        // hovered.
        yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Equipment && !menu.IsAnimating,
            3f, "Equip opens the equip page");
        if (menu.currentState != FieldMenu.FieldMenuState.Equipment) yield break;
        yield return ctx.Wait(0.4f);

        // The chest slot's list.
        FieldCursorNavigator.Instance.ForceHover(HoverTargetUtils.GetHoverTarget(
            EquipmentPanel.Instance.chestDisplay.gameObject), true);
        yield return ctx.Frames(3);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // A non-empty selected slot scope marks that the slot's list has opened.
        yield return ctx.WaitUntil(() => !string.IsNullOrEmpty(EquipmentPanel.Instance.SelectedSlotScope), 3f,
            "Confirm on the chest slot opens its list");
        yield return ctx.Wait(0.6f);
        yield return Bars(ctx, menu, "bars_equip_list", null);
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.5f);

        // The member pages' lists, each on its own page.
        (string Label, FieldMenu.FieldMenuState State)[] memberPages =
        {
            ("Passives", FieldMenu.FieldMenuState.Passives),
            ("Actives", FieldMenu.FieldMenuState.Abilities),
            ("Jobs", FieldMenu.FieldMenuState.Jobs),
        };
        foreach ((string label, FieldMenu.FieldMenuState page) in memberPages)
        {
            HarnessFlows.Click(HarnessFlows.MainButton(menu, label));
            yield return ctx.WaitUntil(() => menu.currentState == page, 3f,
                $"{label} opens {member.Name}'s {page} page");
            if (menu.currentState != page) yield break;
            yield return ctx.Wait(0.6f);
            yield return Bars(ctx, menu, "bars_" + page.ToString().ToLowerInvariant(), null);
        }

        HarnessFlows.Click(HarnessFlows.MainButton(menu, "Items"));
        yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Items, 3f,
            "Items opens its page");
        if (menu.currentState != FieldMenu.FieldMenuState.Items) yield break;
        yield return ctx.Wait(0.6f);
        yield return Bars(ctx, menu, "bars_items", null);

        // The consumables list ends above the item user strip, which sits
        // under a divider.
        RectTransform consumables = menu.GetComponentsInChildren<RectTransform>(true)
            .FirstOrDefault(t => t.name == "ConsumableList");
        RectTransform strip = consumables != null ? consumables.parent.Find("PartyMemberBox") as RectTransform : null;
        if (ctx.Check(consumables != null && strip != null && strip.Find("Divider") != null,
            "the item user strip sits under a divider"))
        {
            // The list's lower screen edge must sit at or above the strip's upper edge, within
            // half a pixel.
            ctx.Check(HarnessTextAudit.ScreenRect(consumables).yMin >= HarnessTextAudit.ScreenRect(strip).yMax - 0.5f,
                "the consumables list ends above the user strip",
                $"list bottom {HarnessTextAudit.ScreenRect(consumables).yMin:0.#}, strip top {HarnessTextAudit.ScreenRect(strip).yMax:0.#}");
        }

        ItemsPanel items = UnityEngine.Object.FindAnyObjectByType<ItemsPanel>();
        // The tabs are switched by calling the panel's handlers directly rather than by clicking.
        items.OnEquipmentTabClicked();
        yield return ctx.Wait(0.5f);
        // The equipment tab's list must show a bar; "Equipment" is matched anywhere in the bar's
        // path.
        yield return Bars(ctx, menu, "bars_items_equipment", "Equipment");
        items.OnKeyItemsTabClicked();
        yield return ctx.Wait(0.5f);
        yield return Bars(ctx, menu, "bars_items_key", null);
    }

    /// Every scrollbar the menu draws is the same shape, so the check is too:
    /// slim, inside the window its list is in, and clear of that window's line.
    private static IEnumerator Bars(HarnessContext ctx, FieldMenu menu, string shot, string mustScroll)
    {
        // The screenshot is taken before any measuring, so the image matches the layout that is
        // checked.
        yield return ctx.Screenshot(shot);
        // Only active scrollbars with a face Image whose inherited alpha is above 0.05 are kept,
        // so hidden or faded-out bars are skipped.
        List<UnityEngine.UI.Scrollbar> bars = menu.GetComponentsInChildren<UnityEngine.UI.Scrollbar>()
            .Where(b => b.isActiveAndEnabled && b.TryGetComponent(out Image face) && face.canvasRenderer.GetInheritedAlpha() > 0.05f)
            .ToList();
        // Builds a transform's path from just below the menu root, for example
        // "Main/Party/Scroll/Scrollbar" for a bar under Main/Party/Scroll.
        string where(Transform t)
        {
            List<string> chain = new List<string>();
            for (Transform s = t; s != null && s != menu.transform; s = s.parent)
                chain.Insert(0, s.name);
            return string.Join("/", chain);
        }

        // Every shot notes where its bars are, whether or not any check fails.
        ctx.Notes.Add($"{shot}: bars on {string.Join(", ", bars.Select(b => where(b.transform.parent)))}");
        // The match uses the bar's own path, while the detail lists the parent paths.
        if (mustScroll != null)
            ctx.Check(bars.Any(b => where(b.transform).Contains(mustScroll)),
                $"{shot}: the {mustScroll} list scrolls and shows its bar",
                string.Join(", ", bars.Select(b => where(b.transform.parent))));

        // The visible window frames, found by the shared frame sprite and the same alpha threshold
        // as the bars.
        List<Image> frames = menu.GetComponentsInChildren<Image>()
            .Where(i => i.isActiveAndEnabled && i.sprite == NesWindow.FrameSprite && i.canvasRenderer.GetInheritedAlpha() > 0.05f)
            .ToList();
        foreach (UnityEngine.UI.Scrollbar bar in bars)
        {
            RectTransform rt = (RectTransform)bar.transform;
            Rect r = HarnessTextAudit.ScreenRect(rt);
            string what = $"{shot}: {rt.parent.name}'s bar";
            // A bar must be 8 local units wide, within 0.5, and use the shared track colour.
            ctx.Check(Mathf.Abs(rt.rect.width - 8f) < 0.5f
                && bar.GetComponent<Image>().color == NesWindow.ScrollTrack,
                what + " is the slim one", $"width {rt.rect.width}");
            // The bar's own window is the smallest visible frame that contains it on screen, so a
            // bar inside nested windows is matched to the innermost one.
            Image own = frames
                .Where(f => HarnessTextAudit.Inside(HarnessTextAudit.ScreenRect(f.rectTransform), r, 0.5f))
                .OrderBy(f => { Rect s = HarnessTextAudit.ScreenRect(f.rectTransform); return s.width * s.height; })
                .FirstOrDefault();
            if (!ctx.Check(own != null, what + " is inside a window", r.ToString())) continue;

            Rect window = HarnessTextAudit.ScreenRect(own.rectTransform);
            // A window drawn over this one inside it hides its list; that is
            // noted rather than checked.
            Image cover = frames
                .Where(f => f != own && HarnessTextAudit.DrawsAfter(f.transform, own.transform)
                    && HarnessTextAudit.Inside(HarnessTextAudit.ScreenRect(f.rectTransform), window, 1f))
                .FirstOrDefault();
            if (cover != null)
            {
                ctx.Notes.Add($"{what}: its list is under {where(cover.transform)}");
                continue;
            }

            // Converts a fixed local band to screen pixels: a window 400 px wide on screen and 200
            // local units wide scales by 2, 2 × 12 = 24, and with a pixels-per-unit multiplier of
            // 2 the band is 12 px. The Max calls keep either divisor from being zero.
            float band = window.width / Mathf.Max(1f, own.rectTransform.rect.width) * 4f * 3f
                / Mathf.Max(0.0001f, own.pixelsPerUnitMultiplier);
            // The bar must fit inside the window shrunk by that band on every side.
            ctx.Check(HarnessTextAudit.Inside(HarnessTextAudit.Shrink(window, band), r, 0.5f),
                what + " clears its window's line", $"bar {r}, window {window}, line {band:0.#}px");
            // Any other frame that overlaps the bar and is drawn after it is listed as covering
            // it.
            List<string> over = frames
                .Where(f => f != own && HarnessTextAudit.Overlaps(HarnessTextAudit.ScreenRect(f.rectTransform), r)
                    && HarnessTextAudit.DrawsAfter(f.transform, rt))
                .Select(f => where(f.transform))
                .ToList();
            ctx.Check(over.Count == 0, what + " isn't under another window", string.Join(", ", over));
            // Each active RectMask2D above the bar, with its padding applied, must fully contain
            // the bar, within 1 px.
            List<string> cut = rt.GetComponentsInParent<RectMask2D>()
                .Where(m => m.isActiveAndEnabled && !HarnessTextAudit.Inside(HarnessTextAudit.ScreenRect(m.rectTransform, m.padding), r, 1f))
                .Select(m => where(m.transform))
                .ToList();
            ctx.Check(cut.Count == 0, what + " isn't clipped", string.Join(", ", cut));

            // And the rows stop short of it rather than meeting it.
            ScrollRect scroll = rt.parent.GetComponent<ScrollRect>();
            if (scroll != null && scroll.viewport != null)
            {
                float rows = HarnessTextAudit.ScreenRect(scroll.viewport).xMax;
                ctx.Check(rows <= r.xMin + 0.5f,
                    what + ": the rows end left of it", $"rows end {rows:0.#}, bar starts {r.xMin:0.#}");
            }
        }
    }
}
