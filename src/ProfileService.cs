using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The persistent player profile: discovered catalog entries, run/battle history, lifetime
/// records, and options. One small JSON file at
/// <c>Application.persistentDataPath/profile.json</c>, loaded and cached lazily on first use —
/// there's deliberately no boot scene or load step to thread through.
/// </summary>
public static class ProfileService
{
    /// <summary>Test hook: when set, the profile file lives here instead of persistentDataPath.</summary>
    public static string DirectoryOverride;

    /// <summary>When set, the profile is recorded even in batch mode.</summary>
    public static bool ForceRecordInBatchMode;

    /// <summary>
    /// Stamped onto every profile after loading. Raising it needs a matching step in
    /// MigrateIfNeeded, or older files skip the new conversion.
    /// </summary>
    public const int CurrentVersion = 3;

    /// <summary>
    /// Meant to be read only after EnsureLoaded. Before the first access it is null.
    /// </summary>
    static ProfileData data;
    static bool loaded;
    static bool dirty;
    /// <summary>
    /// Nesting counter for BeginSuppressDiscovery/EndSuppressDiscovery. Discovery hooks do nothing
    /// while it is above zero.
    /// </summary>
    static int suppressDepth;

    /// <summary>
    /// Null means the player never chose, so the consumer applies its own default.
    /// </summary>
    public static bool? StoryEnabled => Profile.storyEnabled;

    public static void SetStoryEnabled(bool enabled)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.storyEnabled == enabled) return;
        data.storyEnabled = enabled;
        dirty = true;
    }

    /// <summary>Times a story scene has been shown to this player (0 if never). The archive's
    /// times-read count; drives the "read N times" line.</summary>
    public static int StorySeenCount(string id)
    {
        // Unlike the other id lookups, story ids are neither trimmed nor lower-cased, so "Intro"
        // and "intro" count separately.
        if (string.IsNullOrEmpty(id)) return 0;
        return Profile.storySeen != null && Profile.storySeen.TryGetValue(id, out int n) ? n : 0;
    }

    /// <summary>Called each time a story scene is shown; bumps its times-read count.
    /// Persisted on the next flush.</summary>
    public static void MarkStorySeen(string id)
    {
        if (IsHeadless || string.IsNullOrEmpty(id)) return;
        EnsureLoaded();
        // The ordinal comparer keeps story counts case-sensitive, matching StorySeenCount.
        data.storySeen ??= new Dictionary<string, int>(StringComparer.Ordinal);
        data.storySeen.TryGetValue(id, out int prev);
        // A missing key leaves prev at 0, so the first showing stores 1 and the third stores 3.
        data.storySeen[id] = prev + 1;
        dirty = true;
    }

    /// <summary>Document ids the player has read in the Archive.</summary>
    public static IReadOnlyList<string> Archive => Profile.archive ?? new List<string>();

    /// <summary>Whether a document id is already archived.</summary>
    public static bool HasDocument(string id)
    {
        return !string.IsNullOrEmpty(id) && Profile.archive != null && Profile.archive.Contains(id);
    }

    /// <summary>Archives a document exactly once; true if this is the first time.</summary>
    public static bool AddDocument(string id)
    {
        if (IsHeadless || string.IsNullOrEmpty(id)) return false;
        EnsureLoaded();
        data.archive ??= new List<string>();
        // A duplicate id returns false and leaves the profile clean, so callers can treat true as
        // "newly found".
        if (data.archive.Contains(id)) return false;
        data.archive.Add(id);
        dirty = true;
        return true;
    }

    /// <summary>The lifetime run-history archive (appended when a run concludes); for the
    /// profile screen's Recent Runs list. Chronological; newest appended last.</summary>
    public static IReadOnlyList<RunRecord> RunHistoryRecords => Profile.runHistory ?? new List<RunRecord>();

    /// <summary>Mutable run-history list for <see cref="RunHistory"/>; marks the profile dirty.</summary>
    internal static List<RunRecord> EditRunHistory()
    {
        // Returns null when headless, so callers must expect null and skip their edit.
        if (IsHeadless) return null;
        EnsureLoaded();
        data.runHistory ??= new List<RunRecord>();
        // Marked dirty before the caller edits, since edits to the returned list happen out of
        // sight of this class.
        dirty = true;
        return data.runHistory;
    }

    /// <summary>
    /// DirectoryOverride replaces only the folder. The file name stays profile.json, and the .tmp
    /// and .bak siblings follow it.
    /// </summary>
    static string ProfilePath => System.IO.Path.Combine(DirectoryOverride ?? Application.persistentDataPath, "profile.json");
    static string ProfileTempPath => ProfilePath + ".tmp";
    static string ProfileBackupPath => ProfilePath + ".bak";
    /// <summary>
    /// These sets mirror the matching lists in data, for fast lookups. Every add or clear must
    /// touch both, or the next save drops or duplicates entries.
    /// </summary>
    static readonly HashSet<string> itemSet = new HashSet<string>(StringComparer.Ordinal);
    static readonly HashSet<string> enemySet = new HashSet<string>(StringComparer.Ordinal);
    static readonly HashSet<string> unlockSet = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Not persisted. It holds only the keys found since the last BeginBattleDiscoveryWindow.
    /// </summary>
    static readonly HashSet<string> discoveredThisBattle = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Headless runs, with a presenter override or batch mode without ForceRecordInBatchMode, still
    /// read the profile but never change or save it.
    /// </summary>
    static bool IsHeadless => BattleController.PresenterOverride != null
                              || (Application.isBatchMode && !ForceRecordInBatchMode);

    /// <summary>The resolved profile file path; for the save/watchdog self-tests.</summary>
    internal static string FilePathForTests => ProfilePath;

    /// <summary>Drops the cached profile so the next access lazily reloads from disk; lets
    /// save-lifecycle tests simulate a restart without a boot scene.</summary>
    internal static void ReloadForTests()
    {
        // The sets are not cleared here. EnsureLoaded clears and rebuilds them on the next access.
        loaded = false;
        dirty = false;
    }

    static void EnsureLoaded()
    {
        // loaded is set before reading, so a missing or corrupt file leaves a default profile
        // instead of retrying the read on every access.
        if (loaded) return;
        loaded = true;
        data = new ProfileData();
        var parsed = TryReadProfile(ProfilePath);
        // The backup is consulted only when the main file is missing or fails to parse.
        if (parsed == null && File.Exists(ProfileBackupPath))
        {
            parsed = TryReadProfile(ProfileBackupPath);
            // The error is logged only when a main file exists but is unreadable. A lone backup
            // with no main file is recovered silently.
            if (parsed != null && File.Exists(ProfilePath))
                Debug.LogError("[ProfileService] Main profile unreadable; recovered the previous version " +
                    "from profile.json.bak.");
        }
        // Migration runs before the clean-up below, so unlock ids it adds are trimmed, lower-cased
        // and deduplicated with the rest.
        if (parsed != null) data = MigrateIfNeeded(parsed);
        itemSet.Clear();
        enemySet.Clear();
        // Blank ids are dropped and the rest are trimmed and lower-cased. "Weapon:Blade " and
        // "weapon:blade" collapse into one entry.
        foreach (var id in data.discoveredItemIds ?? new List<string>())
            if (!string.IsNullOrWhiteSpace(id)) itemSet.Add(id.Trim().ToLowerInvariant());
        foreach (var id in data.discoveredEnemyIds ?? new List<string>())
            if (!string.IsNullOrWhiteSpace(id)) enemySet.Add(id.Trim().ToLowerInvariant());
        // The lists are rebuilt from the sets, so a list and its set hold the same entries.
        // NotifyItemAcquired relies on this, since it appends to the list only when the set
        // accepted the key.
        data.discoveredItemIds = new List<string>(itemSet);
        data.discoveredEnemyIds = new List<string>(enemySet);
        unlockSet.Clear();
        foreach (var id in data.metaUnlocks ?? new List<string>())
            if (!string.IsNullOrWhiteSpace(id)) unlockSet.Add(id.Trim().ToLowerInvariant());
        data.metaUnlocks = new List<string>(unlockSet);
        // Unseen unlocks are normalized the same way but kept as a list. They are not checked
        // against metaUnlocks.
        data.unseenUnlocks = (data.unseenUnlocks ?? new List<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim().ToLowerInvariant()).Distinct().ToList();
        // Keys that differ only by case or spaces are merged by summing. "Knight"=3 and "knight
        // "=4 become "knight"=7. Zero or negative values are dropped.
        var masteryClean = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var kv in data.jobMastery ?? new Dictionary<string, int>())
        {
            if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value <= 0) continue;
            string key = kv.Key.Trim().ToLowerInvariant();
            masteryClean.TryGetValue(key, out int prev);
            masteryClean[key] = prev + kv.Value;
        }
        // After loading, jobMastery and deeds are never null. SetDeedCount and SetJobMastery index
        // them without a null check.
        data.jobMastery = masteryClean;
        // Same merge rule as mastery. Deeds with blank names or counts at or below zero are
        // discarded.
        var deedsClean = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var kv in data.deeds ?? new Dictionary<string, int>())
        {
            if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value <= 0) continue;
            string key = kv.Key.Trim().ToLowerInvariant();
            deedsClean.TryGetValue(key, out int prev);
            deedsClean[key] = prev + kv.Value;
        }
        data.deeds = deedsClean;
    }

    static ProfileData TryReadProfile(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var parsed = JsonConvert.DeserializeObject<ProfileData>(File.ReadAllText(path));
            // A file holding only the JSON literal null parses without error but yields null, so
            // it is logged and treated like a corrupt file.
            if (parsed == null) Debug.LogError($"[ProfileService] {System.IO.Path.GetFileName(path)} deserialized to null.");
            return parsed;
        }
        catch (Exception e)
        {
            // Any read or parse failure returns null, so the caller can fall back to the backup or
            // to defaults.
            Debug.LogError($"[ProfileService] Corrupt {System.IO.Path.GetFileName(path)}: {e.Message}");
            return null;
        }
    }

    static ProfileData MigrateIfNeeded(ProfileData parsed)
    {
        // The steps are cumulative, not exclusive. A version 1 profile gets both; a version 2
        // profile gets only the volume step.
        if (parsed.version < 2) GrandfatherUnlocks(parsed);
        if (parsed.version < 3) HalveOldVolumes(parsed);
        // The version is always overwritten with CurrentVersion, whatever number the file carried.
        parsed.version = CurrentVersion;
        return parsed;
    }

    // v2 -> v3: convert only the volumes the player actually set, leaving absent ones absent.
    static void HalveOldVolumes(ProfileData parsed)
    {
        // Only stored values are converted. A null volume stays null so the project default still
        // applies.
        if (parsed.soundVolume is float s0) parsed.soundVolume = SoundSettings.FromLinear(s0);
        if (parsed.menuSoundVolume is float m0) parsed.menuSoundVolume = SoundSettings.FromLinear(m0);
        if (parsed.musicVolume is float mu0) parsed.musicVolume = SoundSettings.FromLinear(mu0);
    }

    // v1 -> v2: a profile that has played runs gets the legacy unlocks (added idempotently),
    // a completed tutorial, and a highest cleared act derived from its old records.
    static void GrandfatherUnlocks(ProfileData parsed)
    {
        // A profile with no runs played gets nothing here. It keeps version 1's locked state and
        // the tutorial stays incomplete.
        if (parsed.runsPlayed <= 0) return;
        parsed.metaUnlocks ??= new List<string>();
        foreach (var id in MetaProgression.LegacyUnlockIds())
            if (!parsed.metaUnlocks.Contains(id)) parsed.metaUnlocks.Add(id);
        parsed.tutorialComplete = true;
        // Falls back to 3 when settings or balance data are not available during load.
        int finalAct = MasterSettings.Instance?.gameBalance?.generalBalance?.finalAct ?? 3;
        // With a win, the final act counts as cleared. Without one, the act before the deepest
        // reached does: deepestAct 3 gives 2, and 0 clamps to 0.
        int legacyAct = parsed.runsWon > 0 ? finalAct : Mathf.Max(0, parsed.deepestAct - 1);
        // Max keeps any higher value the profile already recorded.
        parsed.highestActCleared = Mathf.Max(parsed.highestActCleared, legacyAct);
    }

    /// <summary>
    /// Normalizes a scoped item id: trimmed and lower-cased, old <c>armor:</c> ids become
    /// <c>chest:</c> (so pre-relabel profiles keep their discovery flags), and the prefix is kept.
    /// An empty or unscoped id returns null so callers no-op.
    /// </summary>
    static string NormalizeItemId(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        id = id.Trim().ToLowerInvariant();
        // An id without a scope prefix such as "weapon:" is rejected, so bare ids never reach the
        // catalogue.
        if (id.IndexOf(':') < 0) return null;
        // "armor:iron_plate" becomes "chest:iron_plate". Other prefixes pass through unchanged.
        if (id.StartsWith("armor:", StringComparison.Ordinal)) id = "chest:" + id.Substring("armor:".Length);
        return id;
    }

    // ---- Read-only record (Story recap subtitle, loss-screen stats) ----

    public static ProfileData Profile { get { EnsureLoaded(); return data; } }
    public static int RunsPlayed => Profile.runsPlayed;
    public static int RunsWon => Profile.runsWon;
    public static int DeepestFloorEver => Profile.deepestFloor;

    // ---- Catalog + collection queries (no side effects) ----

    /// <summary>Whether a scoped item id (e.g. "weapon:knight_blade") is in the collection.</summary>
    public static bool IsItemDiscovered(string scopedId)
    {
        var key = NormalizeItemId(scopedId);
        if (key == null) return false;
        EnsureLoaded();
        return itemSet.Contains(key);
    }

    public static bool IsEnemyDiscovered(string enemyId)
    {
        if (string.IsNullOrWhiteSpace(enemyId)) return false;
        EnsureLoaded();
        string key = enemyId.Trim().ToLowerInvariant();
        // A bare enemy id is looked up as "enemy:<id>", because the set stores only scoped keys.
        if (key.IndexOf(':') < 0) key = "enemy:" + key;
        return enemySet.Contains(key);
    }

    /// <summary>
    /// Fresh-acquisition hook. The scoped id (<c>weapon:knight_blade</c>) is the collection key;
    /// a bare or unknown id is a no-op.
    /// </summary>
    public static void NotifyItemAcquired(string itemId)
    {
        if (IsHeadless || suppressDepth > 0) return;
        var key = NormalizeItemId(itemId);
        if (key == null) return;
        // Only ids the loaded GameDatabase knows are recorded. With no database, nothing is
        // recorded.
        if (GameDatabase.Instance == null || GameDatabase.Instance.Get<ItemJson>(key) == null) return;
        EnsureLoaded();
        // A failed set add means already discovered. The list, the battle badge and the run
        // counter are then left alone.
        if (!itemSet.Add(key)) return;
        data.discoveredItemIds.Add(key);
        discoveredThisBattle.Add(key);
        dirty = true;
        // The run counter counts only first-ever discoveries, not repeat pickups.
        if (ExpeditionState.Instance != null) ExpeditionState.Instance.NewDiscoveriesThisRun++;
    }

    public static void NotifyEnemyEncountered(string enemyId)
    {
        if (IsHeadless || suppressDepth > 0) return;
        if (string.IsNullOrWhiteSpace(enemyId)) return;
        string bareId = enemyId.Trim().ToLowerInvariant();
        // Either "enemy:x" or "x" is accepted. The database is queried with the bare id, while the
        // set stores the scoped one.
        if (bareId.StartsWith("enemy:", StringComparison.Ordinal))
            bareId = bareId.Substring("enemy:".Length);
        // Guards against an input of just "enemy:", which leaves nothing after the prefix is
        // stripped.
        if (bareId.Length == 0) return;
        if (GameDatabase.Instance == null || GameDatabase.Instance.GetEnemy(bareId) == null) return;
        string scoped = "enemy:" + bareId;
        EnsureLoaded();
        if (!enemySet.Add(scoped)) return;
        data.discoveredEnemyIds.Add(scoped);
        dirty = true;
        if (ExpeditionState.Instance != null) ExpeditionState.Instance.NewDiscoveriesThisRun++;
    }

    // ---- "New" badges for the battle item menu: per-battle write trace, read on menu refresh ----

    public static void BeginBattleDiscoveryWindow() => discoveredThisBattle.Clear();
    public static bool WasDiscoveredThisBattle(string itemId)
    {
        string key = NormalizeItemId(itemId);
        return key != null && discoveredThisBattle.Contains(key);
    }

    public static void BeginSuppressDiscovery() => suppressDepth++;
    /// <summary>
    /// Clamped at zero, so an unmatched End cannot leave the counter negative and re-enable
    /// suppression early.
    /// </summary>
    public static void EndSuppressDiscovery() => suppressDepth = Math.Max(0, suppressDepth - 1);

    // ---- Run / battle / expedition hooks ----

    public static void NotifyRunStarted()
    {
        if (IsHeadless) return;
        EnsureLoaded();
        // Flushed at once so a run counts as played even if the game closes before the run ends.
        data.runsPlayed++;
        dirty = true;
        FlushIfDirty();
    }

    public static void NotifyBattleWon()
    {
        if (IsHeadless) return;
        EnsureLoaded();
        data.totalBattlesWon++;
        dirty = true;
    }

    public static void NotifyActCleared(int act)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        data.actClears++;
        if (act > data.highestActCleared) data.highestActCleared = act;
        dirty = true;
    }

    public static void NotifyRunWon()
    {
        if (IsHeadless) return;
        EnsureLoaded();
        data.runsWon++;
        dirty = true;
    }
    /// <summary>Lifetime rift clears + entries.</summary>
    public static int RiftClears => Profile.riftClears;
    public static int RiftsEntered => Profile.riftsEntered;

    public static void NotifyRiftEntered()
    {
        if (IsHeadless) return;
        EnsureLoaded();
        data.riftsEntered++;
        dirty = true;
    }

    public static void NotifyRiftCleared()
    {
        if (IsHeadless) return;
        EnsureLoaded();
        data.riftClears++;
        dirty = true;
    }

    /// <summary>Highest ascension unlocked = one past the highest rung won (0 until a first win);
    /// the difficulty picker offers rungs 0 .. this. Works off the legacy runsWon for pre-ascension
    /// profiles.</summary>
    public static int AscensionUnlocked =>
        Ascension.Clamp(Profile.ascensionUnlocked ?? (Profile.runsWon > 0 ? 1 : 0));
    public static bool NotifyAscensionWon(int level)
    {
        if (IsHeadless) return false;
        EnsureLoaded();
        // Winning rung 2 unlocks rung 3, after clamping to the ascension range.
        int unlocked = Ascension.Clamp(level + 1);
        // Compares against AscensionUnlocked, so the legacy runsWon fallback counts and a lower or
        // repeat win changes nothing.
        if (unlocked <= AscensionUnlocked) return false;
        data.ascensionUnlocked = unlocked;
        dirty = true;
        return true;
    }

    public static void SyncRunProgress()
    {
        if (IsHeadless) return;
        var x = ExpeditionState.Instance;
        if (x == null) return;
        EnsureLoaded();
        // Records only ever increase. A shallower floor or act than the stored best leaves the
        // profile clean.
        if (x.currentFloorNumber > data.deepestFloor) { data.deepestFloor = x.currentFloorNumber; dirty = true; }
        if (x.CurrentAct > data.deepestAct) { data.deepestAct = x.CurrentAct; dirty = true; }
        // Run history syncs after the depth records, even if neither record changed.
        RunHistory.Sync();
    }

    /// <summary>Once per run end (victory OR zero active): lifetime run time. Also syncs the
    /// deepest records and flushes immediately — runs end rarely.</summary>
    public static void RecordRunEnd()
    {
        if (IsHeadless) return;
        EnsureLoaded();
        var x = ExpeditionState.Instance;
        if (x != null)
        {
            // Time is added, not replaced, so calling this more than once per run counts the run
            // time again.
            data.totalRunTimeSeconds += x.RunTimeSeconds;
            if (x.currentFloorNumber > data.deepestFloor) data.deepestFloor = x.currentFloorNumber;
            if (x.CurrentAct > data.deepestAct) data.deepestAct = x.CurrentAct;
            dirty = true;
        }
        FlushIfDirty();
    }

    public static int HighestActCleared => Profile.highestActCleared;

    public static bool TutorialComplete => Profile.tutorialComplete;

    public static bool HasMetaUnlock(string id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        EnsureLoaded();
        // Stored ids are trimmed and lower-cased, so callers must pass an id without surrounding
        // spaces. Only case is normalized here.
        return unlockSet.Contains(id.ToLowerInvariant());
    }

    public static void AddMetaUnlocks(IEnumerable<string> ids, bool reveal)
    {
        if (IsHeadless || ids == null) return;
        EnsureLoaded();
        foreach (var raw in ids)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string id = raw.Trim().ToLowerInvariant();
            // The set gate keeps metaUnlocks free of duplicates. Each new id is added to both the
            // set and the list.
            if (!unlockSet.Add(id)) continue;
            data.metaUnlocks.Add(id);
            // With reveal set, only a newly granted unlock is queued for the "new" badge.
            // Re-granting an owned id never re-badges it.
            if (reveal && !data.unseenUnlocks.Contains(id)) data.unseenUnlocks.Add(id);
            dirty = true;
        }
    }

    public static IReadOnlyList<string> UnseenUnlocks => Profile.unseenUnlocks ?? new List<string>();
    public static bool IsUnlockUnseen(string id)
        => !string.IsNullOrEmpty(id) && (Profile.unseenUnlocks?.Contains(id.ToLowerInvariant()) ?? false);

    public static void MarkUnlocksSeen()
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.unseenUnlocks == null || data.unseenUnlocks.Count == 0) return;
        // This flushes at once, unlike most setters, so badges the player has dismissed stay
        // dismissed after a crash.
        data.unseenUnlocks.Clear();
        dirty = true;
        FlushIfDirty();
    }

    public static int JobMasteryJp(string jobId)
    {
        if (string.IsNullOrEmpty(jobId)) return 0;
        EnsureLoaded();
        return data.jobMastery != null && data.jobMastery.TryGetValue(jobId.ToLowerInvariant(), out int jp) ? jp : 0;
    }

    public static void AddJobMastery(string jobId, int jp)
    {
        if (IsHeadless || jp <= 0 || string.IsNullOrEmpty(jobId)) return;
        EnsureLoaded();
        data.jobMastery ??= new Dictionary<string, int>(StringComparer.Ordinal);
        string key = jobId.ToLowerInvariant();
        data.jobMastery.TryGetValue(key, out int prev);
        data.jobMastery[key] = prev + jp;
        dirty = true;
    }

    public static int DeedCount(string deed)
    {
        if (string.IsNullOrEmpty(deed)) return 0;
        EnsureLoaded();
        return data.deeds != null && data.deeds.TryGetValue(deed.ToLowerInvariant(), out int n) ? n : 0;
    }

    public static void AddDeed(string deed, int amount)
    {
        if (IsHeadless || amount <= 0 || string.IsNullOrEmpty(deed)) return;
        EnsureLoaded();
        data.deeds ??= new Dictionary<string, int>(StringComparer.Ordinal);
        string key = deed.ToLowerInvariant();
        data.deeds.TryGetValue(key, out int prev);
        data.deeds[key] = prev + amount;
        dirty = true;
    }
    /// <summary>Sets a counter to an absolute value (clamped at 0) and flushes; for counters that
    /// track derived totals.</summary>
    public static void SetDeedCount(string deed, int count)
    {
        if (IsHeadless || string.IsNullOrEmpty(deed)) return;
        EnsureLoaded();
        // No null check is needed: loading always leaves deeds as a dictionary. Negative counts
        // are stored as 0.
        data.deeds[deed.ToLowerInvariant()] = Mathf.Max(0, count);
        dirty = true;
        FlushIfDirty();
    }
    public static void MarkTutorialComplete()
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.tutorialComplete) return;
        data.tutorialComplete = true;
        dirty = true;
    }

    public static string LastChosenLeader => Profile.lastChosenLeader;

    public static void SetLastChosenLeader(string jobId)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.lastChosenLeader == jobId) return;
        data.lastChosenLeader = jobId;
        dirty = true;
    }

    public static void ResetMetaProgress(bool all)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (all)
        {
            // all=true grants every unlock and skips the tutorial. It clears nothing and leaves
            // mastery, deeds and act records as they are.
            AddMetaUnlocks(MetaProgression.AllUnlockIds(), reveal: false);
            data.tutorialComplete = true;
        }
        else
        {
            // The set is cleared together with its list so later HasMetaUnlock calls agree with
            // the saved data.
            unlockSet.Clear();
            data.metaUnlocks.Clear();
            data.unseenUnlocks.Clear();
            data.jobMastery.Clear();
            data.deeds.Clear();
            data.highestActCleared = 0;
            data.tutorialComplete = false;
            data.lastChosenLeader = null;
        }
        dirty = true;
        FlushIfDirty();
    }

    /// <summary>Wipes all records (catalog, stats, run memory) but keeps the options the player
    /// already set — a wipe shouldn't also mute the game. Immediate flush (rare, destructive).</summary>
    public static void ResetProgress()
    {
        if (IsHeadless) return;
        EnsureLoaded();
        // Only options carry over. Catalogue, records, unlocks, mastery, deeds, archive, story
        // counts, tutorial tips, run history and last leader all return to ProfileData defaults.
        data = new ProfileData
        {
            soundVolume = data.soundVolume, menuSoundVolume = data.menuSoundVolume, musicVolume = data.musicVolume,
            intentNumbersEnabled = data.intentNumbersEnabled, intentEffectsEnabled = data.intentEffectsEnabled,
            intentLinesEnabled = data.intentLinesEnabled, advancedTooltipsEnabled = data.advancedTooltipsEnabled,
            jobMasteryEnabled = data.jobMasteryEnabled, clickToAttackEnabled = data.clickToAttackEnabled,
            screenShakeEnabled = data.screenShakeEnabled, experimentalArtEnabled = data.experimentalArtEnabled,
            swapEnemyBars = data.swapEnemyBars,
            battleHudStyle = data.battleHudStyle,
            smashFoeCharge = data.smashFoeCharge,
            smashAbilityMenu = data.smashAbilityMenu,
            backRowBars = data.backRowBars, rememberCursor = data.rememberCursor,
            uiBounce = data.uiBounce, controllerIcons = data.controllerIcons, frameRate = data.frameRate,
            batterySaver = data.batterySaver, vSync = data.vSync, keyBindings = data.keyBindings,
            storyEnabled = data.storyEnabled,
        };
        // The lookup sets are emptied to match the fresh data, because loaded stays true and
        // EnsureLoaded will not rebuild them.
        itemSet.Clear();
        enemySet.Clear();
        unlockSet.Clear();
        discoveredThisBattle.Clear();
        dirty = true;
        FlushIfDirty();
    }

    public static void SetJobMastery(string jobId, int jp)
    {
        if (IsHeadless || string.IsNullOrEmpty(jobId)) return;
        EnsureLoaded();
        // Sets an absolute value rather than adding to it. Negative values are stored as 0.
        data.jobMastery[jobId.ToLowerInvariant()] = Mathf.Max(0, jp);
        dirty = true;
        FlushIfDirty();
    }

    // ---- Options (persisted; every consumer reads its project default when null) ----

    public static float? SoundVolume => Profile.soundVolume;
    public static float? MenuSoundVolume => Profile.menuSoundVolume;
    public static float? MusicVolume => Profile.musicVolume;

    public static void SetVolumes(float sound, float menu, float music)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        // All three volumes are compared before writing. A slider that returns the same values
        // leaves the profile clean.
        if (data.soundVolume == sound && data.menuSoundVolume == menu && data.musicVolume == music) return;
        data.soundVolume = sound;
        data.menuSoundVolume = menu;
        data.musicVolume = music;
        dirty = true;
        // No flush: volume changes constantly while a slider is dragged; the next flush writes
        // the final value.
    }

    /// <summary>Whether an in-battle tip has already been read — one-time tips skip for a player
    /// who's seen them.</summary>
    public static bool HasSeenTutorialTip(string tipId)
    {
        if (string.IsNullOrEmpty(tipId)) return false;
        var seen = Profile.seenTutorialTips;
        if (seen == null) return false;
        for (int i = 0; i < seen.Count; i++)
            if (string.Equals(seen[i], tipId, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Records a one-time tip as read (a banked write, flushed with the profile).</summary>
    public static void MarkTutorialTipSeen(string tipId)
    {
        if (IsHeadless || string.IsNullOrWhiteSpace(tipId)) return;
        EnsureLoaded();
        data.seenTutorialTips ??= new List<string>();
        // Stored trimmed and lower-cased, which is the form ForgetTutorialTip removes by.
        string id = tipId.Trim().ToLowerInvariant();
        if (data.seenTutorialTips.Contains(id)) return;
        data.seenTutorialTips.Add(id);
        dirty = true;
    }

    /// <summary>Removes one tip from the read list so it shows again.</summary>
    public static void ForgetTutorialTip(string tipId)
    {
        if (IsHeadless || string.IsNullOrWhiteSpace(tipId)) return;
        EnsureLoaded();
        // dirty is set only when something was actually removed, so forgetting an unseen tip
        // causes no write.
        if (data.seenTutorialTips != null && data.seenTutorialTips.Remove(tipId.Trim().ToLowerInvariant()))
            dirty = true;
    }

    /// <summary>Clears every read tip so the walkthrough replays from the start (profile wipe).</summary>
    public static void ResetTutorialTips()
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.seenTutorialTips == null || data.seenTutorialTips.Count == 0) return;
        data.seenTutorialTips.Clear();
        dirty = true;
    }

    /// <summary>The player's key remap (action → key names), or null for the defaults; consumed by
    /// <see cref="GameKeys"/>.</summary>
    public static IReadOnlyDictionary<string, string[]> KeyBindings => Profile.keyBindings;

    /// <summary>Saves the remap; a null or empty set is stored as null so the defaults apply.</summary>
    public static void SetKeyBindings(Dictionary<string, string[]> bindings)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        // The caller's dictionary is stored as given, not copied, so later edits to it change the
        // profile's bindings.
        data.keyBindings = bindings != null && bindings.Count > 0 ? bindings : null;
        dirty = true;
    }

    public static bool? IntentNumbersEnabled => Profile.intentNumbersEnabled;

    public static void SetIntentNumbersEnabled(bool enabled)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.intentNumbersEnabled == enabled) return;
        data.intentNumbersEnabled = enabled;
        dirty = true;
        // No flush: this fires on the option rows' InstantSelect, which also run on entry, and a
        // toggle must not produce a background disk write. Persistence rides a reason flush.
    }

    public static bool? IntentEffectsEnabled => Profile.intentEffectsEnabled;

    public static void SetIntentEffectsEnabled(bool enabled)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.intentEffectsEnabled == enabled) return;
        data.intentEffectsEnabled = enabled;
        dirty = true;
        // No flush: this fires on the option rows' InstantSelect, which also run on entry, and a
        // toggle must not produce a background disk write. Persistence rides a reason flush.
    }

    public static bool? IntentLinesEnabled => Profile.intentLinesEnabled;

    public static void SetIntentLinesEnabled(bool enabled)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.intentLinesEnabled == enabled) return;
        data.intentLinesEnabled = enabled;
        dirty = true;
        // No flush: this fires on the option rows' InstantSelect, which also run on entry, and a
        // toggle must not produce a background disk write. Persistence rides a reason flush.
    }

    public static bool? ClickToAttackEnabled => Profile.clickToAttackEnabled;

    public static void SetClickToAttackEnabled(bool enabled)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.clickToAttackEnabled == enabled) return;
        data.clickToAttackEnabled = enabled;
        dirty = true;
        // No flush: this fires on the option rows' InstantSelect, which also run on entry, and a
        // toggle must not produce a background disk write. Persistence rides a reason flush.
    }

    public static bool? AdvancedTooltipsEnabled => Profile.advancedTooltipsEnabled;

    public static void SetAdvancedTooltipsEnabled(bool enabled)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.advancedTooltipsEnabled == enabled) return;
        data.advancedTooltipsEnabled = enabled;
        dirty = true;
        // No flush: this fires on the option rows' InstantSelect, which also run on entry, and a
        // toggle must not produce a background disk write. Persistence rides a reason flush.
    }

    public static bool? JobMasteryEnabled => Profile.jobMasteryEnabled;

    public static void SetJobMasteryEnabled(bool enabled)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.jobMasteryEnabled == enabled) return;
        data.jobMasteryEnabled = enabled;
        dirty = true;
        // No flush: this fires on the option rows' InstantSelect, which also run on entry, and a
        // toggle must not produce a background disk write. Persistence rides a reason flush.
    }

    public static string UiBounce => Profile.uiBounce;

    public static void SetUiBounce(string level)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.uiBounce == level) return;
        data.uiBounce = level;
        dirty = true;
        // No flush: this fires on the option rows' InstantSelect, which also run on entry, and a
        // toggle must not produce a background disk write. Persistence rides a reason flush.
    }

    public static bool? ScreenShakeEnabled => Profile.screenShakeEnabled;

    public static void SetScreenShakeEnabled(bool enabled)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.screenShakeEnabled == enabled) return;
        data.screenShakeEnabled = enabled;
        dirty = true;
        // No flush: this fires on the option rows' InstantSelect, which also run on entry, and a
        // toggle must not produce a background disk write. Persistence rides a reason flush.
    }

    public static bool? ExperimentalArtEnabled => Profile.experimentalArtEnabled;

    public static void SetExperimentalArtEnabled(bool enabled)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.experimentalArtEnabled == enabled) return;
        data.experimentalArtEnabled = enabled;
        dirty = true;
        // No flush: this fires on the option rows' InstantSelect, which also run on entry, and a
        // toggle must not produce a background disk write. Persistence rides a reason flush.
    }

    public static string BattleHudStyle => Profile.battleHudStyle;

    public static void SetBattleHudStyle(string style)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.battleHudStyle == style) return;
        data.battleHudStyle = style;
        dirty = true;
        // No flush: this fires on the option rows' InstantSelect, which also run on entry, and a
        // toggle must not produce a background disk write. Persistence rides a reason flush.
    }

    public static string SmashAbilityMenu => Profile.smashAbilityMenu;

    public static void SetSmashAbilityMenu(string style)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.smashAbilityMenu == style) return;
        data.smashAbilityMenu = style;
        dirty = true;
        // No flush: this fires on the option rows' InstantSelect, which also run on entry, and a
        // toggle must not produce a background disk write. Persistence rides a reason flush.
    }

    public static string SmashFoeCharge => Profile.smashFoeCharge;

    public static void SetSmashFoeCharge(string style)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.smashFoeCharge == style) return;
        data.smashFoeCharge = style;
        dirty = true;
        // No flush: this fires on the option rows' InstantSelect, which also run on entry, and a
        // toggle must not produce a background disk write. Persistence rides a reason flush.
    }

    public static bool? SwapEnemyBars => Profile.swapEnemyBars;

    public static void SetSwapEnemyBars(bool enabled)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.swapEnemyBars == enabled) return;
        data.swapEnemyBars = enabled;
        dirty = true;
        // No flush: this fires on the option rows' InstantSelect, which also run on entry, and a
        // toggle must not produce a background disk write. Persistence rides a reason flush.
    }

    public static bool? BackRowBars => Profile.backRowBars;

    public static void SetBackRowBars(bool enabled)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.backRowBars == enabled) return;
        data.backRowBars = enabled;
        dirty = true;
        // No flush: this fires on the option rows' InstantSelect, which also run on entry, and a
        // toggle must not produce a background disk write. Persistence rides a reason flush.
    }

    public static bool? RememberCursor => Profile.rememberCursor;

    public static void SetRememberCursor(bool enabled)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.rememberCursor == enabled) return;
        data.rememberCursor = enabled;
        dirty = true;
        // No flush: this fires on the option rows' InstantSelect, which also run on entry, and a
        // toggle must not produce a background disk write. Persistence rides a reason flush.
    }

    public static string ControllerIcons => Profile.controllerIcons;

    public static void SetControllerIcons(string icons)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.controllerIcons == icons) return;
        data.controllerIcons = icons;
        dirty = true;
        // No flush: this fires on the option rows' InstantSelect, which also run on entry, and a
        // toggle must not produce a background disk write. Persistence rides a reason flush.
    }

    public static string FrameRate => Profile.frameRate;

    public static void SetFrameRate(string frameRate)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        // Unlike the option toggles above, frame rate, battery saver and vsync also wait for a
        // later flush.
        if (data.frameRate == frameRate) return;
        data.frameRate = frameRate;
        dirty = true;
    }

    public static bool? BatterySaver => Profile.batterySaver;

    public static void SetBatterySaver(bool on)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.batterySaver == on) return;
        data.batterySaver = on;
        dirty = true;
    }

    public static bool? VSync => Profile.vSync;

    public static void SetVSync(bool on)
    {
        if (IsHeadless) return;
        EnsureLoaded();
        if (data.vSync == on) return;
        data.vSync = on;
        dirty = true;
    }

    /// <summary>The single flush path. No timer, no OnDisable hook, no OnApplicationQuit
    /// coroutine — every call site just uses it near its own end.</summary>
    public static void FlushIfDirty()
    {
        // Before the first load there is no data to write. A clean profile also skips the disk.
        if (!dirty || !loaded) return;
        // Lists are sorted so a saved file is stable regardless of discovery order.
        data.discoveredItemIds.Sort(StringComparer.OrdinalIgnoreCase);
        data.discoveredEnemyIds.Sort(StringComparer.OrdinalIgnoreCase);
        data.metaUnlocks.Sort(StringComparer.Ordinal);
        try
        {
            // Atomic: write a sibling temp file, then move it over the real one (keeping the
            // previous version as a backup), so a process killed mid-write can't leave a
            // truncated profile.
            File.WriteAllText(ProfileTempPath, JsonConvert.SerializeObject(data));
            // File.Replace needs an existing target, so the very first save moves the temp file
            // into place and creates no backup.
            if (File.Exists(ProfilePath))
                File.Replace(ProfileTempPath, ProfilePath, ProfileBackupPath);
            else
                File.Move(ProfileTempPath, ProfilePath);
            // dirty is cleared only after a successful replace or move. A failed write keeps it
            // set, so the next flush retries.
            dirty = false;
        }
        catch (Exception e)
        {
            Debug.LogError($"[ProfileService] Failed to write profile: {e.Message}");
        }
    }
}
