/*
 * Drives a chosen UI pack's field menu through a scripted run and records a pass or fail check for
 * each behaviour. Run waits for the title screen, reloads and selects the pack, and starts a
 * seeded run. It then fills the expedition state so every page has something to show, and opens
 * the field menu with the menu key. Each of the six pages is opened from the main page, given the
 * Shared checks and its own routine, stepped to the next member, and cancelled back. Commands,
 * Rename and InnJobs follow. The step routines are coroutines that press keys, wait, and read the
 * live screen's button keys and Lua tables, so each step relies on the screen state the step
 * before it left.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A pack's field menu is its own: main page, Items, Status, Equip, Passives,
/// Abilities, Jobs. This proves the pages work, that every one of them draws,
/// and that their commands do what they say.
/// </summary>
public static class HarnessPackFieldPages
{
    /// <summary>
    /// Seed string handed to RunLauncher.BeginRun for the new run; screenshot names carry only the
    /// pack id and the page, not this seed.
    /// </summary>
    private const string Seed = "UI-PAGES";

    /// <summary>
    /// Page ids in visiting order. Each one is the screen id looked up with Top and also the id
    /// field of the main page's command items. Run's switch dispatches on the same strings, so a
    /// page added here without a case there gets only the shared checks.
    /// </summary>
    static readonly string[] Pages = { "items", "status", "equip", "passives", "abilities", "jobs" };

    // ---- What the pages do, in terms of a pack ------------------------

    static UiScreen Top(string id) => HarnessUiScreens.Top(id);
    /// <summary>
    /// These forward to HarnessUiScreens. Callers treat a null from Top as that screen not being
    /// open, and many waits below poll for exactly that.
    /// </summary>
    static List<UiFrame> Buttons(UiScreen s) => HarnessUiScreens.Buttons(s);
    static string Label(UiFrame f) => HarnessUiScreens.Label(f);
    static IEnumerable<string> TextsOf(UiScreen s) => HarnessUiScreens.TextsOf(s);

    /// <summary>
    /// Returns the button's Lua item field only when it is a table, and null for a missing button
    /// or a non-table field, so callers chain ?. on the result.
    /// </summary>
    static Table Item(UiFrame b) => b != null && b.Lua.Get("item").Type == DataType.Table ? b.Lua.Get("item").Table : null;
    /// <summary>
    /// Same guard for the string key that names a stop, such as use:potion, slot:chest or
    /// cmd:equip; prefix tests on it sort the buttons throughout.
    /// </summary>
    static string Key(UiFrame b) => b != null && b.Lua.Get("key").Type == DataType.String ? b.Lua.Get("key").String : null;
    /// <summary>
    /// First button on that page's screen whose key matches exactly; null when none matches.
    /// </summary>
    static UiFrame ByKey(string page, string key) => Buttons(Top(page)).FirstOrDefault(b => Key(b) == key);
    /// <summary>
    /// Like ByKey but matches a prefix; the == true turns a null key into false, so buttons without
    /// a key are skipped.
    /// </summary>
    static UiFrame ByKeyPrefix(string page, string prefix) => Buttons(Top(page)).FirstOrDefault(b => Key(b)?.StartsWith(prefix) == true);

    static IEnumerator Focus(HarnessContext ctx, UiFrame b)
    {
        // A null target is allowed: nothing gets hovered, but the quarter-second wait still runs,
        // so the caller's timing stays the same.
        if (b != null) FieldCursorNavigator.Instance.ForceHover(b);
        yield return ctx.Wait(0.25f);
    }

    /// <summary>
    /// True only when the pack's Lua global PagesJobs is a table whose OpenOnHover field is a
    /// boolean false. A missing global, a non-table, a missing field or a true value all give
    /// false. Jobs and InnJobs use this to know whether Confirm on a job row first opens the job
    /// instead of changing to it.
    /// </summary>
    static bool OpensJobsOnConfirm()
    {
        DynValue p = UiHost.Current?.Lua.Globals.Get("PagesJobs");
        return p != null && p.Type == DataType.Table && p.Table.Get("OpenOnHover").Type == DataType.Boolean && !p.Table.Get("OpenOnHover").Boolean;
    }

    /// <summary>The text the screen's Detail describes, wherever it is drawn.</summary>
    static string DetailText(UiScreen screen)
    {
        // Prefers the screen root's Detail frame. When that is missing or inactive, it falls back
        // to the Inline frame of the currently hovered button.
        UiFrame pane = screen != null ? UiApi.FrameOf(screen.Root.Lua.Get("Detail")) : null;
        if (pane == null || !pane.isActiveAndEnabled)
        {
            // The pattern match gives null for no hover or a hover that isn't a UiFrame, and that
            // leads to the empty-string result.
            UiFrame inline = (FieldCursorNavigator.Instance?.CurrentHover as UiFrame) is UiFrame b ? UiApi.FrameOf(b.Lua.Get("Inline")) : null;
            if (inline == null || !inline.isActiveAndEnabled) return "";
            pane = inline;
        }
        // Joins the text of every active TMP_Text under the chosen pane with single spaces, so
        // texts 'A' and 'B' read 'A B'.
        return string.Join(" ", pane.GetComponentsInChildren<TMP_Text>(false).Select(t => t.text));
    }

    // ---- Going through the pack's menu --------------------------------

    public static IEnumerator Run(HarnessContext ctx, string id)
    {
        // Nothing else can start without the title screen. A timeout marks the check as failed,
        // and the ctx.Passed test below ends the coroutine.
        yield return ctx.WaitUntil(() => StartScreen.Current != null, 60, "title screen loads", failOnTimeout: true);
        if (!ctx.Passed) yield break;

        // Packs and hosts are reloaded before the pack is chosen, so the host checked below comes
        // from this load.
        HudPacks.Reload(); UiHost.ReloadAll();
        HudPacks.SetChosen(id);
        UiHost host = UiHost.Current;
        // A missing host ends the test. The warning check and the per-page screen checks after it
        // are recorded but do not stop anything.
        if (!ctx.Check(host != null, $"the {id} pack has a UI")) yield break;
        ctx.Check(host.Warnings.Count == 0, "its XML and Lua load cleanly", string.Join(" | ", host.Warnings));
        foreach (var p in Pages) ctx.Check(host.HasScreen(p), $"the pack has a {p} page");

        // Keyboard mode is requested here and again once the map is up, because the walk moves
        // only by key presses and ForceHover.
        CursorModeService.RequestKeyboardMode();
        // Closes any pack screens still open, so Top sees only what this run opens.
        UiScreen.CloseAll();
        RunLauncher.BeginRun(true, Seed);
        // A timeout alone does not end the coroutine, so MapReady is checked again directly on the
        // next line.
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 60, "new run reaches the map", failOnTimeout: true);
        if (!HarnessFlows.MapReady()) yield break;
        CursorModeService.RequestKeyboardMode();
        // Leaves the map without a field menu, so the menu key press further down is what opens
        // it.
        yield return HarnessFlows.CloseOpeningFieldMenu(ctx);

        // A run with something for every page to show: a party partway up,
        // consumables, gear and key items in the bag, points to spend.
        var state = ExpeditionState.Instance;
        // Replaces the new run's party with a simulated one; every member read below comes from
        // this party.
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        state.Gold = 300;
        // Three consumables and nine gear pieces across weapon, chest, relic and offhand. Items
        // then has gear and usables to list, and Equip can find a slot with something to wear.
        state.Inventory.Add("potion", 3);
        state.Inventory.Add("ether", 2);
        state.Inventory.Add("grenade", 1);
        foreach (string eq in new[] { "weapon:storm_rod", "weapon:iron_sword", "weapon:healing_staff", "weapon:goblin_bow", "weapon:filthy_dagger", "chest:wyvern_scale_mail", "chest:padded_gambeson", "relic:lucky_coin", "offhand:iron_shield" })
            state.Inventory.Add(eq, 1);
        // Key items fill the Items page's key list; Items looks for key:fixed_dice by name.
        state.AddKeyItem("fixed_dice");
        state.AddKeyItem("ballista_bolt");

        var members = state.party.PartyMembers;
        // The first member loses 40 HP, floored at 1, so a potion can raise CurrHP: with max HP
        // 100 they sit at 60, and with max HP 30 at 1.
        var limit = members[0];
        limit.CurrHP = Mathf.Max(1f, limit.GetFinalStat("maxhp") - 40f);
        // Two unspent points for the first member and one for the second, so Status has a point to
        // preview and spend.
        limit.AddUnspentStatPoints(2);
        members[1].AddUnspentStatPoints(1);
        foreach (var m in members)
        {   // a few passives and the first abilities of the current job
            // Every member learns the same two passives and up to four of their current job's
            // actives. A member without a job or header gets the empty list and learns no actives.
            // Passives later looks for doublecast first.
            foreach (string pid in new[] { "spirited", "doublecast" }) m.LearnPassive(pid);
            foreach (string act in (m.currentJob?.GetHeader()?.actives ?? new List<string>()).Take(4)) m.LearnActive(act);
        }
        // The leader wears a piece of chest gear.
        var gear = GameDatabase.Instance.Get("chest:padded_gambeson") as EquipmentJson;
        // One gambeson is added to the bag before Apply puts it on the leader's chest. When the
        // database has no such entry, or it isn't an EquipmentJson, neither happens.
        if (gear != null) { state.Inventory.Add("chest:padded_gambeson", 1); UnequippedEquipmentEntry.Apply(limit, "chest", gear); }

        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        // The main page must come up within five seconds; the direct Top check after it ends the
        // test if it did not.
        yield return ctx.WaitUntil(() => Top("fieldmenu") != null, 5, "the menu key opens the pack's field menu", failOnTimeout: true);
        if (Top("fieldmenu") == null) yield break;
        yield return ctx.Wait(0.5f);

        // Every pass starts on the main page and Back returns there before the next page. A page
        // that fails to open is skipped, with none of its checks and no Back.
        foreach (string page in Pages)
        {
            yield return OpenFromMain(ctx, page);
            if (Top(page) == null) continue;
            yield return Shared(ctx, id, page);
            switch (page)
            {
                case "items": yield return Items(ctx, id); break;
                case "status": yield return Status(ctx, id); break;
                case "equip": yield return Equip(ctx, id); break;
                case "passives": yield return Passives(ctx, id); break;
                case "abilities": yield return Abilities(ctx, id); break;
                case "jobs": yield return Jobs(ctx, id); break;
            }
            // Every per-member page follows Next and Previous Member.
            if (page != "items") yield return SecondMember(ctx, id, page);
            yield return Back(ctx, page);
        }
        // These run after the loop because each one opens its pages from the main page on its own.
        // InnJobs closes the field menu entirely, so it goes last.
        yield return Commands(ctx);
        yield return Rename(ctx);
        yield return InnJobs(ctx, id);

        // Host warnings are checked once more, now covering the whole walk. The pack's list of
        // unknown frames and text styles has duplicates dropped, and a host without a pack passes.
        ctx.Check(host.Warnings.Count == 0, "no Lua errors along the way", string.Join(" | ", host.Warnings));
        ctx.Check(host.Pack == null || host.Pack.Warnings.Count == 0, "and every frame and text style the XML names exists", host.Pack != null ? string.Join(" | ", host.Pack.Warnings.Distinct()) : "");
    }

    // ---- Going in, and coming back ------------------------------------

    static IEnumerator OpenFromMain(HarnessContext ctx, string page)
    {
        // Finds the main page command whose Lua item id equals the page string.
        UiFrame b = Buttons(Top("fieldmenu")).FirstOrDefault(x => Item(x)?.Get("id").CastToString() == page);
        if (!ctx.Check(b != null, $"the main page has the {page} command")) yield break;
        yield return Focus(ctx, b);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // The timeout fails the check but does not stop the coroutine; Run tests Top again before
        // going on.
        yield return ctx.WaitUntil(() => Top(page) != null, 5, $"{page.ToUpperInvariant()} opens the pack's {page} page", failOnTimeout: true);
        yield return ctx.Wait(0.6f);
        // The game's own field menu must not be open alongside the pack page.
        ctx.Check(!HarnessFlows.FieldMenuOpen(), $"{page}: not the classic page");
    }

    static IEnumerator Back(HarnessContext ctx, string page)
    {
        // Presses Cancel up to three times, with a wait after each, until the page closes. A page
        // whose cursor sits in a sub-list, such as Equip's candidate list, needs more than one
        // press.
        for (int i = 0; i < 3 && Top(page) != null; i++) { yield return ctx.Press(KeyBindingManager.GameAction.Cancel); yield return ctx.Wait(0.3f); }
        yield return ctx.WaitUntil(() => Top("fieldmenu") != null, 3, $"{page}: Cancel goes back to the main page", failOnTimeout: true);
        // Checks both that the main page is back and that it holds the cursor. A page that closes
        // to a screen without focus fails here.
        ctx.Check(Top("fieldmenu") != null && FieldCursorNavigator.Instance.HasFocus(Top("fieldmenu")), $"{page}: the main page has the cursor again");
    }

    // ---- Things every page does ---------------------------------------

    static IEnumerator Shared(HarnessContext ctx, string id, string page)
    {
        UiScreen screen = Top(page);
        UiHost host = screen.Host;
        // Warnings are checked per page as well as at the end, so the failing page is named.
        ctx.Check(host.Warnings.Count == 0, $"{page}: no Lua errors", string.Join(" | ", host.Warnings));

        // A long list opens at its top, not scrolled down from last time.
        UiFrame hover = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
        // A list counts as stuck when its content's y offset is over one unit, unless the hovered
        // button is inside it, because a list scrolled to keep the cursor in view is fine. Each
        // stuck list is reported as its name and offset, for example 'List at 240'.
        var stuck = screen.GetComponentsInChildren<ScrollRect>(false)
            .Where(sr => sr.content != null && sr.content.anchoredPosition.y > 1f && (hover == null || !hover.transform.IsChildOf(sr.transform)))
            .Select(sr => $"{sr.name} at {sr.content.anchoredPosition.y:0}").ToList();
        ctx.Check(stuck.Count == 0, $"{page}: its lists open at the top", string.Join(", ", stuck));

        yield return ctx.Screenshot("ui_" + id + "_" + page);
        yield return HarnessUiScreens.Sweep(ctx, page);   // nothing overlaps in it
        HarnessUiScreens.CheckTextOverBars(ctx, page);    // no text crossing a bar
        var commands = Buttons(screen).Where(b => Key(b)?.StartsWith("cmd:") == true).Select(Key).ToList();
        // Every page carries the same row of eight cmd: buttons, and the row must include this
        // page's own command, for example cmd:status on Status.
        ctx.Check(commands.Count == 8 && commands.Contains("cmd:" + page), $"{page}: the menu's commands are there", string.Join(", ", commands));

        if (page != "items")
        {
            // PageMember gives the index of the member shown, and UiGame.Member turns it into the
            // member. Both the name and the current job's display name must appear in some text on
            // the screen.
            PartyMember m = UiGame.Member(PageMember());
            ctx.Check(m != null && Shows(screen, m.Name), $"{page}: the member's name shows", m?.Name);
            ctx.Check(m != null && Shows(screen, m.currentJob.GetDisplayName()), $"{page}: and their job");
        }
        // A page with a gold line or footer shows the gold.
        if (UiApi.FrameOf(screen.Root.Lua.Get("Gold")) != null || UiApi.FrameOf(screen.Root.Lua.Get("Footer")) != null)
            ctx.Check(Shows(screen, Game_Gold()), $"{page}: the gold shows");
    }

    /// <summary>
    /// Case-insensitive substring match over every text on the screen. Null or empty words never
    /// match, so a missing name fails instead of passing.
    /// </summary>
    static bool Shows(UiScreen screen, string words) => !string.IsNullOrEmpty(words)
        && TextsOf(screen).Any(t => t.IndexOf(words, System.StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// Gold as a plain number string: the 300 set in Run reads '300'. With no state it is '0'.
    /// </summary>
    static string Game_Gold() => ExpeditionState.Instance?.Gold.ToString() ?? "0";

    // The index of the member the open page is showing.
    static int PageMember() => UiGame.PageMemberIndex;

    // Next Member and Previous Member on the page already open.
    static IEnumerator SecondMember(HarnessContext ctx, string id, string page)
    {
        // Records the shown index, presses Next Member, and checks that the index changed and the
        // new member's name is on the page, which must still be open. Previous Member must then
        // bring back the starting index.
        int before = PageMember();
        yield return ctx.Press(KeyBindingManager.GameAction.NextMember);
        yield return ctx.Wait(0.5f);
        int next = PageMember();
        PartyMember m = UiGame.Member(next);
        ctx.Check(next != before && m != null && Top(page) != null && Shows(Top(page), m.Name), $"{page}: Next Member shows the next fighter", $"{before} -> {next} {m?.Name}");
        yield return ctx.Screenshot("ui_" + id + "_" + page + "_member2");
        // Detail is checked while the second member is shown, so a pane that fills only for the
        // first member is caught.
        CheckDetailFollows(ctx, page);
        yield return ctx.Press(KeyBindingManager.GameAction.PreviousMember);
        yield return ctx.Wait(0.4f);
        ctx.Check(PageMember() == before, $"{page}: Previous Member goes back", $"{PageMember()}");
    }

    // Where the page draws its Detail, the text there describes the cursor's stop.
    // Pages that have no detail pane skip this.
    static void CheckDetailFollows(HarnessContext ctx, string page)
    {
        UiScreen screen = Top(page);
        // Pages whose root has no Detail frame return with no check. A Detail frame that exists
        // but is inactive still goes through DetailText's Inline fallback.
        if (screen == null || UiApi.FrameOf(screen.Root.Lua.Get("Detail")) == null) return;
        UiFrame hover = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
        ctx.Check(hover != null && !string.IsNullOrWhiteSpace(DetailText(screen)), $"{page}: the Detail describes what the cursor is on", $"{Label(hover)}: {DetailText(screen)}");
    }

    // ---- Items: three lists, and Use puts them down -------------------

    static IEnumerator Items(HarnessContext ctx, string id)
    {
        UiScreen screen = Top("items");

        // Each list is probed by one known entry: the potion among usables, any gear: row, and the
        // fixed_dice key item.
        ctx.Check(ByKey("items", "use:potion") != null, "items: the potion is listed");
        ctx.Check(ByKeyPrefix("items", "gear:") != null, "items: the bag's gear is listed");
        ctx.Check(ByKey("items", "key:fixed_dice") != null, "items: the key items are listed");
        int drawn = Buttons(screen).Count(b => Key(b)?.StartsWith("target:") == true);
        // target: rows are the party rows. The expected count is the fielded party size raised to
        // at least four and capped by the member count: 6 members with 3 fielded gives 4, and 3
        // members gives 3.
        ctx.Check(drawn == Mathf.Min(UiGame.Members.Count, Mathf.Max(4, ExpeditionState.Instance.FieldedPartySize)), "items: a row per member who fights", drawn.ToString());

        yield return Focus(ctx, ByKey("items", "use:potion"));
        // Upper-casing the text makes the POTION match case-insensitive.
        ctx.Check(DetailText(screen).ToUpperInvariant().Contains("POTION"), "items: the cursor's item is described", DetailText(screen));

        // Use moves the cursor onto the party; a potion on the leader heals them,
        // and the cursor stays on the party while potions are left.
        PartyMember leader = UiGame.Member(1);
        // HP and the potion count are taken before use. The count sums every bag stack with the id
        // potion, so split stacks count together.
        float hp = leader.CurrHP;
        int potions = ExpeditionState.Instance.Inventory.GetAll().Where(s => s.itemId == "potion").Sum(s => s.count);

        yield return Focus(ctx, ByKey("items", "use:potion"));
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.3f);
        var hover = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
        // Confirm on a usable item moves the hover onto a target: row and does not use the item
        // yet.
        ctx.Check(Key(hover)?.StartsWith("target:") == true, "items: Confirm on the potion moves the cursor to the party", Key(hover));
        yield return ctx.Screenshot("ui_" + id + "_items_use");

        // target:1 is the key of the row for the leader read just above; the cursor is forced
        // there even if Confirm already put it there.
        yield return Focus(ctx, ByKey("items", "target:1"));
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => leader.CurrHP > hp, 5, "items: Confirm on the leader uses it: their HP goes up", failOnTimeout: true);
        int left = ExpeditionState.Instance.Inventory.GetAll().Where(s => s.itemId == "potion").Sum(s => s.count);
        // Exactly one potion fewer, for example 3 before and 2 after.
        ctx.Check(left == potions - 1, "items: and one potion is gone from the bag", $"{potions} -> {left}");
        yield return ctx.Wait(0.4f);

        hover = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
        // With potions still in the bag the cursor must stay on the party, and Cancel must then
        // put it back on the use:potion row itself.
        ctx.Check(Key(hover)?.StartsWith("target:") == true, "items: the cursor stays on the party while potions are left", Key(hover));
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.Wait(0.3f);
        hover = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
        ctx.Check(Key(hover) == "use:potion", "items: Cancel goes back to the potion", Key(hover));
    }

    // ---- Status: spending a point -------------------------------------

    static IEnumerator Status(HarnessContext ctx, string id)
    {
        UiScreen screen = Top("status");
        PartyMember m = UiGame.Member(PageMember());

        int cores = Buttons(screen).Count(b => Key(b)?.StartsWith("core:") == true);
        // Core stat rows are counted against the database's CoreStatDb, so the expected number
        // follows the stats that exist there.
        ctx.Check(cores == GameDatabase.Instance.CoreStatDb.All.Count(), "status: the six core stats", cores.ToString());
        int derived = Buttons(screen).Count(b => Key(b)?.StartsWith("stat:") == true);
        // Derived stats only need more than five cursor stops, not an exact number.
        ctx.Check(derived > 5, "status: the derived stats, each a cursor stop", derived.ToString());

        UiFrame first = Buttons(screen).First(b => Key(b)?.StartsWith("core:") == true);
        // Substring(5) strips the core: prefix, so core:x gives x, the id passed to GetBaseStat.
        string stat = Key(first).Substring(5);
        yield return Focus(ctx, first);
        yield return ctx.Wait(0.2f);
        string shown = UiApi.FrameOf(first.Lua.Get("Value"))?.Text?.text ?? "";
        // With points left, the Value text must contain '>', as in '10 > 11'. A missing Value
        // frame gives an empty string and fails.
        ctx.Check(shown.Contains(">"), "status: with points left the cursor's stat previews a point", shown);
        yield return ctx.Screenshot("ui_" + id + "_status_preview");

        float before = m.GetBaseStat(stat);
        int points = m.UnspentStatPoints;
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.4f);
        // The base stat must be exactly one higher, compared with Mathf.Approximately, and the
        // points one fewer: for example 12 to 13 and 2 to 1.
        ctx.Check(Mathf.Approximately(m.GetBaseStat(stat), before + 1f) && m.UnspentStatPoints == points - 1,
            "status: Confirm spends a point there", $"{stat} {before} -> {m.GetBaseStat(stat)}, points {points} -> {m.UnspentStatPoints}");
        ctx.Check(Key(FieldCursorNavigator.Instance.CurrentHover as UiFrame) == "core:" + stat, "status: the cursor stays on the stat");
    }

    // ---- Equip: slots, the wearable list, wearing and removing --------

    static IEnumerator Equip(HarnessContext ctx, string id)
    {
        UiScreen screen = Top("equip");
        PartyMember m = UiGame.Member(PageMember());

        int slots = Buttons(screen).Count(b => Key(b)?.StartsWith("slot:") == true);
        // Five slot: buttons, matching the five names SlotOf reads.
        ctx.Check(slots == 5, "equip: the five slots", slots.ToString());

        // Pick a slot the bag has gear for.
        string slot = null; UiFrame sb = null;
        // Only four slots are tried. Each one is hovered, and the page is then searched for a
        // candidate row that is neither the worn piece nor REMOVE; the first slot that has one is
        // used.
        foreach (string s in new[] { "mainhand", "chest", "relicA", "offhand" })
        {
            sb = ByKey("equip", "slot:" + s);
            yield return Focus(ctx, sb);
            if (Buttons(Top("equip")).Any(b => Item(b)?.Get("candidate").CastToBool() == true && Item(b).Get("worn").IsNil() && Item(b).Get("remove").IsNil())) { slot = s; break; }
        }
        if (!ctx.Check(slot != null, "equip: a slot has gear in the bag to wear")) yield break;

        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.3f);
        UiFrame inSlot = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
        // Confirm on the slot must move the hover into its list, so the hovered item carries
        // candidate true.
        ctx.Check(Item(inSlot)?.Get("candidate").CastToBool() == true, "equip: Confirm on the slot goes into its list", Key(inSlot));

        // Takes the first plain candidate. Its id names the bag stacks counted before and after
        // wearing it.
        UiFrame pick = Buttons(Top("equip")).First(b => Item(b)?.Get("candidate").CastToBool() == true && Item(b).Get("worn").IsNil() && Item(b).Get("remove").IsNil());
        string id2 = Item(pick).Get("id").String;
        int inBag = ExpeditionState.Instance.Inventory.GetAll().Where(s => s.itemId == id2).Sum(s => s.count);

        yield return Focus(ctx, pick);
        ctx.Check(DetailText(Top("equip")).Length > 0, "equip: the cursor's piece is described", DetailText(Top("equip")));
        yield return ctx.Screenshot("ui_" + id + "_equip_pick");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.4f);
        string wornNow = SlotOf(m, slot);
        // The slot's field on the member must now hold the picked id, and the bag must hold
        // exactly one fewer of it.
        ctx.Check(wornNow == id2, "equip: Confirm wears the piece", $"{slot}: {wornNow}");
        int inBagNow = ExpeditionState.Instance.Inventory.GetAll().Where(s => s.itemId == id2).Sum(s => s.count);
        ctx.Check(inBagNow == inBag - 1, "equip: the bag gives it up", $"{inBag} -> {inBagNow}");

        // A slot that is filled lists REMOVE first, and taking it off returns it.
        UiFrame remove = ByKey("equip", "cand:remove");
        // ctx.Check returns its condition, so the REMOVE steps run only when that row exists.
        if (ctx.Check(remove != null, "equip: REMOVE heads the list of a filled slot"))
        {
            yield return Focus(ctx, remove);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.4f);
            // After REMOVE the slot reads null or empty, and at least one stack of the piece is
            // back in the bag.
            ctx.Check(string.IsNullOrEmpty(SlotOf(m, slot)) && ExpeditionState.Instance.Inventory.GetAll().Any(s => s.itemId == id2 && s.count > 0), "equip: REMOVE takes it off, back into the bag", SlotOf(m, slot));
        }

        // Any candidate row will do for the Cancel test. If none is drawn, the test is skipped.
        UiFrame back = Buttons(Top("equip")).FirstOrDefault(b => Item(b)?.Get("candidate").CastToBool() == true);
        if (back != null)
        {
            yield return Focus(ctx, back);
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.3f);
            ctx.Check(Key(FieldCursorNavigator.Instance.CurrentHover as UiFrame)?.StartsWith("slot:") == true, "equip: Cancel in the list goes back to the slots");
        }
    }

    /// <summary>
    /// Maps slot names to the member's fields. An unknown name gives null, and the wear check then
    /// fails.
    /// </summary>
    static string SlotOf(PartyMember m, string slot) => slot switch
    {
        "mainhand" => m.Mainhand, "offhand" => m.Offhand, "chest" => m.Chest,
        "relicA" => m.RelicA, "relicB" => m.RelicB, _ => null
    };

    // ---- Passives: the toggle button, permanent passives -------------

    static IEnumerator Passives(HarnessContext ctx, string id)
    {
        PartyMember m = UiGame.Member(PageMember());

        // Prefers the doublecast sigil row learned in Run, and otherwise takes any sigil passive
        // row.
        UiFrame learned = ByKey("passives", "passive:sigil:doublecast") ?? ByKeyPrefix("passives", "passive:sigil:");
        if (!ctx.Check(learned != null, "passives: the learned sigil passives are listed")) yield break;

        string pid = Item(learned).Get("id").String;
        // One row each for the visible sigil passives, the gear's and the permanent ones.
        int rows = Buttons(Top("passives")).Count(b => Key(b)?.StartsWith("passive:") == true);
        // Expected rows: learned passives whose header isn't marked hidden, plus gear passives,
        // plus permanent passives. A passive with no header counts as visible, because null !=
        // true.
        int expected = m.GetAllLearnedPassives().Count(p => p.GetHeader()?.Json.hidden != true) + m.GetEquipmentPassiveInstances().Count() + m.GetPermanentPassiveInstances().Count();
        ctx.Check(rows == expected, "passives: a row for every passive (sigil, gear, permanent)", $"{rows} of {expected}");
        // The active flag is read by the row's id from AllKnownPassives. Two Confirms must flip it
        // and then flip it back, leaving the member as it was.
        bool on = m.AllKnownPassives[pid].isActive;

        yield return Focus(ctx, learned);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.4f);
        ctx.Check(m.AllKnownPassives[pid].isActive != on, "passives: Confirm turns it over", $"{pid}: {on} -> {m.AllKnownPassives[pid].isActive}");
        yield return ctx.Screenshot("ui_" + id + "_passives_toggled");

        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.4f);
        ctx.Check(m.AllKnownPassives[pid].isActive == on, "passives: and back");

        UiFrame permanent = ByKeyPrefix("passives", "passive:permanent:");
        if (permanent != null)
        {
            string lid = Item(permanent).Get("id").String;
            yield return Focus(ctx, permanent);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.3f);
            // Passes unless the member's personality passive is this row and is now inactive; a
            // member without a personality passes.
            ctx.Check(m.Personality == null || m.Personality.passiveId != lid || m.Personality.isActive, "passives: a permanent passive stays on");
        }
    }

    // ---- Abilities: one per cell, the describer knows it --------------

    static IEnumerator Abilities(HarnessContext ctx, string id)
    {
        PartyMember m = UiGame.Member(PageMember());
        int drawn = Buttons(Top("abilities")).Count(b => Key(b)?.StartsWith("ability:") == true);
        // Actions whose header is marked hideFromActionScreen are left out.
        int expected = m.GetAllLearnedActions().Count(a => a.Source is ActionHeader h && !h.Json.hideFromActionScreen)
                     + m.GetEquipmentActionMembers().Count(a => a.Source is ActionHeader h && !h.Json.hideFromActionScreen && !m.GetAllLearnedActions().Any(l => l.actionId == a.actionId));
        // drawn > 0 also fails a page that draws nothing for a member who has nothing to show.
        ctx.Check(drawn == expected && drawn > 0, "abilities: a cell for every skill and spell", $"{drawn} of {expected}");

        UiFrame first = ByKeyPrefix("abilities", "ability:");
        yield return Focus(ctx, first);
        ctx.Check(DetailText(Top("abilities")).Length > 0, "abilities: the cursor's ability is described", DetailText(Top("abilities")));
    }

    // ---- Jobs: what the current job can do, and changing it ----------

    static IEnumerator Jobs(HarnessContext ctx, string id)
    {
        PartyMember m = UiGame.Member(PageMember());

        // Counts only job: rows whose item has a jp table, and compares that with the member's
        // AvailableJobs.
        int rows = Buttons(Top("jobs")).Count(b => Key(b)?.StartsWith("job:") == true && Item(b)?.Get("jp").Type == DataType.Table);
        ctx.Check(rows == m.AvailableJobs.Count, "jobs: a row per job the member has", $"{rows} of {m.AvailableJobs.Count}");

        // Counts every job: row, with or without jp, whose Hat frame has an enabled image with a
        // sprite. That total must equal the jp row count.
        int drawn = Buttons(Top("jobs")).Where(b => Key(b)?.StartsWith("job:") == true).Select(b => UiApi.FrameOf(b.Lua.Get("Hat"))).Count(h => h != null && h.Image != null && h.Image.enabled && h.Image.sprite != null);
        ctx.Check(drawn == rows, "jobs: each job shown by its hat", $"{drawn} of {rows}");

        JobJson header = m.currentJob.GetHeader();
        // Sigil count for the current job is its actives plus its passives, with a null list
        // counting zero; 4 actives and 3 passives expect 7 sigil: stops.
        int skills = (header.actives?.Count ?? 0) + (header.passives?.Count ?? 0);
        int cells = Buttons(Top("jobs")).Count(b => Key(b)?.StartsWith("sigil:") == true);
        ctx.Check(cells == skills, "jobs: the current job's sigils, every one a cursor stop", $"{cells} of {skills}");

        UiFrame other = Buttons(Top("jobs")).FirstOrDefault(b => Key(b)?.StartsWith("job:") == true && Item(b)?.Get("current").CastToBool() == false);
        if (other != null)
        {
            string to = Item(other).Get("id").String;
            yield return Focus(ctx, other);
            JobJson jobStats = GameDatabase.Instance.GetJob(to);
            // Sigil count for the other job, taken from its database entry, to compare with what
            // the page draws once that job is shown.
            int skillsBefore = (jobStats.actives?.Count ?? 0) + (jobStats.passives?.Count ?? 0);
            bool jobsOnFocus = OpensJobsOnConfirm();
            // When OpensJobsOnConfirm is true, the first Confirm opens the job and the current job
            // must stay. Otherwise hovering the row is enough to show its sigils.
            if (jobsOnFocus)
            {   // Here Confirm opens the job; it does not change it yet.
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                yield return ctx.Wait(0.3f);
                ctx.Check(m.currentJob.jobId != to, "jobs: Confirm on an unopened job opens it, no more");
            }
            int shownSigils = Buttons(Top("jobs")).Count(b => Key(b)?.StartsWith("sigil:") == true);
            ctx.Check(shownSigils == skillsBefore, jobsOnFocus ? "jobs: Confirm on another job shows its sigils" : "jobs: the cursor on another job shows its sigils", $"{to}: {shownSigils} of {skillsBefore}");
            yield return ctx.Wait(0.3f);
            UiFrame before = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
            // Logs the hover, the number of hover targets and how many of them are sigils, for
            // reading when the move into the sigils fails.
            ctx.Log($"jobs: before Right the cursor is on {Key(before)}, {FieldCursorNavigator.Instance.HoverTargets.Count} targets, " +
                    $"{FieldCursorNavigator.Instance.HoverTargets.Count(t => Key(t as UiFrame)?.StartsWith("sigil:") == true)} sigils");
            UiFrame onSigil = before;
            // With hover-to-open, NavigateRight from the job row is expected to land on a sigil.
            if (!jobsOnFocus)
            {
                yield return ctx.Press(KeyBindingManager.GameAction.NavigateRight);
                yield return ctx.Wait(0.3f);
                onSigil = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
            }
            // If the cursor is not on a sigil yet, it goes back to the job row and moves down. It
            // moves once under hover-to-open, and up to rows+1 times under Confirm-to-open,
            // stopping at the first sigil.
            if (Key(onSigil)?.StartsWith("sigil:") != true)
            {
                yield return Focus(ctx, ByKey("jobs", "job:" + to));
                for (int i = 0; i <= rows && Key(onSigil)?.StartsWith("sigil:") != true; i++)
                {
                    yield return ctx.Press(KeyBindingManager.GameAction.NavigateDown);
                    yield return ctx.Wait(0.3f);
                    onSigil = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
                    if (!jobsOnFocus) break;
                }
            }
            ctx.Check(Key(onSigil)?.StartsWith("sigil:") == true, "jobs: the keys go from the job into its sigils", Key(onSigil));
            // offered holds sigil: plus the id of each of the other job's actives and passives.
            // Every drawn sigil key must be in it and the counts must match, so the page has not
            // gone back to the current job's sigils after the cursor moved.
            var offered = new HashSet<string>((jobStats.actives ?? new List<string>()).Concat(jobStats.passives ?? new List<string>()).Select(x => "sigil:" + x));
            var drawn2 = Buttons(Top("jobs")).Select(Key).Where(k => k?.StartsWith("sigil:") == true).ToList();
            ctx.Check(drawn2.Count == skillsBefore && drawn2.All(offered.Contains), "jobs: which stay that job's while the cursor reads them", string.Join(", ", drawn2.Take(4)));
            yield return ctx.Screenshot("ui_" + id + "_jobs_sigils");
            string read = DetailText(Top("jobs"));
            ctx.Check(read.Length > 0, "jobs: the cursor's sigil is described", read);

            string was = m.currentJob.jobId;
            yield return Focus(ctx, ByKey("jobs", "job:" + to));
            // Under Confirm-to-open, when PagesJobs.open names a different job, one Confirm opens
            // this job first. The next Confirm then tries to take it up.
            if (jobsOnFocus && UiHost.Current.Lua.Globals.Get("PagesJobs").Table?.Get("open").CastToString() != to)
            {   // The job has to be opened before Confirm can take it up.
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                yield return ctx.Wait(0.3f);
            }
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.3f);
            // Away from an inn the job id must stay as it was. The word inn must appear in the
            // Detail or in any text on the screen, and this match is case-sensitive.
            ctx.Check(m.currentJob.jobId == was, "jobs: away from an inn the job stays");
            ctx.Check(DetailText(Top("jobs")).Contains("inn") || TextsOf(Top("jobs")).Any(t => t.Contains("inn")), "jobs: and the page says why", DetailText(Top("jobs")));
        }

        // Puts the cursor back on the member's current job row before the learned-sigil check.
        UiFrame current = Buttons(Top("jobs")).FirstOrDefault(b => Key(b) == "job:" + m.currentJob.jobId);
        yield return Focus(ctx, current);

        // A sigil learned while the Jobs page is open draws as known.
        UiFrame known = Buttons(Top("jobs")).FirstOrDefault(b => Key(b)?.StartsWith("sigil:") == true && Item(b)?.Get("learned").CastToBool() == false && Item(b)?.Get("locked").CastToBool() == false);
        // Picks a sigil drawn as unlearned and unlocked, and learns it directly on the member as a
        // passive or an active, going by its kind. PARTY_CHANGED then goes to every host, and the
        // row must redraw as learned without the page being reopened.
        if (known != null)
        {
            string sid = Item(known).Get("id").String;
            if (Item(known).Get("kind").String == "Passive") m.LearnPassive(sid); else m.LearnActive(sid);
            UiHost.FireAll("PARTY_CHANGED");
            yield return ctx.Wait(0.3f);
            ctx.Check(Buttons(Top("jobs")).Any(b => Key(b) == "sigil:" + sid && Item(b)?.Get("learned").CastToBool() == true), "jobs: a sigil learned since reads learned", sid);
        }
    }

    // ---- The Commands row reaches Equip -------------------------------

    static IEnumerator Commands(HarnessContext ctx)
    {
        // Opens Status from the main page, then uses Status's cmd:equip to jump to Equip. Back
        // then cancels until the main page has the cursor, not Status.
        yield return OpenFromMain(ctx, "status");
        UiFrame equip = ByKey("status", "cmd:equip");
        yield return Focus(ctx, equip);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => Top("equip") != null, 3, "a page's EQUIP command opens the Equip page", failOnTimeout: true);
        yield return ctx.Wait(0.5f);
        yield return Back(ctx, "equip");
    }

    // ---- Changing a name ----------------------------------------------

    static IEnumerator Rename(HarnessContext ctx)
    {
        yield return OpenFromMain(ctx, "status");
        UiFrame name = ByKey("status", "name");
        if (!ctx.Check(name != null, "status: the member's name is a button")) yield break;
        yield return Focus(ctx, name);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        // Either the pack's rename screen or the game's NameEntryWindow counts as opened. The
        // branches below close whichever one appeared.
        yield return ctx.WaitUntil(() => NameEntryWindow.IsOpen || Top("rename") != null, 3, "Confirm on the name opens the rename grid", failOnTimeout: true);

        UiScreen grid = Top("rename");
        if (grid != null)
        {   // The rename grid is the pack's own.
            yield return ctx.Wait(0.4f);
            // The pack grid is closed by focusing its Done frame and pressing Confirm. The game's
            // window is instead closed by clicking its DoneButton directly.
            yield return Focus(ctx, UiApi.FrameOf(grid.Root.Lua.Get("Done")));
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.WaitUntil(() => Top("status") != null && !NameEntryWindow.IsOpen, 3, "DONE closes it", failOnTimeout: true);
            yield return ctx.Wait(0.4f);
            ctx.Check(Top("status") != null && FieldCursorNavigator.Instance.HasFocus(Top("status")), "and the page has the cursor again");
        }
        else if (NameEntryWindow.IsOpen)
        {   // The game's own name entry window.
            yield return ctx.Wait(0.4f);
            HarnessFlows.Click(NameEntryWindow.DoneButton);
            yield return ctx.WaitUntil(() => !NameEntryWindow.IsOpen, 3, "DONE closes it", failOnTimeout: true);
            yield return ctx.Wait(0.4f);
            ctx.Check(Top("status") != null && FieldCursorNavigator.Instance.HasFocus(Top("status")), "and the page has the cursor again");
        }
        // Back leaves the main page open, so InnJobs' menu key press closes it.
        yield return Back(ctx, "status");
    }

    // ---- Changing jobs off the field: the inn's own version ----------

    static IEnumerator InnJobs(HarnessContext ctx, string id)
    {
        // The field menu must be closed first, because the inn's job switch is opened outside it.
        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu);
        yield return ctx.WaitUntil(() => Top("fieldmenu") == null, 3, "the menu key closes the field menu", failOnTimeout: true);

        // OpenJobSwitch returns the screen it opens; both that screen and the jobs top screen must
        // be present.
        UiScreen menu = UiGame.OpenJobSwitch();
        if (!ctx.Check(menu != null && Top("jobs") != null, "the inn's Change jobs opens the pack's Jobs page")) yield break;
        yield return ctx.Wait(0.6f);

        var navigation = Buttons(Top("jobs")).Where(b => Key(b)?.StartsWith("cmd:") == true).Select(Label).ToList();
        // The inn version is recognised by its command labels: the cmd: row must include NEXT and
        // BACK as label text.
        ctx.Check(navigation.Contains("NEXT") && navigation.Contains("BACK"), "its commands read NEXT and BACK", string.Join(", ", navigation));
        yield return ctx.Screenshot("ui_" + id + "_jobs_inn");

        PartyMember shown = UiGame.Member(PageMember());
        // The target job must be neither the current one nor mastered.
        UiFrame another = Buttons(Top("jobs")).FirstOrDefault(b => Key(b)?.StartsWith("job:") == true && Item(b)?.Get("current").CastToBool() == false && Item(b)?.Get("mastered").CastToBool() == false);
        if (ctx.Check(another != null, "the member has another job to take up"))
        {
            string to = Item(another).Get("id").String;
            yield return Focus(ctx, another);
            // Same two-step as Jobs when OpensJobsOnConfirm holds. Here, unlike on the field, the
            // last Confirm must change the job, and the header must show the new job's display
            // name.
            if (OpensJobsOnConfirm())
            {   // The page's own Lua: the first Confirm opens the job, the second takes it up.
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                yield return ctx.Wait(0.3f);
                ctx.Check(shown.currentJob.jobId != to, "the first Confirm opens the job, no more");
                yield return Focus(ctx, ByKey("jobs", "job:" + to));
            }
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.4f);
            ctx.Check(shown.currentJob.jobId == to, "Confirm on it changes their job", shown.currentJob.jobId);
            ctx.Check(Shows(Top("jobs"), shown.currentJob.GetDisplayName()), "the header shows the new job");
        }

        int before = PageMember();
        // NEXT is a button here, pressed with Confirm on cmd:next, and it must change the shown
        // member index.
        yield return Focus(ctx, ByKey("jobs", "cmd:next"));
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.4f);
        ctx.Check(PageMember() != before, "NEXT goes to the next member", $"{before} -> {PageMember()}");

        // Confirm on cmd:back must close the jobs screen within three seconds.
        yield return Focus(ctx, ByKey("jobs", "cmd:back"));
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => Top("jobs") == null && menu == null, 3, "BACK ends the session", failOnTimeout: true);
    }
}
