using System;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;

public static partial class UiGame
{
    // ---- Run summary -----------------------------------------------------

    /// Put the summary card up. Every button hands one of the three actions back: Retry plays
    /// the same seed again, New Run starts a new one, Main Menu leaves.
    public static UiScreen OpenRunSummary(RunSummaryReport report, Action onRetrySeed, Action onNewRun, Action onMainMenu, Transform owner)
    {
        var host = UiHost.Current;
        if (host == null) return null;

        // Closing any earlier summary first also closes its reveal and screen, so two summary
        // cards are never up at once.
        CloseRunSummary();
        runEnd = new RunEndSession
        {
            Report = report ?? new RunSummaryReport(),
            OnRetrySeed = onRetrySeed,
            OnNewRun = onNewRun,
            OnMainMenu = onMainMenu,
            Owner = owner,
            OpenedAt = Time.unscaledTime,
        };

        // Clear the previous run's bodies (keys 300 to 399). Member i is stored at 301 + i, which
        // matches the "portrait:" and similar routes that Party builds from 300 + row, where row
        // counts from 1. For example, the third member (i = 2) is stored at key 303 and gets
        // "portrait:303".
        RunSummaryScreen.StandDownForSummary();

        // Drop the previous run's bodies.
        foreach (var key in Extra.Keys.Where(k => k >= 300 && k < 400).ToList()) Extra.Remove(key);

        // Every member of the report gets a body numbered after 300.
        for (int i = 0; i < runEnd.Report.members.Count; i++)
            if (runEnd.Report.members[i].member != null) Extra[301 + i] = runEnd.Report.members[i].member;

        try
        {
            runEnd.Screen = host.OpenScreen("runsummary", null, 3000);
        }
        catch (Exception ex) { Debug.LogError($"[UiGame] run summary: {ex}"); }
        // If the screen failed to open or threw, the session is dropped so that Ready, Report and
        // the actions all see no summary.
        if (runEnd.Screen == null)
        {
            runEnd = null;
            return null;
        }
        return runEnd.Screen;
    }

    /// No-op unless a summary is up.
    public static void RearmRunSummary()
    {
        // Clearing ActionTaken lets one more Retry, New Run or Main Menu go through. The wake
        // delay still applies.
        var session = runEnd;
        if (session != null) session.ActionTaken = false;
    }

    /// Put the summary away. The reveal goes with it.
    public static void CloseRunSummary()
    {
        var session = runEnd;
        // runEnd is cleared before anything is closed, so Closed handlers that compare against
        // runEnd already see the session as gone.
        runEnd = null;
        if (session == null) return;
        if (session.Reveal != null) session.Reveal.Close();
        if (session.Screen != null) session.Screen.Close();
    }

    /// <summary>
    /// Buttons stay inert for RunSummaryWake seconds of unscaled time after opening, so they still
    /// count down while the game is paused.
    /// </summary>
    static bool RunSummaryReady =>
        runEnd != null && Time.unscaledTime - runEnd.OpenedAt >= RunSummaryWake;

    static void Leave(Action action)
    {
        // Only one leave action can fire per summary. ActionTaken blocks repeats until
        // RearmRunSummary clears it.
        if (!RunSummaryReady || runEnd.ActionTaken) return;
        runEnd.ActionTaken = true;
        action?.Invoke();
    }

    static Table RunSummaryApi(Script s) => new Table(s)
    {
        ["Report"] = (Func<DynValue>)(() => runEnd == null ? DynValue.Nil : DynValue.NewTable(ReportTable(s, runEnd.Report))),

        ["Party"] = (Func<Table>)(() =>
        {
            // With no summary up, Party returns an empty list of rows instead of failing.
            var lines = runEnd?.Report.members ?? new List<RunSummaryReport.MemberLine>();
            // row is 1-based, both for the Lua index and for the 300 + row body key.
            int row = 0;
            return Rows(s, lines, l => new Table(s)
            {
                ["index"] = ++row,
                ["name"] = l.name ?? "",
                ["epithet"] = l.epithet?.text ?? "",
                ["epithetSuffix"] = l.epithet?.Suffix ?? "",
                ["epithetNote"] = l.epithet?.note ?? "",
                ["epithetNew"] = l.epithet != null && l.epithetIsNew,
                ["job"] = l.jobName ?? "",
                ["jobId"] = l.member?.currentJob?.jobId ?? "",
                ["jobLevel"] = l.jobLevel,
                ["level"] = l.level,
                ["personality"] = l.personalityName ?? "",
                ["state"] = !l.wasInBattle ? "reserve" : l.aliveAtWipe ? "stood" : "fell",
                ["alive"] = l.aliveAtWipe,
                ["inBattle"] = l.wasInBattle,
                ["jp"] = new Table(s) { ["current"] = l.jpCurrent, ["needed"] = l.jpNeeded, ["fraction"] = Mathf.Clamp01(l.jpFraction) },
                ["nextJobLevel"] = l.nextJobLevel,
                // A row with no member body gets no sprite route.
                ["portrait"] = l.member == null ? "" : "portrait:" + (300 + row),
                ["bust"] = l.member == null ? "" : "bust:" + (300 + row),
                ["idle"] = l.member == null ? "" : "idle:" + (300 + row),
                ["tooltip"] = l.member == null ? "" : "member:" + (300 + row),
            });
        }),

        ["Ready"] = (Func<bool>)(() => RunSummaryReady && !runEnd.ActionTaken),
        ["CanEncyclopedia"] = (Func<bool>)(() => CollectionLogGateway.CanOpen),
        ["RetrySeed"] = (Action)(() => Leave(runEnd?.OnRetrySeed)),
        ["NewRun"] = (Action)(() => Leave(runEnd?.OnNewRun)),
        ["MainMenu"] = (Action)(() => Leave(runEnd?.OnMainMenu)),

        // The encyclopedia stays reachable from the summary once it is ready.
        ["Encyclopedia"] = (Action)(() =>
        {
            // This uses the same gate as the leave actions, but it does not set ActionTaken, so
            // the summary stays usable afterwards.
            if (!RunSummaryReady || runEnd.ActionTaken) return;
            UiSounds.Open();
            CollectionLogGateway.OpenOverlay?.Invoke(3100, null);
        }),

        // The reveal rides on top of the card and is shown once per summary.
        ["HasReveal"] = (Func<bool>)(() => runEnd != null && UnlockRevealScreen.HasContent(runEnd.Report)),
        ["RevealShown"] = (Func<bool>)(() => runEnd != null && runEnd.RevealShown),
        ["ShowReveal"] = (Func<bool>)(() =>
        {
            var session = runEnd;
            // RevealShown is set before opening, so a second call never opens the reveal again,
            // even if the first open fell back to the native screen.
            if (session == null || session.RevealShown || !UnlockRevealScreen.HasContent(session.Report)) return false;
            session.RevealShown = true;
            // The page pack's reveal when it has one; otherwise the native screen.
            if (PackReplaces("unlockreveal"))
            {
                session.Reveal = UiHost.Current.OpenScreen("unlockreveal", null, 3100);
                if (session.Reveal != null)
                {
                    session.Reveal.Closed += () =>
                    {
                        ProfileService.MarkUnlocksSeen();
                        // Only the session that opened this reveal drops its reference. A newer
                        // summary's Reveal is left alone.
                        if (runEnd == session) session.Reveal = null;
                    };
                    return true;
                }
            }
            // This is the native fallback, reached when the pack has no reveal or its reveal
            // failed to open. Session.Reveal stays null on this path, so Continue does nothing for
            // it.
            UnlockRevealScreen.Open(3100, session.Report, null);
            return true;
        }),
    };

    static Table ReportTable(Script s, RunSummaryReport r)
    {
        // For "result", trueEnding wins over lostInRift, which wins over victory, and anything
        // else is "over". The layer fields turn 0-based indices into 1-based ones and are 0 unless
        // a boss layer is known and the run was not won. For example, mapLayer 2 with bossLayer 4
        // gives layer 3 of layers 5. "deepest" requires at least one floor.
        var t = new Table(s)
        {
            ["result"] = r.trueEnding ? "true" : r.lostInRift ? "rift" : r.victory ? "victory" : "over",
            ["victory"] = r.victory,
            ["wonRun"] = r.wonRun,
            ["trueEnding"] = r.trueEnding,
            ["lostInRift"] = r.lostInRift,
            ["ascension"] = r.ascension,
            ["ascensionLabel"] = Ascension.Label(r.ascension) ?? "",
            ["act"] = r.act,
            ["floor"] = r.floor,
            ["layer"] = r.bossLayer >= 0 && !r.victory ? r.mapLayer + 1 : 0,
            ["layers"] = r.bossLayer >= 0 && !r.victory ? r.bossLayer + 1 : 0,
            ["deepest"] = r.isDeepestRunYet && r.floor > 0,
            ["bestWas"] = r.previousBestFloor,
            ["battles"] = r.battlesWon,
            ["time"] = r.runTimeText ?? "",
            ["gold"] = r.gold,
            ["exp"] = r.totalExp,
            ["jp"] = r.totalJp,
            ["run"] = r.runsPlayed,
            ["discoveries"] = r.newDiscoveries,
            ["seed"] = r.seed ?? "",
            ["cause"] = r.causeOfDeath ?? "",
            // The final fight's record.
            ["hasRecord"] = r.hasFinalFightRecord,
            ["enemyPercent"] = r.enemyHpRemainingPercent,
            ["nearMiss"] = r.nearMiss,
        };
        var enemies = new Table(s);
        // Lua arrays start at 1.
        int index = 1;
        foreach (var e in r.enemies)
        {
            enemies[index++] = new Table(s)
            {
                ["name"] = e.name ?? "???",
                ["hp"] = Mathf.CeilToInt(e.currHp),
                ["maxHp"] = Mathf.CeilToInt(e.maxHp),
                ["fraction"] = Mathf.Clamp01(e.fraction),
            };
        }
        t["enemies"] = enemies;
        t["boss"] = r.finalBossName ?? "";
        t["runsWon"] = r.runsWon;
        t["unlockedAscension"] = r.unlockedAscension;
        // An unlockedAscension of 0 or less means nothing was unlocked, so the label and layer
        // text stay empty.
        t["unlockedLabel"] = r.unlockedAscension > 0 ? Ascension.Label(r.unlockedAscension) : "";
        var layer = r.unlockedAscension > 0 ? Ascension.LayerAt(r.unlockedAscension) : null;
        t["unlockedLayer"] = layer?.name ?? "";
        t["unlockedLayerText"] = layer?.description ?? "";
        t["tutorial"] = r.tutorialRun;
        return t;
    }

    // ---- Unlock reveal ---------------------------------------------------

    /// The reveal page's data: this run's renown gains, deeds, unlocks, and the next-up lines
    /// when nothing was unlocked.
    static Table RevealTable(Script s, RunSummaryReport r)
    {
        var masteryLine = new Table(s);
        int index = 1;
        foreach (var g in r.masteryGains)
        {
            var t = new Table(s);
            var rankedUp = g.rankAfter > g.rankBefore;
            t["jobId"] = g.jobId ?? "";
            t["job"] = g.jobName ?? "";
            t["earned"] = g.earned;
            t["rankBefore"] = g.rankBefore;
            t["rank"] = g.rankAfter;
            t["rankedUp"] = rankedUp;
            // The bar moves from the progress before the run to the progress after it. On a
            // rank-up the bar ends full instead of showing the new rank's partial progress.
            t["from"] = RankProgress(g.jpBefore);
            t["to"] = rankedUp ? 1f : RankProgress(g.jpAfter);
            t["next"] = NextRankText(g.jpAfter);
            t["tooltip"] = string.IsNullOrEmpty(g.jobId) ? "" : "job:" + g.jobId;
            masteryLine[index++] = t;
        }
        var deeds = new Table(s);
        index = 1;
        foreach (var (name, amount) in r.deedGains)
            deeds[index++] = new Table(s)
            {
                ["name"] = name ?? "",
                ["amount"] = amount,
            };

        var unlocks = new Table(s);
        index = 1;
        // Merged act unlocks come first, then jobs, then features, then everything else. OrderBy
        // is stable, so unlocks of the same kind keep their report order.
        foreach (var u in UnlockRevealScreen.MergeActs(r.unlocks)
                     .OrderBy(u => u.kind == "NEW ACT" || u.kind == "NEW ACTS" ? 0 : u.kind == "NEW JOB" ? 1 : u.kind == "NEW FEATURE" ? 2 : 3))
        {
            // Only ids with the "sigil:" prefix count as sigils. The bare id after the prefix
            // drives the kind, icon, color and tooltip.
            var sigilId = u.id != null && u.id.StartsWith("sigil:", StringComparison.Ordinal) ? u.id.Substring("sigil:".Length) : null;
            unlocks[index++] = new Table(s)
            {
                ["kind"] = u.kind ?? "",
                ["name"] = u.name ?? "",
                ["description"] = Tags.Replace(u.description ?? "", ""),
                ["source"] = u.source ?? "",
                ["feature"] = u.kind == "NEW FEATURE",
                ["sigil"] = sigilId ?? "",
                ["sigilKind"] = sigilId != null ? MetaProgression.SigilKind(sigilId) : "",
                ["icon"] = sigilId != null ? $"sigil:{sigilId}" : "",
                ["color"] = sigilId != null ? Hex(UnlockRevealScreen.SigilColor(sigilId)) : "",
                // Sigils point at the sigil, new jobs at the job, everything else at its text.
                ["tooltip"] = sigilId != null ? $"sigil:{sigilId}"
                             : u.kind == "NEW JOB" && !string.IsNullOrEmpty(u.jobId) ? $"job:{u.jobId}"
                             : $"text:{Tags.Replace(u.description ?? "", "")}",
            };
        }

        // The next-up lines, but only when nothing fresh was unlocked.
        var nextUp = new Table(s);
        index = 1;
        // Next-up lines appear only when this run unlocked nothing. The text is split on blank
        // lines, and empty pieces are dropped.
        if (r.unlocks.Count == 0)
            foreach (var line in (UnlockRevealScreen.NextUpText(r) ?? "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
                nextUp[index++] = line;

        return new Table(s)
        {
            ["anyUnlocks"] = r.unlocks.Count > 0,
            ["renown"] = masteryLine,
            ["deeds"] = deeds,
            ["unlocks"] = unlocks,
            ["nextUp"] = nextUp,
        };
    }

    static float RankProgress(int jp)
    {
        // Returns the fraction of the way from the current rank's threshold to the next one. Rank
        // 0 starts at 0 JP. For example, with thresholds of 100 for rank 1 and 250 for rank 2, 175
        // JP gives (175 - 100) / 150 = 0.5. At max rank, or when the next threshold is not above
        // the current one, it returns full.
        var rank = MetaProgression.RankFor(jp);
        if (rank >= MetaProgression.MaxRank) return 1f;
        var from = rank == 0 ? 0 : MetaProgression.RankThreshold(rank);
        var to = MetaProgression.RankThreshold(rank + 1);
        return to <= from ? 1f : Mathf.Clamp01((jp - from) / (float)(to - from));
    }

    static string NextRankText(int jp)
    {
        var rank = MetaProgression.RankFor(jp);
        // For example, at 175 JP with rank 2 at 250, this reads "75 JP to Renown 2".
        return rank >= MetaProgression.MaxRank
            ? "Max Renown"
            : $"{MetaProgression.RankThreshold(rank + 1) - jp} JP to Renown {rank + 1}";
    }

    static Table RevealApi(Script s) => new Table(s)
    {
        ["Data"] = (Func<DynValue>)(() => runEnd == null ? DynValue.Nil : DynValue.NewTable(RevealTable(s, runEnd.Report))),

        // Closes the reveal, uncovering the summary card underneath.
        ["Continue"] = (Action)(() =>
        {
            // Continue only closes a pack reveal held on the session. Closing it runs the Closed
            // handler set up in ShowReveal.
            var leg = runEnd?.Reveal;
            if (leg == null) return;
            UiSounds.Close();
            leg.Close();
        }),
    };

    // ---- Page routes -----------------------------------------------------

    public static UiScreen PageScreen => page;
    public static int PageMemberIndex => page != null && pageMember != null ? IndexOf(pageMember) : 0;
    public static string PageId => page != null ? pageId : null;

    /// The session the open page was opened in; empty when no page is up.
    public static string PageSession => page != null ? pageSession : "";

    /// Maps menu-leg names to page ids.
    public static string PageIdOf(string name)
    {
        // Matching ignores case, and null becomes an empty id. "equipment" and "actives" are
        // aliases; every other name is used as it is.
        var id = (name ?? "").ToLowerInvariant();
        return id == "equipment" ? "equip"
             : id == "actives" ? "abilities"
             : id;
    }

    // ---- Equip lesson ----------------------------------------------------

    /// Open a page, on the given member or the first of the roster. Returns false when Lua
    /// hasn't defined the page, so the old window still works.
    public static bool OpenPage(string id, PartyMember member, string session = "")
    {
        id = PageIdOf(id);
        var host = UiHost.Current;
        if (host == null || string.IsNullOrEmpty(id) || !host.HasScreen(id)) return false;
        // page is cleared before the previous page is closed. That page's Closed handler then sees
        // page != screen and returns early, so it does not bring back the HUD or field menu while
        // a new page takes over.
        var previous = page;
        pageId = id;
        // A null member falls back to the first roster member. This is null when the roster is
        // empty.
        pageMember = member ?? Members.FirstOrDefault();
        pageSession = session ?? "";
        page = null;
        if (previous != null) previous.Close();
        FieldInputHandler.PackMenuScreen?.SetHidden(true);
        var screen = host.OpenScreen(id, null, PageSortingOrder);
        // If the open fails, the field menu is unhidden again. The previous page has already been
        // closed by then.
        if (screen == null)
        {
            FieldInputHandler.PackMenuScreen?.SetHidden(false);
            return false;
        }
        page = screen;
        CornerHud(false);
        // Lists open at their top.
        ListsToTop(screen);
        screen.Closed += () =>
        {
            // Ignore the close of a page that has already been replaced or put away through
            // ClosePages.
            if (page != screen) return;
            page = null;
            pageSession = "";
            CornerHud(true);
            // The field menu hidden by the page comes back when it closes.
            UiScreen menu = FieldInputHandler.PackMenuScreen;
            if (menu != null) menu.SetHidden(false);
        };
        return true;
    }

    /// The field's HUD corners are hidden while a page is up and come back when it closes.
    static void CornerHud(bool show)
    {
        if (show)
        {
            // Only canvases that this class disabled are re-enabled, so HUD canvases that were
            // already off stay off.
            foreach (var canvas in hiddenHud)
                if (canvas != null) canvas.enabled = true;
            hiddenHud.Clear();
            return;
        }
        foreach (var hud in UnityEngine.Object.FindObjectsByType<BlurExemptHud>(FindObjectsSortMode.None))
        {
            var canvas = hud.GetComponent<Canvas>();
            if (canvas != null && canvas.enabled)
            {
                canvas.enabled = false;
                hiddenHud.Add(canvas);
            }
        }
    }

    /// Close whatever character page is open.
    public static void ClosePages()
    {
        // page is cleared before Close, so the Closed handler returns early instead of restoring
        // the HUD and menu a second time.
        if (page == null) return;
        var screen = page;
        page = null;
        pageSession = "";
        screen.Close();
        CornerHud(true);
        // The page hid the field menu; bring it back.
        FieldInputHandler.PackMenuScreen?.SetHidden(false);
    }

    public static UiScreen OpenJobSwitch()
    {
        if (!OpenPage("jobs", Members.FirstOrDefault(), "inn")) return null;
        UiSounds.Open();
        return page;
    }

    /// Name the equip-lesson step for the current state — an empty string waits, null is a
    /// state that doesn't teach.
    public static string PackLessonStep(string itemId, IList<PartyMember> wearers, PartyMember lead)
    {
        // The item and lead are remembered here so that LessonTarget can find the matching spots
        // later.
        lessonItem = itemId;
        lessonLead = lead;
        if (page != null && pageId == "equip")
        {
            // If the equip page shows someone who cannot wear the item, the lesson points at the
            // wearer's tab. An empty string waits while that tab is not on screen yet.
            if (pageMember == null || !wearers.Contains(pageMember)) return LessonTarget("wearer") != null ? "pack_lesson_wearer" : "";
            return LessonTarget("item") != null ? "pack_lesson_item@left" : "pack_lesson_slot@left";
        }
        // Any other page is up, so the lesson waits.
        if (page != null) return "";
        if (FieldInputHandler.PackMenuScreen != null) return "pack_lesson_command@left";
        return null;
    }

    /// The on-screen place for one equip-lesson step. "command" is the field menu's Equip
    /// command, "wearer" the lead member's tab, "item" the matching candidate row, "slot" the
    /// empty slot the item belongs in.
    public static RectTransform LessonTarget(string what)
    {
        var screen = what == "command" ? FieldInputHandler.PackMenuScreen : page;
        if (screen == null || screen.Root == null || lessonItem == null) return null;
        // The item kind is the part of the id before the first ':'. An id with no ':' has no kind,
        // so no slot matches.
        var itemKind = lessonItem.Contains(':') ? lessonItem.Substring(0, lessonItem.IndexOf(':')) : "";
        var leadIndex = lessonLead != null ? IndexOf(lessonLead) : 0;
        // The member the equip page is showing owns the slot that fits the item's kind.
        var member = pageMember;
        var slot = itemKind switch
        {
            "weapon" => "mainhand",
            "offhand" => "offhand",
            "chest" => "chest",
            "relic" => member != null && (string.IsNullOrEmpty(member.RelicA) || !string.IsNullOrEmpty(member.RelicB)) ? "relicA" : "relicB",
            _ => "",
        };
        foreach (var frame in screen.Root.GetComponentsInChildren<UiFrame>(false))
        {
            // Only button frames whose Lua "item" is a table can be targets. The first match in
            // hierarchy order wins.
            if (!frame.IsButton || frame.Lua.Get("item").Type != DataType.Table) continue;
            var stamp = frame.Lua.Get("item").Table;
            switch (what)
            {
                case "command":
                    if (stamp.Get("id").CastToString() != "equip") continue;
                    return frame.Rect;
                case "wearer":
                    if (!stamp.Get("strip").CastToBool()) continue;
                    if ((int)(stamp.Get("index").CastToNumber() ?? 0) != leadIndex) continue;
                    return frame.Rect;
                case "slot":
                    if (stamp.Get("slot").CastToString() != slot) continue;
                    // An empty slot row is one with no candidate; candidate rows for the same slot
                    // are skipped.
                    if (stamp.Get("candidate").IsNil()) return frame.Rect;
                    continue;
                case "item":
                    if (!stamp.Get("candidate").CastToBool()) continue;
                    if (stamp.Get("id").CastToString() != lessonItem) continue;
                    return frame.Rect;
                default:
                    continue;
            }
        }
        return null;
    }

    // ---- The page route's Lua surface ------------------------------------

    static Table PagesApi(UiHost host, Script s) => new Table(s)
    {
        // "jobs" can open pre-focused on one job: opts { focus = jobId }.
        ["Open"] = (Func<string, DynValue, bool>)((id, opts) =>
        {
            var focus = opts.Type == DataType.Table ? opts.Table.Get("focus").CastToString() : null;
            // The focused jobs view opens only when no page is up. Otherwise it falls through to a
            // normal OpenPage, and the focus is ignored.
            if (!string.IsNullOrEmpty(focus) && page == null && id == "jobs")
            {
                var member = Members.FirstOrDefault();
                var screen = member == null ? null : JobMenuScreen.Opening(member.currentJob?.jobId, focus: focus);
                if (screen == null) return false;
                UiSounds.Open();
                return true;
            }
            // When opts is not a table, the page opens in the default empty session.
            return OpenPage(id, null, opts.Type == DataType.Table ? opts.Table.Get("session").CastToString() : "");
        }),
        ["Close"] = (Action)(() => { ClosePages(); UiSounds.Close(); }),
        ["Current"] = (Func<string>)(() => page != null ? pageId : null),
        ["Member"] = (Func<int>)(() => page != null && pageMember != null ? IndexOf(pageMember) : 0),
        ["SetMember"] = (Action<int>)(i => { if (pageMember != null) SetMemberIndex(pageMember, i); }),
        ["Session"] = (Func<string>)(() => page != null ? pageSession : ""),

        ["Allows"] = (Func<string, bool>)(verb => UiSessions.Allows(IndexOf(pageMember), verb)),

        ["Lesson"] = (Func<DynValue>)(() => DynValue.NewTable(EquipLessonStep(s) ?? ShopLessonStep(s) ?? Teachings.Lesson(s))),

        ["Fighters"] = (Func<int>)(() => Members.Count),
        ["Who"] = (Func<int, DynValue>)(i =>
        {
            var list = Members;
            // An out-of-range index returns nil instead of throwing.
            return i >= 0 && i < list.Count ? DynValue.NewTable(WhoTable(s, list[i], i)) : DynValue.Nil;
        }),

        ["CycleEpithet"] = (Func<int, bool>)(i => Epithets.CyclePinned(Member(i))),
        ["Keywords"] = (Func<string, Table>)(text => KeywordsTable(s, text)),
        ["Columns"] = (Func<DynValue, int>)(rail => UiHost.GridColumns(1f, rail.CastToNumber() == 1 ? UiHost.EquipPreviewNarrow : UiHost.EquipPreviewWide)),
#if false // written against PackMenuScreen, LevelSet, GameRules.RaiseTarget, SignedRankCount, JobChange, LevelSetTable, Searcher, PartyClassDisplay, PartyMember.ResolveJob, MasteryRail and ItemService, which this game does not have; the Gear and Preview entries after this block, on the GearTable and PreviewTable of UiGame.MemberPages.cs, are the ones built
        ["Gear"] = (Func<string, DynValue, DynValue>)((itemId, levels) =>
        {
            PackMenuScreen.PreviewRaised = new LevelSet(itemId, GameRules.RaiseTarget(itemId, levels.CastToNumber() ?? 0));
            return DynValue.Nil;
        }),
        ["Preview"] = (Func<int, DynValue, DynValue, DynValue, Table>)((i, jobs, levels, shield) =>
        {
            var list = Members;
            if (i < 0 || i >= list.Count) return null;
            var member = list[i];
            var ids = jobs.Type == DataType.Table ? jobs.Table : null;
            if (ids == null) return null;
            int count = SignedRankCount(member, ids);
            var affordability = JobChange.Affordability(member, ids);
            // A negative affordability returns no preview at all.
            if (affordability < 0)
            {
                if (PackMenuScreen.JobNotesSign == 0) JobChange.NoteRankCount(member, count);
                return null;
            }
            int notesSign = PackMenuScreen.JobNotesSign;
            PackMenuScreen.JobNotesSign = (int)PackMenuScreen.Note.Off;
            int shortfall = JobChange.Shortfall(member, ids, affordability, true);
            var levelSet = levels.Type == DataType.Table ? LevelSetTable(levels.Table) : null;
            var noun = ids.Length == 1 ? "" : "s";
            var frame = JobChange.ReferenceFrame(Searcher, member, ids);
            PackMenuScreen.ClassTargetPreview = PartyClassDisplay.WorldPreview(member,
                (notesSign & (int)PackMenuScreen.Note.Money) != 0 ? JobChange.MoneyNote(member, ids, count, affordability, "The") : null,
                count == 0 ? null : $"Being {count} job{noun} burns 2 AP per battle (10\u2009MP)",
                affordability < 0 ? null : shortfall > 0 ? $"NEED MORE JP — {affordability}/{count}" : $"Changing jobs: {count}/10 per battle",
                altJobs: JobChange.JobIds(frame), altJob: member.ResolveJob(member.currentJob?.jobId),
                job: ids.Length == 0 ? null : member.ResolveJob(ids.Get(1).CastToString()),
                jobs: ids.Values.Select(v => member.ResolveJob(v.CastToString())).ToArray(),
                jp: MasteryRail.JpLines(member, ids), skills: levelSet, shield: ItemService.CreateInstance(shield.IsNilOrNan() ? null : shield.CastToString()));
            return PackMenuScreen.ClassTargetPreview.Table;
        }),
#endif
        // `who` is a cursor index when Lua passes a number; anything else describes the piece for no one.
        ["Gear"] = (Func<string, DynValue, DynValue>)((itemId, who) =>
        {
            var gear = GearTable(s, itemId, who.Type == DataType.Number ? Member((int)who.Number) : null);
            return gear == null ? DynValue.Nil : DynValue.NewTable(gear);
        }),
        ["Preview"] = (Func<int, DynValue, DynValue, DynValue, Table>)((i, kind, a, b) =>
            PreviewTable(s, Member(i), kind.CastToString(), a.CastToString(), b.CastToString())),

        // Each page's actions live under its own table.
        ["Items"] = ItemsApi(s),
        ["Status"] = StatusApi(s),
        ["Equip"] = EquipApi(s),
        ["Passives"] = PassivesApi(s),
        ["Abilities"] = AbilitiesApi(s),
        ["Jobs"] = JobsApi(s),
    };

    /// Moves the open page onto the member at cursor index i. An index with no member there
    /// leaves the page on the one it shows.
    static void SetMemberIndex(PartyMember current, int i) => pageMember = Member(i) ?? current;

    /// The equip lesson while it runs: the step the guide points at, the item it teaches and
    /// the cursor index of the member it means to wear it. Null when no lesson runs.
    static Table EquipLessonStep(Script s) => !EquipLesson.Locks ? null : new Table(s)
    {
        ["id"] = EquipLesson.TipId,
        ["step"] = LessonGuide.CurrentTarget ?? "",
        ["item"] = lessonItem ?? "",
        ["lead"] = lessonLead != null ? IndexOf(lessonLead) : 0,
    };

    /// The shop's tip while it is up over the open shop; null otherwise.
    static Table ShopLessonStep(Script s) =>
        ShopMenu.Instance != null && ShopMenu.Instance.IsShowing && TutorialTips.CurrentTipId == "shop" ? Teachings.Lesson(s) : null;

    static Table WhoTable(Script s, PartyMember m, int i)
    {
        var t = MemberTable(s, m, i);
        t["epithetNotes"] = Epithets.TooltipText(m) ?? "";
        t["epithets"] = m.Epithets?.earned?.Count ?? 0;
        t["canRename"] = CanRenameHere();
        t["personalityText"] = (m.Personality?.GetHeader() is PassiveHeader ph
            ? KeywordGlossary.Highlight(LuaJsonOverrides.GetDescription<PassiveJson>(ph, new PassiveLua(m.Personality)) ?? "") : null) ?? "";
        t["jobText"] = m.currentJob?.GetHeader()?.description ?? "";
        return t;
    }

    /// The name entry can open outside a battle, when no page is open in the inn session and
    /// no name entry is already open.
    public static bool CanRenameHere() =>
        !(page != null && pageSession == "inn") && !ScreenHost.IsFront(GameScreen.Battle) && !NameEntryWindow.IsOpen;

    /// Keyword names found in the text that have a definition, as {id, title, text} rows in
    /// the order the glossary reports them.
    static Table KeywordsTable(Script s, string text)
    {
        var rows = new Table(s);
        if (string.IsNullOrEmpty(text)) return rows;
        KeywordGlossary.Annotate(text, out var hits);
        // shown counts only rows that were kept, so the Lua array stays contiguous when keywords
        // without a definition are skipped.
        int shown = 0;
        foreach (var k in hits ?? new List<KeywordGlossary.Keyword>())
        {
            var body = k.Definition;
            if (string.IsNullOrWhiteSpace(body)) continue;
            rows[++shown] = new Table(s)
            {
                ["id"] = k.id ?? "",
                ["title"] = k.name ?? k.id ?? "",
                ["text"] = KeywordGlossary.Highlight(body),
            };
        }
        return rows;
    }
}
