using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// Acceptance for the meta progression screens a pack draws:
///
///   - the Encyclopedia, with the collection starting partly undiscovered (CollectionCensus.DiscoveredOverride,
///     a test seam) so there's something left to find: a tab per category, its found/total, every entry, an
///     unfound one giving nothing away, Next Member switching category and Cancel stepping back.
///   - the Unlocks screen: a row per job, the Warrior's Renown and sigils, Acts & Features, Records and deeds.
///   - NEW RUN: BACK backing out, the leader picker (Random and every open job), the Ascension picker, and
///     Ascension 3 starting a run led by the Monk.
///   - tutorial tips: pages, the arrow, Cancel closing, and a tip over the field menu handing the cursor back.
///   - the rename screen: Cancel rubbing the name out, the letter grid and the keyboard spelling a new one.
///
/// Every screen is swept: every button reachable by the keys, every tooltip saying something, and nothing
/// drawn off screen.
/// </summary>
public static class HarnessPackMetaScreens
{
    /// <summary>
    /// Turns on the test seams for the whole run and always turns them back off in finally, even
    /// when a check fails or the coroutine is stopped early, so later tests see the game's own
    /// settings.
    /// </summary>
    public static IEnumerator Run(HarnessContext ctx, string id)
    {
        /* ForceSelectableMax is the Ascension picker's test seam, so the test needn't patch the data. */
        MetaProgression.ForceActive = true;
        ProfileService.ForceRecordInBatchMode = true;
        AscensionPicker.ForceSelectableMax = 7;
        // Roughly one key in three counts as undiscovered (hash divisible by 3), so each category
        // should hold both found and unfound entries for the checks below.
        CollectionCensus.DiscoveredOverride = key => Stable(key) % 3 != 0;
        try { yield return Body(ctx, id); }
        finally
        {
            MetaProgression.ForceActive = false;
            ProfileService.ForceRecordInBatchMode = false;
            AscensionPicker.ForceSelectableMax = null;
            CollectionCensus.DiscoveredOverride = null;
            // Tip sets ForceEnabled partway through, so it is reset here too, even though Run
            // never sets it.
            TutorialTips.ForceEnabled = null;
        }
    }

    /// <summary>Stable across processes (string.GetHashCode isn't), so the census's state is the same every run.</summary>
    private static int Stable(string s)
    {
        // Null is hashed as an empty string, so a null key gets a defined result and does not
        // throw.
        int h = 17; string t = s ?? "";
        // Overflow wraps, since the project does not compile with checked arithmetic. The result
        // only has to be repeatable, not spread evenly.
        for (int i = 0; i < t.Length; i++) { h = h * 31 + t[i]; }
        // Math.Abs throws OverflowException on int.MinValue, so a key that hashes to exactly that
        // value would stop the run.
        return Math.Abs(h);
    }

    private static UiScreen Top(string id)
    {
        return HarnessUiScreens.Top(id);
    }

    private static List<UiFrame> Buttons(UiScreen s)
    {
        return HarnessUiScreens.Buttons(s);
    }

    private static string Label(UiFrame f)
    {
        return HarnessUiScreens.Label(f);
    }

    private static IEnumerable<string> Texts(UiScreen s)
    {
        return HarnessUiScreens.TextsOf(s);
    }

    private static UiFrame Hovered { get { return FieldCursorNavigator.Instance.CurrentHover as UiFrame; } }

    /// <summary>The row/cell/sigil's <c>item</c> member, or null.</summary>
    private static Table Item(UiFrame f)
    {
        // Only a Lua table counts. A frame with no item, or one whose item is some other type,
        // gives null, and callers rely on that with ?. checks.
        return f != null && f.Lua.Get("item").Type == DataType.Table ? f.Lua.Get("item").Table : null;
    }

    /// <summary>One of a frame's own children, looked up by its name, or null.</summary>
    private static UiFrame Child(UiFrame f, string key)
    {
        return f == null ? null : UiApi.FrameOf(f.Lua.Get(key));
    }

    /// <summary>A child frame's Text, or "".</summary>
    private static string TextOf(UiFrame f, string key)
    {
        return Child(f, key)?.Text?.text ?? "";
    }

    private static IEnumerator Body(HarnessContext ctx, string id)
    {
        // If the title never loads, WaitUntil records the failure and the test stops here, because
        // every step after this starts from the title.
        yield return ctx.WaitUntil(() => StartScreen.Current != null, 60f, "title screen loads");
        if (StartScreen.Current == null) { yield break; }

        // Marks the tutorial done before the packs load, so the run begins without the first-run
        // tutorial. The tips are forced on later in Tip.
        ProfileService.MarkTutorialComplete();

        /* Some progress up front: the chosen-leader feature, the Monk, Warrior mastery with two of its sigils,
           a Deed, the Wizard as the remembered leader. */
        ProfileService.AddMetaUnlocks(new[] { "feature:chosen_leader" }, false);
        // The true flag adds the Monk as unseen; the Unlocks screen checks it is shown as NEW,
        // then checks the tag is cleared on closing.
        ProfileService.AddMetaUnlocks(new[] { "job:monk" }, true);
        // 184 JP is the mastery the Unlocks checks expect to show as Renown 2.
        ProfileService.AddJobMastery("warrior", 184);
        // Unlocks the first two sigils the Warrior still has locked, so its sigil row holds a mix
        // of open and locked cells.
        ProfileService.AddMetaUnlocks(MetaProgression.LockedSigilsOf("warrior").Take(2).Select(x => "sigil:" + x).ToList(), true);
        string deed = MetaProgression.AllDeeds.FirstOrDefault();
        // With no deeds in the data, the deed step is skipped, and deedName is then null so the
        // Records check does not look for one.
        if (deed != null) { ProfileService.AddDeed(deed, 12); }
        // Sets Wizard as the last leader, so the leader picker should open with the cursor on it,
        // not on the Monk picked later.
        ProfileService.SetLastChosenLeader("wizard");

        // Reloads after the profile changes above so the pack screens are built from the seeded
        // progress; the pack is chosen only after its UI is loaded.
        HudPacks.Reload();
        UiHost.ReloadAll();
        HudPacks.SetChosen(id);
        UiHost host = UiHost.Current;
        // Without a host, nothing else can run, so the test stops here. Warnings are still checked
        // again at the end.
        if (!ctx.Check(host != null, "the " + id + " pack has a UI")) { yield break; }
        ctx.Check(host.Warnings.Count == 0, "its XML and Lua load cleanly", string.Join(" | ", host.Warnings));
        foreach (string screen in new[] { "encyclopedia", "unlocks", "leader", "ascension", "tip", "rename" })
        { ctx.Check(host.HasScreen(screen), "it has a " + screen + " screen"); }

        // Keyboard mode gives a hovered cursor, which Hovered and the sweeps read.
        CursorModeService.RequestKeyboardMode(true);
        StartScreen.Current.AfterOptions();
        yield return ctx.WaitUntil(() => Top("title") != null, 5f, "the pack's title ladder opens");
        if (Top("title") == null) { yield break; }
        // A short wait so the title ladder's opening animation finishes before its buttons are
        // looked up.
        yield return ctx.Wait(0.4f);

        yield return Encyclopedia(ctx, host, id);
        yield return Unlocks(ctx, host, id);
        // The screens are visited in order: each of the first two ends back on the title, and
        // NewRun leaves the game on the map, where Tip and Rename need to be.
        yield return NewRun(ctx, host, id);
        /* NEW RUN ended on the map, unless the pick never reached a run: then the tests below would each fail
           on the same missing map. */
        if (!HarnessFlows.MapReady()) { yield break; }
        yield return Tip(ctx, host, id);
        yield return Rename(ctx, host, id);

        ctx.Check(host.Warnings.Count == 0, "no Lua errors along the way", string.Join(" | ", host.Warnings));
        // A host with no Pack is not counted as a failure here. Distinct stops one missing style
        // from being listed once per frame that uses it.
        ctx.Check(host.Pack == null || host.Pack.Warnings.Count == 0, "and every frame and text style the XML names exists",
                  host.Pack == null ? "" : string.Join(" | ", host.Pack.Warnings.Distinct()));
    }

    /// <summary>Title -> the title button whose label holds the given text, pressed with Confirm.</summary>
    private static IEnumerator TitleButton(HarnessContext ctx, string label)
    {
        // Busy is the title's own animating state; a press made while it is busy might be dropped.
        yield return ctx.WaitUntil(() => Top("title") != null && !Game_TitleBusy(), 10f, "the title is back for " + label);
        // Compares against the upper-cased label, so callers must pass the label in upper case.
        var btn = Buttons(Top("title")).FirstOrDefault(f => Label(f).ToUpperInvariant().Contains(label));
        if (!ctx.Check(btn != null, "the title has " + label, string.Join(", ", Buttons(Top("title")).Select(Label)))) { yield break; }
        FieldCursorNavigator.Instance.ForceHover(btn, true);
        // Waits two frames so the forced hover is in place before Confirm is pressed.
        yield return ctx.Frames(2);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
    }

    private static bool Game_TitleBusy() { return StartScreen.Current == null || StartScreen.Current.Busy; }

    private static IEnumerator Encyclopedia(HarnessContext ctx, UiHost host, string id)
    {
        yield return TitleButton(ctx, "ENCYCLOPEDIA");
        yield return ctx.WaitUntil(() => Top("encyclopedia") != null, 60f, "ENCYCLOPEDIA opens the pack's encyclopedia");
        UiScreen screen = Top("encyclopedia");
        if (screen == null) { yield break; }
        yield return ctx.Wait(0.6f);

        // Fails if any Canvas above the screen is turned off, since the screen could exist without
        // being seen.
        ctx.Check(!screen.GetComponentsInParent<Canvas>().Any(c => !c.enabled), "it shows");
        CollectionCensus census = CollectionCensus.Build();
        // Tabs are told apart from cells by their item having a numeric total.
        List<UiFrame> tabs = Buttons(screen).Where(b => Item(b)?.Get("total").Type == DataType.Number).ToList();
        ctx.Check(tabs.Count == census.categories.Count, "a tab per category",
                  string.Format("{0} tabs, {1} categories", tabs.Count, census.categories.Count));

        /* The first category is showing: its found/total, a cell per entry. */
        CollectionCensus.Category first = census.categories[0];
        IEnumerable<string> texts = Texts(screen);
        List<UiFrame> cells = Cells(screen);
        // Counts every cell, hidden ones included, because a scrolling grid can turn off the rows
        // it is not showing.
        ctx.Check(AllCells(screen).Count == first.entries.Count, "the first category (" + first.title + ") has every entry",
                  string.Format("{0} of {1}", AllCells(screen).Count, first.entries.Count));
        // Accepts three ways of writing the count, so each pack can format found/total its own
        // way.
        ctx.Check(texts.Any(t => t.Contains(first.discoveredCount + "/" + first.totalCount) || t.Contains(first.discoveredCount + " of " + first.totalCount) || t.Contains(first.discoveredCount + "  / " + first.totalCount)), "with its found/total count");

        /* Hovering a found cell shows its name in the Detail; an unfound one gives nothing away. */
        UiFrame detailFrame = UiApi.FrameOf(screen.Root.Lua.Get("Detail"));
        UiFrame found = cells.FirstOrDefault(c => Item(c)?.Get("discovered").Boolean ?? false);
        if (found != null)
        {
            FieldCursorNavigator.Instance.ForceHover(found, true);
            yield return ctx.Wait(0.2f);
            string name = Item(found).Get("name").String;
            ctx.Check(Has(TextOf(detailFrame, "Name"), name), "a found entry's name shows in the detail", name + " / " + TextOf(detailFrame, "Name"));
        }
        // Tests for == false, not !, so a cell whose item has no discovered flag is not taken as
        // unfound.
        UiFrame unfound = cells.FirstOrDefault(c => Item(c)?.Get("discovered").Boolean == false);
        if (unfound != null)
        {
            FieldCursorNavigator.Instance.ForceHover(unfound, true);
            yield return ctx.Wait(0.2f);
            // Checks every text on the screen for either placeholder, because where an unfound
            // entry is described depends on the pack.
            ctx.Check(Texts(screen).Any(t => t.Contains("Not yet discovered") || t.Contains("???")), "an unfound one gives nothing away");
        }

        /* Next Member switches to the next category. */
        FieldCursorNavigator.Instance.ForceHover(Cells(screen).FirstOrDefault(), true);
        yield return ctx.Press(KeyBindingManager.GameAction.NextMember);
        yield return ctx.Wait(0.3f);
        CollectionCensus.Category second = census.categories[1];
        // Accepts the title in full capitals or in title case, whichever way the pack shows it.
        ctx.Check(AllCells(screen).Count == second.entries.Count && Texts(screen).Any(t => t.ToUpperInvariant().Contains(second.title) || t.Contains(UiTitle(second.title))), "Next Member opens the next category", string.Format("{0} cells", AllCells(screen).Count));
        ctx.Check(Hovered != null && Cells(screen).Contains(Hovered), "with the cursor on its first entry");

        /* Cancel backs out of the entry to its category's tab. */
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.2f);
        // Relies on the tab's item id matching the category title lower-cased with spaces turned
        // to underscores (CategoryId).
        ctx.Check(Top("encyclopedia") != null && Item(Hovered)?.Get("id").CastToString() == CategoryId(second), "Cancel from an entry goes back to its category", Item(Hovered)?.Get("id").CastToString());

        /* An enemy's entry shows its tactics; a weapon's shows its stats. */
        UiFrame enemiesTab = Buttons(screen).FirstOrDefault(b => Item(b)?.Get("id").CastToString() == "enemies");
        if (ctx.Check(enemiesTab != null, "an Enemies tab"))
        {
            FieldCursorNavigator.Instance.ForceHover(enemiesTab, true);
            yield return ctx.Frames(2);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.3f);
            // First throws unless the census has a category titled exactly ENEMIES.
            CollectionCensus.Category enemies = census.categories.First(c => c.title == "ENEMIES");
            ctx.Check(AllCells(screen).Count == enemies.entries.Count && Cells(screen).Contains(Hovered), "Confirm on it opens the enemies, the cursor on the first", AllCells(screen).Count + " of " + enemies.entries.Count);
            // The index in the census is used as an index into the cells, which assumes the grid
            // shows entries in census order.
            int i = enemies.entries.FindIndex(e => e.discovered && !string.IsNullOrWhiteSpace(e.enemy?.tactics));
            // A hidden cell cannot be hovered, so the tactics check is skipped when the matching
            // entry is scrolled out of view.
            if (i >= 0 && AllCells(screen)[i].isActiveAndEnabled)
            {
                UiFrame cell = AllCells(screen)[i];
                FieldCursorNavigator.Instance.ForceHover(cell, true);
                yield return ctx.Wait(0.4f);
                string tail = enemies.entries[i].enemy.tactics.Trim();
                // Matches only the last 24 characters, so a tactics text that wraps or is cut at
                // the start can still be found.
                tail = tail.Substring(Math.Max(0, tail.Length - 24));
                ctx.Check(Texts(screen).Any(t => t.Contains(tail)), "a found enemy shows its tactics", enemies.entries[i].displayName);
            }
            yield return ctx.Screenshot("ui_" + id + "_encyclopedia");
        }

        UiFrame weaponsTab = Buttons(screen).FirstOrDefault(b => Item(b)?.Get("id").CastToString() == "weapons");
        if (weaponsTab != null)
        {
            FieldCursorNavigator.Instance.ForceHover(weaponsTab, true);
            yield return ctx.Frames(2);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.3f);
            // If the weapons show no found cell, one is null and the Power check is expected to
            // fail.
            UiFrame one = Cells(screen).FirstOrDefault(c => Item(c)?.Get("discovered").Boolean ?? false);
            FieldCursorNavigator.Instance.ForceHover(one, true);
            yield return ctx.Wait(0.3f);
            ctx.Check(Texts(screen).Any(t => t.Contains("Power")), "a found weapon shows its stats (its Power)");
            yield return ctx.Screenshot("ui_" + id + "_encyclopedia_item");
        }

        yield return Sweep(ctx, "encyclopedia");

        /* Cancel from an entry steps back to its category; Cancel again closes the screen. */
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => Top("encyclopedia") == null && Top("title") != null, 5f, "Cancel (twice from an entry) closes it, back to the title");
        ctx.Check(!MetaScreens.IsOpen("encyclopedia"), "and it's gone");
    }

    private static string CategoryId(CollectionCensus.Category c)
    {
        return c.title.ToLowerInvariant().Replace(' ', '_');
    }

    private static bool Has(string text, string part) { return text != null && part != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0; }

    private static string UiTitle(string s)
    {
        // An empty title is returned unchanged, so s[0] is never read on an empty string.
        return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();
    }

    /// <summary>The collection cells in the showing category's grid.</summary>
    private static List<UiFrame> Cells(UiScreen screen)
    {
        // Only cells the cursor can reach; AllCells below also counts hidden ones.
        return Buttons(screen).Where(b => Item(b)?.Get("discovered").Type == DataType.Boolean).ToList();
    }

    /// <summary>Every collection cell the screen has, hidden or not.</summary>
    private static List<UiFrame> AllCells(UiScreen screen)
    {
        return screen == null
            ? new List<UiFrame>()
            : screen.Root.GetComponentsInChildren<UiFrame>(true).Where(b => b != null && b.IsButton && Item(b)?.Get("discovered").Type == DataType.Boolean).ToList();
    }

    /// <summary>Every button the screen draws, hidden or not.</summary>
    private static List<UiFrame> AllButtons(UiScreen screen)
    {
        return screen == null
            ? new List<UiFrame>()
            : screen.Root.GetComponentsInChildren<UiFrame>(true).Where(b => b != null && b.IsButton).ToList();
    }

    private static IEnumerator Unlocks(HarnessContext ctx, UiHost host, string id)
    {
        yield return TitleButton(ctx, "UNLOCKS");
        yield return ctx.WaitUntil(() => Top("unlocks") != null, 30f, "UNLOCKS opens the pack's Unlocks");
        UiScreen screen = Top("unlocks");
        if (screen == null) { yield break; }
        yield return ctx.Wait(0.6f);

        /* A row per job in the tree, the Acts & Features and Records buttons, and the Monk marked NEW. */
        List<JobJson> tree = MetaProgression.JobsInTreeOrder();
        // Job rows are the only Unlocks buttons whose item has a string hat; sigils are told apart
        // by kind with no hat.
        List<UiFrame> rows = Buttons(screen).Where(r => Item(r)?.Get("hat").Type == DataType.String).ToList();
        ctx.Check(rows.Count == tree.Count, "a row per job", string.Format("{0} rows, {1} jobs", rows.Count, tree.Count));
        ctx.Check(Buttons(screen).Any(b => Has(Label(b), "Acts")) && Buttons(screen).Any(b => Has(Label(b), "Records")), "and Acts & Features, Records");
        // Reads item directly without a null check; that is fine because every row was already
        // picked for having an item.
        UiFrame monk = rows.FirstOrDefault(r => Item(r).Get("id").String == "monk");
        ctx.Check(monk != null && Item(monk).Get("isNew").Boolean, "the Monk, just unlocked, is NEW");

        /* The Warrior's own Renown (184 JP: Renown 2), each of its sigils a cursor stop. */
        UiFrame warrior = rows.FirstOrDefault(r => Item(r).Get("id").String == "warrior");
        // The sigil cells belong to the hovered job, so the Warrior is hovered before they are
        // counted.
        FieldCursorNavigator.Instance.ForceHover(warrior, true);
        yield return ctx.Wait(0.3f);
        JobJson warriorJob = GameDatabase.Instance.Get<JobJson>("warrior");
        int warriorSigils = (warriorJob.actives?.Count ?? 0) + (warriorJob.passives?.Count ?? 0);
        List<UiFrame> sigilCells = Buttons(screen).Where(b => Item(b)?.Get("kind").Type == DataType.String && Item(b)?.Get("hat").IsNil() == true).ToList();
        ctx.Check(sigilCells.Count == warriorSigils, "every Warrior sigil is a cursor stop", sigilCells.Count + " of " + warriorSigils);
        // A pack may write "Renown 2" or show a "2 / n" meter next to the word Renown. The regex
        // stops a digit in front of the 2 from matching, so 12/ does not count.
        ctx.Check(Texts(screen).Any(t => Has(t, "Renown 2")) || (Texts(screen).Any(t => Has(t, "Renown")) && Texts(screen).Any(t => System.Text.RegularExpressions.Regex.IsMatch(t, @"(^|[^\d])2\s*/\s*\d"))), "the Warrior's Renown shows (184 JP: Renown 2)");
        // Takes the last sigil, which is expected to be one still locked, since only two were
        // unlocked.
        UiFrame locked = sigilCells.LastOrDefault();
        if (locked != null)
        {
            FieldCursorNavigator.Instance.ForceHover(locked, true);
            yield return ctx.Wait(0.3f);
            yield return CheckDescribed(ctx, screen, locked, "a Renown unlock");
            UiFrame mark = Child(warrior, "Mark");
            if (mark != null) { ctx.Check(mark.isActiveAndEnabled, "the Warrior stays marked while the cursor is in its sigils");  }
            yield return ctx.Screenshot("ui_" + id + "_unlocks");
        }

        UiFrame acts = Buttons(screen).FirstOrDefault(b => Has(Label(b), "Acts"));
        FieldCursorNavigator.Instance.ForceHover(acts, true);
        yield return ctx.Wait(0.3f);
        ctx.Check(Texts(screen).Any(t => Has(t, "Act ") || Has(t, "Every act")), "Acts & Features says how far runs go");
        yield return ctx.Screenshot("ui_" + id + "_unlocks_progress");

        UiFrame records = Buttons(screen).FirstOrDefault(b => Has(Label(b), "Records"));
        FieldCursorNavigator.Instance.ForceHover(records, true);
        yield return ctx.Wait(0.3f);
        ctx.Check(Texts(screen).Any(t => Has(t, "Runs played")) && (deedName == null || Texts(screen).Any(t => Has(t, deedName))), "Records lists the records and the deeds");
        yield return ctx.Screenshot("ui_" + id + "_unlocks_records");

        // The cursor goes back to the Warrior before the sweep so the sweep starts from a job row.
        FieldCursorNavigator.Instance.ForceHover(warrior, true);
        yield return ctx.Wait(0.2f);
        // Job rows and the Acts and Records buttons redraw the detail pane when hovered, so the
        // sweep visits them last.
        yield return Sweep(ctx, "unlocks", b => Item(b)?.Get("hat").Type == DataType.String || Has(Label(b), "Acts") || Has(Label(b), "Records"));
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => Top("unlocks") == null && Top("title") != null, 5f, "Cancel closes it, back to the title");
        // Leaving the screen is what marks the Monk's NEW tag as seen.
        ctx.Check(ProfileService.UnseenUnlocks.Count == 0, "and its NEW tags have been seen");
    }

    private static string deedName
    {
        get
        {
            string id = MetaProgression.AllDeeds.FirstOrDefault();
            return id == null ? null : MetaProgression.DeedName(id);
        }
    }

    /// <summary>Hovering a cell (a sigil, a job) describes it: the pack's Info box when it has one, else a tooltip.</summary>
    private static IEnumerator CheckDescribed(HarnessContext ctx, UiScreen screen, UiFrame cell, string what)
    {
        // Packs with an Info frame describe the hovered cell there; the others fall back to the
        // shared tooltip.
        UiFrame info = UiApi.FrameOf(screen.Root.Lua.Get("Info"));
        if (info != null)
        {
            ctx.Check(info.isActiveAndEnabled && TextOf(info, "Text").Trim().Length > 0, what + "'s words show in the Info box", TextOf(info, "Title") + " / " + TextOf(info, "Text"));
        }
        else
        {
            UiTooltip t = cell.Host.Tooltip;
            // Needs at least two shown lines, so a tooltip showing only a title counts as empty.
            ctx.Check(!string.IsNullOrEmpty(cell.Tooltip) && t.IsShown && t.ShownLines.Count() >= 2, what + "'s tooltip shows", string.Join(" / ", t.ShownLines));
        }
        yield break;
    }

    /// <summary>NEW RUN: BACK backs out of the leader picker; then the picker (Random and every open job, the
    /// cursor on the last pick), the Monk's sigils, the Ascension picker, and Ascension 3 starting a run led by
    /// the Monk.</summary>
    private static IEnumerator NewRun(HarnessContext ctx, UiHost host, string id)
    {
        /* BACK backs out of the new run to the title. */
        yield return TitleButton(ctx, "NEW RUN");
        yield return ctx.WaitUntil(() => Top("leader") != null, 30f, "NEW RUN opens the pack's leader picker");
        if (Top("leader") == null) { yield break; }
        yield return ctx.Wait(0.5f);
        // Packs without a BACK frame skip this step and go straight back to the title.
        UiFrame back = UiApi.FrameOf(Top("leader").Root.Lua.Get("Back"));
        if (back != null)
        {
            FieldCursorNavigator.Instance.ForceHover(back, true);
            yield return ctx.Frames(2);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            // NewRunFlow must close as well, or the next NEW RUN press could land in a flow that
            // is still half open.
            yield return ctx.WaitUntil(() => Top("leader") == null && Top("title") != null && !NewRunFlow.IsOpen, 5f, "BACK backs out of NEW RUN");
        }
        yield return TitleButton(ctx, "NEW RUN");
        yield return ctx.WaitUntil(() => Top("leader") != null, 30f, "and NEW RUN opens it again");
        UiScreen screen = Top("leader");
        if (screen == null) { yield break; }
        yield return ctx.Wait(0.5f);

        /* The picker: Random and a choice per open job, the cursor on the remembered leader. */
        List<UiFrame> pick = Buttons(screen).Where(b => Item(b)?.Get("random").Type == DataType.Boolean).ToList();
        int jobs = MetaProgression.JobsInTreeOrder().Count(j => MetaProgression.IsJobUnlocked(j.id));
        // The extra one counts Random. Only unlocked jobs get a choice.
        ctx.Check(pick.Count == jobs + 1, "Random and every open job", string.Format("{0} choices, {1} open jobs", pick.Count, jobs));
        ctx.Check(Item(Hovered)?.Get("id").CastToString() == "wizard", "the cursor starts on the last pick (Wizard)", Item(Hovered)?.Get("id").CastToString());
        UiFrame monkCell = pick.FirstOrDefault(b => Item(b).Get("id").String == "monk");
        if (!ctx.Check(monkCell != null, "the Monk is there")) { yield break; }
        FieldCursorNavigator.Instance.ForceHover(monkCell, true);
        yield return ctx.Wait(0.3f);

        /* A sigil of the hovered job, described. */
        UiFrame sigil = Buttons(screen).FirstOrDefault(b => Item(b)?.Get("kind").Type == DataType.String && Item(b)?.Get("random").IsNil() == true);
        if (ctx.Check(sigil != null, "the Monk's sigils are cursor stops"))
        {
            FieldCursorNavigator.Instance.ForceHover(sigil, true);
            yield return ctx.Wait(0.3f);
            yield return CheckDescribed(ctx, screen, sigil, "a sigil");
        }
        ctx.Check(Texts(screen).Any(t => t.Contains("Monk") || t.Contains("MONK")), "the Monk's card shows");
        yield return ctx.Screenshot("ui_" + id + "_leader");
        // Leader cells redraw the job card when hovered, so the sweep leaves them to the end.
        yield return Sweep(ctx, "leader", b => Item(b)?.Get("random").Type == DataType.Boolean);

        /* Picking the Monk opens the Ascension picker. */
        FieldCursorNavigator.Instance.ForceHover(monkCell, true);
        yield return ctx.Frames(2);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => Top("ascension") != null, 10f, "picking the Monk opens the pack's ascension picker");
        screen = Top("ascension");
        if (screen == null) { yield break; }
        yield return ctx.Wait(0.5f);
        // Counts all level buttons, hidden ones too. Seven is the ForceSelectableMax set in Run,
        // so 0 to 7 are open and 8 to 10 should draw no button.
        List<UiFrame> levels = AllButtons(screen).Where(b => Item(b)?.Get("level").Type == DataType.Number).ToList();
        ctx.Check(levels.Count == 8, "Ascension 0 to 7 are cursor stops, 8 to 10 locked", string.Format("{0} levels", levels.Count));

        /* The cursor starts on the highest open level, and its layer and the one under it are described. */
        ctx.Check(Item(Hovered)?.Get("level").Number == 7, "the cursor starts on the highest open level", Item(Hovered)?.Get("level").CastToString());
        // Named locked but it is the level 3 cell, the target of the key walk below.
        UiFrame locked = levels.FirstOrDefault(b => Item(b).Get("level").Number == 3);
        ctx.Check(Texts(screen).Any(t => Has(t, Ascension.LayerAt(7)?.name ?? "?")), "level 7's layer is described");
        ctx.Check(Texts(screen).Any(t => Has(t, Ascension.LayerAt(6)?.name ?? "?")), "with the layers under it");
        yield return ctx.Screenshot("ui_" + id + "_ascension");
        yield return Sweep(ctx, "ascension");

        // Hover goes to level 3 only when it can be hovered; otherwise the loop below walks there
        // from wherever the cursor is.
        if (locked != null && locked.isActiveAndEnabled) { FieldCursorNavigator.Instance.ForceHover(locked, true); }

        /* Down to Ascension 3 with the keys, and Confirm on it starts an Ascension 3 run led by the Monk. */
        for (int i = 0; i < 8 && Item(Hovered)?.Get("level").Number != 3; i++) { yield return ctx.Press(KeyBindingManager.GameAction.NavigateLeft); }
        ctx.Check(Item(Hovered)?.Get("level").Number == 3, "the cursor reaches Ascension 3", Item(Hovered)?.Get("level").CastToString());
        yield return ctx.Frames(2);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 90f, "Ascension 3 starts the run");
        if (!HarnessFlows.MapReady()) { yield break; }
        ExpeditionState exped = ExpeditionState.Instance;
        ctx.Check(exped.AscensionLevel == 3, "at Ascension 3", exped.AscensionLevel.ToString());
        // The first party member is taken as the leader.
        ctx.Check(exped.party.PartyMembers[0].currentJob?.jobId == "monk", "led by a Monk", exped.party.PartyMembers[0].currentJob?.jobId);
        ctx.Check(ProfileService.LastChosenLeader == "monk", "and the picker remembers it", ProfileService.LastChosenLeader);

        /* Watching the run begin is BeginRunFlow's test; here the opening field menu is just closed. */
        CursorModeService.RequestKeyboardMode(true);
        yield return HarnessFlows.CloseOpeningFieldMenu(ctx);
        // false here means a timeout is not counted as a failure.
        yield return ctx.WaitUntil(() => UiScreen.Top == null || UiScreen.Top.Id != "fieldmenu", 5f, "the map is up", false);
    }

    /* ----- Tutorial tips ------------------------------------------------------------------------ */

    /// <summary>A tip on the map (its words, pages, arrow, the cursor on NEXT, Cancel closing it) and a tip over the
    /// pack's field menu, which gives the menu its cursor back once it's walked through.</summary>
    private static IEnumerator Tip(HarnessContext ctx, UiHost host, string id)
    {
        // Every tip is marked as seen so none appears on its own; only the forced ones below show
        // up.
        TutorialTips.MarkSeenForTests(TutorialTips.AllIds);
        /* Enabled for the whole test, not per tip. */
        TutorialTips.ForceEnabled = true;

        yield return ctx.WaitUntil(() => !Map.MapPlayerTracker.Instance.Locked, 10f, "the map takes input", false);
        TutorialTips.ForceShow("party");
        yield return ctx.WaitUntil(() => Top("tip") != null, 5f, "a tip opens the pack's tip screen");
        UiScreen screen = Top("tip");
        if (screen == null) { yield break; }
        yield return ctx.Wait(0.6f);

        ctx.Check(Texts(screen).Any(t => t.Contains("Party")), "its title and words show", string.Join(" | ", Texts(screen).Where(t => t.Length > 0).Take(6)));
        // Expects the party tip to have three pages.
        ctx.Check(TutorialTipPopup.PageCount == 3 && TutorialTipPopup.CurrentPage == 0, "page 1 of 3");
        ctx.Check(TutorialTipPopup.ArrowCount > 0, "the arrow points at the menu button", TutorialTipPopup.ArrowCount + " arrows");
        ctx.Check(TutorialTips.BlocksInput && UiScreen.Top == screen, "it holds the keys, over everything");
        UiFrame next = UiApi.FrameOf(screen.Root.Lua.Get("Next"));
        /* Only the last page's NEXT says it closes. */
        string nextLabel = Label(next);
        ctx.Check(next != null && Hovered == next, "the cursor starts on NEXT", Label(Hovered));
        yield return ctx.Screenshot("ui_" + id + "_tip");

        /* Confirm turns to page 2, where BACK shows. */
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.3f);
        ctx.Check(TutorialTipPopup.CurrentPage == 1, "Confirm turns the page", "page " + (TutorialTipPopup.CurrentPage + 1));
        UiFrame back = UiApi.FrameOf(screen.Root.Lua.Get("Back"));
        // Packs with no BACK frame pass this check.
        ctx.Check(back == null || back.isActiveAndEnabled, "BACK shows from page 2");

        yield return Sweep(ctx, "tip");

        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.3f);
        // Expects page 3 to be the last, with NEXT relabelled to close.
        ctx.Check(TutorialTipPopup.CurrentPage == 2 && Label(next) != nextLabel, "the last page's NEXT says it closes", nextLabel + " -> " + Label(next));
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => Top("tip") == null && !TutorialTips.IsShowing, 3f, "Cancel closes the tip");

        /* A tip over the field menu: walked through, it gives the menu its cursor back. */
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(() => Top("fieldmenu") != null, 5f, "the menu key opens the pack's field menu", false);
        if (Top("fieldmenu") != null)
        {
            yield return ctx.Wait(0.5f);
            TutorialTips.ForceShow("party_menu");
            yield return ctx.WaitUntil(() => Top("tip") != null, 5f, "a tip comes up over the pack's field menu");
            yield return ctx.Wait(0.6f);
            yield return ctx.Screenshot("ui_" + id + "_tip_over_menu");

            // At most four presses: enough for the tip's pages and its closing press, without
            // pressing on into the field menu.
            for (int i = 0; i < 4 && Top("tip") != null; i++) { yield return ctx.Press(KeyBindingManager.GameAction.Confirm); yield return ctx.Wait(0.4f); }
            yield return ctx.WaitUntil(() => Top("fieldmenu") != null && FieldCursorNavigator.Instance.HasFocus(Top("fieldmenu")), 3f, "GOT IT gives the field menu its cursor back");
        }
        /* No more tips under the screens below. */
        TutorialTips.ForceEnabled = false;
    }

    /// <summary>Rename walked with real input: opened from the member's Status page, Cancel rubbing the name out,
    /// the letter grid and the keyboard spelling a new one, DONE applying it; then opened and cancelled from the
    /// pack's own Lua.</summary>
    private static IEnumerator Rename(HarnessContext ctx, UiHost host, string id)
    {
        // The leader, who the Rename step later renames.
        PartyMember member = ExpeditionState.Instance.party.PartyMembers[0];
        string name = member.Name;

        if (Top("fieldmenu") == null)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
            yield return ctx.WaitUntil(() => Top("fieldmenu") != null, 5f, "the pack's field menu");
        }
        if (Top("fieldmenu") == null) { yield break; }
        // Opens the first member's Status page through the pack's Lua; the game's own Status page
        // counts too.
        host.Lua.DoString("Game.Field.Page('status', 1)");
        // && binds tighter than ||, so this waits for a pack status screen, or for the game's
        // field menu being open in its Status state.
        yield return ctx.WaitUntil(() => Top("status") != null || HarnessFlows.FieldMenuOpen() && FieldMenu.Instance.currentState == FieldMenu.FieldMenuState.Status, 5f, "the member's Status page opens");
        UiScreen page = Top("status");
        if (page != null)
        {
            yield return ctx.Wait(0.5f);
            /* The page's name is the button that opens the rename screen. */
            UiFrame nameButton = UiApi.FrameOf(page.Root.Lua.Get("Name"));
            if (!ctx.Check(nameButton != null && nameButton.IsButton, "the page's name is a button")) { yield break; }
            FieldCursorNavigator.Instance.ForceHover(nameButton, true);
            yield return ctx.Frames(2);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        }
        else
        {
            /* The game's own Status page: its name button is clicked. */
            yield return ctx.WaitUntil(() => !FieldMenu.Instance.IsAnimating, 3f, "and settles", false);
            yield return ctx.Wait(0.5f);
            FieldMenuNameButton gameNameButton = FieldMenu.Instance.NameButton;
            if (!ctx.Check(gameNameButton != null, "the page's name is a button")) { yield break; }
            HarnessFlows.Click(gameNameButton.gameObject);
        }
        yield return ctx.WaitUntil(() => Top("rename") != null, 3f, "the name opens the pack's rename screen");
        UiScreen rename = Top("rename");
        if (rename == null) { yield break; }
        yield return ctx.Wait(0.5f);
        ctx.Check(NameEntryWindow.Member == member && NameEntryWindow.CurrentText == name, "on the member's name", NameEntryWindow.CurrentText);
        List<UiFrame> letters = Buttons(rename).Where(b => b.Lua.Get("letter").Type == DataType.String).ToList();
        // Expects the pack's grid to have exactly 65 letter buttons.
        ctx.Check(letters.Count == 65, "every letter is a cursor stop", letters.Count.ToString());
        ctx.Check(Label(Hovered) == "A", "the cursor starts on A", Label(Hovered));

        /* Cancel rubs the name out a letter at a time. */
        for (int i = 0; i < name.Length; i++) { yield return ctx.Press(KeyBindingManager.GameAction.Cancel); }
        ctx.Check(NameEntryWindow.IsOpen && NameEntryWindow.CurrentText == "", "Cancel rubs the name out", NameEntryWindow.CurrentText);
        string word = "Ro";
        for (int i = 0; i < word.Length; i++)
        {
            char c = word[i];
            // First throws if the grid has no button for this letter, and the match is
            // case-sensitive, so the grid needs both R and o.
            FieldCursorNavigator.Instance.ForceHover(letters.First(b => b.Lua.Get("letter").String == c.ToString()), true);
            yield return ctx.Frames(2);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        }

        /* The rest typed on the keyboard. */
        HarnessDevices pad = HarnessDevices.Create();
        try
        {
            word = "sa";
            for (int i = 0; i < word.Length; i++)
            {
                char c = word[i];
                // Maps lower-case a to z onto KeyCode.A upward; the shift state decides the case,
                // and unshifted keys give lower-case sa.
                yield return pad.Tap((KeyCode)((int)KeyCode.A + (c - 'a')));
            }
        }
        finally
        {
            // Always disposed, so the simulated device is removed even if a tap throws.
            pad.Dispose();
        }
        yield return ctx.Wait(0.3f);
        ctx.Check(NameEntryWindow.CurrentText == "Rosa", "the grid and the keyboard spell Rosa", NameEntryWindow.CurrentText);
        // Passes if the name shows as one text or one letter per slot.
        ctx.Check(Texts(rename).Any(t => t.Contains("Rosa")) || "Rosa".All(ch => Texts(rename).Any(t => t.Trim() == ch.ToString())), "the screen shows it");
        yield return ctx.Screenshot("ui_" + id + "_rename");
        yield return Sweep(ctx, "rename");

        /* DONE closes it and the member takes the name. */
        UiFrame done = UiApi.FrameOf(rename.Root.Lua.Get("Done"));
        FieldCursorNavigator.Instance.ForceHover(done, true);
        yield return ctx.Frames(2);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => Top("rename") == null && !NameEntryWindow.IsOpen, 3f, "DONE closes it");
        ctx.Check(member.Name == "Rosa", "and the member is Rosa", member.Name);

        /* Opened from the pack's own Lua as well, and Game.Rename.Cancel shuts it without changing the name. */
        for (int i = 0; i < 4 && Top("fieldmenu") == null; i++) { yield return ctx.Press(KeyBindingManager.GameAction.Cancel); yield return ctx.Wait(0.4f); }
        yield return ctx.WaitUntil(() => Top("fieldmenu") != null, 5f, "back on the pack's field menu", false);
        host.Lua.DoString("Game.Rename.Open(1)");
        yield return ctx.WaitUntil(() => Top("rename") != null, 3f, "Game.Rename.Open(1) opens it from a pack screen");
        if (Top("rename") != null)
        {
            yield return ctx.Wait(0.4f);
            host.Lua.DoString("Game.Rename.Cancel()");
            yield return ctx.WaitUntil(() => Top("rename") == null, 3f, "Game.Rename.Cancel() closes it");
            ctx.Check(member.Name == "Rosa", "keeping the name", member.Name);
        }
    }

    /// <summary>A stable key for a button, so the sweep can re-find the same cell after a rebuild moved it.</summary>
    private static string Key(UiFrame b)
    {
        if (b == null) { return ""; }
        Table item = Item(b);
        // Prefers the item id, then level, so a redrawn cell gets the same key as before.
        if (item != null) { DynValue id = item.Get("id"); if (!id.IsNil()) { return "id:" + id.CastToString(); } DynValue level = item.Get("level"); if (!level.IsNil()) { return "level:" + level.CastToString(); } }
        DynValue letter = b.Lua.Get("letter");
        if (letter.Type == DataType.String) { return "letter:" + letter.String; }
        // The last fallback uses the frame name and label, which can repeat, so the sweep's keys
        // are made Distinct.
        return "frame:" + b.name + ":" + Label(b);
    }

    /// <summary>
    /// Every button on a screen is stood on and pressed in every direction, recording where each key lands;
    /// the buttons are then walked breadth-first from where the cursor started, and every one must be
    /// reachable. Each button's tooltip must say something, and nothing may be drawn off screen.
    /// <para>
    /// Buttons the <paramref name="rebuilds"/> predicate picks redraw the screen when hovered, so they are
    /// visited last, and a button hidden by a rebuild is found again from its controller's current view or
    /// from the nearest sibling.
    /// </para>
    /// </summary>
    private static IEnumerator Sweep(HarnessContext ctx, string id, Func<UiFrame, bool> rebuilds = null)
    {
        UiScreen screen = Top(id);
        if (screen == null) { yield break; }
        FieldCursorNavigator nav = FieldCursorNavigator.Instance;
        UiFrame start = nav.CurrentHover as UiFrame;
        string startKey = Key(start);
        bool hadStart = start != null;
        // Looks up by key on the current top screen each time, because a redraw replaces the
        // frames.
        Func<string, UiFrame> find = k => Buttons(Top(id)).FirstOrDefault(b => Key(b) == k);

        List<UiFrame> all = Buttons(screen);
        Dictionary<string, string> labels = new Dictionary<string, string>();
        foreach (UiFrame b in all) { labels[Key(b)] = Label(b).Length > 0 ? Label(b) : b.name; }
        // Rebuilding buttons go last, so hovering them does not hide the other buttons before
        // those are visited.
        List<UiFrame> order = rebuilds == null ? all : all.Where(b => !rebuilds(b)).Concat(all.Where(rebuilds)).ToList();
        List<string> keys = order.Select(Key).Distinct().ToList();

        /* For a rebuilding screen, the cell that puts it back: its controller's current view, else its first rebuilding cell. */
        string viewKey = null;
        if (rebuilds != null)
        {
            // The controller is the Lua global named after the screen id with its first letter
            // capitalised, e.g. unlocks gives Unlocks.
            DynValue controller = screen.Host.Lua.Globals.Get(char.ToUpperInvariant(id[0]).ToString() + id.Substring(1));
            DynValue view = controller.Type == DataType.Table ? controller.Table.Get("view") : DynValue.Nil;
            viewKey = view.Type == DataType.String ? "id:" + view.String : Key(all.FirstOrDefault(rebuilds));
        }

        Dictionary<string, HashSet<string>> history = new Dictionary<string, HashSet<string>>();
        int blankTooltips = 0;
        string firstBlankTooltip = null;
        foreach (string key in keys)
        {
            history[key] = new HashSet<string>();
            KeyBindingManager.GameAction[] directions = { KeyBindingManager.GameAction.NavigateUp, KeyBindingManager.GameAction.NavigateDown,
                                                          KeyBindingManager.GameAction.NavigateLeft, KeyBindingManager.GameAction.NavigateRight };
            foreach (KeyBindingManager.GameAction direction in directions)
            {
                // Looks the cell up again for each direction, since the previous press may have
                // moved the cursor and redrawn the screen.
                UiFrame cell = find(key);
                if (cell == null && viewKey != null)
                {
                    UiFrame viewCell = find(viewKey);
                    if (viewCell != null)
                    {
                        nav.ForceHover(viewCell, true);
                        yield return null;
                        cell = find(key);
                    }
                }
                /* Still hidden: hover its nearest sibling until a rebuild shows it. */
                for (int tries = 0; cell == null && tries < 24 && Top(id) != null; tries++)
                {
                    UiFrame hidden = AllButtons(Top(id)).FirstOrDefault(x => Key(x) == key);
                    if (hidden == null) { break; }
                    int at = hidden.transform.GetSiblingIndex();
                    UiFrame near = Buttons(Top(id)).Where(x => x.transform.parent == hidden.transform.parent)
                                                   .OrderBy(x => Math.Abs(x.transform.GetSiblingIndex() - at)).FirstOrDefault();
                    if (near == null) { break; }
                    nav.ForceHover(near, true);
                    yield return null;
                    cell = find(key);
                }
                if (cell == null || Top(id) == null) { break; }
                nav.ForceHover(cell, true);
                yield return null;
                // This check cannot fire, since cell was non-null just above.
                if (cell == null) { break; }
                if (!string.IsNullOrEmpty(cell.Tooltip) && (!cell.Host.Tooltip.IsShown || string.IsNullOrWhiteSpace(cell.Host.Tooltip.ShownLines.FirstOrDefault())))
                {
                    blankTooltips++;
                    if (firstBlankTooltip == null) { firstBlankTooltip = cell.Tooltip; }
                }
                // Landing on the same cell, or on nothing, adds no edge; a dead-end direction is
                // not a failure.
                yield return ctx.Press(direction, 1);
                UiFrame landed = nav.CurrentHover as UiFrame;
                if (landed != null && landed != cell) { history[key].Add(Key(landed)); }
            }
        }

        /* Breadth-first from where the cursor started. */
        HashSet<string> seen = new HashSet<string>();
        Queue<string> open = new Queue<string>();
        // Without a start cursor nothing is reached, so the check fails with no cursor and does
        // not list every button.
        if (hadStart && history.ContainsKey(startKey))
        {
            open.Enqueue(startKey);
            seen.Add(startKey);
        }
        while (open.Count > 0)
        {
            if (history.TryGetValue(open.Dequeue(), out HashSet<string> edges))
            {
                foreach (string t in edges)
                {
                    if (seen.Add(t)) { open.Enqueue(t); }
                }
            }
        }
        // Unreached keys are shown by their labels, so the failure lists what a player sees.
        List<string> stranded = keys.Where(k => !seen.Contains(k)).Select(k => labels.TryGetValue(k, out string l) ? l : k).ToList();
        if (stranded.Count > 0)
        {
            ctx.Log(id + " sweep from " + startKey + ": " + string.Join(" | ", history.Select(kv => kv.Key + " -> " + string.Join(",", kv.Value))));
        }
        ctx.Check(hadStart && stranded.Count == 0, string.Format("{0}: every button is reachable by the keys ({1})", id, keys.Count),
                  !hadStart ? "no cursor" : string.Join(", ", stranded.Take(12)));
        ctx.Check(blankTooltips == 0, id + ": every tooltip says something", firstBlankTooltip);

        screen = Top(id);
        if (screen == null) { yield break; }
        // Restores the redrawn view first, so the start button exists again before the cursor goes
        // back to it.
        if (viewKey != null)
        {
            UiFrame viewCell = find(viewKey);
            if (viewCell != null)
            {
                nav.ForceHover(viewCell, true);
                yield return null;
            }
        }
        UiFrame home = find(startKey);
        if (home != null) { nav.ForceHover(home, true); }
        yield return null;

        /* Nothing a player reads or presses is drawn off screen (scrolling content aside). */
        List<string> offScreen = new List<string>();
        Vector3[] corners = new Vector3[4];
        foreach (UiFrame f in screen.Root.GetComponentsInChildren<UiFrame>(false))
        {
            if (!f.IsButton && !(f.Kind == "FontString" && f.Text != null && !string.IsNullOrWhiteSpace(f.Text.text))) { continue; }
            // Content in a scroll view may be outside the screen, so it is skipped.
            if (f.GetComponentInParent<UnityEngine.UI.ScrollRect>() != null) { continue; }
            f.Rect.GetWorldCorners(corners);
            // Corner 0 is bottom-left and corner 2 top-right in screen space. The 2-pixel slack
            // allows for rounding at the edge.
            if (corners[0].x < -2f || corners[0].y < -2f || corners[2].x > Screen.width + 2f || corners[2].y > Screen.height + 2f)
            {
                offScreen.Add((Label(f).Length > 0 ? Label(f) : f.name) + string.Format(" ({0:0},{1:0})-({2:0},{3:0})", corners[0].x, corners[0].y, corners[2].x, corners[2].y));
            }
        }
        ctx.Check(offScreen.Count == 0, string.Format("{0}: everything is on the {1}x{2} screen", id, Screen.width, Screen.height), string.Join("; ", offScreen.Take(8)));
        HarnessUiScreens.CheckFrames(ctx, id, screen);
        yield return null;
    }
}
