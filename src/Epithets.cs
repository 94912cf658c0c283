using System;
using System.Collections.Generic;
using System.IO;
using MoonSharp.Interpreter;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Epithets — the titles a party member earns in battle. The catalogue is data (Data/epithets.json);
/// each check is a function in Data/System/epithets.lua, which runs in its own interpreter and
/// can see nothing the data table it is given does not carry. Titles are granted and shown only
/// while <see cref="ForceEnabled"/> is set to true.
/// </summary>
public static class Epithets
{
    /// <summary>An epithet earned by a party member in battle, read from Data/epithets.json.</summary>
    public sealed class Def
    {
        public string id;
        /// <summary>The title's words.</summary>
        public string text;
        /// <summary>Set between the name and the title. Omitted means a space.</summary>
        public string joiner;
        /// <summary>Judges which title is worn when several are held.</summary>
        public int tier;
        /// <summary>Every moment the tracker calls this check at.</summary>
        public List<string> on;
        /// <summary>The id of the title this one replaces.</summary>
        public string replaces;
        /// <summary>Beside the description. Empty shows nothing.</summary>
        public string note;

        /// <summary>The joined form of the text, a space standing in for a missing joiner.</summary>
        public string Suffix => (string.IsNullOrEmpty(joiner) ? " " : joiner) + text;
    }

    /// <summary>The data file's contents.</summary>
    private sealed class FileData
    {
        public int maxLength = 25;
        public string color = "#F7D774";
        public List<Def> epithets = new List<Def>();
    }

    /// <summary>
    /// Turns epithets on or off. Left unset, they stay off.
    /// </summary>
    public static bool? ForceEnabled;

    public static bool Enabled => ForceEnabled == true;

    private const string DataFile = "Data/epithets.json";
    private const string ChecksFile = "Data/System/epithets.lua";

    private static List<Def> defs;
    private static Dictionary<string, Def> byId;
    private static Dictionary<string, List<Def>> byMoment;
    /// <summary>The interpreter that runs epithets.lua, and the table of checks it returns.</summary>
    private static Script checkScript;
    private static Table checks;

    public static IReadOnlyList<Def> All { get { EnsureLoaded(); return defs; } }
    public static string Color { get { EnsureLoaded(); return color; } }

    /// <summary>The definition behind an id, or none.</summary>
    public static Def Get(string id)
    {
        EnsureLoaded();
        return id != null && byId.TryGetValue(id, out Def def) ? def : null;
    }

    /// <summary>The epithets a battle moment is looked at for.</summary>
    internal static IReadOnlyList<Def> At(string moment)
    {
        EnsureLoaded();
        return byMoment.TryGetValue(moment, out List<Def> list) ? (IReadOnlyList<Def>)list : Array.Empty<Def>();
    }

    /// <summary>An empty table on the check interpreter, for the tracker to fill.</summary>
    internal static Table NewTable()
    {
        EnsureLoaded();
        return new Table(checkScript);
    }

    private static readonly HashSet<string> failedChecks = new HashSet<string>();

    /// <summary>
    /// Is a check written for this id?
    /// </summary>
    public static bool HasCheck(string id)
    {
        EnsureLoaded();
        return checks?.Get(id) is { Type: DataType.Function };
    }

    /// <summary>Asks the id's own function, over the table the tracker filled.</summary>
    internal static bool Passes(Def def, Table e)
    {
        DynValue check = checks?.Get(def.id);
        if (check == null || check.Type != DataType.Function)
        {
            return false;
        }
        try
        {
            // The table goes in as the check's only argument, and the result is judged by Lua
            // truth, so nil and false fail.
            return checkScript.Call(check, DynValue.NewTable(e)).CastToBool();
        }
        catch (InterpreterException ex)
        {
            // Logged once per check.
            if (failedChecks.Add(def.id))
            {
                Debug.LogError("[Epithets] check '" + def.id + "' failed: " + ex.DecoratedMessage);
            }
            return false;
        }
    }

    /// <summary>True when the member does not hold it yet and nothing the member already holds excludes it.</summary>
    internal static bool CanEarn(PartyMember member, Def def)
    {
        if (member?.Epithets is not { } record || record.Has(def.id))
        {
            return false;
        }
        // A held title that replaces this one rules it out.
        foreach (string held in record.earned)
        {
            // Ids are matched without regard to case, as in byId.
            if (string.Equals(Get(held)?.replaces, def.id, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Hands the member a title and logs it. <paramref name="unit"/> names who earned it in battle.</summary>
    internal static void Grant(PartyMember member, Def def, BattleUnit unit)
    {
        // While disabled, checks may still run but nothing is recorded or logged.
        if (!Enabled)
        {
            return;
        }
        MemberEpithets record = member.Epithets ?? (member.Epithets = new MemberEpithets());
        // A title that replaces another takes its place, the pin included.
        if (!string.IsNullOrEmpty(def.replaces))
        {
            // The title it replaces is removed from the earned list, and a pin on it moves to the
            // new title.
            record.earned.Remove(def.replaces);
            record.newThisFight.Remove(def.replaces);
            if (string.Equals(record.pinned, def.replaces, StringComparison.OrdinalIgnoreCase))
            {
                record.pinned = def.id;
            }
        }
        record.earned.Add(def.id);
        // Marked as won in this battle.
        record.newThisFight.Add(def.id);
        string who = unit != null ? BattleLog.Name(unit) : BattleLog.Quote(member.Name);
        string titled = "<color=" + Color + ">" + BattleLog.Quote(member.Name + def.Suffix) + "</color>";
        string note = string.IsNullOrEmpty(def.note) ? string.Empty : " <i>" + BattleLog.Quote(def.note) + "</i>";
        BattleLog.Add(BattleLog.Kind.Info, who + " is now known as " + titled + "." + note);
    }

    /// <summary>
    /// Which title a member is shown by — the one they pinned, else the highest-tier one held.
    /// When <paramref name="before"/> is set, only titles held before this battle are
    /// considered, so one just won never appears in the name that stood against it.
    /// </summary>
    public static Def Shown(BaseMember member, bool before = false)
    {
        if (!Enabled)
        {
            return null;
        }
        // A non-party member or one with nothing earned shows no title.
        if (!(member is PartyMember { Epithets: { } record } && record.earned.Count > 0))
        {
            return null;
        }
        if (!string.IsNullOrEmpty(record.pinned) && record.Has(record.pinned)
            && !(before && record.newThisFight.Contains(record.pinned))
            && Get(record.pinned) is { } chosen)
        {
            return chosen;
        }
        Def best = null;
        foreach (string id in record.earned)
        {
            if (before && record.newThisFight.Contains(id))
            {
                continue;
            }
            // On equal tiers, >= lets the title earned later win.
            if (Get(id) is { } def && (best == null || def.tier >= best.tier))
            {
                best = def;
            }
        }
        return best;
    }

    /// <summary>The title marked for "New title earned", or none.</summary>
    public static Def NewestThisFight(BaseMember member)
    {
        if (!Enabled)
        {
            return null;
        }
        if (!(member is PartyMember { Epithets: { } record }))
        {
            return null;
        }
        // Walking backward returns the most recent title still held; one that was later replaced
        // is skipped.
        for (int i = record.newThisFight.Count - 1; i >= 0; i--)
        {
            Def noted = Get(record.newThisFight[i]);
            if (noted != null && record.Has(noted.id))
            {
                return noted;
            }
        }
        return null;
    }

    /// <summary>The member's name with the title that is shown after it, as it appears on screen.</summary>
    public static string FullName(BaseMember member)
    {
        if (member == null)
        {
            return string.Empty;
        }
        Def shown = Shown(member);
        return shown == null ? member.Name : member.Name + shown.Suffix;
    }

    /// <summary>Pins the next title held. True when there was a choice.</summary>
    public static bool CyclePinned(PartyMember member)
    {
        if (!(member?.Epithets is { } record) || record.earned.Count < 2)
        {
            return false;
        }
        Def shown = Shown(member);
        // With no title shown, at is -1 and the first earned title is pinned. Otherwise the pin
        // moves to the next one, wrapping at the end: with 3 titles and the third shown, (2+1)%3
        // pins the first.
        int at = shown == null ? -1 : record.earned.IndexOf(shown.id);
        record.pinned = record.earned[(at + 1) % record.earned.Count];
        return true;
    }

    /// <summary>The title's sizes, in percent of the name's, tried in turn.</summary>
    private static readonly int[] SizeSteps = { 80, 72, 64, 56 };

    /// <summary>
    /// Writes the name and its title into the label, dropping the title's size one step at a time
    /// for as long as the full text would not fit. <paramref name="def"/> is the
    /// member's shown title, or none.
    /// </summary>
    public static void WriteNameLine(TMP_Text label, string name, Def def)
    {
        if (label == null)
        {
            return;
        }
        name ??= string.Empty;
        if (def == null)
        {
            label.text = name;
            return;
        }
        // The line must stay on one row for the measured width to decide the size; an Overflow
        // label is switched to an ellipsis so a name too long still stays inside the box.
        label.textWrappingMode = TextWrappingModes.NoWrap;
        if (label.overflowMode == TextOverflowModes.Overflow)
        {
            label.overflowMode = TextOverflowModes.Ellipsis;
        }
        Vector4 margin = label.margin;
        float room = label.rectTransform.rect.width - margin.x - margin.z;
        string result = null;
        foreach (int size in SizeSteps)
        {
            result = NameLine(name, def, size);
            // When the rect has no width yet, the first size is used. If no size fits, the last,
            // 56%, is kept.
            if (room <= 0f || label.GetPreferredValues(result, float.PositiveInfinity, float.PositiveInfinity).x <= room)
            {
                break;
            }
        }
        label.text = result;
    }

    /// <summary>Writes the member's name and title in the targeted slot.</summary>
    public static void WriteNameLine(TMP_Text label, BaseMember member) =>
        WriteNameLine(label, member == null ? null : member.Name, Shown(member));

    public static string NameLine(string name, Def def, int sizePercent = 80) =>
        def == null
            ? Escape(name ?? string.Empty)
            : Escape(name ?? string.Empty) + "<size=" + sizePercent + "%><color=" + Color + ">" + Escape(def.Suffix) +
              "</color></size>";

    /// <summary>Shields text holding an angle bracket from rich-text parsing.</summary>
    private static string Escape(string text) =>
        string.IsNullOrEmpty(text) || text.IndexOf('<') < 0 ? text : "<noparse>" + text + "</noparse>";

    /// <summary>The tooltip text for a member's titles.</summary>
    public static string TooltipText(BaseMember member)
    {
        if (!(member is PartyMember { Epithets: { } record }))
        {
            return string.Empty;
        }
        Def shown = Shown(member);
        if (shown == null)
        {
            return string.Empty;
        }
        string text = "<color=" + Color + ">" + Escape(shown.text) + "</color>";
        if (!string.IsNullOrEmpty(shown.note))
        {
            text += "\n" + Escape(shown.note);
        }
        // Every other one held, newest first, under the shown title's own description.
        List<string> others = new List<string>();
        for (int i = record.earned.Count - 1; i >= 0; i--)
        {
            if (Get(record.earned[i]) is { } def && def != shown)
            {
                others.Add("<color=" + Color + ">" + Escape(def.text) + "</color>");
            }
        }
        return others.Count == 0 ? text : text + "\n\n" + string.Join("\n", others);
    }

    private static string color = "#F7D774";

    /// <summary>The catalogue and the checks, read once.</summary>
    private static void EnsureLoaded()
    {
        // defs is set before loading, so a failed read is never retried and leaves an empty
        // catalogue.
        if (defs != null)
        {
            return;
        }
        defs = new List<Def>();
        byId = new Dictionary<string, Def>(StringComparer.OrdinalIgnoreCase);
        byMoment = new Dictionary<string, List<Def>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            FileData data = JsonConvert.DeserializeObject<FileData>(
                File.ReadAllText(Path.Combine(Application.streamingAssetsPath, DataFile)));
            if (!string.IsNullOrEmpty(data?.color))
            {
                color = data.color;
            }
            foreach (Def def in data?.epithets ?? new List<Def>())
            {
                // Entries with no id or text are dropped, and a repeated id keeps its first entry.
                if (string.IsNullOrEmpty(def?.id) || string.IsNullOrEmpty(def.text) || byId.ContainsKey(def.id))
                {
                    continue;
                }
                // A title over the limit is only warned about and still loaded. A maxLength of 0
                // or less turns the check off.
                if (data.maxLength > 0 && def.text.Length > data.maxLength)
                {
                    Debug.LogWarning("[Epithets] '" + def.id + "' is longer than " + data.maxLength
                        + (" characters: " + def.text));
                }
                defs.Add(def);
                byId[def.id] = def;
                foreach (string moment in def.on ?? new List<string>())
                {
                    if (!byMoment.TryGetValue(moment, out List<Def> bucket))
                    {
                        byMoment[moment] = bucket = new List<Def>();
                    }
                    bucket.Add(def);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("[Epithets] Data/epithets.json failed to load: " + ex.Message);
        }
        try
        {
            string path = Path.Combine(Application.streamingAssetsPath, ChecksFile);
            checkScript = LuaEnvironment.CreateConfiguredScript();
            checkScript.Globals["__name"] = "epithets.lua";
            DynValue chunk = checkScript.DoString(File.ReadAllText(path), null, "epithets.lua");
            // The script must return a table of functions keyed by id; anything else leaves no
            // checks, and every Passes call is then false.
            checks = chunk.Type == DataType.Table ? chunk.Table : null;
        }
        catch (Exception ex)
        {
            string message = ex is InterpreterException scriptEx ? scriptEx.DecoratedMessage : ex.Message;
            Debug.LogError("[Epithets] Data/System/epithets.lua failed to load: " + message);
            checks = null;
        }
    }
}
