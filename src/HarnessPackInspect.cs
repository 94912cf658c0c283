using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class HarnessPackInspect
{
    private const string Seed = "UI-INSPECT";
    private const string Formation = "six_goblins";

    private static readonly (string id, int turns)[] FoeStatuses =
    {
        ("poison", 3), ("bleed", 2), ("blind", 1), ("hex", 2), ("marked", 2)
    };

    private static readonly (string id, int turns)[] FighterStatuses =
    {
        ("protect", 3), ("haste", 2), ("regenerate", 4), ("blind", 3)
    };

    // Two sigil passives; their shown names are looked up from the data, so a
    // sigil's name changing cannot quietly break the check.
    private static readonly string[] FighterPassives = { "barrier_caster", "stoneform" };

    private static readonly (string id, int turns)[] ManyStatuses =
    {
        ("bleed", 2), ("blind", 1), ("hex", 2), ("marked", 2),
        ("shell", 3), ("berserk", 2), ("slow", 2), ("burn", 3)
    };

    // Four more, for the window that overflows.
    private static readonly string[] ManyPassives =
    {
        "overkill", "doublecast", "ignite", "field_notes"
    };

    private static readonly Regex Tags = new Regex("<[^>]+>", RegexOptions.Compiled);

    public static IEnumerator Run(HarnessContext ctx, string id)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        // Packs and UI are reloaded before the pack is chosen, so the screen under test comes from
        // the files as they are now.
        HudPacks.Reload();
        UiHost.ReloadAll();
        HudPacks.SetChosen(id);
        try
        {
            var host = UiHost.Current;
            if (!ctx.Check(host != null, $"the {id} pack has a UI"))
                yield break;
            // Load warnings are recorded but the run goes on; only a missing UI or inspect screen
            // stops it.
            ctx.Check(host.Warnings.Count == 0, "its XML and Lua load cleanly",
                string.Join(" | ", host.Warnings));
            if (!ctx.Check(host.HasScreen("inspect"), "the pack has its own inspect screen"))
                yield break;

            MasterSettings.Instance.gameplayOptions.instantEnemyTurns = true;
            var state = ExpeditionState.Instance;
            state.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
            var fighter0 = state.party.PartyMembers[0];
            foreach (var passive in FighterPassives)
                fighter0.LearnPassive(passive);
            // An empty relic slot shows its own text, so give this one a relic.
            if (string.IsNullOrEmpty(fighter0.RelicA))
                fighter0.RelicA = "spirited";

            yield return HarnessFlows.EnterFormation(ctx, Formation);
            if (!ctx.Passed) yield break;
            yield return HarnessFlows.WaitForPlayerTurn(ctx);
            if (!ctx.Passed) yield break;

            var bc = BattleController.Instance;
            var foe = bc.Roster.First(u => u.IsEnemy && u.IsAlive());
            // Falls back to any living player unit when the first party member is down or absent.
            var fighter = bc.playerUnits.Cast<BattleUnit>()
                .FirstOrDefault(u => u.member == state.party.PartyMembers[0] && u.IsAlive())
                ?? bc.playerUnits.Cast<BattleUnit>().First(u => u.IsAlive());

            // Statuses on both sides, so the window has rows to show and describe.
            foreach (var (sid, turns) in FoeStatuses)
                yield return Apply(foe, sid, turns, bc);
            foreach (var (sid, turns) in FighterStatuses)
                yield return Apply(fighter, sid, turns, bc);

            // Eighty per cent of max HP, floored, makes current and max HP differ: with 53 max,
            // current becomes 42.
            fighter.CurrHP = Mathf.Max(1f, Mathf.Floor(fighter.MaxHP * 0.8f));
            yield return ctx.Wait(0.8f);

            // Keyboard mode is forced so Cancel and Confirm drive the cursor the way the checks
            // expect.
            CursorModeService.RequestKeyboardMode(true);
            yield return Open(ctx, fighter, "fighter");
            // When the window did not open, the checks that need it are skipped; the failure was
            // already recorded in Open.
            if (HarnessUiScreens.Top("inspect") == null) yield break;
            yield return CheckUnit(ctx, fighter, "fighter", party: true);
            yield return ctx.Screenshot("inspect_" + id + "_member");
            yield return HarnessUiScreens.Sweep(ctx, "inspect");
            HarnessUiScreens.CheckTextOverBars(ctx, "inspect");
            yield return Live(ctx, fighter, bc);
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            // Closing means both the pack screen is gone and the game no longer counts the inspect
            // window as open.
            yield return ctx.WaitUntil(
                () => HarnessUiScreens.Top("inspect") == null && !UnitStatusDisplay.Instance.IsVisible,
                3f, "fighter: Cancel closes the window");
            // A short wait lets the cursor be handed back before it is checked.
            yield return ctx.Wait(0.2f);
            CheckCursorOn(ctx, fighter, "fighter");

            yield return Open(ctx, foe, "foe");
            if (HarnessUiScreens.Top("inspect") == null) yield break;
            yield return CheckUnit(ctx, foe, "foe", party: false);
            yield return ctx.Screenshot("inspect_" + id + "_foe");
            yield return HarnessUiScreens.Sweep(ctx, "inspect");
            // The Close button is found through the screen's Lua global of that name.
            var fClose = UiApi.FrameOf(HarnessUiScreens.Top("inspect").Root.Lua.Get("Close"));
            if (ctx.Check(fClose != null && fClose.isActiveAndEnabled, "foe: there is a Close button"))
            {
                // The cursor is put on Close and given a frame to settle before Confirm is
                // pressed.
                FieldCursorNavigator.Instance.ForceHover(fClose, true);
                yield return null;
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                yield return ctx.WaitUntil(
                    () => HarnessUiScreens.Top("inspect") == null && !UnitStatusDisplay.Instance.IsVisible,
                    3f, "foe: Close closes the window");
                yield return ctx.Wait(0.2f);
                CheckCursorOn(ctx, foe, "foe");
            }

            // And a target made busy: a long name, more passives and more
            // statuses, so the lists overflow and must scroll to the cursor.
            var member = fighter.member as PartyMember;
            // The name is put back afterwards so later runs in the same session see the party as
            // it was.
            var nameWas = member.Name;
            member.Name = "Bartholomew";
            foreach (var passive in ManyPassives) member.LearnPassive(passive);
            foreach (var (sid, turns) in ManyStatuses)
                yield return Apply(fighter, sid, turns, bc);
            yield return ctx.Wait(0.4f);
            yield return Open(ctx, fighter, "many");
            if (HarnessUiScreens.Top("inspect") != null)
            {
                yield return CheckUnit(ctx, fighter, "many", party: true);
                // Every status and every passive is reachable by the cursor, and
                // each is a whole row, not a line of wrapping text; a row out of
                // its list's view is one the cursor has walked off the edge.
                yield return InView(ctx, "status");
                yield return InView(ctx, "passive");
                yield return InView(ctx, "derived");
                // And the list is brought up to the row the cursor is on: the
                // newest status is the last row.
                var lastStatus = Rows(HarnessUiScreens.Top("inspect"), "status").LastOrDefault();
                if (lastStatus != null)
                {
                    FieldCursorNavigator.Instance.ForceHover(lastStatus, true);
                    yield return ctx.Wait(0.4f);
                }
                yield return ctx.Screenshot("inspect_" + id + "_many");
                yield return HarnessUiScreens.Sweep(ctx, "inspect");
                yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
                yield return ctx.WaitUntil(
                    () => HarnessUiScreens.Top("inspect") == null,
                    3f, "many: Cancel closes the window");
            }
            // This runs even when the busy window failed to open, so the name is always restored
            // on this path.
            member.Name = nameWas;

            ctx.Check(host.Warnings.Count == 0, "no Lua errors along the way", string.Join(" | ", host.Warnings));
            // A host with no pack has no pack warnings to report, so that case passes.
            ctx.Check(host.Pack == null || host.Pack.Warnings.Count == 0,
                "and every frame, colour and text style the XML and Lua name exists",
                host.Pack != null ? string.Join(" | ", host.Pack.Warnings.Distinct()) : "");
        }
        finally
        {
            // The finally puts the classic pack back even when the run stops early or throws.
            HudPacks.SetChosen("classic");
        }
    }

    private static IEnumerator Apply(BattleUnit unit, string statusId, int turns, BattleController bc)
    {
        var header = GameDatabase.Instance.GetStatus(statusId);
        // An id that is not in the database is skipped rather than failing the run.
        if (header == null) yield break;
        bool done = false;
        // The status coroutine runs on the battle controller; the flag tells this loop when it has
        // finished.
        bc.StartCoroutine(ApplyThenFlag(unit, header, turns, () => done = true));
        // Five seconds at most, in unscaled time, so a status whose coroutine never ends cannot
        // stall the run.
        float deadline = Time.unscaledTime + 5f;
        while (!done && Time.unscaledTime < deadline) yield return null;
    }

    private static IEnumerator ApplyThenFlag(BattleUnit unit, StatusHeader header, int turns, Action onDone)
    {
        yield return unit.member.BattleApplyStatus(
            new StatusInstance(header) { RemainingTurns = turns }, unit, unit, true);
        onDone();
    }

    // Opens the pack's inspect screen with Cancel on the unit under the
    // battle cursor.
    private static IEnumerator Open(HarnessContext ctx, BattleUnit unit, string who)
    {
        var nav = BattleCursorNavigator.Instance;
        var view = BattleStage.ViewFor(unit);
        if (!ctx.Check(nav != null && view != null,
            who + ": the battle cursor can reach " + unit.UnitName))
            yield break;
        nav.ForceHover(view, true);
        yield return ctx.Wait(0.3f);
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => HarnessUiScreens.Top("inspect") != null, 3f,
            who + ": Cancel on " + unit.UnitName + " opens the pack's inspect screen");
        // The game's own inspect window stays shut, while the game still
        // counts the pack's as open.
        ctx.Check(BattleInspectMenu.Instance == null || !BattleInspectMenu.Instance.gameObject.activeInHierarchy,
            who + ": the classic window stays down");
        ctx.Check(UnitStatusDisplay.Instance != null
            && UnitStatusDisplay.Instance.IsVisible
            && UnitStatusDisplay.Instance.CurrentUnit == unit,
            who + ": the game counts the inspect window as open on " + unit.UnitName);
        yield return ctx.Wait(0.7f);

        var screen = HarnessUiScreens.Top("inspect");
        if (screen == null) yield break;
        // A list holding the row under the cursor may have scrolled to it, so
        // it is left alone here: what is checked is that every other list
        // opens at its top.
        var hover = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
        var lists = new List<string>();
        foreach (var scroll in screen.Root.GetComponentsInChildren<ScrollRect>(false))
        {
            // The list holding the hovered row may have scrolled to it, so only the other lists
            // must be at their top.
            if (hover != null && hover.transform.IsChildOf(scroll.content)) continue;
            float drift = scroll.content.anchoredPosition.y;
            ctx.Log($"{who}: list {scroll.name} at {drift:0} (content {scroll.content.rect.height:0} " +
                $"in {scroll.viewport.rect.height:0})");
            // A y of 0 means content at its top; more than one pixel down counts as drift.
            if (drift > 1f) lists.Add($"{scroll.name} {drift:0}px down");
        }
        ctx.Check(lists.Count == 0, who + ": every list opens at its top", string.Join(", ", lists));
    }

    private static IEnumerator CheckUnit(HarnessContext ctx, BattleUnit unit, string who, bool party)
    {
        var screen = HarnessUiScreens.Top("inspect");
        var texts = Plain(screen);
        string name = unit.member.Name;
        ctx.Check(texts.Any(t => t.ToUpperInvariant().Contains(name.ToUpperInvariant())),
            who + ": the name shows", name);

        int hp = Mathf.FloorToInt(unit.CurrHP);
        int maxHp = Mathf.FloorToInt(unit.MaxHP);
        // The number must stand alone, not inside a larger one: with HP 12, "112" does not match
        // but "12 / 40" does.
        ctx.Check(texts.Any(t => Regex.IsMatch(t, $@"(^|\D){hp}(\D|$)"))
                && texts.Any(t => Regex.IsMatch(t, $@"(^|\D){maxHp}(\D|$)")),
            $"{who}: its HP shows ({hp} of {maxHp})",
            string.Join(" | ", texts.Where(t => t.Contains(hp.ToString())).Take(4)));

        // One of ours shows its core stats, a foe its derived stats.
        var stats = Rows(screen, party ? "stat" : "derived");
        var firstStat = stats.FirstOrDefault();
        var firstEntry = firstStat != null ? Item(firstStat) : null;
        string statName = firstEntry?.Get("name").CastToString() ?? "";
        string statText = firstEntry?.Get("text").CastToString() ?? "";
        ctx.Check(firstStat != null
            && TextsIn(firstStat).Any(t => t.ToUpperInvariant().Contains(statName.ToUpperInvariant()) ||
                t.ToUpperInvariant() == (firstEntry.Get("short").CastToString() ?? "").ToUpperInvariant())
            && TextsIn(firstStat).Any(t => t.Contains(statText)),
            who + ": a stat shows with its value", statName + " " + statText + ": " +
            string.Join(" | ", firstStat != null ? TextsIn(firstStat) : new List<string>()));
        // Only party members have core stats; the count must match every core stat in the
        // database.
        if (party)
            ctx.Check(stats.Count == GameDatabase.Instance.CoreStatDb.All.Count(),
                who + ": all six core stats", stats.Count.ToString());

        // Every status the unit carries, with a turn count, and nothing else.
        var shown = UnitStatuses(unit);
        var rows = Rows(screen, "status");
        ctx.Check(rows.Count == shown.Count, who + ": a row per status",
            $"{rows.Count} rows, {shown.Count} statuses");
        var noTurns = new List<string>();
        foreach (var st in shown)
        {
            var row = rows.FirstOrDefault(r => Item(r)?.Get("id").CastToString() == st.Header.Id);
            // A status without a set duration is treated as zero turns.
            int turns = st.RemainingTurns ?? 0;
            // A status with no turn count, or zero turns, is only required to have a row, not a
            // number.
            if (row == null || (turns > 0 && !TextsIn(row).Any(t => Regex.IsMatch(t, $@"(^|\D){turns}(\D|$)"))))
                noTurns.Add($"{st.Header.Id} {turns}");
        }
        ctx.Check(noTurns.Count == 0, who + ": each status shows its turns", string.Join(", ", noTurns));

        // The passives: none for a foe, its own for one of ours, with the
        // trait among them.
        var passives = Rows(screen, "passive");
        if (party && unit.member is PartyMember pm)
        {
            string trait = pm.Personality?.GetHeader()?.Json?.displayName;
            ctx.Check(passives.Count > 0 && passives.Any(r => TextsIn(r).Any(t =>
                    trait != null && t.ToUpperInvariant().Contains(trait.ToUpperInvariant()))),
                who + ": the passives show, the trait among them",
                $"{passives.Count} rows, trait {trait}");
            // Passives missing from the database are dropped rather than failing the check.
            var namesOnOffer = FighterPassives.Select(p => GameDatabase.Instance.GetPassive(p)?.Json?.displayName)
                .Where(n => n != null).ToList();
            ctx.Check(namesOnOffer.All(n => passives.Any(r => TextsIn(r).Any(t =>
                    t.ToUpperInvariant().Contains(n.ToUpperInvariant())))),
                who + ": and the sigil passives that are on", string.Join(", ", namesOnOffer));
        }
        else
            ctx.Check(passives.Count == 0, who + ": a foe lists no passives", passives.Count.ToString());

        // The cursor starts on the first status, and the row under it is
        // described as it moves.
        var hover = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
        // This also fails when there are no status rows, since the cursor cannot start on a row
        // that is absent.
        ctx.Check(hover != null && rows.Count > 0 && hover == rows[0],
            who + ": the cursor starts on the first status", hover != null
            ? HarnessUiScreens.Label(hover) : "nothing");
        if (rows.Count > 0)
            ctx.Check(Described(screen, rows[0]), who + ": the first status is described",
                Text(rows[0]));
        if (rows.Count > 1)
        {
            FieldCursorNavigator.Instance.ForceHover(rows[1], true);
            yield return ctx.Wait(0.3f);
            ctx.Check(Described(screen, rows[1]), who + ": the status under the cursor is described",
                Text(rows[1]));
            // The stat is hovered only when status rows number two or more, since the cursor moves
            // here only in that case.
            if (firstStat != null)
            {
                FieldCursorNavigator.Instance.ForceHover(firstStat, true);
                yield return ctx.Wait(0.3f);
                ctx.Check(Described(screen, firstStat), who + ": so is a stat", Text(firstStat));
            }
            // The cursor ends on the first status again, so later checks start from the same
            // place.
            FieldCursorNavigator.Instance.ForceHover(rows[0], true);
            yield return ctx.Wait(0.3f);
        }
    }

    private static IEnumerator Live(HarnessContext ctx, BattleUnit unit, BattleController bc)
    {
        // HP is kept at 1 or more so the fighter stays alive and the window stays open.
        unit.CurrHP = Mathf.Max(1f, unit.CurrHP - 13f);
        int hp = Mathf.FloorToInt(unit.CurrHP);
        yield return ctx.Wait(0.5f);
        var screen = HarnessUiScreens.Top("inspect");
        ctx.Check(Plain(screen).Any(t => Regex.IsMatch(t, $@"(^|\D){hp}(\D|$)")),
            "live: the fight's HP changing shows at once", hp.ToString());

        // A new status on the unit while the window is up: the row count
        // moves with the fight.
        var before = FieldCursorNavigator.Instance.CurrentHover;
        yield return Apply(unit, "shell", 2, bc);
        yield return ctx.Wait(0.5f);
        screen = HarnessUiScreens.Top("inspect");
        int now = UnitStatuses(unit).Count;
        ctx.Check(Rows(screen, "status").Count == now, "live: a new status shows at once",
            $"{Rows(screen, "status").Count} rows, {now} statuses");
        // And the cursor stays on the same status, found again in its new
        // place rather than left on whatever now sits on that row.
        var hover = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
        // The hovered row is compared by its status id, not by frame, because rows may be rebuilt
        // or reordered when the new status arrives.
        ctx.Check(hover != null && Item(hover)?.Get("id").CastToString() ==
            (before is UiFrame was ? Item(was)?.Get("id").CastToString() : null),
            "live: the cursor stays on the same status", hover != null ? HarnessUiScreens.Label(hover) : "nothing");
        yield return ctx.Screenshot("inspect_live");
    }

    // The cursor is handed back to the unit the screen was opened from, the
    // way the classic inspect window's own closer does it.
    private static void CheckCursorOn(HarnessContext ctx, BattleUnit unit, string who)
    {
        var nav = BattleCursorNavigator.Instance;
        var view = BattleStage.ViewFor(unit);
        ctx.Check(nav != null && view != null && nav.CurrentHover == view,
            who + ": the cursor is back on " + unit.UnitName,
            (nav?.CurrentHover as Component)?.name ?? "nothing");
        ctx.Check(UiScreen.Top == null, who + ": no pack screen is left up", UiScreen.Top?.Id);
    }

    // Every row of one kind is brought up to the cursor and must sit inside
    // its list's window. Every status is a whole row, not a line of wrapping
    // text, and is reachable — so a row out of its view is one the cursor has
    // walked off the edge of.
    private static IEnumerator InView(HarnessContext ctx, string kind)
    {
        var screen = HarnessUiScreens.Top("inspect");
        var rows = Rows(screen, kind);
        var hidden = new List<string>();
        var corners = new Vector3[4];
        foreach (var row in rows)
        {
            FieldCursorNavigator.Instance.ForceHover(row, true);
            // A frame is given for the ScrollRect to move toward the newly hovered row.
            yield return null;
            // The ScrollRect brings the row to the viewport on Update, so the
            // corners are read only once the layout has settled.
            Canvas.ForceUpdateCanvases();
            var scroll = row.GetComponentInParent<ScrollRect>();
            // A row outside any ScrollRect cannot scroll out of view, so it is not checked.
            if (scroll == null) continue;
            var view = scroll.viewport.rect;
            row.Rect.GetWorldCorners(corners);
            // Corners are taken into the viewport's space, so top and bottom compare directly with
            // the viewport rect.
            float top = corners.Max(p => scroll.viewport.InverseTransformPoint(p).y);
            float bottom = corners.Min(p => scroll.viewport.InverseTransformPoint(p).y);
            // Two pixels of slack let a row that sits flush with an edge, give or take rounding,
            // count as in view.
            if (bottom < view.yMin - 2f || top > view.yMax + 2f)
                hidden.Add($"{Text(row)} ({bottom:0}..{top:0} in {view.yMin:0}..{view.yMax:0})");
        }
        ctx.Check(hidden.Count == 0, $"many: every {kind} row the cursor reaches is in view ({rows.Count})",
            string.Join(", ", hidden.Take(6)));
    }

    // The statuses the window is expected to list: the on-hit marker and the
    // active statuses, leaving out the hidden ones.
    private static List<StatusInstance> UnitStatuses(BattleUnit u)
    {
        var list = new List<StatusInstance>();
        var marker = u.OnHitEffectsMarker;
        // The on-hit marker counts as a row only when it exists and is not hidden, like any other
        // status.
        if (marker?.Header?.Json != null && !marker.Header.Json.hidden)
            list.Add(marker);
        list.AddRange(u.member.GetAllActiveStatuses()
            .Where(s => s?.Header?.Json != null && !s.Header.Json.hidden));
        return list;
    }

    // The rows the window draws of one kind, by the kind their Lua entry carries.
    private static List<UiFrame> Rows(UiScreen screen, string kind) =>
        HarnessUiScreens.Buttons(screen).Where(b => Kind(b) == kind).ToList();

    private static Table Item(UiFrame f)
    {
        var e = f.Lua.Get("entry");
        // A frame without a Lua entry table has no item, and comparisons on its id then yield
        // null.
        return e.Type == DataType.Table ? e.Table.Get("item").Table : null;
    }

    private static string Kind(UiFrame f)
    {
        var e = f.Lua.Get("entry");
        return e.Type == DataType.Table ? e.Table.Get("kind").CastToString() : null;
    }

    // Every text a frame carries, as drawn: that is what the player reads.
    private static List<string> TextsIn(UiFrame f) =>
        f.GetComponentsInChildren<TMP_Text>(false).Select(t => Tags.Replace(t.text ?? "", ""))
            .Where(t => t.Trim().Length > 0).ToList();

    private static string Text(UiFrame f) => string.Join(" ", TextsIn(f));

    // Every text the screen draws. The description lives below the columns,
    // outside any row, so the rows' own texts are not the only place to look.
    private static List<string> Plain(UiScreen screen) =>
        HarnessUiScreens.TextsOf(screen).Select(t => Tags.Replace(t, "")).ToList();

    // Whether the description belongs to this row: the text carries a space
    // where a line wrapped, and the wrapped line is what is checked.
    private static bool Described(UiScreen screen, UiFrame row)
    {
        // A row with no text has nothing to find. The check is against what
        // is drawn outside the row, so it cannot be satisfied by the Lua's
        // own variable.
        var entry = row.Lua.Get("entry");
        if (entry.Type != DataType.Table) return false;
        // The Lua entry's own text is the reference; markup tags are stripped so it compares with
        // the drawn text.
        string wanted = Tags.Replace(entry.Table.Get("text").CastToString() ?? "", "").Trim();
        // A row whose entry has no text counts as described, since there is nothing on screen to
        // find.
        if (wanted.Length == 0) return true;
        // Only the first 24 characters are matched, so a description that the screen cuts off or
        // styles further on still passes.
        string head = wanted.Length > 24 ? wanted.Substring(0, 24) : wanted;
        // Texts inside the row are excluded, inactive ones too, so the row's own label cannot
        // stand in for the description.
        var inRow = new HashSet<TMP_Text>(row.GetComponentsInChildren<TMP_Text>(true));
        return screen.Root.GetComponentsInChildren<TMP_Text>(false)
            .Where(t => !inRow.Contains(t) && t.isActiveAndEnabled)
            .Any(t => Tags.Replace(t.text ?? "", "").Replace("\n", " ").Contains(head));
    }
}
