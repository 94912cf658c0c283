/*
 * Drives the field menu's member pages in a scripted run and checks the screen at each stop.
 * Scenario and Handheld both go through Run, which starts a seeded run, can switch to the handheld
 * layout at a larger scale, then calls Body. Body walks a lone member, then four members through
 * commands, member keys, strip clicks, a job change, card Confirm and pad prompts. It then calls
 * TenMembers, and only the normal pass goes on to the battle pause menu's read-only copy. The
 * helpers below open, leave and close the menu, read the lit command plates and measure the strip
 * against the card in world space.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Walks the field menu's member pages. It opens them from the main commands and from a member's
/// card, and steps between members with Next Member, Previous Member and the party strip. At each stop it
/// checks that the strip sits clear of the card it is drawn over.
///
/// <para>The normal pass ends on the read-only copy of the menu that the battle pause menu opens. The
/// handheld pass runs the same walk in the handheld layout, with the menu shown at a larger scale.</para></summary>
public static partial class HarnessMemberPages
{
    /// <summary>
    /// Both passes give this same seed to StartNewRun.
    /// </summary>
    private const string Seed = "harness-seed-1";


    public static IEnumerator Scenario(HarnessContext ctx) => Run(ctx, handheld: false);

    /// <summary>
    /// This differs from Scenario in Run's layout branch and in Body stopping right after
    /// TenMembers.
    /// </summary>
    public static IEnumerator Handheld(HarnessContext ctx) => Run(ctx, handheld: true);

    static IEnumerator Run(HarnessContext ctx, bool handheld)
    {
        // Holds the layout found at the start. It is null until the handheld branch reads it, and
        // the finally block writes back only once that branch has read it.
        string layout = null;
        try
        {
            yield return HarnessFlows.StartNewRun(ctx, Seed);
            if (!ctx.Passed)
            {
                yield break;
            }

            if (handheld)
            {
                var options = MasterSettings.Instance.gameplayOptions;
                layout = options.uiLayout;
                options.uiLayout = "handheld";
                // Inactive objects are included, so the menu is found while it is closed. The
                // battle inspect copy is skipped.
                var menu = Object.FindObjectsByType<FieldMenu>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                    .FirstOrDefault(m => !m.IsInspectCopy);
                var scaler = menu != null ? menu.GetComponent<SmoothScaler>() : null;
                // Both the layout switch taking effect and a SmoothScaler on the menu are
                // required. If the pass stops here, the finally still restores the layout, because
                // layout was already read.
                if (!ctx.Check(HandheldUi.Active && scaler != null, "the handheld layout is on", null))
                {
                    yield break;
                }

                // Only the x scale is read. As a worked example, 0.6 becomes 0.75, while 0.9 would
                // give 1.125 and is capped at 1.
                scaler.SetShownScale(Mathf.Min(1f, scaler.ShownScale.x * 1.25f));
                ctx.Log($"field menu shown at {scaler.ShownScale.x:0.####}");
            }

            yield return Body(ctx, handheld);
        }
        finally
        {
            // Put back the layout the run found.
            if (handheld && layout != null && MasterSettings.Instance != null)
            {
                MasterSettings.Instance.gameplayOptions.uiLayout = layout;
            }
        }
    }

    /// <summary>
    /// menu, entries and members are captured by OnPage and Selected, so they must be set before
    /// their first call. OnPage indexes entries and members with the same member index.
    /// </summary>
    static IEnumerator Body(HarnessContext ctx, bool handheld)
    {
        FieldMenu menu = null;
        List<FieldMenuPartyEntry> entries = null;
        List<PartyMember> members = null;

        // ---- a lone member: STATUS opens the page at once, with no strip ---------------------------
        yield return OpenMenu(ctx);
        if (!ctx.Passed)
        {
            yield break;
        }

        menu = FieldMenu.Instance;
        // With one member, STATUS opens that member's Status directly, so the wait checks only the
        // state.
        HarnessFlows.Click(HarnessFlows.MainButton(menu, "Status"));
        yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Status, 3f,
            "a lone member: STATUS opens their Status at once");
        if (!ctx.Passed)
        {
            yield break;
        }

        // The wait lets a late strip appear before the check that there is none.
        yield return ctx.Wait(0.6f);
        ctx.Check(menu.MemberSwitcher == null, "a lone member's pages have no party strip");
        yield return CloseMenu(ctx);
        if (!ctx.Passed)
        {
            yield break;
        }

        // ---- a four-member party, the second of whom has a job to change to ----------------------
        ExpeditionState.Instance.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4);
        var second = ExpeditionState.Instance.party.PartyMembers[1];
        // If the second member is a ranger, the spare job is warrior; any other job, or no job,
        // gives ranger.
        var swap = second.currentJob?.jobId == "ranger" ? "warrior" : "ranger";
        // The job is added only when it is missing, so an existing one keeps its level and points.
        if (second.AvailableJobs.All(j => j.jobId != swap))
        {
            second.AvailableJobs.Add(new JobInstance { jobId = swap, jobLevel = 1, jobPoints = 0 });
        }

        yield return OpenMenu(ctx);
        if (!ctx.Passed)
        {
            yield break;
        }

        menu = FieldMenu.Instance;
        entries = menu.partyList.GetEntries().ToList();
        // members is read from the cards, so every later index is a card position. OnPage requires
        // the strip to list members in this same order.
        members = entries.Select(e => e.partyMember).ToList();

        // ---- the main screen lights nothing ------------------------------------------------------
        if (!ctx.Check(entries.Count == 4, "the menu lists four members", entries.Count.ToString()))
        {
            yield break;
        }

        // An empty Gold list means no command plate is enabled.
        ctx.Check(Gold(menu).Count == 0, "the main screen lights no page", string.Join(", ", Gold(menu)));
        yield return ctx.Screenshot("main");

        // ---- EQUIP opens the leader's Equipment, the same frame ----------------------------------
        HarnessFlows.Click(HarnessFlows.MainButton(menu, "Equip"));
        // This waits exactly one frame, so the check fails if Equipment takes longer. OnPage then
        // waits longer before reading the strip.
        yield return ctx.Frames(1);
        ctx.Check(menu.currentState == FieldMenu.FieldMenuState.Equipment && menu.selectedEntry == entries[0],
            "EQUIP opens the leader's Equipment the same frame",
            $"{menu.currentState}, {Selected()}");
        yield return OnPage(FieldMenu.FieldMenuState.Equipment, 0, "EQUIP");
        if (!ctx.Passed)
        {
            yield break;
        }

        // Exactly one plate must be lit, the Equip one.
        CheckGold(ctx, menu, "Equip");
        CheckStripClear(ctx, menu, nameof(FieldMenu.FieldMenuState.Equipment));
        yield return ctx.Screenshot("equip_leader");

        // ---- Next Member and Previous Member move the strip and the page -------------------------
        yield return ctx.Press(KeyBindingManager.GameAction.NextMember);
        yield return OnPage(FieldMenu.FieldMenuState.Equipment, 1, "Next Member");
        if (!ctx.Passed)
        {
            yield break;
        }

        yield return ctx.Screenshot("equip_next_member");

        yield return ctx.Press(KeyBindingManager.GameAction.PreviousMember);
        yield return OnPage(FieldMenu.FieldMenuState.Equipment, 0, "Previous Member");
        if (!ctx.Passed)
        {
            yield break;
        }

        // Wraps at the leader too: from one, a further press reaches the last.
        yield return ctx.Press(KeyBindingManager.GameAction.PreviousMember);
        // With four members, one step back from index 0 gives index 3.
        yield return OnPage(FieldMenu.FieldMenuState.Equipment, 3, "Previous Member from the leader wraps to the last");
        if (!ctx.Passed)
        {
            yield break;
        }

        // The strip's sprites and its previous/next ends are mouse routes to the same members.
        HarnessFlows.Click(menu.MemberSwitcher.SlotFor(members[2]));
        // SlotFor gives the strip's slot for members[2], so the click should jump straight to
        // index 2.
        yield return OnPage(FieldMenu.FieldMenuState.Equipment, 2, $"clicking {members[2].Name}'s sprite");
        if (!ctx.Passed)
        {
            yield break;
        }

        // From index 2 the previous end gives 1, and the next end below gives 2 again.
        HarnessFlows.Click(menu.MemberSwitcher.PreviousEnd);
        yield return OnPage(FieldMenu.FieldMenuState.Equipment, 1, "the strip's previous end");
        if (!ctx.Passed)
        {
            yield break;
        }

        HarnessFlows.Click(menu.MemberSwitcher.NextEnd);
        yield return OnPage(FieldMenu.FieldMenuState.Equipment, 2, "the strip's next end");
        if (!ctx.Passed)
        {
            yield break;
        }

        // Each page again, on the second member.
        HarnessFlows.Click(menu.MemberSwitcher.PreviousEnd);
        // Returning to index 1 puts the page loop on the second member, the one given a spare job.
        yield return OnPage(FieldMenu.FieldMenuState.Equipment, 1, "the strip's previous end again");
        if (!ctx.Passed)
        {
            yield break;
        }

        // Each command is clicked while on index 1, and the member must stay at 1 across pages.
        // GroupButtons ends on Jobs, so the Jobs panel is open for the job change below.
        for (var g = 0; g < GroupButtons.Length; g++)
        {
            var (label, state) = GroupButtons[g];
            HarnessFlows.Click(HarnessFlows.MainButton(menu, label));
            yield return OnPage(state, 1, label);
            if (!ctx.Passed)
            {
                yield break;
            }

            CheckGold(ctx, menu, label);
            CheckStripClear(ctx, menu, state.ToString());
            // The label is lowercased for the screenshot name, so "Status" gives
            // "status_member_2".
            yield return ctx.Screenshot($"{label.ToLowerInvariant()}_member_2");
        }

        // ---- switching between jobs redraws the strip from the new job's sheet --------------------
        var expedition = ExpeditionState.Instance;
        var changeRoom = expedition.currentRoom;
        try
        {
            // The room is changed only for the job change, and the finally puts it back even if a
            // check fails.
            expedition.currentRoom = "inn_room";
            var oldJob = members[1].currentJob;
            var panel = menu.GetPanel<JobsPanel>(FieldMenu.FieldMenuState.Jobs);
            // This takes the first job entry that differs from the current job, has a non-empty
            // sheet, and whose sheet lacks the sprite the strip shows now. A redraw can then be
            // seen as a sprite change. Jobs with no sheet give an empty array and are skipped.
            var other = panel.GetComponentsInChildren<JobEntry>().FirstOrDefault(e => e.Job != null
                && e.Job.jobId != oldJob.jobId && Sheet(members[1], e.Job).Length > 0
                && !Sheet(members[1], e.Job).Contains(StripSprite(menu, members[1])));
            if (ctx.Check(other != null, $"{members[1].Name} has a job with other sprites to change to", null))
            {
                HarnessFlows.Click(other.gameObject);
                // The sprite is read right after the click with no yield, so the strip must redraw
                // in the same frame.
                var redrawn = StripSprite(menu, members[1]);
                ctx.Check(members[1].currentJob == other.Job
                    && redrawn != null && Sheet(members[1], other.Job).Contains(redrawn),
                    $"changing {members[1].Name} from {oldJob.jobId} to {other.Job.jobId} redraws them on the strip that frame",
                    $"job {members[1].currentJob?.jobId}, sprite {(redrawn != null ? redrawn.name : "none")}");
                yield return ctx.Wait(0.3f);
                yield return ctx.Screenshot("jobs_changed_strip");
            }
        }
        finally
        {
            expedition.currentRoom = changeRoom;
        }

        // The job-change branch has no early exit of its own, so a failed check on finding a job
        // is caught here.
        if (!ctx.Passed)
        {
            yield break;
        }

        // ---- Cancel leaves the member page; the main screen has no strip ---------------------------
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Main, 3f,
            "Cancel returns to the main screen");
        if (!ctx.Passed)
        {
            yield break;
        }

        // The wait lets a leftover strip show before the check that there is none.
        yield return ctx.Wait(0.5f);
        ctx.Check(menu.MemberSwitcher == null, "the main screen has no party strip");
        ctx.Check(Gold(menu).Count == 0, "the main screen lights no page again", string.Join(", ", Gold(menu)));

        // ---- reopening a member's card opens the page last used, and Status keeps the member -------
        HarnessFlows.Click(entries[2].gameObject);
        // The card is expected to open Jobs, because Jobs was the last page shown, on member index
        // 2.
        yield return OnPage(FieldMenu.FieldMenuState.Jobs, 2, $"{members[2].Name}'s card opens the page last used");
        if (!ctx.Passed)
        {
            yield break;
        }

        yield return ctx.Screenshot("card_opens_last_page");

        yield return BackToMain(ctx, menu);
        if (!ctx.Passed)
        {
            yield break;
        }

        // STATUS should keep the member the card chose, index 2.
        HarnessFlows.Click(HarnessFlows.MainButton(menu, "Status"));
        yield return OnPage(FieldMenu.FieldMenuState.Status, 2, "STATUS opens on the member last open");
        if (!ctx.Passed)
        {
            yield break;
        }

        yield return BackToMain(ctx, menu);
        if (!ctx.Passed)
        {
            yield break;
        }

        // ---- Confirm on EQUIP does not also pick a slot ------------------------------------------
        FieldCursorNavigator.Instance.ForceHover(HarnessFlows.MainButton(menu, "Items").GetComponent<FieldMenuMainButton>());
        // The cursor is placed on Items before the Equip activation, so the press starts from
        // another command.
        yield return ctx.Frames(2);
        yield return HarnessFlows.Activate(ctx, "Equip");
        yield return OnPage(FieldMenu.FieldMenuState.Equipment, 2, "Confirm on EQUIP");
        if (!ctx.Passed)
        {
            yield break;
        }

        // The cursor must rest on an equipped slot with nothing locked. A non-null GetLockedItem
        // would mean the same press also picked a slot.
        ctx.Check(FieldCursorNavigator.Instance.CurrentHover is EquippedEquipmentEntry
            && EquipmentPanel.Instance.GetLockedItem() == null,
            "the press that opened Equipment didn't also pick a slot", HarnessFlows.HoverName());
        yield return BackToMain(ctx, menu);
        if (!ctx.Passed)
        {
            yield break;
        }

        // Confirm on a member's card opens that member's page, and the press does not also switch member.
        FieldCursorNavigator.Instance.ForceHover(entries[3]);
        // Equipment is expected because the previous stop opened Equipment, and cards open the
        // last page used.
        yield return ctx.Frames(2);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return OnPage(FieldMenu.FieldMenuState.Equipment, 3, $"Confirm on {members[3].Name}'s card");
        if (!ctx.Passed)
        {
            yield break;
        }

        // After the wait, the selection must still be index 3. A press carried into the page would
        // have moved it.
        yield return ctx.Wait(0.5f);
        ctx.Check(menu.selectedEntry == entries[3],
            "the press that opened the card didn't also switch member", Selected());

        // ---- pad prompts: the ends' glyphs switch with the device --------------------------------
        CursorModeService.SimulateController(GamepadInput.Family.Xbox);
        yield return ctx.Frames(3);
        // These are the sprite names of images called "Key" under the strip, in hierarchy order,
        // with "none" where no sprite is set.
        var prompts = menu.MemberSwitcher.GetComponentsInChildren<Image>()
            .Where(i => i.name == "Key").Select(i => i.sprite != null ? i.sprite.name : "none").ToList();
        ctx.Check(prompts.SequenceEqual(new[] { "xbox/joystickbutton4", "xbox/joystickbutton5" }),
            "on a pad the strip's ends show LB and RB", string.Join(", ", prompts));
        yield return ctx.Press(KeyBindingManager.GameAction.NextMember);
        // From index 3, Next Member wraps to index 0.
        yield return OnPage(FieldMenu.FieldMenuState.Equipment, 0, "Next Member from the last wraps to the leader");
        if (!ctx.Passed)
        {
            yield break;
        }

        yield return ctx.Screenshot("pad_prompts");

        // ---- closing from a member page leaves no trace at the next open ------------------------
        menu.Close();
        // This closes through the menu's own Close method while a member page is open, not through
        // Cancel.
        yield return ctx.WaitUntil(() => !HarnessFlows.FieldMenuOpen(), 3f, "the menu closes from a member page");
        if (!ctx.Passed)
        {
            yield break;
        }

        yield return OpenMenu(ctx);
        if (!ctx.Passed)
        {
            yield break;
        }

        menu = FieldMenu.Instance;
        // Every switcher under the menu whose CanvasGroup alpha is above 0.01 is reported, to two
        // decimals. This catches a visible strip even when menu.MemberSwitcher is null.
        var leftover = menu.GetComponentsInChildren<FieldMenuMemberSwitcher>()
            .Where(s => s.GetComponent<CanvasGroup>().alpha > 0.01f)
            .Select(s => s.GetComponent<CanvasGroup>().alpha.ToString("0.00")).ToList();
        ctx.Check(menu.MemberSwitcher == null && leftover.Count == 0,
            "reopened after closing from a member page, the main screen shows no party strip",
            string.Join(", ", leftover));
        yield return ctx.Screenshot("reopened_main");

        yield return CloseMenu(ctx);
        if (!ctx.Passed)
        {
            yield break;
        }

        // ---- a ten-member party ------------------------------------------------------------------
        yield return TenMembers(ctx);
        // TenMembers replaces the party and restores it itself. The handheld pass ends here, so
        // only the normal pass reaches the battle.
        if (!ctx.Passed || handheld)
        {
            yield break;
        }

        // ---- the read-only copy the battle pause menu opens --------------------------------------
        yield return HarnessFlows.EnterFirstBattle(ctx);
        if (!ctx.Passed)
        {
            yield break;
        }

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (!ctx.Passed)
        {
            yield break;
        }

        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        if (!ctx.Passed)
        {
            yield break;
        }

        yield return HarnessFlows.Activate(ctx, "PartyButton");
        yield return ctx.WaitUntil(() => FieldMenuInspectOverlay.Instance?.IsOpen == true,
            5f, "PARTY opens the read-only field menu");
        if (!ctx.Passed)
        {
            yield break;
        }

        yield return ctx.Wait(0.6f);
        // Only active objects are searched, so a copy that exists but is hidden is not taken as
        // up.
        var copy = Object.FindObjectsByType<FieldMenu>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .FirstOrDefault(m => m.IsInspectCopy);
        if (!ctx.Check(copy != null, "the read-only copy is up"))
        {
            yield break;
        }

        var copyEntries = copy.partyList.GetEntries().ToList();

        // The strip works the same over the inspect overlay.
        HarnessFlows.Click(copyEntries[1].gameObject);
        yield return ctx.WaitUntil(() => copy.currentState == FieldMenu.FieldMenuState.Status
            && copy.selectedEntry == copyEntries[1], 3f, "PARTY: a card opens that member's Status");
        if (!ctx.Passed)
        {
            yield break;
        }

        yield return ctx.Wait(0.6f);
        // In the copy, the card opened Status for index 1, and the strip must light that member.
        ctx.Check(copy.MemberSwitcher != null && copy.MemberSwitcher.Current == copyEntries[1].partyMember,
            "PARTY: the party strip is up, that member lit");

        yield return ctx.Press(KeyBindingManager.GameAction.NextMember);
        yield return ctx.WaitUntil(() => copy.selectedEntry == copyEntries[2], 3f,
            "PARTY: Next Member steps to the next member");
        if (!ctx.Passed)
        {
            yield break;
        }

        HarnessFlows.Click(HarnessFlows.MainButton(copy, "Equip"));
        yield return ctx.WaitUntil(() => copy.currentState == FieldMenu.FieldMenuState.Equipment
            && copy.selectedEntry == copyEntries[2], 3f, "PARTY: EQUIP keeps the member");
        if (!ctx.Passed)
        {
            yield break;
        }

        yield return ctx.Wait(0.6f);
        yield return ctx.Screenshot("pause_party_equip");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        // This also passes if the copy has been destroyed, which Unity's == reports as null.
        yield return ctx.WaitUntil(() => copy == null || copy.currentState == FieldMenu.FieldMenuState.Main, 3f,
            "PARTY: Cancel returns to the party list");
        yield return ctx.Wait(0.5f);
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        // This passes when the overlay instance is gone or reports that it is not open.
        yield return ctx.WaitUntil(() => FieldMenuInspectOverlay.Instance?.IsOpen != true, 5f,
            "Cancel closes PARTY");

        // This gives the name used in failure details, or "nobody" when no card is selected.
        string Selected() => menu.selectedEntry != null ? menu.selectedEntry.partyMember.Name : "nobody";

        // Waits for the member's page, then reads the strip: all four members, that one lit.
        IEnumerator OnPage(FieldMenu.FieldMenuState state, int member, string label)
        {
            yield return ctx.WaitUntil(() => menu.currentState == state && menu.selectedEntry == entries[member],
                3f, $"{label}: {members[member].Name}'s {state}");
            if (!ctx.Passed)
            {
                yield break;
            }

            yield return ctx.Wait(0.6f);
            var strip = menu.MemberSwitcher;
            // The strip must list exactly the four card members, in card order, with
            // members[member] lit.
            ctx.Check(strip != null && strip.Members.SequenceEqual(members) && strip.Current == members[member],
                $"{label}: the party strip lists all four, {members[member].Name} lit",
                strip == null ? "no strip" : $"{string.Join(", ", strip.Members.Select(m => m.Name))}; lit {strip.Current?.Name}");
        }
    }

    static IEnumerator OpenMenu(HarnessContext ctx)
    {
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "the menu key opens the field menu");
        if (!ctx.Passed)
        {
            yield break;
        }

        // The settle wait means callers read a menu that has finished opening.
        yield return ctx.Wait(0.6f);
    }

    static IEnumerator BackToMain(HarnessContext ctx, FieldMenu menu)
    {
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Main, 3f,
            "Cancel returns to the main screen");
        // BackToMain has no Passed gate inside, so this wait runs even after a failed wait.
        // Callers test ctx.Passed afterwards.
        yield return ctx.Wait(0.5f);
    }

    static IEnumerator CloseMenu(HarnessContext ctx)
    {
        // This presses Cancel until the menu is closed, at most four times. A menu that never
        // closes ends the loop and is reported by the check below.
        for (var i = 0; i < 4 && HarnessFlows.FieldMenuOpen(); i++)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.5f);
        }

        ctx.Check(!HarnessFlows.FieldMenuOpen(), "Cancel closes the field menu");
    }

    /// <summary>The main-menu commands whose current plate is showing.</summary>
    static List<string> Gold(FieldMenu menu)
    {
        var lit = new List<string>();
        // Inactive transforms are included. Only direct children of FieldMenuMainButtons are kept,
        // and a plate counts when its Image component is enabled, even if the button itself is
        // inactive.
        foreach (var entry in menu.GetComponentsInChildren<Transform>(true))
        {
            if (entry.parent == null || entry.parent.name != "FieldMenuMainButtons")
            {
                continue;
            }

            var plate = entry.Find("CurrentPlate")?.GetComponent<Image>();
            if (plate != null && plate.enabled)
            {
                lit.Add(entry.name);
            }
        }

        return lit;
    }

    static void CheckGold(HarnessContext ctx, FieldMenu menu, string button)
    {
        var lit = Gold(menu);
        // The comparison is against a one-item list, so it fails when no plate is lit or when more
        // than one is lit.
        ctx.Check(lit.SequenceEqual(new[] { button }), $"{button}: only its command is lit", string.Join(", ", lit));
    }

    /// <summary>The party strip against the member's card: inside it, clear of its text and of the Lvl and
    /// JL number boxes, and drawn above it.</summary>
    static void CheckStripClear(HarnessContext ctx, FieldMenu menu, string page)
    {
        var strip = menu.MemberSwitcher;
        var card = menu.selectedEntry;
        // If either the strip or the card is missing, one failed check is recorded and the
        // geometry checks are skipped.
        if (strip == null || card == null)
        {
            ctx.Check(false, $"{page}: the strip and card are up");
            return;
        }

        // The child named "Strip" is measured, not the switcher's own rect.
        var stripRect = ScreenRect(((RectTransform)strip.transform.Find("Strip")));
        var card2 = ScreenRect((RectTransform)card.transform);
        // Rect.Contains treats xMax and yMax as outside. A strip that reaches exactly to the
        // card's right or top edge therefore does not count as inside.
        ctx.Check(card2.Contains(stripRect.min) && card2.Contains(stripRect.max),
            $"{page}: the strip sits inside the card", $"strip {stripRect}, card {card2}");

        // Blank texts are ignored. The rest are tested using their rendered glyph bounds, not
        // their rect boxes.
        var texts = card.GetComponentsInChildren<TMP_Text>()
            .Where(t => !string.IsNullOrWhiteSpace(t.text))
            .Where(t => TextRect(t).Overlaps(stripRect))
            .Select(t => $"{t.name} '{t.text}'").ToList();
        ctx.Check(texts.Count == 0, $"{page}: the strip touches none of the card's text", string.Join("; ", texts));

        var numbers = card.GetComponentsInChildren<RectTransform>(true)
            .Where(t => t.name is "Lvl" or "JL").ToList();
        // Any box whose right edge passes the strip's left edge is listed. For example, a Lvl box
        // ending at 420 with the strip starting at 410 fails. Exactly two boxes must be found,
        // inactive ones included.
        var cutting = numbers.Where(t => ScreenRect(t).xMax > stripRect.xMin)
            .Select(t => $"{t.name} box ends at {ScreenRect(t).xMax:0}").ToList();
        ctx.Check(numbers.Count == 2 && cutting.Count == 0,
            $"{page}: the strip stays right of the Lvl and JL number boxes", $"{numbers.Count} boxes, strip starts at {stripRect.xMin:0}; {string.Join("; ", cutting)}");

        // And it is on top.
        var stripCanvas = strip.GetComponent<Canvas>();
        var cardCanvas = card.GetComponent<Canvas>();
        // Both Canvas components must exist, and equal sorting orders fail.
        ctx.Check(stripCanvas != null && cardCanvas != null && stripCanvas.sortingOrder > cardCanvas.sortingOrder,
            $"{page}: the strip draws above the card", $"strip {stripCanvas?.sortingOrder}, card {cardCanvas?.sortingOrder}");
    }

    /// <summary>
    /// A null sheet becomes an empty array, so callers can use Length and Contains directly.
    /// </summary>
    static Sprite[] Sheet(PartyMember member, JobInstance job) =>
        PartyArt.BattleSheet(member, job.jobId) ?? new Sprite[0];

    static Sprite StripSprite(FieldMenu menu, PartyMember member)
    {
        // The result is null when there is no strip, no slot for the member, no "Sprite" child or
        // no Image.
        var slot = menu.MemberSwitcher?.SlotFor(member);
        var image = slot != null ? slot.transform.Find("Sprite")?.GetComponent<Image>() : null;
        return image != null ? image.sprite : null;
    }

    static Rect ScreenRect(RectTransform rt)
    {
        var corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that order,
        // so corners 0 and 2 give the min and max.
        return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
    }

    /// <summary>Bounds of the rendered text, in world space.</summary>
    static Rect TextRect(TMP_Text text)
    {
        // ForceMeshUpdate makes textBounds match the current text. The bounds are local to the
        // text's rect, so TransformPoint moves them into the same world space as ScreenRect.
        text.ForceMeshUpdate();
        var b = text.textBounds;
        var min = text.rectTransform.TransformPoint(b.min);
        var max = text.rectTransform.TransformPoint(b.max);
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }
}
