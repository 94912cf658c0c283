using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// The out-of-run ledger (design/META_PROGRESSION_DESIGN.md). data/unlocks.json holds
/// every out-of-run unlock on one sheet — the more-or-less starting jobs, each locked
/// job's backing sigils, and each numbered milestone (new job, second recruit offer,
/// strength ceiling, leader choice, relic room, autobattle, …). Renown rank is a
/// function of a job's JP, earned on disk (profile.json.gz is the account file now,
/// not the run save).
///
/// The unlock contract: everything is locked by default. A job or milestone unlocks
/// exactly when its `requires` are ALL met; a sigil unlocks once its job reaches
/// the matching Renown rank.
/// A run snapshots all of that at expedition start (MetaRunState, applied by
/// ExpeditionState.StartRun).
/// </summary>
public static class MetaProgression
{
    private const string ConfigPath = "Settings/unlocks.json";
    public const string JobPrefix = "job:";
    public const string SigilPrefix = "sigil:";
    public const string ActPrefix = "act:";
    public const string SecondRecruitId = "feature:second_recruit";
    public const string ChosenLeaderId = "feature:chosen_leader";
    public const string InnJobsId = "feature:inn_jobs";
    public const string RiftId = "feature:rift";
    public const string AutoBattleId = "feature:autobattle";

    // --- the unlocks.json sheet (edit JSON, not code) -------------------------

    /// <summary>One condition of an unlock; every field that is set must hold.</summary>
    [Serializable]
    public class Requirement
    {
        /// <summary>Job whose Renown (JP rank) this needs, if any.</summary>
        public string job;

        /// <summary>Renown rank that job must reach (default 1).</summary>
        public int rank;

        /// <summary>Highest dungeon act someone cleared (this account, all time).</summary>
        public int actCleared;

        /// <summary>Total expeditions attempted (this account).</summary>
        public int runsPlayed;

        /// <summary>Expeditions won (this account).</summary>
        public int runsWon;

        /// <summary>Wave battles won (this account).</summary>
        public int battlesWon;

        /// <summary>First expedition — the framing tutorial counts.</summary>
        public bool firstRun;

        /// <summary>Every locked job that exists has been unlocked (this account).</summary>
        public bool allJobs;

        /// <summary>A deed key the account has recorded — "back_row_hits", "crits",
        /// "defends", "interrupts", "debuffs", "healing", "buffs", "recruits",
        /// "close_calls" (a battle won by a unit at ≤25% HP).</summary>
        public string deed;

        /// <summary>Count the deed must reach (default 1).</summary>
        public int count;

        /// <summary>Deepest dungeon act this account has ever reached (on-open gates).</summary>
        public int actReached;

        /// <summary>The Rift opened this account.</summary>
        public int riftsEntered;

        /// <summary>Expedition Council claimed this account.</summary>
        public int councilSize;

        /// <summary>An archive document sigil (implies the Archive complex is open).</summary>
        public string archiveHas;
    }

    /// <summary>One readable deed (design/ACHIEVEMENTS_DESIGN.md), keyed by deed key.</summary>
    [Serializable]
    public class DeedEntry
    {
        public string name;

        /// <summary>Reads with the count baked in as {0} ("{0} recruits signed up");
        /// a plain line without {0} works too.</summary>
        public string text;
    }

    /// <summary>A locked job's unlock — how to earn it, and its locked sigils, each
    /// unlocked at its own rank of this job's Renown. All the requires must be met to unlock it.</summary>
    [Serializable]
    public class JobEntry
    {
        public List<Requirement> requires = new List<Requirement>();
        public List<string> lockedSigils = new List<string>();
    }

    /// <summary>A numbered capability milestone — see the unlocks.json note in META_PROGRESSION_DESIGN.md. Shown in the account menu; all ANDed.</summary>
    [Serializable]
    public class Milestone
    {
        public string id;
        public string name;
        public string description;
        public bool legacy;

        /// <summary>A hidden feature (Rift) shows this name/description until its first entry, then the real ones.</summary>
        public string secretName;
        public string secretDescription;
        public List<Requirement> requires = new List<Requirement>();
    }

    /// <summary>A scripted member — just the job, plus a sigil and personality
    /// line the tutorial reads.</summary>
    [Serializable]
    public class ScriptedMember
    {
        public string job;
        public string sigil;
        public string personality;
    }

    /// <summary>Optional `tutorial` section of unlocks.json — the first run is a
    /// framing tutorial: scripted leader, scripted wins, a third person arriving.</summary>
    [Serializable]
    public class TutorialSettings
    {
        /// <summary>The framed first run's leader.</summary>
        public ScriptedMember leader;

        /// <summary>World seed for it, so a replayed tutorial derives the same world.</summary>
        public string seed = "first-expedition";

        /// <summary>The scripted recruit offers, in order.</summary>
        public List<ScriptedMember> recruits = new List<ScriptedMember>();
    }

    [Serializable]
    private class Config
    {
        // More-or-less starting jobs: unlocked from the outset.
        public List<string> startingJobs = new List<string>();

        // Recruitment offers per expedition before any second-recruit milestone.
        public int startingRecruitOffers = 1;

        // Cumulative JP thresholds for Renown ranks 1..n.
        public List<int> masteryRanks = new List<int>();

        // JobId -> how to unlock it, what its backing sigils cost. Jobs not here are always available.
        public Dictionary<string, JobEntry> jobs = new Dictionary<string, JobEntry>();

        // The capability beats, in order. A milestone with id "act:N" unlocks dungeon act N.
        public List<Milestone> milestones = new List<Milestone>();

        public Dictionary<string, DeedEntry> deeds = new Dictionary<string, DeedEntry>();

        // Optional: the first run's script.
        public TutorialSettings tutorial = new TutorialSettings();
    }

    private static Config config;
    /// <summary>
    /// Loaded lazily on first access and cached. A failed load leaves the field null, so every
    /// later access retries the read, and Active stays false until one succeeds.
    /// </summary>
    private static Config Settings => config ?? (config = LoadConfig());

    private static Config LoadConfig()
    {
        try
        {
            var path = Path.Combine(Application.streamingAssetsPath, ConfigPath);
            if (File.Exists(path))
            {
                // Everything below normalizes the sheet once, so lookups elsewhere can assume
                // non-null lists, lowercase trimmed ids and case-insensitive job and deed keys.
                var c = JsonConvert.DeserializeObject<Config>(File.ReadAllText(path));
                if (c != null)
                {
                    c.startingJobs = (c.startingJobs ?? new List<string>())
                        .Where(j => !string.IsNullOrWhiteSpace(j)).Select(Norm).ToList();
                    // Thresholds of zero or less are dropped and the rest sorted ascending, which
                    // RankFor's early-stopping walk relies on. For example [300, 0, 100] becomes
                    // [100, 300], so the sheet defines two ranks.
                    c.masteryRanks = (c.masteryRanks ?? new List<int>()).Where(r => r > 0).OrderBy(r => r).ToList();
                    // The rebuilt dictionary is case-insensitive and keyed by Norm. A later key
                    // that differs from an earlier one only in case or spacing overwrites it.
                    var jobs = new Dictionary<string, JobEntry>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in c.jobs ?? new Dictionary<string, JobEntry>())
                    {
                        if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value == null) continue;
                        var entry = kv.Value;
                        entry.requires ??= new List<Requirement>();
                        // Sigils are normalized here because JobLocking, Evaluate and BeginRun
                        // compare them with Norm'd ids and plain list lookups.
                        kv.Value.lockedSigils = (kv.Value.lockedSigils ?? new List<string>())
                            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(Norm).ToList();
                        jobs[Norm(kv.Key)] = kv.Value;
                    }
                    c.jobs = jobs;
                    // Milestones without an id are dropped, so ActsUnlocked and Describe(unlockId)
                    // can compare m.id without a null check.
                    c.milestones = (c.milestones ?? new List<Milestone>())
                        .Where(m => m != null && !string.IsNullOrWhiteSpace(m.id)).ToList();
                    foreach (var m in c.milestones)
                    {
                        m.id = Norm(m.id);
                        m.requires ??= new List<Requirement>();
                    }
                    var deeds = new Dictionary<string, DeedEntry>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in c.deeds ?? new Dictionary<string, DeedEntry>())
                        if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value != null) deeds[Norm(kv.Key)] = kv.Value;
                    c.deeds = deeds;
                    c.tutorial ??= new TutorialSettings();
                    c.tutorial.recruits ??= new List<ScriptedMember>();
                    return c;
                }
            }
            // Reached when the file is absent or deserializes to null. Returning null makes
            // Settings null, which turns Active off and opens every gate.
            Debug.LogError("[MetaProgression] Settings/unlocks.json missing or empty; everything counts as unlocked.");
        }
        catch (Exception e)
        {
            Debug.LogError("[MetaProgression] Could not read Settings/unlocks.json: " + e.Message);
        }
        return null;
    }

    /// <summary>
    /// Throws on null, so every caller checks for a null or empty id first.
    /// </summary>
    private static string Norm(string id) => id.Trim().ToLowerInvariant();

    /// <summary>Off entirely (everything unlocked, plain rank display) when Application.isBatchMode — the wave/solo batch harness runs headless
    /// and needs the whole deck; unit tests opt back in via ForceActive.</summary>
    public static bool ForceActive;

    /// <summary>Progression (locks) is applied only in the real game windows, not headless runs or smoke-test scenes with no settings loaded.</summary>
    public static bool Active => (ForceActive || !Application.isBatchMode) && Settings != null;

    /// <summary>
    /// A fresh empty list on each call when there is no sheet, so callers must not mutate the
    /// result.
    /// </summary>
    public static IReadOnlyList<string> StartingJobs => Settings?.startingJobs ?? new List<string>();
    public static TutorialSettings Tutorial => Settings?.tutorial;
    public static IReadOnlyList<Milestone> Milestones => Settings?.milestones ?? new List<Milestone>();

    // --- mastery ranks (JP thresholds, design/META_PROGRESSION_DESIGN.md) ------------------------------------------------------------

    /// <summary>Highest rank defined (0 when the sheet lists none).</summary>
    public static int MaxRank => Settings?.masteryRanks.Count ?? 0;

    /// <summary>Cumulative JP needed to reach a rank — 0 for rank 0 or a rank past the sheet.</summary>
    public static int RankThreshold(int rank)
    {
        var s = Settings;
        // Rank N reads index N-1. With thresholds [100, 300], rank 2 needs 300, and ranks 0 and 3
        // both return 0.
        return s != null && rank >= 1 && rank <= s.masteryRanks.Count ? s.masteryRanks[rank - 1] : 0;
    }

    public static bool IsStartingJob(string jobId) =>
        !string.IsNullOrEmpty(jobId) && StartingJobs.Contains(Norm(jobId));

    public static JobEntry EntryFor(string jobId) =>
        !string.IsNullOrEmpty(jobId) && Settings != null && Settings.jobs.TryGetValue(Norm(jobId), out var e) ? e : null;

    public static IReadOnlyList<string> LockedSigilsOf(string jobId) => EntryFor(jobId)?.lockedSigils ?? new List<string>();

    /// <summary>The job whose lockedSigils list contains this sigil, and at which Renown rank — or null if no job lists it.</summary>
    public static string JobLocking(string sigilId, out int rank)
    {
        // Returns the first job, in dictionary order, that lists the sigil. A sigil listed under
        // two jobs reports only one of them.
        rank = 0;
        if (string.IsNullOrEmpty(sigilId) || Settings == null) return null;
        var s = Norm(sigilId);
        foreach (var kv in Settings.jobs)
        {
            var i = kv.Value.lockedSigils.IndexOf(s);
            // A sigil's rank is its 1-based position in lockedSigils, so reordering the sheet's
            // list changes the rank that unlocks each sigil.
            if (i >= 0) { rank = i + 1; return kv.Key; }
        }
        return null;
    }

    /// <summary>Every job shown in the menus: unlocks.json's starting jobs first, then its other entries — only the ones GameDatabase can actually
    /// resolve.</summary>
    public static List<JobJson> JobsInTreeOrder()
    {
        // Duplicate ids that differ only in case collapse to the first entry, so each job appears
        // once.
        var catalog = GameDatabase.Instance != null
            ? GameDatabase.Instance.GetAll<JobJson>().Where(j => j != null && !string.IsNullOrEmpty(j.id))
                .GroupBy(j => j.id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList()
            : new List<JobJson>();
        var order = new List<string>(StartingJobs);
        // Order is the starting jobs first, then the sheet's other jobs. Catalog jobs in neither
        // list sort last; OrderBy is stable, so they keep catalog order.
        if (Settings != null) order.AddRange(Settings.jobs.Keys.Where(k => !order.Contains(k)));
        return catalog.OrderBy(j => { var i = order.IndexOf(Norm(j.id)); return i >= 0 ? i : int.MaxValue; }).ToList();
    }

    // --- the three states (ALL from profile.json.gz: its unlocks, its JP) ---

    public static bool IsJobUnlocked(string jobId)
    {
        if (!Active || string.IsNullOrEmpty(jobId)) return true;
        // Jobs that are neither starting jobs nor on the sheet are always available, so only sheet
        // jobs can ever be locked.
        if (IsStartingJob(jobId) || EntryFor(jobId) == null) return true;
        return ProfileService.HasMetaUnlock(JobPrefix + Norm(jobId));
    }

    public static bool IsSigilUnlocked(string sigilId)
    {
        if (!Active || string.IsNullOrEmpty(sigilId)) return true;
        // A sigil that no job lists is never locked.
        if (JobLocking(sigilId, out _) == null) return true;
        return ProfileService.HasMetaUnlock(SigilPrefix + Norm(sigilId));
    }

    /// <summary>The highest stretch of unlocked acts ("act:N" milestones for N >= 2).
    /// int.MaxValue when progression is off or no milestone gates the next act.</summary>
    public static int ActsUnlocked
    {
        get
        {
            if (!Active) return int.MaxValue;
            var acts = 1;
            while (Milestones.Any(m => m.id == ActPrefix + (acts + 1)) && ProfileService.HasMetaUnlock(ActPrefix + (acts + 1))) acts++;
            // Once no milestone gates the next act, nothing past it is locked.
            return Milestones.Any(m => m.id == ActPrefix + (acts + 1)) ? acts : int.MaxValue;
        }
    }

    /// <summary>Recruitment sign-ups offered per expedition (2 once SECOND RECRUIT
    /// is earned; otherwise the sheet's starting count, clamped to 1..2).</summary>
    public static int RecruitOffersUnlocked =>
        !Active ? 2 : ProfileService.HasMetaUnlock(SecondRecruitId) ? 2
            : Mathf.Clamp(Settings.startingRecruitOffers, 1, 2);

    /// <summary>
    /// This gate defaults closed when progression is off, while the feature gates below default
    /// open.
    /// </summary>
    public static bool CanChooseLeader => Active && ProfileService.HasMetaUnlock(ChosenLeaderId);

    public static bool InnJobsUnlocked => !Active || ProfileService.HasMetaUnlock(InnJobsId);

    public static bool RiftUnlocked => !Active || ProfileService.HasMetaUnlock(RiftId);

    public static bool AutoBattleUnlocked => !Active || ProfileService.HasMetaUnlock(AutoBattleId);

    /// <summary>Whether the framing tutorial (a scripted first run) is still due — the account
    /// hasn't completed it and the config names a leader.</summary>
    public static bool TutorialDue => Active && !ProfileService.TutorialComplete && Tutorial?.leader != null;

    // --- mastery ranks (design/META_PROGRESSION_DESIGN.md): the JP is the account's,
    // everywhere (profile.json.gz); ranks are a pure function of it. --------------

    public static int MasteryJp(string jobId) => ProfileService.JobMasteryJp(jobId);

    public static int MasteryRank(string jobId) => RankFor(MasteryJp(jobId));

    public static int RankFor(int jp)
    {
        var rank = 0;
        var thresholds = Settings?.masteryRanks;
        while (thresholds != null && rank < thresholds.Count && jp >= thresholds[rank]) rank++;
        return rank;
    }

    // --- requirement checks ---

    /// <summary>True when every condition set on the requirement holds for this account.</summary>
    public static bool RequirementMet(Requirement r)
    {
        if (r == null) return true;
        // A rank of 0 or less still demands rank 1.
        if (!string.IsNullOrEmpty(r.job) && MasteryRank(r.job) < Mathf.Max(1, r.rank)) return false;
        if (r.actCleared > 0 && ProfileService.HighestActCleared < r.actCleared) return false;
        if (r.runsPlayed > 0 && ProfileService.RunsPlayed < r.runsPlayed) return false;
        if (r.runsWon > 0 && ProfileService.RunsWon < r.runsWon) return false;
        if (r.battlesWon > 0 && ProfileService.Profile.totalBattlesWon < r.battlesWon) return false;
        if (!string.IsNullOrEmpty(r.deed) && ProfileService.DeedCount(r.deed) < Mathf.Max(1, r.count)) return false;
        // Counts starting jobs too; those and catalog-only jobs are always unlocked, so the
        // condition really turns on the sheet's locked jobs.
        if (r.allJobs && JobsUnlockedCount() < JobCount()) return false;
        if (r.firstRun && !ProfileService.TutorialComplete) return false;
        if (r.actReached > 0 && ProfileService.Profile.deepestAct < r.actReached) return false;
        if (r.riftsEntered > 0 && ProfileService.RiftsEntered < r.riftsEntered) return false;
        // Any councilSize above zero always fails, whatever the account has done.
        if (r.councilSize > 0) return false;
        if (!string.IsNullOrEmpty(r.archiveHas) && !ProfileService.HasDocument(r.archiveHas)) return false;
        return true;
    }

    /// <summary>Starting jobs plus every job listed on the sheet.</summary>
    public static int JobCount() =>
        Settings != null ? StartingJobs.Union(Settings.jobs.Keys).Count() : StartingJobs.Count;

    public static int JobsUnlockedCount() =>
        Settings != null ? StartingJobs.Union(Settings.jobs.Keys).Count(IsJobUnlocked) : StartingJobs.Count;

    public static bool RequirementsMet(IEnumerable<Requirement> requires) =>
        requires == null || requires.All(RequirementMet);

    /// <summary>One requirement in words, its conditions joined with ", "; withProgress appends the account's progress.</summary>
    public static string Describe(Requirement r, bool withProgress = false)
    {
        if (r == null) return string.Empty;
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(r.job))
        {
            var rank = Mathf.Max(1, r.rank);
            var line = JobName(r.job) + " Renown " + rank;
            // Progress is capped at the target, so an over-achieved requirement reads "(3/3)"
            // rather than "(5/3)".
            if (withProgress) line += " (" + Mathf.Min(MasteryRank(r.job), rank) + "/" + rank + ")";
            parts.Add(line);
        }
        if (r.actCleared > 0) parts.Add("Clear Act " + r.actCleared);
        if (r.runsPlayed > 0)
            parts.Add("Play " + r.runsPlayed + " runs"
                + (withProgress ? " (" + Mathf.Min(ProfileService.RunsPlayed, r.runsPlayed) + "/" + r.runsPlayed + ")" : string.Empty));
        if (r.runsWon > 0)
            parts.Add("Win " + r.runsWon + " run" + (r.runsWon == 1 ? "" : "s")
                + (withProgress ? " (" + Mathf.Min(ProfileService.RunsWon, r.runsWon) + "/" + r.runsWon + ")" : string.Empty));
        if (r.battlesWon > 0)
            parts.Add("Win " + r.battlesWon + " battles"
                + (withProgress ? " (" + Mathf.Min(ProfileService.Profile.totalBattlesWon, r.battlesWon) + "/" + r.battlesWon + ")" : string.Empty));
        if (r.firstRun) parts.Add("Finish your first run");
        if (r.allJobs)
            parts.Add("Unlock every job" + (withProgress ? " (" + JobsUnlockedCount() + "/" + JobCount() + ")" : string.Empty));
        if (!string.IsNullOrEmpty(r.deed))
        {
            var need = Mathf.Max(1, r.count);
            var line = DeedText(r.deed, need);
            // The N0 format adds group separators, so a deed at 12000 of 1000000 reads
            // "(12,000/1,000,000)".
            if (withProgress) line += string.Format(" ({0:N0}/{1:N0})", Mathf.Min(ProfileService.DeedCount(r.deed), need), need);
            parts.Add(line);
        }
        if (r.actReached > 0) parts.Add("Reach Act " + r.actReached);
        if (r.riftsEntered > 0) parts.Add("Open the Rift");
        if (r.councilSize > 0) parts.Add("Seed the Council");
        if (!string.IsNullOrEmpty(r.archiveHas)) parts.Add("Find a document");
        return string.Join(", ", parts);
    }

    /// <summary>A milestone shows its real name unless it has a secret one; the Rift's is revealed once entered.</summary>
    public static bool IsRevealed(Milestone m) =>
        m == null || string.IsNullOrEmpty(m.secretName) || (m.id == RiftId && ProfileService.RiftsEntered > 0);

    /// <summary>
    /// A null milestone counts as revealed, so the null-conditional on the right is what guards
    /// null here.
    /// </summary>
    public static string MilestoneName(Milestone m) => !IsRevealed(m) ? m.secretName : m?.name;

    public static string MilestoneDescription(Milestone m) =>
        !IsRevealed(m) ? m.secretDescription ?? string.Empty : m?.description;

    // --- readables (before/after panels state what an unlock changes) ---

    /// <summary>One deed in words (the ACHIEVEMENTS_DESIGN readout takes its wording
    /// from unlocks.json's deeds.*.text, count baked in; the key's the fallback).</summary>
    public static string DeedText(string deed, int count)
    {
        if (Settings != null && Settings.deeds.TryGetValue(Norm(deed), out var e) && !string.IsNullOrEmpty(e.text))
        {
            // The sheet's text is user-authored, so a malformed placeholder such as "{1}" or a
            // stray brace throws FormatException. The raw text is then shown instead.
            try { return string.Format(e.text, count.ToString("N0")); }
            catch (FormatException) { return e.text; }
        }
        // Fallback when the deed has no sheet text: the raw key plus the count, such as "crits
        // x1,000".
        return deed + " x" + count.ToString("N0");
    }

    /// <summary>The name of a deed in deeds.* ('back_row_hits' → 'Back-row blows landed') or the key as is.</summary>
    public static string DeedName(string deed) =>
        Settings != null && Settings.deeds.TryGetValue(Norm(deed), out var e) && !string.IsNullOrEmpty(e.name) ? e.name : deed;

    /// <summary>The first deed requirement of a job's unlock and the account's progress toward it.</summary>
    public static (string deed, int have, int need)? DeedProgress(string jobId)
    {
        // Only the first deed requirement is read; a job with several deed conditions shows
        // progress toward the first alone.
        var r = EntryFor(jobId)?.requires?.FirstOrDefault(x => !string.IsNullOrEmpty(x?.deed));
        if (r == null) return null;
        var need = Mathf.Max(1, r.count);
        return (r.deed, Mathf.Min(ProfileService.DeedCount(r.deed), need), need);
    }

    /// <summary>The locked jobs with a deed requirement, closest to unlocking first,
    /// for the home screen's peek: each in words with its progress.</summary>
    public static List<string> ClosestLockedJobs(int count) =>
        !Active ? new List<string>() : JobsInTreeOrder().Where(j => !IsJobUnlocked(j.id))
            .Select(j => (id: j.id, prog: DeedProgress(j.id))).Where(x => x.prog.HasValue)
            .OrderByDescending(x => (float)x.prog.Value.have / x.prog.Value.need)
            .Take(count).Select(x => JobName(x.id) + ": " + Describe(EntryFor(x.id).requires, true)).ToList();

    /// <summary>Every readable deed key (ACHIEVEMENTS_DESIGN readout)</summary>
    public static IEnumerable<string> AllDeeds => Settings?.deeds.Keys ?? Enumerable.Empty<string>();

    /// <summary>Every deed's name and lifetime count, as the Unlocks screen lists them.</summary>
    public static List<(string label, string value)> Deeds =>
        AllDeeds.Select(d => (DeedName(d), ProfileService.DeedCount(d).ToString("N0"))).ToList();

    /// <summary>Every milestone and whether the account has earned it; with meta progression off,
    /// every one counts as earned.</summary>
    public static List<(Milestone milestone, bool earned)> Progress =>
        Milestones.Select(m => (m, !Active || ProfileService.HasMetaUnlock(m.id))).ToList();

    /// <summary>The account's records, label and value, in the Unlocks screen's order.</summary>
    public static List<(string label, string value)> Records
    {
        get
        {
            ProfileData p = ProfileService.Profile;
            TimeSpan span = TimeSpan.FromSeconds(Math.Max(0d, p.totalRunTimeSeconds));
            string time = span.TotalHours >= 1
                ? $"{(int)span.TotalHours}h {span.Minutes:00}m"
                : $"{span.Minutes}m {span.Seconds:00}s";
            var records = new List<(string label, string value)>
            {
                ("Runs played", p.runsPlayed.ToString()),
                ("Runs won", p.runsWon.ToString()),
                ("Acts cleared", p.actClears.ToString()),
                ("Best act cleared", p.highestActCleared > 0 ? $"Act {p.highestActCleared}" : "-"),
                ("Deepest floor", p.deepestFloor.ToString()),
                ("Battles won", p.totalBattlesWon.ToString()),
                ("Time played", time),
                ("Renown JP, all jobs", (p.jobMastery?.Values.Sum() ?? 0).ToString()),
                ("Items discovered", (p.discoveredItemIds?.Count ?? 0).ToString()),
                ("Enemies met", (p.discoveredEnemyIds?.Count ?? 0).ToString()),
            };
            // True endings show once a rift has been entered, after runs played and won.
            if (p.riftsEntered > 0) records.Insert(2, ("True endings", p.riftClears.ToString()));
            return records;
        }
    }

    /// <summary>A unlocks.json requires list, ANDed, joined with " + ".</summary>
    public static string Describe(IEnumerable<Requirement> requires, bool withProgress = false) =>
        requires == null ? string.Empty : string.Join(" + ", requires.Select(r => Describe(r, withProgress)).Where(s => s.Length > 0));

    // --- evaluation ---
    /// <summary>Unlock ids newly met by the current renown + deed record, recorded on the profile: jobs and their rank-earned sigils first, then every milestone whose `requires` now hold.</summary>
    public static List<string> Evaluate()
    {
        var newly = new List<string>();
        if (!Active) return newly;

        foreach (var kv in Settings.jobs)
        {
            var jobId = kv.Key;
            // Starting jobs and sheet jobs with an empty requires list never produce a job unlock
            // here. The empty-list case stays locked, since IsJobUnlocked then depends on the
            // profile alone.
            if (!IsStartingJob(jobId) && kv.Value.requires.Count > 0
                && !ProfileService.HasMetaUnlock(JobPrefix + jobId) && RequirementsMet(kv.Value.requires))
            {
                newly.Add(JobPrefix + jobId);
            }
            // This job's sigils, one per Renown rank reached.
            var earned = Mathf.Min(MasteryRank(jobId), kv.Value.lockedSigils.Count);
            for (var i = 0; i < earned; i++)
            {
                var skill = SigilPrefix + kv.Value.lockedSigils[i];
                // The newly check stops a sigil listed twice under one job, or under two jobs,
                // from being reported twice.
                if (!ProfileService.HasMetaUnlock(skill) && !newly.Contains(skill)) newly.Add(skill);
            }
        }
        // Job and sigil unlocks are committed before milestones are checked, so an allJobs
        // requirement sees this pass's new jobs in the same call. Moving this after the milestone
        // loop would delay such milestones by a pass.
        ProfileService.AddMetaUnlocks(newly, true);
        foreach (var m in Milestones)
            if (!ProfileService.HasMetaUnlock(m.id) && RequirementsMet(m.requires)) newly.Add(m.id);
        // Called with the whole list again, so the job and sigil ids already committed are passed
        // a second time.
        ProfileService.AddMetaUnlocks(newly, true);
        return newly;
    }

    // Every locked job, every job's locked sigils, and each milestone marked legacy.
    internal static IEnumerable<string> LegacyUnlockIds()
    {
        if (Settings == null) yield break;
        foreach (var kv in Settings.jobs)
        {
            // Starting jobs are skipped because they are never stored as job: unlocks.
            if (!IsStartingJob(kv.Key)) yield return JobPrefix + kv.Key;
            foreach (var s in kv.Value.lockedSigils) yield return SigilPrefix + s;
        }
        foreach (var m in Settings.milestones)
            if (m.legacy) yield return m.id;
    }

    // --- the full unlock id list ---

    /// <summary>Everything that is (or was) something to unlock, ids only — job:X, sigil:Y, and each milestone's own id (e.g. "act:2").</summary>
    public static IEnumerable<string> AllUnlockIds()
    {
        if (Settings == null) return Enumerable.Empty<string>();
        // Distinct removes a legacy milestone's id, which appears in both sequences.
        return LegacyUnlockIds().Concat(Settings.milestones.Select(m => m.id)).Distinct();
    }

    // --- presentation helpers (unlock panel) ---

    public static string JobName(string jobId) => string.IsNullOrEmpty(jobId) ? string.Empty
        : GameDatabase.Instance?.Get<JobJson>(jobId)?.displayName is { Length: > 0 } n ? n : jobId;
    public static string SigilName(string sigilId)
    {
        if (string.IsNullOrEmpty(sigilId) || GameDatabase.Instance == null) return sigilId ?? string.Empty;
        var a = GameDatabase.Instance.GetAction(sigilId);
        if (a != null) return a.Json.displayName ?? sigilId;
        var p = GameDatabase.Instance.GetPassive(sigilId);
        return p?.Json.displayName ?? sigilId;
    }

    public static string SigilDescription(string sigilId)
    {
        if (string.IsNullOrEmpty(sigilId) || GameDatabase.Instance == null) return string.Empty;
        try
        {
            var a = GameDatabase.Instance.GetAction(sigilId);
            // Prefers the live, built description, then the JSON text, then empty.
            if (a != null) return ActionInstance.FromAbilityForDescription(a, null)?.GetDescription(null) ?? a.Json.description ?? string.Empty;
            var p = GameDatabase.Instance.GetPassive(sigilId);
            if (p != null) return LuaJsonOverrides.GetDescription<PassiveJson>(p, new PassiveLua(new PassiveInstance { passiveId = sigilId })) ?? string.Empty;
        }
        catch (Exception e) { Debug.LogWarning("[MetaProgression] No description for sigil '" + sigilId + "': " + e.Message); }
        return string.Empty;
    }

    public static string SigilKind(string sigilId)
    {
        var a = GameDatabase.Instance?.GetAction(sigilId);
        // Any action type other than Active reads as a spell; anything that is not an action at
        // all reads as a passive.
        if (a != null) return a.Type == SigilActionType.Active ? "Skill" : "Spell";
        return "Passive";
    }

    // --- the unlock panel's readout ---

    /// <summary>What the unlock panel shows for one unlock id.</summary>
    public class UnlockInfo
    {
        public string id;
        public string kind;
        public string name;
        public string description;
        public string source;
        public string jobId;
    }

    /// <summary>What an unlock id unlocks: kind (NEW SIGIL / NEW FEATURE / NEW JOB / NEW ACT), flavor name, its description, and where it's earned.</summary>
    public static UnlockInfo Describe(string unlockId)
    {
        var info = new UnlockInfo { id = unlockId, name = unlockId, description = string.Empty, source = string.Empty, kind = "UNLOCKED" };
        if (string.IsNullOrEmpty(unlockId)) return info;
        if (unlockId.StartsWith(JobPrefix, StringComparison.Ordinal))
        {
            var jobId = unlockId.Substring(JobPrefix.Length);
            var json = GameDatabase.Instance?.Get<JobJson>(jobId);
            info.kind = "NEW JOB"; info.jobId = jobId; info.name = JobName(jobId);
            info.description = json?.description ?? string.Empty;
            // Source is the requires' own words.
            info.source = Describe(EntryFor(jobId)?.requires);
        }
        else if (unlockId.StartsWith(SigilPrefix, StringComparison.Ordinal))
        {
            var sigilId = unlockId.Substring(SigilPrefix.Length);
            var jobId = JobLocking(sigilId, out var rank);
            info.kind = "NEW SIGIL"; info.jobId = jobId; info.name = SigilName(sigilId); info.description = SigilDescription(sigilId);
            info.source = jobId != null ? JobName(jobId) + " Renown " + rank : string.Empty;
        }
        else
        {
            var m = Milestones.FirstOrDefault(x => x.id == unlockId);
            info.kind = unlockId.StartsWith(ActPrefix, StringComparison.Ordinal) ? "NEW ACT" : "NEW FEATURE";
            // An unlock id with no matching milestone keeps its raw id as the name and an empty
            // source.
            if (m != null) { info.name = MilestoneName(m) ?? unlockId; info.description = MilestoneDescription(m) ?? string.Empty; info.source = Describe(m.requires); }
        }
        return info;
    }

    // --- per-run snapshot (design/META_PROGRESSION_DESIGN.md: the keep-or-lose split) ---

    /// <summary>The sheet live is ProfileService's (profile.json.gz); the run gets a snapshot — taken here.</summary>
    public static MetaRunState Run => ExpeditionState.Instance?.Meta;

    public static bool IsTutorialRun => Run?.tutorial ?? false;

    /// <summary>Snapshot the current sheet state for a new expedition (called once by ExpeditionState.StartRun). chosenLeader is an unlock-gated main-menu pick ("" = leadership roll).</summary>
    public static MetaRunState BeginRun(bool tutorial, string chosenLeader)
    {
        var snap = new MetaRunState();
        // Banners queued in the last run are dropped whether or not progression is active.
        pendingAnnouncements.Clear();
        if (!Active) return snap;
        // Ensure any unlock already earned is on the books before the menu is captured.
        Evaluate();

        foreach (var j in GameDatabase.Instance != null
                     ? GameDatabase.Instance.GetAll<JobJson>().Where(x => x != null && !string.IsNullOrEmpty(x.id)).ToList()
                     : new List<JobJson>())
            if (!IsJobUnlocked(j.id)) snap.lockedJobs.Add(Norm(j.id));
        // Every job's locked sigils that aren't unlocked yet.
        foreach (var kv in Settings.jobs)
            foreach (var s in kv.Value.lockedSigils)
                if (!IsSigilUnlocked(s) && !snap.lockedSigils.Contains(s)) snap.lockedSigils.Add(s);

        var acts = ActsUnlocked;
        // The snapshot uses 0 for unlimited; ActsUnlocked uses int.MaxValue for the same thing.
        snap.finalAct = acts == int.MaxValue ? 0 : acts; // 0 = unlimited
        snap.recruitOffers = RecruitOffersUnlocked;
        snap.innJobsLocked = !InnJobsUnlocked;
        snap.riftLocked = !RiftUnlocked;
        snap.autoBattleLocked = !AutoBattleUnlocked;
        snap.tutorial = tutorial;
        // Chosen leader (unlock-gated at the menu): locked or missing -> plain roll; startingJobs are never locked.
        if (!tutorial && !string.IsNullOrEmpty(chosenLeader) && CanChooseLeader && !snap.lockedJobs.Contains(Norm(chosenLeader)))
            snap.chosenLeader = Norm(chosenLeader);
        return snap;
    }

    /// <summary>Availability from this run's snapshot, not the live sheet; true when no run is active.</summary>
    public static bool IsJobAvailableThisRun(string jobId) => Run == null || string.IsNullOrEmpty(jobId) || !Run.IsJobLocked(jobId);

    public static bool IsSigilAvailableThisRun(string sigilId) => Run == null || string.IsNullOrEmpty(sigilId) || !Run.IsSigilLocked(sigilId);

    public static bool InnJobsThisRun => !(Run?.innJobsLocked ?? false);

    public static bool RiftThisRun => !(Run?.riftLocked ?? false);

    public static bool AutoBattleThisRun => !(Run?.autoBattleLocked ?? false);

    /// <summary>Recruitment sign-ups per expedition (snapshot; 2 when there is no run or an old save has 0).</summary>
    public static int RecruitOffersThisRun => Run != null && Run.recruitOffers > 0 ? Mathf.Clamp(Run.recruitOffers, 1, 2) : 2;

    /// <summary>The leader: the tutorial's scripted one, the main-menu pick, or a random job not locked for this run.</summary>
    public static JobJson PickLeaderJob(List<JobJson> allJobs)
    {
        if (allJobs == null || allJobs.Count == 0) return null;
        // The tutorial's scripted leader takes precedence over any menu pick.
        var forced = Run == null ? null : (Run.tutorial ? Tutorial?.leader?.job : Run.chosenLeader); // tutorial beats a pick (the menu doesn't offer one then; belt and braces)
        if (!string.IsNullOrEmpty(forced))
        {
            var j = allJobs.FirstOrDefault(j => j != null && string.Equals(j.id, forced, StringComparison.OrdinalIgnoreCase));
            // A forced id missing from allJobs falls through to the random roll rather than
            // returning null.
            if (j != null) return j;
        }
        var open = allJobs.Where(j => j != null && IsJobAvailableThisRun(j.id)).ToList(); // a list with every job locked rolls from the whole list
        // When every job is locked, the roll uses the whole list, so a leader is always returned
        // for a non-empty list.
        if (open.Count == 0) open = allJobs;
        // The leader's job rolls on the seeded JOB stream (JOB_GENERATION_DESIGN.md).
        return open[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Job, 0, open.Count)];
    }

    /// <summary>The scripted leader's sigil id (null past the tutorial).</summary>
    public static string TutorialLeaderSigil => IsTutorialRun ? Tutorial?.leader?.sigil : null;

    /// <summary>The scripted leader's personality line (null past the tutorial).</summary>
    public static string TutorialLeaderPersonality => IsTutorialRun ? Tutorial?.leader?.personality : null;

    /// <summary>The tutorial's next scripted recruit whose job no party member has yet (temporary jobs aside), or null.</summary>
    public static ScriptedMember NextTutorialRecruit(Party party)
    {
        if (!IsTutorialRun || Tutorial == null || Tutorial.recruits == null) return null;
        foreach (var scripted in Tutorial.recruits)
        {
            if (scripted == null || string.IsNullOrEmpty(scripted.job)) continue;
            // Temporary jobs are ignored, so a member borrowing a job does not satisfy that
            // scripted recruit.
            if (party?.PartyMembers != null && party.PartyMembers.Any(m => m?.AvailableJobs != null && m.AvailableJobs.Any(
                    j => j != null && !j.isTemporary && string.Equals(j.jobId, scripted.job, StringComparison.OrdinalIgnoreCase)))) continue;
            return scripted;
        }
        return null;
    }

    // --- stat deeds (design/ACHIEVEMENTS_DESIGN.md) ---

    /// <summary>A party member with a job earned jp: the run's JP record and the account's, which queues a renown-crossing "X Renown N!" banner and re-evaluates job unlocks. Temporary jobs don't count.</summary>
    public static void RecordJobPoints(PartyMember member, int jp)
    {
        // Non-positive JP and temporary jobs return before anything is recorded, so neither the
        // run tally nor the account changes.
        if (jp <= 0 || member?.currentJob == null || member.currentJob.isTemporary
            || string.IsNullOrEmpty(member.currentJob.jobId)) return;
        if (!Active) return;
        var key = Norm(member.currentJob.jobId);
        var run = Run;
        // The run keeps its own per-job tally alongside the account's, so MasteryGainsThisRun can
        // rebuild before-and-after values.
        if (run != null) run.masteryEarned[key] = run.masteryEarned.TryGetValue(key, out var was) ? was + jp : jp;
        // The rank is read on both sides of the add, so a single award that crosses several ranks
        // raises one banner showing the final rank.
        var rankBefore = MasteryRank(key);
        ProfileService.AddJobMastery(key, jp);
        var rankAfter = MasteryRank(key);
        if (rankAfter > rankBefore) pendingAnnouncements.Add(("MasteryRank_" + key, JobName(key) + " Renown " + rankAfter + "!"));
        AnnounceNewJobs();
    }

    /// <summary>Ticks a persistent deed counter by `amount`, re-evaluating unlocks.</summary>
    public static void RecordDeed(string deed, int amount = 1)
    {
        if (amount <= 0 || string.IsNullOrEmpty(deed) || !Active) return;
        deed = Norm(deed);
        var run = Run;
        // The deed key is Norm'd before both tallies are updated, so "Crits" and "crits" count
        // together.
        if (run != null) run.deedsEarned[deed] = run.deedsEarned.TryGetValue(deed, out var was) ? was + amount : amount;
        ProfileService.AddDeed(deed, amount);
        // The new count might unlock a job via its deed requirements.
        AnnounceNewJobs();
    }

    /// <summary>Queues a "<job> unlocked!" banner for each job unlock a fresh evaluation finds.</summary>
    private static void AnnounceNewJobs()
    {
        // Only job unlocks get a banner here. Sigils and milestones found by the same pass are
        // recorded silently.
        foreach (var newly in Evaluate())
        {
            if (!newly.StartsWith(JobPrefix, StringComparison.Ordinal)) continue;
            var jobId = newly.Substring(JobPrefix.Length);
            pendingAnnouncements.Add(("Unlocked_" + jobId, JobName(jobId) + " unlocked!"));
        }
    }

    /// <summary>Drains the queued unlock/rank banners for the caller to show.</summary>
    public static List<(string key, string text)> TakeAnnouncements()
    {
        // Returns a copy and clears the queue, so each banner is handed out once.
        var copy = new List<(string key, string text)>(pendingAnnouncements);
        pendingAnnouncements.Clear();
        return copy;
    }

    // --- deed hooks: battle code calls these. They count only party actions
    //     (never previews); all of these no-op when progression is inactive.

    private static readonly List<(string key, string text)> pendingAnnouncements = new();
    /// <summary>
    /// Units with UnpreviewedUnit set are skipped, so preview runs never add to deed counts.
    /// </summary>
    private static bool PartyActs(BattleUnit actor) => actor != null && !actor.IsEnemy && actor.UnpreviewedUnit == null;

    public static void OnHitLanded(BattleUnit caster, BattleUnit target, bool isCrit)
    {
        // Only party hits on real enemy units count; a crit from the back row ticks both deeds.
        if (!PartyActs(caster) || target == null || !target.IsEnemy || target.UnpreviewedUnit != null) return;
        if (isCrit) RecordDeed("crits");
        if (caster.Position != null && caster.Position.IsBackRow()) RecordDeed("back_row_hits");
    }

    public static void OnHealed(BattleUnit healer, BattleUnit target, float healed)
    {
        if (!PartyActs(healer) || target == null || target.IsEnemy || healed < 1) return;
        // Fractional healing is floored, so 3.9 adds 3, and anything under 1 adds nothing.
        RecordDeed("healing", Mathf.FloorToInt(healed));
    }

    public static void OnStatusApplied(StatusInstance inst, BattleUnit target, BattleUnit applier)
    {
        if (!PartyActs(applier) || target == null || target.UnpreviewedUnit != null) return;
        var category = inst?.Header?.Json?.category;
        // The category test is case-insensitive; statuses in any other category, or placed on the
        // other side, count for nothing.
        if (target.IsEnemy && string.Equals(category, "debuff", StringComparison.OrdinalIgnoreCase)) RecordDeed("debuffs");
        else if (!target.IsEnemy && string.Equals(category, "buff", StringComparison.OrdinalIgnoreCase)) RecordDeed("buffs");
    }

    public static void OnInterrupted(BattleUnit interrupter, BattleUnit target)
    {
        if (PartyActs(interrupter) && target != null && target.IsEnemy) RecordDeed("interrupts");
    }

    /// <summary>Non-proc party actions: counts defends.</summary>
    public static void OnActionUsed(ActionInstance instance, bool isProc)
    {
        if (isProc || instance == null || !PartyActs(instance.caster)) return;
        if (string.Equals(instance.Source?.Id, "defend", StringComparison.OrdinalIgnoreCase)) RecordDeed("defends");
    }

    /// <summary>Battle end check: a won battle with any living ally down to ≤25% HP is a close call.</summary>
    public static void OnBattleWon(IEnumerable<BattleUnit> party)
    {
        if (!Active || party == null) return;
        // The test is inclusive, so an ally at exactly 25 of 100 HP counts. One deed is added per
        // battle, however many allies qualify.
        if (party.Any(p => p != null && p.IsAlive() && p.CurrHP <= p.MaxHP * 0.25f)) RecordDeed("close_calls");
    }

    /// <summary>A member signed up (the recruitment counter).</summary>
    public static void OnRecruited() => RecordDeed("recruits");

    /// <summary>Expedition over: a tutorial run marks the tutorial complete, and unlock evaluation runs once more.</summary>
    public static void EndRun()
    {
        if (!Active) return;
        // The tutorial is marked complete before evaluating, so firstRun requirements can unlock
        // on this same call.
        if (IsTutorialRun) ProfileService.MarkTutorialComplete();
        Evaluate();
    }

    /// <summary>A job that earned renown this expedition: JP earned, its JP and rank before and after. Read by RunRecap's results.</summary>
    public class MasteryGain { public string jobId, jobName; public int earned, jpBefore, jpAfter, rankBefore, rankAfter; }

    public static List<MasteryGain> MasteryGainsThisRun()
    {
        var gains = new List<MasteryGain>();
        var run = Run;
        if (!Active || run?.masteryEarned == null) return gains;
        foreach (var kv in run.masteryEarned)
        {
            if (kv.Value <= 0) continue;
            var after = MasteryJp(kv.Key);
            // Before is derived as the current JP minus this run's tally, floored at 0 in case the
            // account total is now below what the run recorded.
            var before = Mathf.Max(0, after - kv.Value);
            gains.Add(new MasteryGain { jobId = kv.Key, jobName = JobName(kv.Key), earned = kv.Value,
                jpBefore = before, jpAfter = after, rankBefore = RankFor(before), rankAfter = RankFor(after) });
        }
        return gains.OrderByDescending(g => g.earned).ToList();
    }
}
