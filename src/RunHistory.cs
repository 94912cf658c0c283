using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// One run, as kept on the profile: how it ended and how far it got.
/// </summary>
[Serializable]
public class RunRecord
{
    /// <summary>
    /// These result strings are stored on the profile, so changing them breaks records that are
    /// already saved.
    /// </summary>
    public const string InProgress = "inProgress";
    public const string Won = "won";
    public const string Lost = "lost";
    /// <summary>Replaced by a new run while this one was still open.</summary>
    public const string Abandoned = "abandoned";

    /// <summary>Stable id of the run.</summary>
    public string runId;
    /// <summary>RunsPlayed when this run began.</summary>
    public int number;
    public string seed;
    public int ascension;
    /// <summary>Set when the run ended on the true ending.</summary>
    public bool trueEnding;

    /// <summary>
    /// A new record counts as open. Current, Finished and BeginRun all key off this value.
    /// </summary>
    public string result = InProgress;
    /// <summary>Act reached (at least 1).</summary>
    public int act = 1;
    /// <summary>Floor reached.</summary>
    public int floor;
    /// <summary>Layer of the furthest node on the walked path; -1 before any.</summary>
    public int mapLayer = -1;
    /// <summary>Kind of the furthest node on the walked path.</summary>
    public string nodeType;
    public double seconds;

    /// <summary>What ended a lost run.</summary>
    public string killedByFormation;
    public string killedByEnemy;
    public string killedByAction;

    /// <summary>The walked path's columns, ordered by layer.</summary>
    public List<int> path = new List<int>();
    /// <summary>Members seen in the run's party.</summary>
    public List<MemberRecord> party = new List<MemberRecord>();

    public string startedAt;
    public string endedAt;
}

/// <summary>
/// A per-run snapshot of one member, updated in place by SyncParty while the run is open.
/// </summary>
[Serializable]
public class MemberRecord
{
    public string name;
    /// <summary>Race id.</summary>
    public string race;
    /// <summary>Body id.</summary>
    public string body;
    /// <summary>Last job held.</summary>
    public string job;
    public string personality;
    public int level;
    public bool leader;
    /// <summary>Set when the member is no longer in the party.</summary>
    public bool left;

    /// <summary>Earned epithet ids.</summary>
    public List<string> epithets = new List<string>();
    /// <summary>The epithet on show.</summary>
    public string shownEpithet;

    /// <summary>False once the run ended without this member standing.</summary>
    public bool alive = true;
    /// <summary>Defeats taken this run.</summary>
    public int falls;
    /// <summary>Act and floor of the last fall.</summary>
    public int fellAct;
    public int fellFloor;
    /// <summary>Enemy and action of the last fall.</summary>
    public string fellBy;
    public string fellByAction;
}

/// <summary>
/// The runs kept on the profile, newest last, with the in-progress record kept in step with
/// the current run.
/// </summary>
public static class RunHistory
{
    /// <summary>How many are kept.</summary>
    public const int Keep = 30;

    /// <summary>The run this save is carrying, if there is one.</summary>
    public static RunRecord Current
    {
        get
        {
            var all = ProfileService.RunHistoryRecords;
            var record = all.Count > 0 ? all[all.Count - 1] : null;
            // Only the newest record can be Current. An open record further back is not returned
            // here.
            return record != null && record.result == RunRecord.InProgress ? record : null;
        }
    }

    /// <summary>The run that ended last, whatever the result.</summary>
    public static RunRecord Last => Finished().FirstOrDefault();
    /// <summary>The run that ended last and was won.</summary>
    public static RunRecord LastWon => Finished().FirstOrDefault(r => r.result == RunRecord.Won);

    /// <summary>Finished runs, newest first.</summary>
    public static IEnumerable<RunRecord> Finished()
    {
        var all = ProfileService.RunHistoryRecords;
        // Walks backwards so the newest run comes first. Null entries are skipped.
        for (int i = all.Count - 1; i >= 0; i--)
            if (all[i] != null && all[i].result != RunRecord.InProgress) yield return all[i];
    }

    /// <summary>
    /// Start a record for a new run, closing any record still left open as abandoned.
    /// </summary>
    public static void BeginRun()
    {
        try
        {
            var all = ProfileService.EditRunHistory();
            if (all == null) return;

            // A record still open belongs to an earlier run.
            foreach (var stale in all.Where(r => r != null && r.result == RunRecord.InProgress))
            {
                // endedAt is kept if it was already set, so an earlier end time is not
                // overwritten.
                stale.result = RunRecord.Abandoned;
                stale.endedAt ??= Now();
            }

            // Trimming drops the oldest records from the front. With Keep at 30, adding a 31st
            // record removes index 0.
            all.Add(Open());
            while (all.Count > Keep) all.RemoveAt(0);
            // Fills the new record from the expedition straight away. Sync returns early when the
            // party is empty.
            Sync();
        }
        catch (Exception e) { Debug.LogWarning("[RunHistory] BeginRun: " + e.Message); }
    }

    /// <summary>
    /// Catch the in-progress record up with the running expedition. Never throws — a prose
    /// layer failing must not fail the run.
    /// </summary>
    public static void Sync()
    {
        try
        {
            var state = ExpeditionState.Instance;
            // Without a party there is nothing to record, so no record is opened yet.
            if (state == null || state.party?.PartyMembers == null || state.party.PartyMembers.Count == 0) return;

            var all = ProfileService.EditRunHistory();
            if (all == null) return;

            // An open record further back in the list is ignored here, and a fresh one is opened
            // instead.
            var record = all.Count > 0 && all[all.Count - 1]?.result == RunRecord.InProgress
                       ? all[all.Count - 1] : null;

            if (record == null)
            {
                record = Open();
                all.Add(record);
                while (all.Count > Keep) all.RemoveAt(0);
            }

            // Act is clamped to at least 1, so an act of 0 is stored as 1.
            record.act = Mathf.Max(1, state.CurrentAct);
            record.floor = state.currentFloorNumber;
            record.seconds = state.RunTimeSeconds;
            var map = state.currentSlayMap;
            if (map?.path != null)
            {
                // Columns are ordered by layer. For example, points (2,1),(0,0),(3,2) become
                // [0,2,3].
                record.path = map.path.OrderBy(p => p.y).Select(p => p.x).ToList();
                if (map.path.Count > 0)
                {
                    // The tip is the point with the highest layer, not the last one appended.
                    var tip = map.path.OrderBy(p => p.y).Last();
                    record.mapLayer = tip.y;
                    record.nodeType = map.GetNode(tip)?.nodeType.ToString();
                }
            }

            SyncParty(record, state.party.PartyMembers);
        }
        catch (Exception e) { Debug.LogWarning("[RunHistory] Sync: " + e.Message); }
    }

    /// <summary>
    /// Note the last battle's defeats against the members who fell, with the act and floor
    /// they fell on.
    /// </summary>
    public static void NoteFalls(IReadOnlyList<Fall> falls)
    {
        // An empty or null list returns before any profile access.
        if (falls == null || falls.Count == 0) return;

        try
        {
            var state = ExpeditionState.Instance;
            if (state == null || ProfileService.EditRunHistory() == null) return;

            // Sync runs first so that falling members already have entries to find.
            Sync();
            var record = Current;
            if (record == null) return;

            foreach (var fell in falls)
            {
                // A member with no matching entry is skipped rather than added.
                var entry = FindMember(record, fell.member);
                if (entry == null) continue;
                entry.falls++;
                entry.fellAct = Mathf.Max(1, state.CurrentAct);
                entry.fellFloor = state.currentFloorNumber;
                entry.fellBy = fell.enemyId;
                entry.fellByAction = fell.actionId;
            }
        }
        catch (Exception e) { Debug.LogWarning("[RunHistory] NoteFalls: " + e.Message); }
    }

    /// <summary>
    /// The run is over: close the in-progress record with its result.
    /// </summary>
    public static void Finish(bool won, bool trueEnding, DefeatSnapshot defeat, Fall? lastFall)
    {
        try
        {
            var runs = ProfileService.EditRunHistory();
            if (runs == null) return;
            Sync();

            var record = Current;
            if (record == null) return;

            // Closing sets the result, so afterwards Current returns null and Finished includes
            // this run.
            record.result = won ? RunRecord.Won : RunRecord.Lost;
            record.trueEnding = trueEnding;
            record.endedAt = Now();

            // A member is alive only on a win, still in the party and still standing.
            var party = ExpeditionState.Instance?.party?.PartyMembers;
            foreach (var entry in record.party)
                entry.alive = won && !entry.left && party != null
                                  && party.Any(m => Matches(entry, m) && m.isAlive);

            if (!won)
            {
                // Falls back to the expedition's current formation when there is no defeat
                // snapshot.
                record.killedByFormation = defeat?.formationId ?? ExpeditionState.Instance?.currentFormation;
                record.killedByEnemy     = lastFall?.enemyId;
                record.killedByAction    = lastFall?.actionId;
            }
        }
        catch (Exception e) { Debug.LogWarning("[RunHistory] Finish: " + e.Message); }
    }

    // --- capture ------------------------------------------------------

    static RunRecord Open()
    {
        var state = ExpeditionState.Instance;
        // Run numbers start at 1 even when RunsPlayed is 0.
        int number = Mathf.Max(1, ProfileService.RunsPlayed);
        string seed = state?.seed ?? string.Empty;

        // The runId is "r" plus the number and the low 16 bits of a hash of seed and number as
        // four hex digits, e.g. "r3-0a1f".
        return new RunRecord {
            number = number,
            runId = $"r{number}-{(StoryDice.Hash(new[] { seed, number.ToString() }) & 0xFFFFu):x4}",
            seed = seed,
            ascension = state?.AscensionLevel ?? 0,
            startedAt = Now()
        };
    }

    // --- party bookkeeping ---------------------------------------------

    static void SyncParty(RunRecord record, List<PartyMember> members)
    {
        // Tracks entries already claimed, so two members with the same name and body map to
        // separate entries.
        var seen = new HashSet<MemberRecord>();
        for (int i = 0; i < members.Count; i++)
        {
            var member = members[i];
            if (member == null) continue;

            var entry = FindMember(record, member, seen);
            // A member with no unclaimed match gets a new entry. Entries are never removed.
            if (entry == null) { entry = new MemberRecord(); record.party.Add(entry); }
            seen.Add(entry);

            entry.name = member.Name;
            entry.race = PartyRaces.Of(member)?.id;
            entry.body = !string.IsNullOrEmpty(member.Appearance) ? member.Appearance : PartyArt.BodyId(member);
            entry.job = member.currentJob?.jobId;
            entry.personality = member.Personality?.passiveId;
            entry.level = member.Level;
            // The first party slot is recorded as the leader.
            entry.leader = i == 0;
            // Cleared on every sync, so a member who rejoins counts as present again.
            entry.left = false;
            // The list is copied so that later changes to the member do not alter the stored
            // record.
            entry.epithets = member.Epithets?.earned != null
                                 ? new List<string>(member.Epithets.earned) : new List<string>();
            entry.shownEpithet = Epithets.Shown(member, false)?.id;
        }

        // Someone on the record who is no longer in the party has been swapped out.
        foreach (var entry in record.party)
            if (!seen.Contains(entry)) entry.left = true;
    }

    static MemberRecord FindMember(RunRecord record, PartyMember member, HashSet<MemberRecord> taken = null)
    {
        if (record?.party == null || member == null) return null;

        foreach (var entry in record.party)
        {
            // Entries in the taken set are passed over, so an entry is matched to at most one
            // member per sync.
            if (taken != null && taken.Contains(entry)) continue;
            if (Matches(entry, member)) return entry;
        }
        return null;
    }

    /// <summary>
    /// Name first, then body if both sides have one. The body stops two separate characters
    /// who happen to share a name reading as the same person; a blank on either side never stops a match.
    /// </summary>
    static bool Matches(MemberRecord entry, PartyMember member) =>
        entry != null && member != null && entry.name == member.Name
        && (string.IsNullOrEmpty(entry.body) || string.IsNullOrEmpty(member.Appearance) || entry.body == member.Appearance);

    /// <summary>
    /// Round-trip ISO 8601 in UTC.
    /// </summary>
    static string Now() => DateTime.UtcNow.ToString("o");

    /// <summary>
    /// One character falling: who, and to what.
    /// </summary>
    public struct Fall
    {
        /// <summary>
        /// The member is held by reference and matched to a record through Matches.
        /// </summary>
        public PartyMember member;
        /// <summary>The enemy that landed the blow.</summary>
        public string enemyId;
        /// <summary>The action it used.</summary>
        public string actionId;
    }
}
