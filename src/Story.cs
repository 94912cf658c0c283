using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>The written story of a run (see docs/STORY.md). Lines are
/// written to situations: each says what it needs to be true, in the
/// same when-language portraits.json already uses, and the game composes
/// them. Json gives a line extra 'variants' — whole texts for whole
/// situations — so the differences read as voice, not alteration.
/// Everything unknown becomes a cut line: one warning, then silence.</summary>
public static class Story
{
    /// <summary>Forced on or off, or null to take the switch and the
    /// watched condition.</summary>
    public static bool? ForceEnabled;

    private static List<Line> lines;
    private static List<Line> chatter;
    private static List<Document> documents;
    private static Dictionary<string, Scene> scenes;
    private static Dictionary<string, Series> series;
    private static readonly HashSet<string> warned = new HashSet<string>();

    // Milestones: the arc advances only by play. Values are requirement
    // lists in the same language everything else uses.
    private static Dictionary<string, List<JToken>> milestones;
    private static Dictionary<string, Act> acts;
    private static Dictionary<string, Creature> creatures;
    private static Friend friend;
    private static Dictionary<string, BossTalk> bosses;

    // Every pick advances the counter, so each choice rolls its own dice.
    // Lines said this run are kept by run key and id.
    private static int sayCounter;
    private static readonly HashSet<string> saidThisRun = new HashSet<string>();

    // ---- model ----

    /// <summary>A line's voice for one situation: matched in order, the
    /// last whose requirement holds wins, and its fields replace the
    /// line's — key, text, first, after. Concrete fields supersede.</summary>
    public sealed class Variant
    {
        public string key;
        public JToken requires;
        public string text;
        public string first;
        public List<string> after;
    }

    /// <summary>One thing the game may say. Ids are stable contract: the
    /// speaking of each is recorded by id.</summary>
    public sealed class Line
    {
        public string id;
        public string moment;
        public JToken requires;
        public Dictionary<string, JToken> when;
        public string text;        // repeatable
        public string first;       // the first saying
        public List<string> after; // later sayings, one by dice
        public string repeat;      // "once", "oncePerRun", or unset
        public int priority;
        public float weight = 1f;
        public List<Variant> variants;
    }

    /// <summary>A guide's said line: the id that was spoken and the words.</summary>
    public sealed class Said
    {
        public Line line;
        public string seenId;
        public string text;
    }

    // ---- loading ----

    public static bool Enabled
        => ForceEnabled ?? (StorySwitch.Enabled && Watched);

    /// <summary>The switch alone, without the watched condition: whether
    /// story content is on.</summary>
    public static bool ContentOn => ForceEnabled ?? StorySwitch.Enabled;

    // Only when someone watches: not in batch mode, not under a presenter
    // override, not for an agent.
    private static bool Watched
        => !Application.isBatchMode && BattleController.PresenterOverride == null
           && !AgentMode.Active;

    public static string Folder
        => Path.Combine(Application.streamingAssetsPath, "Data", "Story");

    public static IReadOnlyList<Line> Lines { get { Load(); return lines; } }

    public static Friend TheFriend { get { Load(); return friend; } }
    public static IReadOnlyList<Line> ChatterLines { get { Load(); return chatter; } }
    public static IReadOnlyList<Document> Documents { get { Load(); return documents; } }

    public static Document DocumentInfo(string id)
    {
        Load();
        return string.IsNullOrEmpty(id) ? null
            : documents.FirstOrDefault(d => d.id == id);
    }

    /// <summary>A series of documents (docs/STORY.md 'Findable
    /// stories'): its name, and where it is found. Null when unknown.</summary>
    public static Series SeriesInfo(string id)
    {
        Load();
        return string.IsNullOrEmpty(id) || !series.TryGetValue(id, out var s)
            ? null : s;
    }

    /// <summary>The next document an act leaves behind: of that act, not
    /// yet found, and everything it needs holds (docs/STORY.md
    /// 'Findable stories').</summary>
    public static Document NextDocument(int act)
    {
        Load();
        return documents.FirstOrDefault(d => d.act == act
            && !ProfileService.HasDocument(d.id) && Holds(d.requires));
    }

    /// <summary>The guide's scenes: one scripted entrance per place, told
    /// the way a scene is written — beats, a picture, a few lines.</summary>
    public static IReadOnlyDictionary<string, Scene> Scenes
        { get { Load(); return scenes; } }

    /// <summary>The scene this occasion tells, and whether its first
    /// occurrence is still to come: the last version whose needs
    /// hold. One full telling per profile, on the first qualifying
    /// encounter: later occurrences run the scene short when it has a
    /// short form, and may be skipped (docs/STORY.md).</summary>
    public static ScenePick PickScene(string id)
    {
        Load();
        if (string.IsNullOrEmpty(id) || !scenes.TryGetValue(id, out var scene)
            || scene?.versions == null) return null;
        // Later versions override earlier ones. The last whose needs hold is used.
        var version = scene.versions.LastOrDefault(v => v != null && Holds(v.requires));
        if (version?.steps == null) return null;
        // The seen id carries the version key, so every version gets its own full telling once per
        // profile.
        var seen = "scene." + id + (string.IsNullOrEmpty(version.key) ? "" : "@" + version.key);
        // Any earlier telling of this version switches to the short form when one exists, recorded
        // under its own id. Otherwise the full steps repeat and may be skipped.
        if (ProfileService.StorySeenCount(seen) <= 0)
            return new ScenePick { seenId = seen, steps = version.steps };
        return scene.shortSteps != null && scene.shortSteps.Count > 0
            ? new ScenePick { seenId = "scene." + id + ".short", skippable = true,
                shortForm = true, steps = scene.shortSteps }
            : new ScenePick { seenId = seen, skippable = true, steps = version.steps };
    }

    /// <summary>A scene this occasion tells, and how it is kept.</summary>
    public sealed class ScenePick
    {
        public string seenId;
        public bool skippable, shortForm;
        public List<JObject> steps = new List<JObject>();
    }

    /// <summary>The road's guides, by formation id (boss_dialogue.json):
    /// the same two-beat arrangement a scene uses, told at the field's
    /// gateway and after the last card falls (docs/STORY.md
    /// 'Boss lines').</summary>
    public static IReadOnlyDictionary<string, BossTalk> Bosses
        { get { Load(); return bosses; } }

    /// <summary>Forget what was loaded; the next use reads the files again.</summary>
    public static void Reload()
    {
        // Load checks only lines, so clearing it alone makes every file be read again on next use.
        lines = null;
    }

    public sealed class BossTalk
    {
        public JToken intro, fall;
    }

    /// <summary>A boss's lines for one part, intro or fall: the last block
    /// whose need holds, its 'first' lines on the first telling and one of
    /// its 'after' lines later. Null when there is nothing to say.</summary>
    public static Speech PickSpeech(string formation, string part)
    {
        Load();
        if (string.IsNullOrEmpty(formation) || !bosses.TryGetValue(formation, out var talk)
            || talk == null) return null;
        // Any part other than "fall" reads the intro.
        var b = Blocks(part == "fall" ? talk.fall : talk.intro)
            .LastOrDefault(blk => blk != null && Holds(blk.requires));
        if (b == null) return null;
        var seen = "boss." + formation + "." + part + (string.IsNullOrEmpty(b.key) ? "" : "@" + b.key);
        var n = ProfileService.StorySeenCount(seen);
        List<List<string>> stepsList;
        // The first lines are spoken only on the first telling. Later tellings speak one after
        // entry chosen by dice over run key, seen id and count. With no after entries, the first
        // lines are used again.
        if (b.first != null && b.first.Count > 0 && n == 0) stepsList = b.first;
        else if (b.after != null && b.after.Count > 0)
            stepsList = new List<List<string>> { b.after[StoryDice.Index(b.after.Count, RunKey(), seen, n.ToString())] };
        else stepsList = b.first ?? new List<List<string>>();
        var speech = new Speech { seenId = seen };
        foreach (var s in stepsList)
            if (s != null && s.Count >= 2 && !string.IsNullOrWhiteSpace(s[1]))
                speech.lines.Add((s[0], s[1]));
        // A speech with no usable step becomes null, so callers never get an empty one.
        return speech.lines.Count > 0 ? speech : null;
    }

    public sealed class Speech
    {
        public string seenId;
        public List<(string speaker, string text)> lines = new List<(string, string)>();
    }

    // The same block shape in every place a guide speaks.
    public sealed class SpeechBlock
    {
        public string key;
        public JToken requires;
        public List<List<string>> first, after;
    }

    private static IEnumerable<SpeechBlock> Blocks(JToken token)
    {
        // A block may be written as one object or as a list of them. Non-object entries in a list
        // are ignored.
        if (token == null || token.Type == JTokenType.Null) yield break;
        if (token.Type == JTokenType.Array)
        {
            foreach (var e in (JArray)token)
                if (e.Type == JTokenType.Object) yield return e.ToObject<SpeechBlock>();
        }
        else if (token.Type == JTokenType.Object) yield return token.ToObject<SpeechBlock>();
    }

    /// <summary>One authored document (docs/STORY.md 'Findable stories').</summary>
    public sealed class Document
    {
        public string id;
        public string series;
        /// <summary>The act whose run leaves it behind.</summary>
        public int act = 1;
        /// <summary>Its place within the act.</summary>
        public int order;
        public string title;
        public string body;
        public JToken requires;
    }

    private sealed class NarratorFile
    {
        public List<Line> lines = new List<Line>();
    }

    private sealed class DocumentFile
    {
        /// <summary>Each series' own name, written once (docs/STORY.md
        /// 'Findable stories').</summary>
        public Dictionary<string, Series> series = new Dictionary<string, Series>();
        public List<Document> documents = new List<Document>();
    }

    /// <summary>A series of documents: its name, and where it is found.</summary>
    public sealed class Series
    {
        public string name;
        public string found;
    }

    public sealed class Scene
    {
        public List<SceneVersion> versions;
        [JsonProperty("short")]
        public List<JObject> shortSteps;
    }

    public sealed class SceneVersion
    {
        public string key;
        public JToken requires;
        public List<JObject> steps;
    }

    private static void Load()
    {
        // Every table is filled in one pass. Lines being non-null stands for all of them being
        // loaded.
        if (lines != null) return;
        var f = Read<NarratorFile>("narrator.json");
        // Entries without an id are dropped, because sayings are recorded by id.
        lines = f?.lines?.Where(l => l != null && !string.IsNullOrEmpty(l.id)).ToList()
                ?? new List<Line>();
        var c = Read<NarratorFile>("chatter.json");
        chatter = c?.lines?.Where(l => l != null && !string.IsNullOrEmpty(l.id)).ToList()
                  ?? new List<Line>();
        bosses = ReadMap<BossTalk>("boss_dialogue.json");
        scenes = ReadMap<Scene>("scenes.json");
        var d = Read<DocumentFile>("documents.json");
        documents = d?.documents?.Where(x => x != null && !string.IsNullOrEmpty(x.id))
            .OrderBy(x => x.act).ThenBy(x => x.order).ToList()
            ?? new List<Document>();
        series = d?.series ?? new Dictionary<string, Series>();
        milestones = ReadMap<List<JToken>>("milestones.json");
        acts = ReadMap<Act>("acts.json");
        creatures = ReadMap<Creature>("creatures.json");
        // A missing or unreadable friend file still gives a friend with a name.
        friend = Read<Friend>("friend.json") ?? new Friend { name = "Kit" };
    }

    /// <summary>json as a name-to-entry map, '_'-keyed entries ignored.</summary>
    private static Dictionary<string, T> ReadMap<T>(string file) where T : class
    {
        var map = new Dictionary<string, T>(StringComparer.Ordinal);
        var root = Read<JObject>(file);
        if (root == null) return map;
        foreach (var p in root.Properties())
        {
            // Names beginning with '_' are skipped, which leaves room for notes inside the files.
            if (p.Name.StartsWith("_")) continue;
            // A bad entry is logged and left out without losing the rest of the file.
            try { map[p.Name] = p.Value.ToObject<T>(); }
            catch (Exception e) { Debug.LogError("[Story] " + file + " '" + p.Name + "': " + e.Message); }
        }
        return map;
    }

    private static T Read<T>(string file) where T : class
    {
        var path = Path.Combine(Folder, file);
        // A missing file reads as null without an error. Only unreadable text is logged.
        try { return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null; }
        catch (Exception e) { Debug.LogError("[Story] " + file + ": " + e.Message); return null; }
    }

    // ---- the continuity records (docs/proposals/CONTINUITY.md) ----

    /// <summary>An act's record by its number. Null when unknown.</summary>
    public static Act ActInfo(int act)
    {
        Load();
        // Acts are keyed by their number written as text, such as "2".
        return acts.TryGetValue(act.ToString(), out var a) ? a : null;
    }

    /// <summary>A creature's record by enemy id. Null when unknown.</summary>
    public static Creature CreatureInfo(string enemyId)
    {
        Load();
        return string.IsNullOrEmpty(enemyId) || !creatures.TryGetValue(enemyId, out var c)
            ? null : c;
    }

    public sealed class Act
    {
        public string name, title, subtitle;
        public List<string> alternates;
        public string place;
    }

    public sealed class Creature
    {
        public string name, refer, latin;
    }

    public sealed class Friend
    {
        public string name, species, body, standIn;
    }

    // ---- milestones ----

    /// <summary>Whether a milestone has been earned: every requirement in
    /// its list holds. Unknown names warn and read false — the line waits
    /// until its file knows the word.</summary>
    public static bool Milestone(string name)
    {
        Load();
        // An empty name is no requirement at all and holds.
        if (string.IsNullOrEmpty(name)) return true;
        if (!milestones.TryGetValue(name, out var reqs))
        {
            Warn("milestone:" + name, "[Story] Unknown milestone '" + name + "'");
            // An unknown milestone warns once and reads false, so anything needing it stays
            // unsaid.
            return false;
        }
        // A milestone with a null list has no requirements and holds.
        return reqs == null || reqs.All(Holds);
    }

    /// <summary>One requirement, in the portraits.json when-language:
    /// a string names a milestone, or begins with '!' to negate one; a
    /// list means all; an object is a requirement that must be met; null
    /// is no requirement. Public: other records use the same language.</summary>
    public static bool Holds(JToken requires)
    {
        // A null token, or a JSON null, means no requirement.
        if (requires == null || requires.Type == JTokenType.Null) return true;
        switch (requires.Type)
        {
            case JTokenType.Array:
                // An empty list holds, like null.
                return requires.All(Holds);
            case JTokenType.Object:
                return MetaProgression.RequirementMet(requires.ToObject<MetaProgression.Requirement>());
            case JTokenType.String:
                var word = requires.Value<string>().Trim();
                // The word is trimmed first, so " !met" negates "met". A negated unknown name
                // reads true, since the unknown name reads false.
                return word.StartsWith("!") ? !Milestone(word.Substring(1)) : Milestone(word);
            // Numbers, booleans and other token kinds never hold.
            default:
                return false;
        }
    }

    // ---- saying ----

    /// <summary>The line a moment calls for, in these circumstances: every
    /// candidate — its milestones and 'when' met, not previously said —
    /// the highest priority wins, and the weights choose among
    /// them, deterministically per run and pick (docs/CONTENT.md piece 7).</summary>
    public static Said Pick(string moment, StoryContext context)
    {
        Load();
        return PickFrom(lines, moment, context);
    }

    /// <summary>The trail rest's own line from its own file
    /// (docs/STORY.md 'Trail rest chatter'); same selection law.</summary>
    public static Said PickChatter(string moment, StoryContext context)
    {
        Load();
        return PickFrom(chatter, moment, context);
    }

    private static Said PickFrom(List<Line> source, string moment, StoryContext context)
    {
        var best = new List<Said>();
        // Starts at the lowest int so that a line with any priority, even a negative one, can open
        // the list.
        var bestPriority = int.MinValue;
        foreach (var line in source)
        {
            if (line.moment != moment) continue;
            if (!Holds(line.requires)) continue;
            if (!context.Matches(line.when, line.id)) continue;
            var said = Resolve(line, context);
            if (said == null) continue;
            // A higher priority empties the kept candidates. Equal priorities gather, and lower
            // ones are never kept, so only the top tier reaches the weighted dice.
            if (line.priority > bestPriority)
            {
                bestPriority = line.priority;
                best.Clear();
            }
            if (line.priority == bestPriority) best.Add(said);
        }
        if (best.Count == 0) return null;
        // The counter moves only when something can be said, so an empty moment does not change
        // the dice of later picks.
        sayCounter++;
        // The weighted pick is reproducible for the same run key, moment, context key and counter.
        // Which line comes out depends on how many picks came before it.
        return StoryDice.Weighted(best, s => s.line.weight,
            RunKey(), moment, context.Key, sayCounter.ToString());
    }

    /// <summary>Record that the narrator said a line: first time save-wide,
    /// and for the rest of the run in any case.</summary>
    public static void MarkSaid(Said said)
    {
        if (said == null) return;
        // The profile record counts sayings across runs. The run set only answers oncePerRun.
        ProfileService.MarkStorySeen(said.seenId);
        saidThisRun.Add(RunKey() + "|" + said.seenId);
    }

    /// <summary>The line as the situation finds it: the last variant whose
    /// need holds supplies the moment's own key, text, first and after —
    /// the key deciding repetition too, so each voice says its own greeting
    /// once (docs/STORY.md). No variant matching: the line as written.</summary>
    private static Said Resolve(Line line, StoryContext context)
    {
        var key = line.id;
        var text = line.text;
        var first = line.first;
        var after = line.after;
        if (line.variants != null)
        {
            var kind = line.variants.LastOrDefault(v => v != null && Holds(v.requires));
            if (kind != null)
            {
                // The variant key becomes part of the seen id, as in "greet@night", so each voice
                // counts its sayings and its once apart from the plain line and from other
                // variants.
                if (!string.IsNullOrEmpty(kind.key)) key = line.id + "@" + kind.key;
                text = kind.text ?? text;
                // A variant that brings its own text drops the line's first and after unless it
                // names its own, so a variant with only text always says that text. A variant with
                // neither keeps the line's first and after.
                first = kind.first ?? (kind.text != null ? null : first);
                after = kind.after ?? (kind.text != null ? null : after);
            }
        }
        // The count is read under the resolved key, so repeat rules and the first saying follow
        // the variant, not the bare id.
        var seen = ProfileService.StorySeenCount(key);
        switch (line.repeat)
        {
            case "once":
                if (seen > 0) return null;
                break;
            case "oncePerRun":
                // Per-run memory is keyed by run key plus seen id, so a new run, or a new run
                // count on the same seed, says oncePerRun lines again.
                if (saidThisRun.Contains(RunKey() + "|" + key)) return null;
                break;
        }

        string beat;
        // The first text is said only while the key was never seen. After that one of the after
        // texts is chosen by dice over run key, key and seen count, so the same run and count
        // always give the same choice.
        if (!string.IsNullOrEmpty(first) && seen == 0)
            beat = first;
        else if (after != null && after.Count > 0)
            // Deterministic per profile and run (docs/CONTENT.md piece 7).
            beat = after[StoryDice.Index(after.Count, RunKey(), key, seen.ToString())];
        else
            beat = text ?? first;

        // A null fill drops the candidate entirely, so it neither competes nor lowers the best
        // priority.
        var rendered = StoryText.Fill(beat, context.Values);
        return rendered == null ? null : new Said { line = line, seenId = key, text = rendered };
    }

    /// <summary>The one seed every occasion of a moment's choice spends
    /// (docs/CONTENT.md piece 7): the expedition seed, and the profile's
    /// run count to tell a carried expedition's runs apart.</summary>
    public static string RunKey()
        => (ExpeditionState.Instance?.seed) + "|" + ProfileService.RunsPlayed;

    // ---- warnings ----

    /// <summary>One warning, then silence, per key.</summary>
    internal static void Warn(string key, string message)
    {
        // The key decides repetition: a second warning under the same key is silent for the whole
        // session.
        if (warned.Add(key)) Debug.LogWarning(message);
    }
}
