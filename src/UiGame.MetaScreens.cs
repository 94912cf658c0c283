using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MoonSharp.Interpreter;

/// <summary>
/// The API the UI's Lua scripts call for the game's screens.
/// </summary>
public static partial class UiGame
{
    static Table EntryDetail(Script s, CollectionCensus.Entry entry)
    {
        Table t = new Table(s);
        t["id"] = entry.scopedId;
        t["discovered"] = entry.discovered;
        t["name"] = entry.displayName ?? "";
        t["art"] = EntryArt(entry);
        t["enemy"] = entry.isEnemy;
        t["document"] = entry.isDocument;

        // An undiscovered entry shows only its raw kind, so the badge never reveals a document's
        // earth, an enemy's roles or a weapon's subtype before discovery.
        string kind = entry.discovered ? KindOf(entry) : (entry.kind ?? "");

        // Every prose field that can carry a keyword — a body for a document, lore and
        // tactics for an enemy, the item line plus its assembled stats for the rest.
        string prose = "";
        if (entry.discovered && entry.isDocument)
        {
            Story.Document d = entry.document;
            t["body"] = d?.body?.Trim() ?? "";
            prose = d?.body ?? "";
        }
        else if (entry.discovered && entry.isEnemy)
        {
            EnemyJson e = entry.enemy;
            t["lore"] = e?.lore?.Trim() ?? "";
            t["tactics"] = e?.tactics?.Trim() ?? "";
            prose = (e?.lore ?? "") + "\n" + (e?.tactics ?? "");
        }
        else if (entry.discovered)
        {
            // What the shop's tooltip shows: the description, unless it only repeats
            // what the item grants, and the assembled stats.
            ItemJson item = entry.item;
            string desc = item != null && !ShopItemTooltipHelper.DescriptionRepeatsGrant(item)
                ? item.description?.Trim() : null;
            t["description"] = desc ?? "";

            // Stat text is cached per scoped id, including an empty result after a failure, so a
            // failing item is built and logged once rather than on every page draw.
            if (!StatTextCache.TryGetValue(entry.scopedId, out string stats))
            {
                try { stats = ShopItemTooltipHelper.BuildStatText(item)
                            ?? ""; }
                catch (Exception e)
                {                // a half-derived item shouldn't sink the whole page
                    Debug.LogWarning($"[UiGame] stat text for {entry.scopedId}: {e.Message}");
                    stats = "";
                }
                StatTextCache[entry.scopedId] = stats;
            }
            t["stats"] = stats.Trim();

            // Empty for an entry with no item — there is nothing to look up.
            t["tooltip"] = item != null ? $"item:{item.id}" : "";
            // When the description repeats the grant, desc is null here; concatenating null yields
            // an empty string, so the prose is just a newline and the stats.
            prose = desc + "\n" + stats;
        }

        t["kind"] = kind;

        // The entry's keyword vocabulary: one row per term the assembled text hits.
        Table rows = new Table(s);
        // Whitespace-only prose (for example the lone newline of an empty enemy) skips the
        // glossary, so the keywords table is left empty rather than nil.
        if (entry.discovered && !string.IsNullOrWhiteSpace(prose))
        {
            KeywordGlossary.Annotate(prose, out List<KeywordGlossary.Keyword> found);
            int i = 1;
            // Null keywords are dropped before numbering, so the Lua array stays dense from 1 with
            // no holes.
            foreach (KeywordGlossary.Keyword k in found.Where(k => k != null))
            {
                Table row = new Table(s);
                row["id"] = k.id ?? "";
                row["name"] = k.name ?? "";
                row["text"] = KeywordGlossary.Highlight(k.Definition ?? "");
                rows[i++] = row;
            }
        }
        t["keywords"] = rows;

        return t;
    }

    /// <summary>The bestiary's one-word badge: a document names its earth, an enemy its
    /// roles, a weapon its kind and subtype, anything else its kind.</summary>
    static string KindOf(CollectionCensus.Entry entry)
    {
        if (entry.isDocument)
        {
            // A document with no act is treated as act 1; when that act has no name the badge
            // falls back to the plain kind.
            string earth = Story.ActInfo(entry.document?.act ?? 1)?.name;
            return string.IsNullOrEmpty(earth) ? (entry.kind ?? "")
                : entry.kind + ", " + StoryText.Capitalise(earth);
        }
        if (entry.isEnemy) return EnemyKind(entry.enemy);
        // The subtype's first letter is upper-cased and underscores become spaces, so kind
        // "Weapon" with subtype "great_sword" reads "Weapon (Great sword)".
        return entry.item is WeaponJson w && !string.IsNullOrEmpty(w.subType)
            ? $"{entry.kind} ({char.ToUpperInvariant(w.subType[0])}{w.subType.Substring(1).Replace('_', ' ')})"
            : entry.kind ?? "";
    }

    static string EnemyKind(EnemyJson enemy)
    {
        List<string> roles = new List<string>(), front = new List<string>();
        if (enemy?.tags != null)
            foreach (string tag in enemy.tags)
            {
                if (string.IsNullOrWhiteSpace(tag)) continue;
                string plain = tag.Trim().ToLowerInvariant();
                // Tags are trimmed and lower-cased first, so "BOSS" and " boss " both become
                // "Boss".
                string words = char.ToUpperInvariant(plain[0]) + plain.Substring(1).Replace('_', ' ');
                (plain is "boss" or "elite" or "minion" ? front : roles).Add(words);
            }
        // Rank tags go after the role tags, so tags minion and beast read "Beast Minion"; with no
        // usable tags the badge is "Enemy".
        roles.AddRange(front);
        return roles.Count > 0 ? string.Join(" ", roles) : "Enemy";
    }

    /// <summary>The unlocks register: jobs, open and locked, with progress toward each
    /// locked one, and records and deeds as grids.</summary>
    static Table UnlocksApi(Script s) => new Table(s)
    {
        ["Jobs"]     = (Func<Table>)(() => JobGrid(s)),
        ["Job"]      = (Func<string, DynValue>)(id => GameDatabase.Instance != null
                         && MetaProgression.IsJobUnlocked(id)
                         ? DynValue.NewTable(JobDetail(s, id)) : DynValue.Nil),
        ["Progress"] = (Func<Table>)(() => ProgressTable(s, MetaProgression.Progress)),
        ["Records"]  = (Func<Table>)(() => CameoGrid(s, MetaProgression.Records)),
        ["Deeds"]    = (Func<Table>)(() => CameoGrid(s, MetaProgression.Deeds)),
        ["Close"]    = (Action)(() =>
        {
            UiSounds.Close();
            MetaScreens.Finish("unlocks", false);
        })
    };

    /// <summary>One job's card row: name, hat, Renown and mastery, and for a locked job
    /// the progress of the deed that unlocks it.</summary>
    static Table JobRow(Script s, string jobId)
    {
        Table t = new Table(s);
        bool unlocked = MetaProgression.IsJobUnlocked(jobId);
        int masteryJp = MetaProgression.MasteryJp(jobId);
        t["id"]          = jobId;
        t["name"]        = MetaProgression.JobName(jobId);
        t["hat"]         = $"hat:{jobId}";
        t["tooltip"]     = $"job:{jobId}";
        t["unlocked"]    = unlocked;
        t["starting"]    = MetaProgression.IsStartingJob(jobId);
        t["renown"]      = MetaProgression.RankFor(masteryJp);
        t["maxRenown"]   = MetaProgression.MaxRank;
        t["jp"]          = masteryJp;
        (string id, int have, int need)? deed = unlocked ? (default)
            : MetaProgression.DeedProgress(jobId);
        t["have"]        = deed?.have ?? 0;
        t["need"]        = deed?.need ?? 0;
        t["progress"]    = unlocked ? "" : deed.HasValue
            ? $"{deed.Value.have:N0}/{deed.Value.need:N0}" : "";
        // The grid's badge: an unlocked job not yet seen, or one of its locked sigils
        // that has not been seen yet.
        t["isNew"] = unlocked && (ProfileService.IsUnlockUnseen($"job:{jobId}")
            || MetaProgression.LockedSigilsOf(jobId).Any(x
                => ProfileService.IsUnlockUnseen($"sigil:{x}")));
        return t;
    }

    /// <summary>Everything the Unlocks card knows about one job: its row, description,
    /// requirements, deed progress, Renown, open and locked sigils, and the jobs it
    /// leads to.</summary>
    static Table JobDetail(Script s, string jobId)
    {
        JobJson j = GameDatabase.Instance.Get<JobJson>(jobId);
        Table t = JobRow(s, jobId);
        bool unlocked = MetaProgression.IsJobUnlocked(jobId);
        MetaProgression.JobEntry entry = MetaProgression.EntryFor(jobId);
        t["description"] = j?.description ?? "";
        t["jobNew"]      = ProfileService.IsUnlockUnseen($"job:{jobId}");

        // The full requirement text is shown for every job with requirements; toUnlock is only
        // filled while the job is locked.
        t["requires"]  = entry != null && entry.requires.Count > 0
            ? MetaProgression.Describe(entry.requires) : "";
        t["toUnlock"]  = unlocked ? "" : MetaProgression.Describe(entry?.requires, true);
        (string deedId, int have, int need)? dp = unlocked ? (default)
            : MetaProgression.DeedProgress(jobId);
        if (dp.HasValue)
        {
            Table dt = new Table(s);
            dt["id"]       = dp.Value.deedId;
            dt["name"]     = MetaProgression.DeedName(dp.Value.deedId);
            dt["have"]     = dp.Value.have;
            dt["need"]     = dp.Value.need;
            // A deed needing 0 reports a fraction of 0 rather than dividing by zero.
            dt["fraction"] = dp.Value.need > 0 ? (float)dp.Value.have / dp.Value.need : 0f;
            t["deed"]      = dt;
        }

        // Mastery → Renown, the same way the leader screen shows it.
        t["renownInfo"] = Renown(s, MetaProgression.MasteryJp(jobId));

        var all    = j == null ? new List<string>()
            : (j.actives ?? new List<string>()).Concat(j.passives ?? new List<string>()).ToList();
        var locked = MetaProgression.LockedSigilsOf(jobId);
        // Sigil ids are lower-cased before matching, so the locked list is expected to hold
        // lower-case ids; anything not found there counts as open.
        var open   = all.Where(x => !locked.Contains(x.ToLowerInvariant())).ToList();

        t["open"] = Rows(s, open, x => SigilTable(s, x));
        // The counter is shared by the row lambda, so each locked sigil's rank is its position in
        // the locked list, from 1.
        int rank = 0;
        t["locked"] = Rows(s, locked, x =>
        {
            Table row = SigilTable(s, x) ?? new Table(s);
            bool hadIt = MetaProgression.IsSigilUnlocked(x);
            row["rank"]        = ++rank;      // the order you find them in, not an id
            row["unlocked"]    = hadIt;
            row["isNew"]       = hadIt && ProfileService.IsUnlockUnseen($"sigil:{x}");
            // Only names and kinds missing from the sigil's own table are filled in, so
            // SigilTable's values win.
            if (row.Get("name").IsNil()) row["name"] = MetaProgression.SigilName(x);
            if (row.Get("kind").IsNil()) row["kind"] = MetaProgression.SigilKind(x);
            return row;
        });

        // Every job that names this one among its requirements, with the Renown rank
        // it asks for.
        var leadsTo = new List<(string id, int rank)>();
        foreach (JobJson job in MetaProgression.JobsInTreeOrder())
        {
            // Only the first requirement naming this job counts, matched without regard to case.
            MetaProgression.Requirement step = MetaProgression.EntryFor(job.id)?.requires
                ?.FirstOrDefault(r => string.Equals(r.job, jobId,
                                                    StringComparison.OrdinalIgnoreCase));
            // A rank under 1 is shown as 1, so a requirement with rank 0 still reads as needing
            // the first rank.
            if (step != null) leadsTo.Add((job.id, Mathf.Max(1, step.rank)));
        }
        t["leadsTo"] = Rows(s, leadsTo, l => new Table(s)
        {
            ["id"] = l.id, ["name"] = MetaProgression.JobName(l.id),
            ["rank"] = l.rank, ["hat"] = $"hat:{l.id}"
        });

        return t;
    }

    /// <summary>A job's Renown, as one row: its rank, how much more lies to the next
    /// rank, and how far through the current rank's band it is.</summary>
    static Table Renown(Script s, int jp)
    {
        Table t = new Table(s);
        int rank = MetaProgression.RankFor(jp), max = MetaProgression.MaxRank;
        t["rank"] = rank;
        t["max"] = max;
        t["jp"] = jp;
        bool maxed = rank >= max;
        t["maxed"] = maxed;
        t["nextRank"] = maxed ? max : rank + 1;
        // Points still needed for the next rank; for example with 120 JP and a next threshold of
        // 200 this is 80.
        t["next"] = maxed ? 0 : MetaProgression.RankThreshold(rank + 1) - jp;
        // Rank 0 has no threshold of its own, so its band starts at 0 JP.
        int bandLo = rank == 0 ? 0 : MetaProgression.RankThreshold(rank);
        int bandHi = maxed ? bandLo : MetaProgression.RankThreshold(rank + 1);
        // A maxed job or an empty band reads as full; otherwise a band from 100 to 200 JP at 150
        // JP gives 0.5.
        t["fraction"] = maxed ? 1f : bandHi > bandLo
            ? Mathf.Clamp01((float)(jp - bandLo) / (bandHi - bandLo)) : 1f;
        return t;
    }

    // Leader choice --------------------------------------------------------------

    /// <summary>The leader-choice window: continue with the leader you last brought
    /// (<c>ProfileService.LastChosenLeader</c>), choose randomly, or bring somebody
    /// else — a card for every unlocked job, with its description, Renown and
    /// unlocked sigils.</summary>
    static Table LeaderApi(Script s) => new Table(s)
    {
        ["Choices"] = (Func<Table>)(() =>
        {
            Table all = new Table(s);
            string last = ProfileService.LastChosenLeader;
            // The random row comes first, marked last when no leader was chosen before.
            Table random = new Table(s)
            {
                ["id"] = "random", ["random"] = true,
                ["last"] = string.IsNullOrEmpty(last), ["sigils"] = new Table(s)
            };
            // The random row is always index 1, so job cards start at 2 and no slot is left empty.
            all[1] = random;

            int i = 2;
            foreach (JobJson job in MetaProgression.JobsInTreeOrder()
                                                   .Where(j => MetaProgression.IsJobUnlocked(j.id)))
            {
                Table t = JobRow(s, job.id);
                t["random"]      = false;
                t["description"] = job.description ?? "";
                t["renownInfo"]  = Renown(s, MetaProgression.MasteryJp(job.id));
                // When no leader was chosen before, no job card matches and only the random row is
                // marked last.
                t["last"]        = string.Equals(job.id, last, StringComparison.OrdinalIgnoreCase);
                var skills = (job.actives ?? new List<string>()).Concat(job.passives ?? new List<string>())
                    .Where(MetaProgression.IsSigilUnlocked);
                t["sigils"] = Rows(s, skills, x => SigilTable(s, x));
                all[i++] = t;
            }
            return all;
        }),
        ["Choose"] = (Action<string>)(id =>
        {
            // Choices arriving after the window has closed are ignored, so no second Finish or
            // profile write happens.
            if (!MetaScreens.IsOpen("leader")) return;
            // An empty id and "random" both store null as the last leader, which marks the random
            // row next time.
            string jobId = string.IsNullOrEmpty(id) || id == "random" ? null : id;
            UiSounds.Confirm();
            ProfileService.SetLastChosenLeader(jobId);
            MetaScreens.Finish("leader", true, jobId);
        }),
        ["Back"] = (Action)(() =>
        {
            UiSounds.Close();
            MetaScreens.Finish("leader", false);
        })
    };

    // Ascension picker ------------------------------------------------------------

    /// <summary>The ascension picker: every layer's name and description, the ones up
    /// to <c>AscensionPicker.SelectableMax</c> unlocked and the rest locked. Level 0
    /// isn't a layer: it's the level without any of them.</summary>
    static Table AscensionApi(Script s) => new Table(s)
    {
        ["Levels"] = (Func<Table>)(() =>
        {
            int selectable = AscensionPicker.SelectableMax;
            // The context's starting level falls back to the highest selectable one and is clamped
            // to 0..selectable, so a stale context can't start on a locked level.
            int initial = Mathf.Clamp(MetaScreens.Context("ascension") as int? ?? selectable,
                                      0, selectable);
            Table all = new Table(s);
            // Levels 0 to 10 take Lua slots 1 to 11; level 0 has no layer and so an empty id, name
            // and description.
            for (int level = 0; level <= 10; level++)
            {
                Ascension.Layer layer = level > 0 ? Ascension.LayerAt(level) : null;
                Table t = new Table(s);
                t["level"] = level;
                t["id"] = layer?.id ?? "";
                t["name"] = layer?.name ?? "";
                // The description arrives with its keywords highlighted.
                t["description"] = KeywordGlossary.Highlight(layer?.description ?? "");
                t["unlocked"] = level <= selectable;
                t["initial"] = level == initial;
                all[level + 1] = t;
            }
            return all;
        }),
        ["Max"]        = (Func<int>)(() => 10),
        ["Selectable"] = (Func<int>)(() => AscensionPicker.SelectableMax),
        ["Choose"]     = (Action<int>)(level =>
        {
            // An out-of-range level, or a choice after the window closed, only plays the error
            // sound and keeps the window open.
            if (!MetaScreens.IsOpen("ascension")
                || level < 0 || level > AscensionPicker.SelectableMax) UiSounds.Error();
            else
            {
                UiSounds.Confirm();
                MetaScreens.Finish("ascension", true, level);
            }
        }),
        ["Back"]       = (Action)(() =>
        {
            UiSounds.Close();
            MetaScreens.Finish("ascension", false);
        })
    };

    // Contextual tutorial tips --------------------------------------------------

    /// <summary>The tip window's page: the authored pack's title, its pages' text and
    /// position, and the arrows that step between them.</summary>
    static Table TipApi(Script s) => new Table(s)
    {
        ["Id"]       = (Func<string>)(() => TutorialTips.CurrentTipId ?? ""),
        ["Title"]    = (Func<string>)(() => TutorialTipPopup.PackTitle ?? ""),
        ["Count"]    = (Func<int>)(() => TutorialTipPopup.PageCount),
        ["Index"]    = (Func<int>)(() => TutorialTipPopup.CurrentPage + 1),
        ["Last"]     = (Func<bool>)(() => TutorialTipPopup.CurrentPage
                                          >= TutorialTipPopup.PageCount - 1),
        ["Text"]     = (Func<DynValue, DynValue, string>)((page, keyFormat) =>
                         TutorialTipPopup.PackPageText(
                             page.Type == DataType.Number ? (int)page.Number - 1
                                                          : TutorialTipPopup.CurrentPage,
                             keyFormat.Type == DataType.String ? keyFormat.String : null)),
        ["Position"] = (Func<string>)(() => TutorialTipPopup.PackPosition ?? "center"),
        ["Next"]     = (Action)(() => TutorialTipPopup.PackNext()),
        ["Back"]     = (Action)(() => TutorialTipPopup.PackBack()),
        ["Close"]    = (Action)(() => TutorialTipPopup.PackClose())
    };

    // The character keyboard ----------------------------------------------------

    /// <summary>The keys window: a controller/keyboard grid over the member's name —
    /// <c>Type</c> appends a character, <c>Space</c> a space, <c>RubOut</c> removes
    /// one, <c>Done</c> accepts, <c>Cancel</c> closes without renaming. Committing
    /// the name to the member is <see cref="OpenRename"/>'s.</summary>
    static Table RenameApi(Script s) => new Table(s)
    {
        ["Open"]    = (Action<int>)(i => OpenRename(Member(i))),
        ["Text"]    = (Func<string>)(() => NameEntryWindow.CurrentText ?? ""),
        ["Max"]     = (Func<int>)(() => 8),
        ["Rows"]    = (Func<Table>)(() =>
        {
            Table t = new Table(s);
            for (int i = 0; i < LetterRows.Length; i++) t[i + 1] = LetterRows[i];
            return t;
        }),
        ["Member"]  = (Func<DynValue>)(() =>
        {
            PartyMember m = NameEntryWindow.Member;
            if (m == null) return DynValue.Nil;
            int i = IndexOf(m);
            // A member missing from the party gets index 300 and is kept in Extra, so the table's
            // index can still be resolved back to it.
            if (i == 0) { i = 300; Extra[i] = m; }
            return DynValue.NewTable(MemberTable(s, m, i));
        }),
        ["Type"]    = (Action<string>)(c =>
        {
            // Only the first character of the string is typed; an empty string does nothing.
            if (!string.IsNullOrEmpty(c)) NameEntryWindow.PackType(c[0]);
        }),
        ["Space"]   = (Action)(() => NameEntryWindow.PackType(' ')),
        ["RubOut"]  = (Action)(NameEntryWindow.PackRubOut),
        ["Done"]    = (Action)(NameEntryWindow.PackDone),
        ["Cancel"]  = (Action)(NameEntryWindow.PackCancel)
    };

    /// <summary>Opens the name entry for <paramref name="m"/> and commits the name it
    /// answers (null when cancelled) — through the field menu when one is open.</summary>
    public static void OpenRename(PartyMember m)
    {
        // A second open while the window is showing is ignored, so the first callback is the only
        // one that commits.
        if (m == null || NameEntryWindow.IsOpen) return;
        NameEntryWindow.Open(m, name =>
        {
            if (name != null)
            {
                FieldMenu field = FieldMenu.Instance;
                if (field != null) field.OnRenameClosed(null, m, name);
                else MemberNames.Rename(m, name);
            }
            // This fires on cancel too, so listeners always get a redraw when the window closes.
            UiHost.FireAll("PARTY_CHANGED");    // surfaces showing a portrait re-show its plate
        });
    }

    // The job hats in the portrait band -----------------------------------------

    /// <summary>One job's hat sprite from the party art's Hats folder, the idle frame's
    /// cell cut from the sheet where a sidecar .json gives the cell size — loaded once
    /// per id, missing ones included.</summary>
    public static Sprite JobHat(string jobId)
    {
        if (string.IsNullOrEmpty(jobId)) return null;
        // A missing or failed hat is cached as null too, so the disk is checked only once per id.
        if (hats.TryGetValue(jobId, out Sprite cached)) return cached;
        Sprite sprite = null;
        try
        {
            string path = Path.Combine(Application.streamingAssetsPath,
                PartyArt.LoadedFolder ?? "Sprites/Battle/Party", "Hats",
                jobId.ToLowerInvariant() + ".png");
            if (File.Exists(path))
            {
                // A 2×2 texture is a placeholder that LoadImage resizes to the file's own size.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                    name = "hat_" + jobId
                };
                ImageConversion.LoadImage(tex, File.ReadAllBytes(path));
                int cw = tex.width, ch = tex.height, cf = 0;
                string json = Path.ChangeExtension(path, ".json");
                if (File.Exists(json))
                {
                    JObject o = JObject.Parse(File.ReadAllText(json));
                    // Sidecar cell sizes are clamped to 1..the sheet size, so a bad value can't
                    // give a rect outside the texture.
                    cw = Mathf.Clamp(o.Value<int?>("cellWidth") ?? cw, 1, tex.width);
                    ch = Mathf.Clamp(o.Value<int?>("cellHeight") ?? ch, 1, tex.height);
                    cf = o["poses"]?["idle"]?.Value<int?>("frame") ?? 0;
                }
                // The idle frame's column is clamped to the last whole cell; for example a 96 px
                // sheet with 32 px cells and frame 5 starts at 64.
                int x = Mathf.Clamp(cf * cw, 0, Mathf.Max(0, tex.width - cw));
                // Texture rows run from the bottom, so the top row of cells starts at height minus
                // the cell height.
                sprite = Sprite.Create(tex, new Rect(x, tex.height - ch, cw, ch),
                                       new Vector2(0.5f, 0.5f), 100f);
            }
        }
        catch (Exception e) { Debug.LogWarning($"[UiGame] hat:{jobId}: {e.Message}"); }
        hats[jobId] = sprite;
        return sprite;
    }

    // Driving pages and battle screens from their own surfaces -------------------

    /// <summary>The field surfaces: the page registry.</summary>
    static void RegisterFieldPages(UiHost host, Table g)
    {
        g["Pages"]       = PagesApi(host, host.Lua);
    }

    /// <summary>The battle surfaces: the level-up reel, the sigil reel, the pause card,
    /// the combat log, the run summary, the lethal reveal and the enemy read-out.</summary>
    static void RegisterBattleScreens(UiHost host, Table g)
    {
        Script lua = host.Lua;
        g["LevelUp"]     = LevelUpApi(lua);
        g["SigilPick"]   = SigilPickApi(lua);
        g["Pause"]       = PauseApi(lua);
        g["CombatLog"]   = CombatLogApi(lua);
        g["RunSummary"]  = RunSummaryApi(lua);
        g["Reveal"]      = RevealApi(lua);
        g["Inspect"]     = InspectApi(lua);
    }

    /// <summary>
    /// Registers the free-standing meta-progression surfaces: the encyclopedia, the
    /// Unlocks register, the leader and ascension pickers, the contextual tip page and
    /// the rename keys window.
    /// </summary>
    static void RegisterMetaScreens(UiHost host, Table g)
    {
        Script lua = host.Lua;
        g["Encyclopedia"] = EncyclopediaApi(lua);
        g["Unlocks"]     = UnlocksApi(lua);
        g["Leader"]      = LeaderApi(lua);
        g["Ascension"]   = AscensionApi(lua);
        g["Tip"]         = TipApi(lua);
        g["Rename"]      = RenameApi(lua);
    }

    /// <summary>A 1-based Lua array of rows, one per item; null rows are skipped.</summary>
    static Table Rows<T>(Script s, IEnumerable<T> items, Func<T, Table> row)
    {
        Table t = new Table(s);
        int i = 1;
        foreach (T item in items)
        {
            Table r = row(item);
            if (r != null) t[i++] = r;
        }
        return t;
    }

    /// <summary>The title screen's menu: whether there is a save, new unlocks or a busy
    /// screen, and the actions behind its buttons.</summary>
    static Table TitleApi(UiHost host, Script s) => new Table(s)
    {
        ["HasSave"]        = (Func<bool>)RunSaveService.HasSave,
        ["NewUnlocks"]     = (Func<bool>)(() => ProfileService.UnseenUnlocks.Count > 0),
        ["Busy"]           = (Func<bool>)(() => StartScreen.Current == null || StartScreen.Current.Busy),
        ["Continue"]       = (Action)(() => StartScreen.Current?.ContinueRun()),
        ["NewRun"]         = (Action)(() => StartScreen.Current?.StartSlayMapRun()),
        ["Encyclopedia"]   = (Action)(() => { UiSounds.Open(); StartScreen.Current?.OpenCollection(); }),
        ["Unlocks"]        = (Action)(() => StartScreen.Current?.OpenLegacy()),
        // The options page, or the title's own options dialog when the page is missing.
        ["Options"]        = (Action)(() =>
        {
            StartScreen t = StartScreen.Current;
            // Nothing opens while there is no title screen or it is busy.
            if (t == null || t.Busy) return;
            // The title's own dialog opens only when the options page is missing or fails to open.
            if (!OpenOptions(t.AfterOptions)) t.OpenOptions();
        }),
        ["Quit"]           = (Action)(() => StartScreen.Current?.Quit())
    };

    /// <summary>Opens the options page over whatever is showing. Closing it flushes the
    /// profile if anything changed and fires <c>onClosed</c>. Returns false when the
    /// page is missing, so the caller can fall back to its own dialog.</summary>
    public static bool OpenOptions(Action onClosed)
    {
        UiHost host = UiHost.Current;
        if (host == null || !host.HasScreen("options")) return false;
        UiSounds.Open();
        // A null screen also returns false, so the caller falls back to its own dialog rather than
        // opening nothing.
        UiScreen screen = host.OpenScreen("options", null, 2000);
        if (screen == null) return false;
        screen.Closed += () =>
        {
            // One batched write when anything changed — a scrub along the track
            // lands as one flush, not a file per stop.
            ProfileService.FlushIfDirty();
            onClosed?.Invoke();
        };
        return true;
    }

}
