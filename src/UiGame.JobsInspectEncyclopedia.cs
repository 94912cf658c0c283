/*
 * Turns game data into MoonSharp tables that Lua-driven screens read, and runs the small amount of
 * state those screens need. Each Api method returns a table of delegates that close over the
 * Script, so every call builds fresh 1-based Lua arrays from current game state. The battle unit
 * reader keeps one static `inspect` session. OpenInspect creates it, PollInspect refreshes its
 * change key and closes it once the battle is over, and CloseInspect or the screen's Closed event
 * clears it. The encyclopedia reads a census that is built on first use and kept in a static field
 * until ForgetCensus drops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MoonSharp.Interpreter;
using UnityEngine;
using UnityEngine.UI;

// UI screens whose content comes from game data: learned jobs and sigils, the
// inn's job change, the battle inspect card and the encyclopedia.
public static partial class UiGame
{
    // Learned jobs and their sigils, and the inn's job change.
    static MoonSharp.Interpreter.Table JobsApi(Script s)
    {
        // Returns the jobs table with List, Sigils, CanChange and Change; each takes a member
        // index that Member resolves.
        return new MoonSharp.Interpreter.Table(s)
        {
            ["List"] = (Func<int, MoonSharp.Interpreter.Table>)(i =>
            {
                // An unknown member index yields an empty table rather than nil, so Lua can always
                // iterate the result.
                MoonSharp.Interpreter.Table rows = new MoonSharp.Interpreter.Table(s);
                PartyMember m = Member(i);
                if (m == null) return rows;
                // Row keys start at 1 so Lua sees a proper array; the other counters in this file
                // follow the same rule.
                int n = 1;
                foreach (JobInstance job in m.AvailableJobs)
                {
                    JobJson j = job.GetHeader();
                    MoonSharp.Interpreter.Table d = new MoonSharp.Interpreter.Table(s);
                    d["id"] = job.jobId;
                    // When a job has no header, the name falls back to the id, and the description
                    // and allowed list come out empty.
                    d["name"] = j?.displayName ?? job.jobId;
                    d["level"] = job.jobLevel;
                    d["jp"] = Progress(s, ProgressMath.GetJobLevelProgress(m, job));
                    // Compares ids rather than instances, so a current job held as a separate
                    // JobInstance still marks its row.
                    d["current"] = (m.currentJob != null && m.currentJob.jobId == job.jobId);
                    d["mastered"] = JobMastery.IsClosed(job);
                    d["hat"] = "hat:" + job.jobId;
                    d["tooltip"] = "job:" + job.jobId;
                    d["text"] = KeywordGlossary.Highlight(j?.description ?? "");
                    MoonSharp.Interpreter.Table allowed = new MoonSharp.Interpreter.Table(s);
                    int at = 1;
                    // Subtypes come first, then tags, each with its first letter raised, e.g.
                    // "sword" becomes "Sword". Empty words are skipped, and `at` advances only on
                    // an add, so the array has no holes.
                    foreach (string w in (j?.allowedSubTypes ?? new List<string>()).Concat(j?.allowedTags ?? new List<string>()))
                    {
                        if (!string.IsNullOrEmpty(w)) allowed[at++] = char.ToUpper(w[0]) + w.Substring(1);
                    }
                    d["allowed"] = allowed;
                    rows[n++] = d;
                }
                return rows;
            }),
            ["Sigils"] = (Func<int, string, MoonSharp.Interpreter.Table>)((i, jobId) => UiGame.JobSigilsTable(s, Member(i), jobId)),
            ["CanChange"] = (Func<bool>)(() => UiGame.JobSwitchingAllowed()),
            ["Change"] = (Func<int, string, string>)((i, jobId) =>
            {
                // Returns "" when the member or the job id is unknown, before any rule is checked.
                PartyMember m = Member(i);
                JobInstance job = m == null ? null
                    : m.AvailableJobs.FirstOrDefault(j => j.jobId == jobId);
                if (job == null) return "";
                // "same" is returned only where switching is not allowed; where it is allowed,
                // picking the current job again still goes through ChangeJob.
                if (m.currentJob != null && m.currentJob.jobId == job.jobId
                    && !UiGame.JobSwitchingAllowed())
                    return "same";
                // Closed and NotHere each map to their own string. Any other result falls through,
                // fires PARTY_CHANGED and reports "changed".
                switch (PartyRules.ChangeJob(m, job, UiGame.JobSwitchingAllowed()))
                {
                    case PartyRules.JobChange.Closed: return "closed";
                    case PartyRules.JobChange.NotHere: return "not_here";
                }
                UiHost.FireAll("PARTY_CHANGED");
                return "changed";
            }),
        };
    }


    // Jobs may be switched only where an inn allows it, not from battle.
    static bool JobSwitchingAllowed()
    {
        // Three checks, taken in order: an inn page session, an active field menu in a job switch
        // session, or an expedition whose current room is "inn_room". No expedition compares null
        // with the room name and gives false.
        if (page != null && pageSession == "inn") return true;
        if (FieldMenu.Instance != null && FieldMenu.Instance.gameObject.activeInHierarchy
            && FieldMenu.Instance.IsJobSwitchSession) return true;
        return ExpeditionState.Instance?.currentRoom == "inn_room";
    }


    // Every sigil a job carries: the open ones first, then the locked ones in
    // lock order, each with its cost and text.
    static MoonSharp.Interpreter.Table JobSigilsTable(Script s, PartyMember m, string jobId)
    {
        // Yields an empty table when the member, the job or its header is missing.
        MoonSharp.Interpreter.Table rows = new MoonSharp.Interpreter.Table(s);
        JobInstance job = m == null ? null
            : m.AvailableJobs.FirstOrDefault(x => x.jobId == jobId);
        JobJson j = job?.GetHeader();
        if (j == null) return rows;

        // Active ids come before passive ids, and that order is what BuildSigilsFromIds receives.
        List<string> ids = new List<string>();
        if (j.actives != null) ids.AddRange(j.actives);
        if (j.passives != null) ids.AddRange(j.passives);
        List<Sigil> sigils = BattleController.BuildSigilsFromIds(ids);
        List<string> lockOrder = MetaProgression.LockedSigilsOf(job.jobId).ToList();
        // The open sigils keep their built order, and the locked ones follow, sorted by their
        // place in lockOrder. For example, sigils [A, B, C] with lockOrder [C, A] become [B, C,
        // A].
        sigils = sigils.Where(si => !lockOrder.Contains(si.SigilId)).Concat(sigils
                .Where(si => lockOrder.Contains(si.SigilId))
                .OrderBy(si => lockOrder.IndexOf(si.SigilId))).ToList();
        int n = 1;
        foreach (Sigil sigil in sigils)
        {
            bool locked = lockOrder.Contains(sigil.SigilId);
            // Starts from SigilTable's row when it has one, else from an empty table, and then
            // adds the fields that depend on the member.
            MoonSharp.Interpreter.Table d = SigilTable(s, sigil.SigilId) ?? new MoonSharp.Interpreter.Table(s);
            d["learned"] = IsLearned(m, sigil.SigilId);
            d["locked"] = locked;
            // These defaults stay for passives and for actives with no action header: cost 0, MP,
            // charge 0.
            d["cost"] = 0;
            d["costType"] = "MP";
            d["charge"] = 0;
            ActionHeader action = sigil.Type == SigilType.Active
                ? GameDatabase.Instance.GetAction(sigil.SigilId) : null;
            if (action != null)
            {
                // The action instance is built from the header and this member, and cost, cost
                // type and charge are all read from it.
                ActionInstance act = ActionInstance.FromAbility(action, m);
                int cost = (int)LuaCombatRules.GetCost(act);
                d["cost"] = cost;
                // Any cost type other than HP is shown as MP.
                d["costType"] = act.CostType() == ResourceType.HP ? "HP" : "MP";
                d["charge"] = LuaCombatRules.GetChargeDisplay(m, act);
                d["text"] = KeywordGlossary.Highlight(LuaJsonOverrides.GetDescription<ActionJson>(action, new ActionLua(act)) ?? "");
            }
            else
            {
                // This branch also runs for an active sigil whose action header is missing, and it
                // then looks its id up as a passive.
                PassiveHeader header = GameDatabase.Instance.GetPassive(sigil.SigilId);
                // The description is worked out with a fresh PassiveInstance that carries only the
                // id, not with the member's own instance.
                if (header != null) d["text"] = KeywordGlossary.Highlight(LuaJsonOverrides.GetDescription<PassiveJson>(header, new PassiveLua(new PassiveInstance { passiveId = sigil.SigilId })) ?? "");
            }
            // A locked sigil names the job and rank that unlock it.
            if (locked)
            {
                // lockRank comes back through the out parameter; a null locking job leaves the
                // name empty.
                string lockJob = MetaProgression.JobLocking(sigil.SigilId, out int lockRank);
                d["lockJob"] = lockJob != null ? MetaProgression.JobName(lockJob) : "";
                d["lockRank"] = lockRank;
                d["lockUnlocked"] = MetaProgression.IsSigilUnlocked(sigil.SigilId);
            }
            rows[n++] = d;
        }
        return rows;
    }


    // The unit reader that is open at present, if any.
    public static bool InspectOpen => inspect?.Screen != null;
    /// <summary>
    /// Both are null when no reader session exists.
    /// </summary>
    public static BattleUnit InspectedUnit => inspect?.Unit;
    public static UiScreen InspectScreen => inspect?.Screen;


    // Opens the unit reader for a unit, or points the open one at it. Fails when
    // no host is up or the pack does not replace the reader.
    public static bool OpenInspect(BattleUnit unit, Transform owner)
    {
        UiHost host = UiHost.Current;
        // Fails before it touches any state when there is no host, no unit or member, or the pack
        // does not replace "inspect".
        if (host == null || unit?.member == null || !PackReplaces("inspect")) return false;
        if (inspect?.Screen != null)
        {
            // An open reader keeps its screen and only switches unit.
            if (inspect.Unit != unit)
            {
                inspect.Unit = unit;
                // The key is recomputed for the new unit, so the next poll compares against that
                // unit's values and not the old one's.
                inspect.Key = InspectKey(unit);
                host.Fire("INSPECT_CHANGED", DynValue.NewString("unit"));
            }
            return true;
        }
        // SawFight records whether a battle was already running at open; PollInspect uses it to
        // tell a battle that has ended from one that has not yet started.
        InspectSession session = new InspectSession
        {
            Unit = unit,
            Key = InspectKey(unit),
            SawFight = BattleController.Instance != null
                       && BattleController.Instance.battleInProgress,
        };
        // The session is stored before the screen opens, so a Unit call made while the screen
        // opens already finds it.
        inspect = session;
        try
        {
            session.Screen = host.OpenScreen("inspect", owner, InspectSortingOrder);
        }
        catch (Exception e)
        {
            // An exception is only logged; the null screen check below then treats it as a failed
            // open.
            Debug.LogError($"[UiGame] inspect: {e}");
        }
        if (session.Screen == null)
        {
            // Clears the session so InspectOpen stays false after a failed open.
            inspect = null;
            return false;
        }
        // Clears the field only if it still holds this session, so an older screen closing late
        // cannot wipe a newer session.
        session.Screen.Closed += () => { if (inspect == session) inspect = null; };
        session.Screen.gameObject.AddComponent<UiInspectWatch>();
        return true;
    }


    /// <summary>
    /// Clears the field before closing, so the Closed handler's check finds no match. Calling it
    /// when nothing is open does nothing.
    /// </summary>
    public static void CloseInspect()
    {
        UiScreen screen = inspect?.Screen;
        inspect = null;
        if (screen != null) screen.Close();
    }


    // Polled while the reader is open: closes it once the battle is gone or over,
    // and tells the page when what it shows has changed.
    internal static void PollInspect()
    {
        // Works on a local copy, because CloseInspect below sets the field to null.
        InspectSession session = inspect;
        if (session?.Screen == null) return;
        BattleController battle = BattleController.Instance;
        // SawFight latches to true once a fight is seen and is never reset here.
        if (battle != null && battle.battleInProgress) session.SawFight = true;
        // Closes when there is no battle controller, when a fight was seen and has stopped, or
        // when the unit has lost its member. A reader opened before a fight stays open until that
        // fight starts and then ends.
        if (battle == null
            || (session.SawFight && !battle.battleInProgress)
            || session.Unit?.member == null)
        {
            BattleInspectMenu.Instance?.Hide();
            CloseInspect();
            return;
        }
        // Fires only when the key differs, tagged "live" to set it apart from the "unit" switch
        // sent by OpenInspect.
        string key = InspectKey(session.Unit);
        if (key == session.Key) return;
        session.Key = key;
        session.Screen.Host?.Fire("INSPECT_CHANGED", DynValue.NewString("live"));
    }


    // A key of what changes on the reader: HP, MP and each status with its
    // turns left.
    static string InspectKey(BattleUnit u)
    {
        if (u?.member == null) return "";
        StringBuilder b = new StringBuilder();
        // Example: HP 45.7 of 100, MP 10 of 20, a status with 3 turns and one with none give
        // "45/100 10/20|a:3|b:-". Flooring means changes smaller than a whole point do not alter
        // the key.
        b.Append(Mathf.FloorToInt(u.CurrHP)).Append('/').Append(Mathf.FloorToInt(u.MaxHP))
         .Append(' ').Append(Mathf.FloorToInt(u.CurrMP)).Append('/').Append(Mathf.FloorToInt(u.MaxMP));
        foreach (StatusInstance it in InspectStatuses(u))
            b.Append('|').Append(it.Header.Id).Append(':').Append(it.RemainingTurns?.ToString() ?? "-");
        return b.ToString();
    }


    // The visible statuses: the on-hit marker first, then rules, buffs and the
    // rest, each group in its own order.
    static List<StatusInstance> InspectStatuses(BattleUnit u)
    {
        List<StatusInstance> all = new List<StatusInstance>();
        // A unit without a member has no statuses, and the key and the reader then list none.
        if (u?.member == null) return all;
        StatusInstance marker = u.OnHitEffectsMarker;
        // The marker is listed only when it has JSON and is not hidden, the same test the member's
        // statuses pass below.
        if (marker?.Header?.Json != null && !marker.Header.Json.hidden) all.Add(marker);
        foreach (StatusInstance st in u.member.GetAllActiveStatuses())
            if (st?.Header?.Json != null && !st.Header.Json.hidden) all.Add(st);
        // Each status is paired with its position: the marker ranks -1, then rule 0, buff 1 and
        // everything else 2. Position breaks ties, so each group keeps the order the statuses were
        // gathered in.
        return all.Select((st, i) => (st, i))
            .OrderBy(x => x.st == u.OnHitEffectsMarker ? -1
                       : HudStatusRow.KindOf(x.st) == "rule" ? 0
                       : HudStatusRow.KindOf(x.st) == "buff" ? 1 : 2)
            .ThenBy(x => x.i).Select(x => x.st).ToList();
    }


    // The unit reader's data, and its close.
    static MoonSharp.Interpreter.Table InspectApi(Script s)
    {
        // Returns the reader table with Unit, IsOpen and Close.
        return new MoonSharp.Interpreter.Table(s)
        {
            ["Unit"] = (Func<DynValue>)(() =>
            {
                // Returns nil when no session exists or the unit has lost its member; otherwise a
                // table built fresh on each call.
                BattleUnit u = inspect?.Unit;
                return u?.member != null
                    ? DynValue.NewTable(UiGame.InspectUnitTable(s, u))
                    : DynValue.Nil;
            }),
            ["IsOpen"] = (Func<bool>)(() => UiGame.InspectOpen),
            ["Close"] = (Action)(() =>
            {
                // Does nothing when no reader is open.
                if (!UiGame.InspectOpen) return;
                // Through the reader when there is one, so it closes the way it
                // opened.
                BattleInspectMenu reader = BattleInspectMenu.GetOrFindInstance();
                // Without a reader menu, it plays the cancel sound and closes the session
                // directly.
                if (reader != null) reader.CloseRequested();
                else { UiSounds.Cancel(); UiGame.CloseInspect(); }
            }),
        };
    }


    // Everything the reader's template is drawn from, already worded. Both ends
    // of the battle read through here, so a board unit and a party member cannot
    // drift apart.
    static MoonSharp.Interpreter.Table InspectUnitTable(Script s, BattleUnit u)
    {
        BaseMember m = u.member;
        PartyMember pm = m as PartyMember;
        MoonSharp.Interpreter.Table d = new MoonSharp.Interpreter.Table(s);
        GameDatabase db = GameDatabase.Instance;

        int slot = 0;
        if (pm != null)
        {
            // IndexOf giving 0 means no party slot. The member is then parked in the Extra slot at
            // InspectExtraIndex, which replaces whatever was there, so the slot-based keys below
            // still resolve.
            slot = IndexOf(pm);
            // A member without a party slot is reached through an extra one.
            if (slot == 0) { UiGame.Extra[InspectExtraIndex] = pm; slot = InspectExtraIndex; }
        }
        // Empty for anything that is not an EnemyMember, and then the art keys below are empty
        // too.
        string enemyId = (m as EnemyMember)?.EnemyID ?? "";

        d["foe"] = u.IsEnemy;
        d["party"] = pm != null;
        d["index"] = slot;
        d["enemyId"] = enemyId;
        d["name"] = m.Name ?? u.UnitName ?? "";
        Epithets.Def epithet = pm != null ? Epithets.Shown(pm, false) : null;
        d["epithet"] = epithet != null ? epithet.text : "";
        // The title is the name plus the epithet's suffix, or the name alone when no epithet is
        // shown.
        d["title"] = m.Name + (epithet == null ? "" : epithet.Suffix);
        d["alive"] = u.IsAlive();
        d["tooltip"] = pm == null ? "" : "member:" + slot;
        string enemyText = (m as EnemyMember)?.enemyHeader?.Json?.description;
        d["description"] = enemyText != null ? KeywordGlossary.Highlight(enemyText) : "";

        // Party members get slot-based art keys; enemies get their enemy id; any other unit gets
        // empty keys.
        string art = enemyId != "" ? "enemy:" + enemyId : "";
        d["portrait"] = pm != null ? "portrait:" + slot : art;
        d["bust"] = pm != null ? "bust:" + slot : art;
        d["idle"] = pm != null ? "idle:" + slot : art;

        // The counts are floored for display, while the fractions below use the raw floats.
        int hp = Mathf.FloorToInt(u.CurrHP), hpMax = Mathf.FloorToInt(u.MaxHP);
        int mp = Mathf.FloorToInt(u.CurrMP), mpMax = Mathf.FloorToInt(u.MaxMP);
        d["hp"] = hp;
        d["maxHp"] = hpMax;
        d["mp"] = mp;
        d["maxMp"] = mpMax;
        // For example, 45.7 of 100 gives 0.457. If the floored maximum is 0, such as a MaxHP of
        // 0.5, the fraction is 0; otherwise it is clamped to 0 to 1.
        d["hpFraction"] = hpMax > 0 ? Mathf.Clamp01(u.CurrHP / u.MaxHP) : 0f;
        d["mpFraction"] = mpMax > 0 ? Mathf.Clamp01(u.CurrMP / u.MaxMP) : 0f;
        d["job"] = pm?.currentJob?.GetDisplayName() ?? "";
        d["jobId"] = pm?.currentJob?.jobId ?? "";
        d["jobLevel"] = pm?.currentJob?.jobLevel ?? 0;
        d["level"] = pm?.Level ?? 0;
        // Units that are not party members get the default progress value, so the template always
        // finds a progress table.
        d["exp"] = pm != null
            ? Progress(s, ProgressMath.GetCharacterLevelProgress(pm))
            : Progress(s, default);
        d["jp"] = pm?.currentJob != null
            ? Progress(s, ProgressMath.GetJobLevelProgress(pm, pm.currentJob))
            : Progress(s, default);
        PassiveInstance personality = pm?.Personality;
        PassiveHeader personalityHeader = personality?.GetHeader();
        d["trait"] = personalityHeader?.Json?.displayName ?? "";
        d["traitId"] = personality?.passiveId ?? "";
        d["traitText"] = personalityHeader != null
            ? KeywordGlossary.Highlight(LuaJsonOverrides.GetDescription<PassiveJson>(
                personalityHeader, new PassiveLua(personality)) ?? "") : "";
        string jobText = pm?.currentJob?.GetHeader()?.description;
        d["jobText"] = jobText != null ? KeywordGlossary.Highlight(jobText) : "";

        MoonSharp.Interpreter.Table core = new MoonSharp.Interpreter.Table(s);
        int coreAt = 1;
        // Every core stat in database order, but only for party members; enemies get an empty
        // list.
        if (pm != null) foreach (CoreStatJson stat in db.CoreStatDb.All)
            core[coreAt++] = InspectStat(s, u, stat, true);
        d["core"] = core;

        MoonSharp.Interpreter.Table derived = new MoonSharp.Interpreter.Table(s);
        int derivedAt = 1;
        // Only stats flagged for the status screen, sorted by long name or else display name.
        foreach (DerivedStatJson stat in db.DerivedStatDb.All
                     .Where(x => x.showOnStatusScreen).OrderBy(x => x.longName ?? x.displayName))
        {
            float value = u.GetFinalStat(stat.id.ToLowerInvariant());
            // A stat is skipped when it is about equal to its hideValue or to zero.
            if (Mathf.Approximately(value, stat.hideValue) || Mathf.Approximately(value, 0f))
                continue;
            derived[derivedAt++] = InspectStat(s, u, stat, false);
        }
        d["derived"] = derived;

        MoonSharp.Interpreter.Table passives = new MoonSharp.Interpreter.Table(s);
        int n = 1;
        // A local helper that appends to `passives` and advances the shared counter `n`.
        void Add(PassiveInstance p, string group)
        {
            PassiveHeader passiveHeader = p.GetHeader();
            MoonSharp.Interpreter.Table r = new MoonSharp.Interpreter.Table(s);
            r["id"] = p.passiveId;
            r["name"] = passiveHeader?.Json?.displayName ?? p.passiveId;
            r["group"] = group;
            r["active"] = p.isActive;
            r["icon"] = "sigil:" + p.passiveId;
            r["tooltip"] = "sigil:" + p.passiveId;
            Describe(s, r, passiveHeader != null
                ? LuaJsonOverrides.GetDescription<PassiveJson>(passiveHeader, new PassiveLua(p))
                : "");
            passives[n++] = r;
        }
        // Order: learned sigils, then gear, then permanent passives. Only learned sigils are
        // checked for hidden, and a missing header counts as not hidden.
        if (pm != null)
        {
            foreach (PassiveInstance p in pm.GetAllLearnedPassives())
                if (p.learned && p.isActive && p.GetHeader()?.Json?.hidden != true) Add(p, "sigil");
            foreach (PassiveInstance p in pm.GetEquipmentPassiveInstances()) if (p.isActive) Add(p, "gear");
            foreach (PassiveInstance p in pm.GetPermanentPassiveInstances()) if (p.isActive) Add(p, "permanent");
        }
        d["passives"] = passives;

        MoonSharp.Interpreter.Table statuses = new MoonSharp.Interpreter.Table(s);
        int statusAt = 1;
        // Uses the same list and order as InspectKey, so the rows match what the change key
        // tracks.
        foreach (StatusInstance it in InspectStatuses(u))
        {
            MoonSharp.Interpreter.Table r = new MoonSharp.Interpreter.Table(s);
            r["id"] = it.Header.Id;
            r["name"] = it.Header.Json.displayName ?? it.Header.Id;
            r["kind"] = HudStatusRow.KindOf(it);
            // A null turn count shows as 0, and negative counts are raised to 0.
            r["turns"] = Mathf.Max(0, it.RemainingTurns ?? 0);
            r["icon"] = "status:" + it.Header.Id;
            r["tooltip"] = "status:" + it.Header.Id;
            r["marker"] = it == u.OnHitEffectsMarker;
            Describe(s, r, LuaJsonOverrides.GetDescription<StatusJson>(it.Header, new StatusLua(it)));
            statuses[statusAt++] = r;
        }
        d["statuses"] = statuses;
        return d;
    }


    /// <summary>
    /// Builds one stat row, with the value compared against the unit's battle-start value.
    /// </summary>
    static MoonSharp.Interpreter.Table InspectStat(Script s, BattleUnit u, StatJson stat, bool core)
    {
        string id = stat.id.ToLowerInvariant();
        float value = u.GetFinalStat(id), start = u.GetBattleStartStat(id);
        MoonSharp.Interpreter.Table d = StatTable(s, id, stat.shortName ?? stat.displayName,
            stat.longName ?? stat.displayName, start, value);
        d["core"] = core;
        // "" when about equal to the start value; otherwise "up" or "down" against the start.
        d["change"] = Mathf.Approximately(value, start) ? "" : (value > start ? "up" : "down");
        Describe(s, d, stat.description);
        return d;
    }


    /// <summary>
    /// A null text gives an empty description and an empty keyword list.
    /// </summary>
    static void Describe(Script s, MoonSharp.Interpreter.Table row, string text)
    {
        row["description"] = KeywordGlossary.Highlight(text ?? "");
        row["keywords"] = KeywordsTable(s, text ?? "");
    }


    // The encyclopedia's census, built once from the databases and kept until
    // ForgetCensus drops it.
    static CollectionCensus Census => census ?? (census = GameDatabase.Instance != null
        ? CollectionCensus.Build() : new CollectionCensus());

    /// <summary>
    /// The next Census read builds it again. An empty census made while no GameDatabase existed is
    /// also kept until this is called.
    /// </summary>
    internal static void ForgetCensus() { census = null; }

    /// <summary>
    /// Lowercases the title and turns spaces into underscores, e.g. "Key Items" becomes
    /// "key_items"; a null title gives "".
    /// </summary>
    static string CategoryKey(CollectionCensus.Category c) =>
        (c.title ?? "").ToLowerInvariant().Replace(' ', '_');

    /// <summary>
    /// Returns the first category whose key matches the id, ignoring case, or null when none does.
    /// </summary>
    static CollectionCensus.Category CategoryOf(string id) =>
        Census.categories.FirstOrDefault(c =>
            string.Equals(CategoryKey(c), id, StringComparison.OrdinalIgnoreCase));


    /// <summary>
    /// Returns the encyclopedia table. A category is marked not counted only when its title is
    /// exactly "ARCHIVE".
    /// </summary>
    static MoonSharp.Interpreter.Table EncyclopediaApi(Script s)
    {
        return new MoonSharp.Interpreter.Table(s)
        {
            ["Categories"] = (Func<MoonSharp.Interpreter.Table>)(() => UiGame.Rows(s, UiGame.Census.categories, c =>
                    new MoonSharp.Interpreter.Table(s) { ["id"] = UiGame.CategoryKey(c), ["title"] = c.title, ["found"] = c.discoveredCount, ["total"] = c.totalCount, ["counted"] = c.title != "ARCHIVE" })),
            ["Entries"] = (Func<string, MoonSharp.Interpreter.Table>)(id =>
            {
                // An unknown id gives an empty list. Each row's index is its 1-based position, and
                // Detail takes that same value.
                CollectionCensus.Category c = UiGame.CategoryOf(id);
                int n = 0;
                return UiGame.Rows<CollectionCensus.Entry>(s, c?.entries ?? new List<CollectionCensus.Entry>(),
                    e => new MoonSharp.Interpreter.Table(s)
                    {
                        ["index"] = ++n,
                        ["id"] = e.scopedId,
                        ["discovered"] = e.discovered,
                        ["name"] = e.displayName ?? "",
                        ["kind"] = e.discovered ? UiGame.KindOf(e) : e.kind ?? "",
                        // The sprite the entry is drawn with (see EntryArt).
                        ["icon"] = UiGame.EntryArt(e),
                        ["enemy"] = e.isEnemy,
                        ["document"] = e.isDocument,
                    });
            }),
            ["Detail"] = (Func<string, int, DynValue>)((id, index) =>
            {
                CollectionCensus.Category c = UiGame.CategoryOf(id);
                // Detail expects the 1-based index from Entries; a value out of range, or an
                // unknown category, gives nil.
                if (c == null || index < 1 || index > c.entries.Count) return DynValue.Nil;
                return DynValue.NewTable(UiGame.EntryDetail(s, c.entries[index - 1]));
            }),
            ["Totals"] = (Func<MoonSharp.Interpreter.Table>)(() =>
            {
                // The overall found and total sum every category, the uncounted "ARCHIVE"
                // included.
                CollectionCensus census = UiGame.Census;
                return new MoonSharp.Interpreter.Table(s)
                {
                    ["itemsFound"] = census.itemsDiscovered,
                    ["itemsTotal"] = census.itemsTotal,
                    ["enemiesFound"] = census.enemiesDiscovered,
                    ["enemiesTotal"] = census.enemiesTotal,
                    ["found"] = census.categories.Sum(c => c.discoveredCount),
                    ["total"] = census.categories.Sum(c => c.totalCount),
                };
            }),
            ["Close"] = (Action)(() => { UiSounds.Close(); MetaScreens.Finish("encyclopedia", false); }),
        };
    }


    // The sprite key a census entry is drawn with: none until it is discovered,
    // a document's series, an enemy's own art, else the item's icon.
    static string EntryArt(CollectionCensus.Entry entry)
    {
        if (!entry.discovered) return "";
        if (entry.isDocument)
            return "doc:" + entry.document?.series;
        if (entry.isEnemy)
            return "enemy:" + entry.bareId;
        // An undiscovered entry, or one without an icon id, gets "", so no sprite is drawn.
        return !string.IsNullOrEmpty(entry.iconId) ? "item:" + entry.iconId : "";
    }
}
