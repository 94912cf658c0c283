using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;

// The pack's battle screens, run on the game itself.
//
// The pack is exactly the one a player picks: HudPacks.SetChosen, then the screen's
// own XML and Lua. Nothing here knows what the pack is called.
//
// What it proves, screen by screen through its labels and buttons:
//
//   PAUSE MENU, over the fight. RESUME / PARTY / MAP / COMBAT LOG / RETRY BATTLE /
//     MAIN MENU / QUIT GAME, pauses the fight, the cursor starts on RESUME, the menu
//     key opens it and RESUME closes it again. RETRY BATTLE asks first, the cursor
//     goes to NO and Cancel backs out;
//   COMBAT LOG, on its own or from the menu: a line per battle event that isn't a
//     heading, the log's summary, the cursor on the newest line, the cursor's line
//     explained, and back to where you came from - the menu, or the fight with Cancel;
//   SIGIL PICK, through a level-up: the job's sigils, the fighter's name, the reroll
//     (it spends a charge and draws again), the cursor on the first sigil and that
//     sigil explained, and each learn landing on the fighter it is for;
//   LEVEL UP, through every member who levelled: a row per core stat, the cursor on
//     the first with the point previewed, the cursor's stat explained, CONTINUE
//     guarded until the points are spent, Confirm spending on the stat the cursor is
//     on, Next/Previous Member walking the ones who levelled, and the pause menu over
//     it - which spends nothing;
//   RUN SUMMARY, over a death: it says the run is over and what killed the party,
//     the cursor starts on RETRY SEED, a row per member, the fallen say so, and
//     MAIN MENU goes back to the title; over a win it says so and names the final foe;
//   THE UNLOCK REVEAL, over the run's own summary: the jobs' renown with the JP
//     earned, and Cancel closes back to the summary with its unlocks marked seen.
public static class HarnessPackBattleScreens
{
    // Seeded: the same run every time, so what this proves is proved every time.
    const string Seed = "UI-BATTLE";
    const string Formation = "six_goblins";

    // The screens a pack replaces are asked for by these names.
    static readonly string[] Screens = { "levelup", "sigilpick", "pause", "combatlog", "runsummary", "unlockreveal" };
    /// <summary>
    /// Each fighter with its level, job level and learned count from before the win, filled in
    /// SigilPicks and read back in LevelUps.
    /// </summary>
    static readonly List<(PartyMember m, int level, int jobLevel, int learned)> before
        = new List<(PartyMember, int, int, int)>();

    /// <summary>
    /// Set by any stage that cannot carry on, so Run stops instead of driving later stages over the
    /// wrong screen.
    /// </summary>
    static bool stuck;

    /// <summary>
    /// True only when the most recent step failed; with no steps at all nothing has failed yet.
    /// </summary>
    static bool LastFailed(HarnessContext ctx)
        => ctx.Steps.Count > 0 && !ctx.Steps[ctx.Steps.Count - 1].passed;

    public static IEnumerator Run(HarnessContext ctx, string id)
    {
        // 0. The menu, and the packs reloaded - before a run is started on this one.
        yield return ctx.WaitUntil(() => StartScreen.Current != null, 60f, "title screen loads");
        if (LastFailed(ctx)) yield break;

        // The packs and their hosts are reloaded before the choice, so SetChosen picks from the
        // current set and UiHost.Current is the chosen pack's host.
        HudPacks.Reload();
        UiHost.ReloadAll();
        HudPacks.SetChosen(id);

        var host = UiHost.Current;
        if (!ctx.Check(host != null, $"the {id} pack has a UI")) yield break;
        // Lua and XML load problems gather in Warnings; this list is checked again at the end of
        // Run for errors raised while playing.
        ctx.Check(host.Warnings.Count == 0, "its XML and Lua load cleanly",
            string.Join(" | ", host.Warnings));

        foreach (string screen in Screens)
            ctx.Check(host.HasScreen(screen), $"the pack has its own {screen} screen");

        // 1. A seeded run.
        CursorModeService.RequestKeyboardMode(true);
        UiScreen.CloseAll();
        RunLauncher.BeginRun(true, Seed);
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 60f, "new run reaches the map");
        if (!HarnessFlows.MapReady()) yield break;
        CursorModeService.RequestKeyboardMode(true);
        yield return HarnessFlows.CloseOpeningFieldMenu(ctx);

        // 2. A party built through floor 4, with two reroll charges for the sigil pick.
        var expedition = ExpeditionState.Instance;
        // CreatePartyThroughFloor(4, 4) replaces the seeded party, so the fighters reaching the
        // level-ups are the same on every run.
        expedition.party = PartyProgressionSimulator.CreatePartyThroughFloor(4, 4);
        // Two charges let the reroll be checked counting down, from two to one.
        expedition.SetCounter("sigil_reroll_charges", 2);

        stuck = false;
        yield return Fight(ctx, host, id);
        if (stuck) yield break;

        yield return SigilPicks(ctx, id);
        if (stuck) yield break;

        yield return LevelUps(ctx, id);
        if (stuck) yield break;

        yield return Death(ctx, id);
        if (stuck) yield break;

        yield return Victory(ctx, id);

        ctx.Check(host.Warnings.Count == 0, "no Lua errors along the way", string.Join(" | ", host.Warnings));
        ctx.Check(host.Pack == null || host.Pack.Warnings.Count == 0,
            "and every frame, colour and text style the XML and Lua name exists",
            host.Pack != null ? string.Join(" | ", host.Pack.Warnings.Distinct()) : "");
    }

    // ---- 3. the fight: the pause menu and the combat log -----------------------

    static IEnumerator Fight(HarnessContext ctx, UiHost host, string id)
    {
        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (LastFailed(ctx)) { stuck = true; yield break; }

        // A round under way, so the log has lines and the pause menu sits over a
        // real fight rather than a field.
        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (LastFailed(ctx)) { stuck = true; yield break; }

        yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
        yield return ctx.WaitUntil(() => BattleController.Instance.IsTargetSelecting,
            5f, "Attack asks for a target");
        // The short wait lets target selection settle before Confirm, so the press picks a target
        // rather than landing on the menu.
        yield return ctx.Wait(0.2f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        yield return HarnessFlows.WaitForPlayerTurn(ctx);
        if (LastFailed(ctx)) { stuck = true; yield break; }

        // 3a. The pause menu, through the same key the player presses.
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        yield return ctx.WaitUntil(() => HarnessUiScreens.Top("pause") != null,
            5f, "the menu key opens the pack's pause menu");
        if (HarnessUiScreens.Top("pause") == null) { stuck = true; yield break; }

        yield return ctx.Wait(0.5f);
        // Mathf.Approximately is used since timeScale is a float; the pause should set it to
        // exactly zero.
        ctx.Check(Mathf.Approximately(Time.timeScale, 0f) && BattleController.Instance.IsPaused,
            "the fight is frozen", $"timeScale {Time.timeScale}");
        ctx.Check(BattlePauseMenu.BlocksBattleInput, "battle input stands down");

        var screen = HarnessUiScreens.Top("pause");
        var labels = HarnessUiScreens.TextsOf(screen).Select(t => t.Trim().ToUpperInvariant()).ToList();
        foreach (string want in new[] { "RESUME", "PARTY", "MAP", "COMBAT LOG", "RETRY BATTLE", "MAIN MENU", "QUIT GAME" })
        {
            ctx.Check(labels.Any(c => c.Contains(want)), $"pause: {want} is there",
                string.Join(", ", labels));
        }

        var hover = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
        ctx.Check(hover != null && HarnessUiScreens.Label(hover).ToUpperInvariant().Contains("RESUME"),
            "the cursor starts on RESUME", HarnessUiScreens.Label(hover));

        yield return ctx.Screenshot($"ui_{id}_pause");
        yield return HarnessUiScreens.Sweep(ctx, "pause");

        // 3b. RETRY BATTLE asks first, and NO is where the cursor goes.
        var retry = HarnessUiScreens.Buttons(HarnessUiScreens.Top("pause"))
            .FirstOrDefault(b => HarnessUiScreens.Label(b).ToUpperInvariant().Contains("RETRY BATTLE"));
        if (retry != null)
        {
            FieldCursorNavigator.Instance.ForceHover(retry);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.3f);

            // The Confirm and No frames are looked up by name through the screen's Lua table, the
            // names this pack must expose.
            var confirm = Frame(HarnessUiScreens.Top("pause"), "Confirm");
            ctx.Check(confirm != null && confirm.isActiveAndEnabled,
                "RETRY BATTLE asks first");
            hover = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
            ctx.Check(hover != null && hover == Frame(HarnessUiScreens.Top("pause"), "No"),
                "the cursor waits on the way back, not on the retry", HarnessUiScreens.Label(hover));
            ctx.Check(HarnessUiScreens.TextsOf(HarnessUiScreens.Top("pause"))
                .Any(t => t.ToUpperInvariant().Contains("RESTART THIS BATTLE?")),
                "the question is asked");

            yield return ctx.Screenshot($"ui_{id}_pause_confirm");
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.Wait(0.3f);
            ctx.Check(HarnessUiScreens.Top("pause") != null
                      && (confirm == null || !confirm.isActiveAndEnabled),
                "Cancel backs out of the question, the menu stays");
            ctx.Check(BattleController.Instance != null
                      && BattleController.Instance.battleInProgress,
                "and the fight is the same fight");
        }
        else ctx.Check(false, "pause: RETRY BATTLE can be used here");

        // 3c. COMBAT LOG from the menu: a screen of its own over the frozen fight.
        var log = HarnessUiScreens.Buttons(HarnessUiScreens.Top("pause"))
            .FirstOrDefault(b => HarnessUiScreens.Label(b).ToUpperInvariant().Contains("COMBAT LOG"));
        // A null log button falls through to the WaitUntil below, which records the failure and
        // sets stuck.
        FieldCursorNavigator.Instance.ForceHover(log);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => HarnessUiScreens.Top("combatlog") != null,
            5f, "COMBAT LOG opens the pack's combat log");
        if (HarnessUiScreens.Top("combatlog") == null) { stuck = true; yield break; }

        yield return ctx.Wait(0.6f);
        CheckLog(ctx, id);
        yield return ctx.Screenshot($"ui_{id}_combatlog");
        yield return LogTooltip(ctx);
        yield return HarnessUiScreens.Sweep(ctx, "combatlog");

        // Cancel goes back to the menu it came from, not all the way to the fight.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => HarnessUiScreens.Top("pause") != null,
            3f, "Cancel on the log goes back to the pause menu");
        yield return ctx.Wait(0.3f);
        hover = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
        ctx.Check(hover != null && HarnessUiScreens.Label(hover).ToUpperInvariant().Contains("COMBAT LOG"),
            "with the cursor back on COMBAT LOG", HarnessUiScreens.Label(hover));

        // 3d. RESUME closes the menu and the fight carries on.
        yield return HarnessUiScreens.HoverLabel(ctx, "pause", PauseLabel(HarnessUiScreens.Top("pause"), "RESUME"));
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.BlocksBattleInput && HarnessUiScreens.Top("pause") == null,
            3f, "RESUME closes the menu");
        ctx.Check(Time.timeScale > 0f && !BattleController.Instance.IsPaused,
            "and the fight runs again", $"timeScale {Time.timeScale}");

        // 3e. The log key, mid-battle, over the fight: a screen of its own, and
        //     Cancel goes back to the battle.
        yield return ctx.Press(KeyBindingManager.GameAction.OpenCombatLog);
        yield return ctx.WaitUntil(() => HarnessUiScreens.Top("combatlog") != null,
            5f, "the combat log key opens the pack's log over the fight");
        yield return ctx.Wait(0.4f);
        ctx.Check(HarnessUiScreens.Top("pause") == null, "on its own, not over the menu");
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
        yield return ctx.WaitUntil(() => !BattlePauseMenu.IsUp && UiScreen.Top == null,
            3f, "Cancel on it goes back to the fight");
    }

    /// <summary>
    /// Exact matching against a trimmed, upper-cased label; when nothing matches, the upper-case
    /// text is handed on and HoverLabel reports the miss.
    /// </summary>
    static string PauseLabel(UiScreen screen, string upper) =>
        HarnessUiScreens.Buttons(screen).Select(HarnessUiScreens.Label)
            .FirstOrDefault(l => l.Trim().ToUpperInvariant() == upper) ?? upper;

    static UiFrame Frame(UiScreen screen, string key)
        => screen == null ? null : UiApi.FrameOf(screen.Root.Lua.Get(key));

    static void CheckLog(HarnessContext ctx, string id)
    {
        var screen = HarnessUiScreens.Top("combatlog");
        var entries = BattleLog.Entries;
        // Turn and Battle entries are headings, not events, so they get no line of their own.
        int events = entries.Count(e => e.Kind != BattleLog.Kind.Turn && e.Kind != BattleLog.Kind.Battle);

        var lines = HarnessUiScreens.Buttons(screen)
            .Where(b => b.Lua.Get("item").Type == DataType.Table).ToList();
        ctx.Check(lines.Count == events && events > 0,
            "a line for every event that isn't a heading",
            $"{lines.Count} lines, {events} events");

        var every = HarnessUiScreens.TextsOf(screen).ToList();
        var count = Frame(screen, "Events");
        // Either summary form passes: text with "events over", or an Events frame whose text is
        // the count of every entry, headings included.
        ctx.Check(every.Any(t => t.ToLowerInvariant().Contains("events over"))
                  || (count?.Text != null && count.Text.text == entries.Count.ToString()),
            "the summary says how many events over how long",
            every.FirstOrDefault(t => t.ToLowerInvariant().Contains("event")));

        // Rich-text tags are stripped from both sides before comparing, since TextMesh Pro text
        // carries markup such as colour tags.
        var heading = entries.FirstOrDefault(e => e.Kind == BattleLog.Kind.Turn).Text is string h
            ? Regex.Replace(h, "<[^>]+>", "")
            : null;
        ctx.Check(heading != null && every.Any(t =>
            Regex.Replace(t, "<[^>]+>", "").ToUpperInvariant().Contains(heading.ToUpperInvariant())),
            "the turns head their lines", heading);

        var hover = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
        ctx.Check(hover != null && lines.Count > 0 && hover == lines[lines.Count - 1],
            "it opens at the newest line", HarnessUiScreens.Label(hover));
    }

    // The cursor on a line that names something explains it.
    static IEnumerator LogTooltip(HarnessContext ctx)
    {
        var screen = HarnessUiScreens.Top("combatlog");
        var row = HarnessUiScreens.Buttons(screen).FirstOrDefault(b =>
            b.Lua.Get("item").Type == DataType.Table && b.Lua.Get("explain").Type == DataType.String);
        if (!ctx.Check(row != null, "some line names something to explain")) yield break;

        FieldCursorNavigator.Instance.ForceHover(row);
        yield return ctx.Wait(0.3f);
        ctx.Check(Explained(screen, row), "the cursor's line says what it names",
            row.Lua.Get("explain").CastToString());
    }

    // Wherever the pack carries what a line names: its Help panel, its Detail card,
    // or the engine's tooltip.
    static bool Explained(UiScreen screen, UiFrame row)
    {
        var help = Frame(screen, "Help");
        if (help != null && help.Text != null && !string.IsNullOrWhiteSpace(help.Text.text)) return true;

        var detail = Frame(screen, "Detail");
        var title = detail != null ? UiApi.FrameOf(detail.Lua.Get("Title")) : null;
        if (detail != null && detail.isActiveAndEnabled && title?.Text != null
            && !string.IsNullOrWhiteSpace(title.Text.text)) return true;

        var tip = row.Host.Tooltip;
        // The engine tooltip counts only when it shows at least two lines, a heading and something
        // more.
        return tip.IsShown && tip.ShownLines.Count() >= 2;
    }

    // ---- 4. the sigil pick ------------------------------------------------------

    static IEnumerator SigilPicks(HarnessContext ctx, string id)
    {
        // 4a. Hand the won fight the level - and the job a level of its own.
        before.Clear();
        foreach (var battler in BattleController.Instance.playerUnits)
        {
            var m = battler.partyMember;
            // Setting Exp to one short of the next level means the single win below is enough to
            // level every fighter; Mathf.Max leaves a member already past that point untouched.
            m.Exp = Mathf.Max(m.Exp, LuaLevelingRules.GetExpForLevel(m, m.Level + 1) - 1);
            if (m.currentJob != null)
                m.currentJob.jobPoints = Mathf.Max(m.currentJob.jobPoints, LuaLevelingRules.GetJpForLevel(m, m.currentJob.jobLevel + 1) - 1);
            // The state before the win is recorded per fighter; LevelUps later checks that each of
            // these members gained a level and spent every point.
            before.Add((m, m.Level, m.currentJob?.jobLevel ?? 0, Learned(m)));
        }

        yield return Win(ctx);
        if (LastFailed(ctx)) { stuck = true; yield break; }

        // 4b. The rewards screen, and CONTINUE goes on to the pack's sigil pick.
        yield return ctx.WaitUntil(() => HarnessUiScreens.Top("rewards") != null,
            15f, "a win opens the pack's rewards");
        if (HarnessUiScreens.Top("rewards") == null) { stuck = true; yield break; }

        // The animation runs on its own clock; let it land before TAKE ALL is used.
        yield return ctx.Wait(2f);
        yield return ctx.Press(KeyBindingManager.GameAction.TakeAll);
        yield return ctx.Wait(0.3f);
        yield return HarnessUiScreens.HoverLabel(ctx, "rewards",
            HarnessUiScreens.Buttons(HarnessUiScreens.Top("rewards")).Select(HarnessUiScreens.Label)
                .FirstOrDefault(l => l.ToUpperInvariant().Contains("CONTINUE")) ?? "CONTINUE");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        yield return ctx.WaitUntil(() => HarnessUiScreens.Top("sigilpick") != null,
            10f, "CONTINUE goes on to the pack's sigil pick");
        if (HarnessUiScreens.Top("sigilpick") == null) { stuck = true; yield break; }
        yield return ctx.Wait(0.8f);

        var screen = HarnessUiScreens.Top("sigilpick");
        var choices = Choices(screen);
        var picker = Picker();
        // Three is the fallback when the picker cannot be read; the check then fails on its name
        // anyway.
        int expected = picker != null ? JobJson.GetSigilChoiceCount(picker) : 3;
        // At most the job's count: a smaller pool may offer fewer.
        ctx.Check(choices.Count > 0 && choices.Count <= expected,
            "the job's sigils are offered", $"{choices.Count} of {expected}");

        var texts = HarnessUiScreens.TextsOf(screen).ToList();
        ctx.Check(picker != null && texts.Any(t => t.ToUpperInvariant().Contains(picker.Name.ToUpperInvariant())),
            "it says whose pick it is", picker?.Name);
        ctx.Check(RerollSays(screen, 2), "Fixed Dice: the reroll says two are left", RerollText(screen));

        var first = choices.FirstOrDefault();
        ctx.Check(first != null && (FieldCursorNavigator.Instance.CurrentHover as UiFrame) == first,
            "the cursor starts on the first sigil");
        yield return ctx.Wait(0.2f);
        ctx.Check(first != null && Explained(screen, first), "the cursor's sigil is described",
            first != null ? HarnessUiScreens.Label(first) : null);

        yield return ctx.Screenshot($"ui_{id}_sigilpick");
        yield return HarnessUiScreens.Sweep(ctx, "sigilpick");

        // 4c. The reroll spends a charge and draws a fresh offer.
        var reroll = Frame(screen, "Reroll");
        if (ctx.Check(reroll != null && reroll.isActiveAndEnabled, "the reroll is there"))
        {
            FieldCursorNavigator.Instance.ForceHover(reroll);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.4f);
            ctx.Check(ExpeditionState.Instance.GetCounter("sigil_reroll_charges") == 1,
                "a reroll spends a charge", ExpeditionState.Instance.GetCounter("sigil_reroll_charges").ToString());
            ctx.Check(HarnessUiScreens.Top("sigilpick") != null && Choices(HarnessUiScreens.Top("sigilpick")).Count > 0,
                "and the offer is drawn again");
            ctx.Check(RerollSays(HarnessUiScreens.Top("sigilpick"), 1),
                "the reroll says one is left", RerollText(HarnessUiScreens.Top("sigilpick")));
        }

        // 4d. Take the picks (Confirm on the first sigil), one after another.
        for (int pick = 0; pick < 12 && HarnessUiScreens.Top("sigilpick") != null; pick++)
        {
            yield return ctx.Wait(0.8f);
            var who = Picker();
            int had = who != null ? Learned(who) : 0;
            var card = Choices(HarnessUiScreens.Top("sigilpick")).FirstOrDefault();
            // A null card gives a null id, and Knows then returns false, so the check fails
            // instead of throwing.
            string sigil = card?.Lua.Get("item").Table?.Get("id").CastToString();

            FieldCursorNavigator.Instance.ForceHover(card);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.4f);

            ctx.Check(who != null && Learned(who) == had + 1 && Knows(who, sigil),
                $"Confirm teaches {who?.Name} {sigil}", $"{had} -> {(who != null ? Learned(who) : 0)}");

            // The next pick, or on to the level-ups.
            yield return ctx.WaitUntil(() =>
                HarnessUiScreens.Top("sigilpick") != null ||
                HarnessUiScreens.Top("levelup") != null ||
                BattleController.Instance == null,
                5f, "the next pick, or the level-ups");
        }
    }

    static string RerollText(UiScreen screen)
    {
        var frame = Frame(screen, "Reroll");
        return frame == null ? ""
            : string.Join(" ", frame.GetComponentsInChildren<TMP_Text>().Select(t => t.text));
    }

    // The reroll's count may be there as a digit or as a word; either counts.
    static readonly string[] Counts = { "no", "one", "two", "three" };

    static bool RerollSays(UiScreen screen, int left)
        => RerollText(screen).ToLowerInvariant() is var t
        && (t.Contains(left.ToString()) || t.Contains(Counts[left]));

    static List<UiFrame> Choices(UiScreen screen)
        => HarnessUiScreens.Buttons(screen).Where(b =>
            b.Lua.Get("item").Type == DataType.Table
            && b.Lua.Get("item").Table.Get("costText").Type == DataType.String).ToList();

    // The party member the sigil pick is going to - the same pointer the pack reads.
    static PartyMember Picker()
    {
        var script = UiHost.Current?.Lua;
        // The Lua returns 0 when no member is picking; anything that is not a number becomes null.
        var got = script?.DoString("local m = Game.SigilPick.Member() return m and m.index or 0");
        return got == null || got.Type != DataType.Number ? null : UiGame.Member((int)got.Number);
    }

    static int Learned(PartyMember m)
        => m.GetAllLearnedActions().Count() + m.AllKnownPassives.Values.Count(p => p.learned);

    static bool Knows(PartyMember m, string id)
        => !string.IsNullOrEmpty(id) && (m.GetAllLearnedActions().Any(a => a.actionId == id)
                || m.AllKnownPassives.Values.Any(p => p.learned && p.passiveId == id));

    // ---- 4.5. the level up: the cursor in the stat grid, and its pause menu ----

    static IEnumerator LevelUps(HarnessContext ctx, string id)
    {
        // The sigil picks go on to this screen, for the members who levelled.
        yield return ctx.WaitUntil(() => HarnessUiScreens.Top("levelup") != null,
            10f, "the picks go on to the pack's level-up");
        if (HarnessUiScreens.Top("levelup") == null) { stuck = true; yield break; }
        yield return ctx.Wait(0.8f);

        var screen = HarnessUiScreens.Top("levelup");
        var score = UiHost.Current.Lua;

        // Read fresh on each call, since Next and Previous Member change whom the screen shows.
        PartyMember Member()
            => UiGame.Member((int)score.DoString("local m = Game.LevelUp.Member() return m and m.index or 0").Number);

        int members = (int)score.DoString("return #Game.LevelUp.Members()").Number;
        ctx.Check(members == before.Count, "every fighter who levelled is on it",
            $"{members} of {before.Count}");

        var grid = StatRows(screen);
        // The row count is compared with the core stat database, not with a fixed number.
        ctx.Check(grid.Count == GameDatabase.Instance.CoreStatDb.All.Count(),
            "a row per core stat", grid.Count.ToString());

        var who = Member();
        ctx.Check(who != null && who.UnspentStatPoints > 0, "with points to spend",
            $"{who?.Name} {who?.UnspentStatPoints}");

        var hover = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
        ctx.Check(hover != null && grid.Contains(hover), "the cursor starts on the first stat",
            HarnessUiScreens.Label(hover));

        yield return ctx.Wait(0.2f);
        var value = Value(hover);
        // A preview reads as the old and new value, as in "5 > 6", so the ">" is what shows it.
        ctx.Check(value.Contains(">"), "the cursor's stat previews the point (\"5 > 6\")", value);
        ctx.Check(hover != null && Explained(screen, hover), "and says what the stat does");

        var cont = Frame(screen, "Continue");
        ctx.Check(cont != null && !cont.ButtonEnabled, "CONTINUE waits for the points");

        yield return ctx.Screenshot($"ui_{id}_levelup");
        yield return HarnessUiScreens.Sweep(ctx, "levelup");

        // 4.5a. Confirm spends the point on the stat the cursor is on.
        grid = StatRows(HarnessUiScreens.Top("levelup"));
        var first = grid.FirstOrDefault();
        string stat = first?.Lua.Get("item").Table?.Get("id").CastToString();
        who = Member();
        // The value and the points are read before Confirm, so that afterwards the stat should be
        // one higher and the points one fewer.
        float was = who.GetBaseStat(stat);
        int points = who.UnspentStatPoints;

        FieldCursorNavigator.Instance.ForceHover(first);
        yield return ctx.Wait(0.2f);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.Wait(0.3f);
        ctx.Check(Mathf.Approximately(who.GetBaseStat(stat), was + 1) && who.UnspentStatPoints == points - 1,
            $"Confirm spends a point on {stat}", $"{was} -> {who.GetBaseStat(stat)}, points {points} -> {who.UnspentStatPoints}");
        ctx.Check((FieldCursorNavigator.Instance.CurrentHover as UiFrame) == first,
            "the cursor stays on the stat");

        // 4.5b. The other member who levelled - and only them.
        if (members > 1)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.NextMember);
            yield return ctx.Wait(0.3f);
            ctx.Check(Member() != who, "Next Member shows the next one who levelled", Member()?.Name);
            yield return ctx.Screenshot($"ui_{id}_levelup_next");

            yield return ctx.Press(KeyBindingManager.GameAction.PreviousMember);
            yield return ctx.Wait(0.3f);
            ctx.Check(Member() == who, "Previous Member comes back", Member()?.Name);
        }

        // 4.5c. The pause menu over it - RESUME goes back to this screen, and
        //       spends nothing.
        points = who.UnspentStatPoints;
        yield return HarnessFlows.OpenPauseMenuWithKey(ctx);
        yield return ctx.WaitUntil(() => HarnessUiScreens.Top("pause") != null,
            5f, "the pause menu opens over the level-up");
        yield return ctx.Wait(0.4f);
        yield return ctx.Screenshot($"ui_{id}_levelup_paused");

        // The cursor opens on RESUME, as the fight's menu showed, so Confirm here resumes.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
        yield return ctx.WaitUntil(() => HarnessUiScreens.Top("levelup") != null
                                         && !BattlePauseMenu.BlocksBattleInput,
            3f, "RESUME goes back to the level-up");
        yield return ctx.Wait(0.3f);
        ctx.Check(who.UnspentStatPoints == points, "and spends no point", $"{points} -> {who.UnspentStatPoints}");

        // 4.5d. Take the rest: Confirm spends every point until CONTINUE is enabled,
        //       whose Confirm closes the level-up - onto the next member's if they
        //       had one, else the map, which the run is waiting on.
        for (int i = 0; i < 80 && HarnessUiScreens.Top("levelup") != null; i++)
        {
            var taking = Member();
            if (taking != null && taking.UnspentStatPoints > 0)
            {
                // Skip(i % 6) spreads the points over the first six stat rows as i climbs, rather
                // than piling them all on one stat; with fewer than six rows some values of i land
                // on null.
                var stat6 = StatRows(HarnessUiScreens.Top("levelup")).Skip(i % 6).FirstOrDefault();
                FieldCursorNavigator.Instance.ForceHover(stat6);
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
                yield return ctx.Wait(0.15f);
                continue;
            }

            // CONTINUE - hovered already, or only once the points are in.
            var next = Frame(HarnessUiScreens.Top("levelup"), "Continue");
            ctx.Check(next != null && next.ButtonEnabled, $"{taking?.Name}: CONTINUE once the points are in");
            // This is only logged, not checked: whether CONTINUE takes the cursor by itself is
            // noted during the first dozen passes, and the ForceHover below puts it there either
            // way.
            if (i < 12 && (FieldCursorNavigator.Instance.CurrentHover as UiFrame) is UiFrame landed && landed == next)
                ctx.Log("CONTINUE has the cursor once the points are in");
            FieldCursorNavigator.Instance.ForceHover(next);
            yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            yield return ctx.Wait(0.4f);
        }

        foreach (var (m, level, jobLevel, _) in before)
            ctx.Check(m.Level > level && m.UnspentStatPoints == 0,
                $"{m.Name} levelled and spent every point", $"LV {level} -> {m.Level}, {m.UnspentStatPoints} left");

        // The loop proves the queue is done; the close that resumed the clock may land
        // a frame after the screen it came from.
        yield return ctx.WaitUntil(() => BattleController.Instance == null && HarnessFlows.MapReady(),
            30f, "the level-ups finish and the map comes back");
    }

    static List<UiFrame> StatRows(UiScreen screen)
        => HarnessUiScreens.Buttons(screen).Where(b =>
            b.Lua.Get("item").Type == DataType.Table && b.Lua.Get("item").Table.Get("base").Type == DataType.Number
            && GameDatabase.Instance.GetCoreStat(b.Lua.Get("item").Table.Get("id").CastToString()) != null)
            .ToList();

    static string Value(UiFrame row) => UiApi.FrameOf(row?.Lua.Get("Value"))?.Text?.text ?? "";

    // ---- 5. the run summary ------------------------------------------------------

    static IEnumerator Death(HarnessContext ctx, string id)
    {
        yield return ctx.Wait(0.5f);
        yield return HarnessFlows.EnterFormation(ctx, Formation);
        if (LastFailed(ctx)) { stuck = true; yield break; }

        // A run that is scored records.
        MetaProgression.ForceActive = true;

        // What the run gets scored on, so the summary has something to read back.
        var members = ExpeditionState.Instance.party.PartyMembers;
        // Job points go to the first and the last member, so the reveal has JP to list.
        MetaProgression.RecordJobPoints(members[0], 150);
        MetaProgression.RecordJobPoints(members[members.Count - 1], 120);
        MetaProgression.RecordDeed("crits", 38);

        // The displayed name is what the summary shows as the cause of death; the id is the
        // fallback.
        string formation = GameDatabase.Instance.GetFormation(Formation)?.Json?.displayName ?? Formation;

        // The party falls: every member still standing is killed.
        foreach (var battler in BattleController.Instance.playerUnits.Where(p => p.IsAlive()).ToList())
            BattleController.Instance.KillUnit(battler);

        yield return ctx.WaitUntil(() => GameOverWindow.IsShowing && UiScreen.Top != null
                                         && (UiScreen.Top.Id == "runsummary" || UiScreen.Top.Id == "unlockreveal"),
            30f, "a death opens the pack's run summary");
        if (!GameOverWindow.IsShowing) { stuck = true; yield break; }
        yield return ctx.Wait(0.6f);

        // The unlock reveal may already be up over the summary; the summary is
        // checked first where it is on top.
        var summary = UiScreen.Top.Id == "runsummary" ? UiScreen.Top : null;

        if (summary != null)
        {
            var texts = HarnessUiScreens.TextsOf(summary).ToList();
            string over = Words("over");
            ctx.Check(texts.Any(t => t.Contains(over)), $"it says the run is over ({over})",
                string.Join(" | ", texts.Take(6)));
            ctx.Check(texts.Any(t => t.ToUpperInvariant().Contains(formation.ToUpperInvariant())),
                "and what killed the party", formation);

            yield return ctx.Screenshot($"ui_{id}_runsummary");
        }

        // The unlock reveal, over the summary; Cancel closes back to it.
        yield return ctx.WaitUntil(() => HarnessUiScreens.Top("unlockreveal") != null,
            5f, "what the run earned comes up over it");
        if (HarnessUiScreens.Top("unlockreveal") != null)
        {
            yield return ctx.Wait(1.4f);
            var card = HarnessUiScreens.Top("unlockreveal");
            var cardTexts = HarnessUiScreens.TextsOf(card).ToList();
            ctx.Check(cardTexts.Any(t => t.Contains("JP")),
                "the jobs' Renown, with the JP earned", string.Join(" | ", cardTexts.Take(8)));
            yield return ctx.Screenshot($"ui_{id}_unlockreveal");
            yield return HarnessUiScreens.Sweep(ctx, "unlockreveal");

            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.WaitUntil(() => HarnessUiScreens.Top("runsummary") != null, 3f,
                "Cancel closes it, the summary's back");
            // Closing the reveal should clear the profile's unseen unlocks.
            ctx.Check(ProfileService.UnseenUnlocks.Count == 0, "and its unlocks are marked seen",
                ProfileService.UnseenUnlocks.Count.ToString());
        }

        summary = HarnessUiScreens.Top("runsummary");
        if (summary == null) { stuck = true; yield break; }
        yield return ctx.Wait(0.4f);

        // The cursor starts on RETRY SEED.
        var hover = FieldCursorNavigator.Instance.CurrentHover as UiFrame;
        // Spaces are dropped first, so "RETRY SEED" and "RetrySeed" both match.
        ctx.Check(hover != null && HarnessUiScreens.Label(hover).ToUpperInvariant().Replace(" ", "").Contains("RETRYSEED"),
            "RETRY SEED has the cursor", HarnessUiScreens.Label(hover));

        // A row per member, checked against the party the pack reads.
        int total = (int)UiHost.Current.Lua.DoString("return #Game.RunSummary.Party()").Number;
        var list = HarnessUiScreens.Buttons(summary)
            .Where(b => b.Lua.Get("item").Type == DataType.Table && b.Lua.Get("item").Table.Get("state").Type == DataType.String)
            .ToList();
        ctx.Check(total > 0 && list.Count == total, "a row per member", $"{list.Count} of {total}");

        // Whoever fell is said to have.
        ctx.Check(HarnessUiScreens.TextsOf(summary).Any(t => t.ToUpperInvariant().Contains("FELL")),
            "the fallen say so");

        if (list.Count > 0)
        {
            FieldCursorNavigator.Instance.ForceHover(list[0]);
            yield return ctx.Wait(0.3f);
            yield return ctx.Screenshot($"ui_{id}_runsummary_member");
        }

        yield return HarnessUiScreens.Sweep(ctx, "runsummary");

        // MAIN MENU goes to the title.
        yield return HarnessUiScreens.HoverLabel(ctx, "runsummary",
            HarnessUiScreens.Buttons(summary).Select(HarnessUiScreens.Label)
                .FirstOrDefault(l => l.ToUpperInvariant().Replace(" ", "").Contains("MAINMENU")) ?? "Main Menu");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        yield return ctx.WaitUntil(() => !GameOverWindow.IsShowing && StartScreen.Current != null,
            30f, "MAIN MENU goes to the title");
        ctx.Check(HarnessUiScreens.Top("runsummary") == null, "and the summary's gone");
        // Cleared again so that later runs are not scored.
        MetaProgression.ForceActive = false;
    }

    // The summary's own words, read out of the pack rather than repeated here.
    static string Words(string key)
        => UiHost.Current.Lua.DoString($"return RunSummary.Words[\"{key}\"] or ''").CastToString();

    // ---- the win ----------------------------------------------------------------

    // Kill to one standing foe, put it at 1 HP, and the win arrives.
    static IEnumerator Win(HarnessContext ctx)
    {
        for (int turn = 1; turn <= 6 && !HarnessFlows.BattleOver(); turn++)
        {
            yield return ctx.WaitUntil(() => HarnessFlows.BattleOver() || HarnessFlows.IsPlayerTurn(),
                120f, $"party turn {turn} (or the fight ends)");
            if (LastFailed(ctx) || HarnessFlows.BattleOver()) break;

            var controller = BattleController.Instance;
            var living = controller.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle).ToList();
            // All foes but the first are killed and the first is left at 1 HP with no barrier, so
            // the next attack ends the fight.
            foreach (var foe in living.Skip(1)) controller.KillUnit(foe);
            if (living.Count > 0) { living[0].CurrHP = 1f; living[0].barrier = 0f; }
            yield return ctx.Wait(0.5f);

            if (HarnessFlows.BattleOver() || living.Count == 0) break;
            // A victory screen already up means the win has arrived; attacking again would act on
            // a finished fight.
            if (BattleView.Instance == null || BattleView.Instance.IsVictoryScreenShowing) break;

            if (HarnessFlows.IsPlayerTurn())
            {
                yield return HarnessFlows.ActivateBattleCommand(ctx, "ATTACK");
                yield return ctx.WaitUntil(() => controller.IsTargetSelecting,
                    5f, "Attack asks for a target");
                yield return ctx.Wait(0.2f);
                yield return ctx.Press(KeyBindingManager.GameAction.Confirm);
            }
        }

        yield return ctx.WaitUntil(HarnessFlows.BattleOver, 30f, "the fight is won");
    }

    // A won run: the summary says so and names the final foe.
    static IEnumerator Victory(HarnessContext ctx, string id)
    {
        yield return ctx.Wait(1f);
        UiScreen.CloseAll();

        RunLauncher.BeginRun(true, Seed);
        yield return ctx.WaitUntil(HarnessFlows.MapReady, 60f, "a new run for the win");
        if (!HarnessFlows.MapReady()) { stuck = true; yield break; }
        yield return HarnessFlows.CloseOpeningFieldMenu(ctx);
        // Locking the tracker stops the map from moving the party while the summary is forced.
        Map.MapPlayerTracker.Instance.Locked = true;

        GameOverWindow.ShowVictory();
        yield return ctx.WaitUntil(() => GameOverWindow.IsShowing && UiScreen.Top != null,
            5f, "a won run opens the pack's summary");
        yield return ctx.Wait(0.8f);

        // The reveal may come up for this party too. Dismiss it to the summary it
        // lies over.
        if (HarnessUiScreens.Top("unlockreveal") != null)
        {
            yield return ctx.Press(KeyBindingManager.GameAction.Cancel);
            yield return ctx.WaitUntil(() => HarnessUiScreens.Top("runsummary") != null,
                3f, "the reveal closes");
        }

        var summary = HarnessUiScreens.Top("runsummary");
        if (!ctx.Check(summary != null, "the summary is up")) yield break;

        var texts = HarnessUiScreens.TextsOf(summary).ToList();
        // The report's result key picks the pack's own word for a win.
        string won = Words(UiHost.Current.Lua.DoString("return Game.RunSummary.Report().result").CastToString());
        ctx.Check(texts.Any(t => t.Contains(won)), $"it says the run was won ({won})", string.Join(" | ", texts.Take(6)));

        string foe = UiHost.Current.Lua.DoString("return Game.RunSummary.Report().boss").CastToString();
        ctx.Check(texts.Any(t => t.ToUpperInvariant().Contains(foe.ToUpperInvariant())),
            "with the final foe in place of the cause of death", foe);
        yield return ctx.Screenshot($"ui_{id}_runsummary_victory");
        yield return HarnessUiScreens.HoverLabel(ctx, "runsummary",
            HarnessUiScreens.Buttons(summary).Select(HarnessUiScreens.Label)
                .FirstOrDefault(l => l.ToUpperInvariant().Replace(" ", "").Contains("MAINMENU")) ?? "Main Menu");
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm);

        yield return ctx.WaitUntil(() => !GameOverWindow.IsShowing && StartScreen.Current != null,
            30f, "MAIN MENU goes to the title");
    }
}
