/*
 * Builds an ordered, colour-tagged text record of one battle in static lists that Begin clears and
 * Finish closes. Lines are written through Add, which stamps each with the battle clock and the
 * current nesting depth and counts it toward the innermost open scope. BeginUse, BeginAction and
 * BeginProc open scopes that push a source name and an effect counter. End pops them and, for
 * procs, inserts the header line at the scope's start only if something was recorded inside. Unit
 * names are memoised per battle, with letters for duplicates on one side, and the helpers wrap
 * names, amounts and labels in colour tags.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Plain-text record of what happened in a battle, in order, with causal depth for nested triggers.
/// Lines carry rich-text colour tags so they can be shown as they are.
/// </summary>
public static class BattleLog
{
    // Side and category colours, inlined as rich-text tags.
    const string PartyColor = "#8FB8FF";
    const string EnemyColor = "#FF8F8F";
    const string ActionColor = "#FFD86B";
    const string StatusColor = "#D9A6FF";
    const string PassiveColor = "#8FE3C8";
    const string DamageColor = "#FFFFFF";
    const string HealColor = "#8FF08F";
    const string MpColor = "#8FB0FF";

    /// <summary>
    /// Cap on stored lines. Once it is reached, Add drops new lines and End stops inserting
    /// headers, so the list never grows past this count.
    /// </summary>
    const int MaxEntries = 20000;
    public enum Kind
    {
        Battle,
        Turn,
        Action,
        Charge,
        Interrupt,
        Damage,
        Heal,
        Miss,
        Resource,
        Status,
        Proc,
        Death,
        Unit,
        Info,
    }

    /// <summary>Immutable renderer input. Text and causal depth are recorded at emission time.</summary>
    public readonly struct Entry
    {
        public readonly float Time;
        public readonly Kind Kind;
        public readonly string Text;
        /// <summary>
        /// Nesting level when the line was written: 0 at top level, one more inside each open
        /// scope. An inserted proc header takes the depth its scope opened at, one less than the
        /// lines under it.
        /// </summary>
        public readonly int Depth;

        public Entry(float time, Kind kind, string text, int depth)
        {
            Time = time;
            Kind = kind;
            Text = text;
            Depth = depth;
        }
    }

    /// <summary>An open causal source. Its header line, if any, is inserted at the scope's start only
    /// once something was recorded inside it.</summary>
    public readonly struct Scope
    {
        /// <summary>
        /// False only in default(Scope), which the Begin methods return when nothing should be
        /// recorded; End ignores such scopes.
        /// </summary>
        internal readonly bool Active;
        /// <summary>
        /// Index in entries where the header is inserted, taken when the scope opened.
        /// </summary>
        internal readonly int Start;
        internal readonly float Time;
        internal readonly int Depth;
        internal readonly string Line;
        /// <summary>
        /// Value of the battle counter when the scope opened; End ignores a scope carried over from
        /// an earlier battle.
        /// </summary>
        internal readonly int Generation;

        internal Scope(int start, float time, int depth, string line, int generation)
        {
            Active = true;
            Start = start;
            Time = time;
            Depth = depth;
            Line = line;
            Generation = generation;
        }
    }

    /// <summary>
    /// Lines in emission order, except that proc headers are inserted back at their scope's start.
    /// </summary>
    static readonly List<Entry> entries = new List<Entry>();

    // Duplicate displayed names inside a side take a letter ("Mantis A", "Mantis B"). Memoised per
    // battle so already-written lines cannot be renumbered later.
    static readonly Dictionary<BattleUnit, string> names = new Dictionary<BattleUnit, string>();
    /// <summary>
    /// Next letter index per side key, advanced by Lettered. It has no entry for a name that has
    /// been used only once.
    /// </summary>
    static readonly Dictionary<string, int> nameCounts = new Dictionary<string, int>();

    // Active causal-source nesting and the number of effects recorded inside each open source.
    static readonly List<string> sources = new List<string>();
    /// <summary>
    /// Kept in step with sources: one counter per open scope, innermost last. Add increments the
    /// last one.
    /// </summary>
    static readonly List<int> effects = new List<int>();

    /// <summary>
    /// Actions marked by MarkCharged. BeginUse removes the mark, so it affects one use only.
    /// </summary>
    static readonly HashSet<ActionInstance> charged = new HashSet<ActionInstance>();
    /// <summary>
    /// Formatted cost text per action from NoteCost, consumed and removed by the next BeginUse of
    /// that action.
    /// </summary>
    static readonly Dictionary<ActionInstance, string> costs = new Dictionary<ActionInstance, string>();

    // Removals of these exact instances are bookkeeping, not expiry.
    static readonly HashSet<StatusInstance> quietRemovals = new HashSet<StatusInstance>();

    /// <summary>
    /// Current nesting level, stamped on every entry and raised by Open, lowered by End.
    /// </summary>
    static int depth;
    /// <summary>
    /// True between Begin and Finish. While it is false, Add and End record nothing.
    /// </summary>
    static bool open;
    /// <summary>
    /// Advanced by each Begin so that scopes from a previous battle are recognised as stale.
    /// </summary>
    static int generation;
    /// <summary>
    /// Read by ModifierWhileResolving, which logs only while this is above zero. Begin resets it to
    /// 0.
    /// </summary>
    public static int Resolving;

    public static IReadOnlyList<Entry> Entries => entries;

    /// <summary>Starts recording. Called once after the roster is built, before any turn resolves.</summary>
    public static void Begin(IReadOnlyList<BattleUnit> roster)
    {
        // Every per-battle collection is cleared and the generation advanced, so open scopes and
        // names from the previous battle cannot leak into this one.
        entries.Clear();
        names.Clear();
        nameCounts.Clear();
        sources.Clear();
        effects.Clear();
        charged.Clear();
        costs.Clear();
        quietRemovals.Clear();
        depth = 0;
        Resolving = 0;
        generation++;
        open = true;
        if (roster == null)
            return;

        // Count per displayed name, side by side, so "Mantis" used twice becomes two different names.
        var counts = new Dictionary<string, int>();
        // The first pass counts roster units per side and name, and the second assigns names.
        // Example: two enemy Mantis become Mantis A and Mantis B in roster order, while a lone
        // party Mantis stays Mantis.
        foreach (BattleUnit unit in roster)
        {
            if (unit != null)
                counts[SideKey(unit)] = counts.TryGetValue(SideKey(unit), out int count) ? count + 1 : 1;
        }
        foreach (BattleUnit unit in roster)
        {
            if (unit != null)
                names[unit] = counts[SideKey(unit)] > 1 ? Lettered(unit) : BaseName(unit);
        }
    }

    public static void Add(Kind kind, string text) => Add(kind, text, isEffect: true);

    /// <summary>
    /// With isEffect false, a line appears without counting toward the innermost scope, so it
    /// cannot cause that scope's header to be inserted.
    /// </summary>
    static void Add(Kind kind, string text, bool isEffect)
    {
        if (!open || string.IsNullOrEmpty(text) || entries.Count >= MaxEntries)
            return;
        entries.Add(new Entry(Now, kind, text, depth));
        if (isEffect && effects.Count > 0)
            effects[effects.Count - 1]++;
        BattleSim.TraceNote(text);
    }

    public static void Finish(bool victory)
    {
        // The outcome line is written before closing. Any Add after this is dropped until the next
        // Begin.
        Add(Kind.Battle, victory ? "Victory" : "Defeat");
        open = false;
    }

    /// <summary>Designer preview copies never enter the record.</summary>
    public static bool Records(BattleUnit unit) => unit != null && unit.UnpreviewedUnit == null;

    static float Now
    {
        get
        {
            BattleController controller = BattleController.Instance;
            // With no controller, every entry is stamped at time 0.
            return controller != null ? controller.BattleClock : 0f;
        }
    }

    public static Scope BeginAction(string line, string source)
    {
        // The action line is written at once, outside the new scope, so it counts as an effect of
        // any enclosing scope. The scope opened after it has no header line.
        Add(Kind.Action, line);
        return Open(null, source);
    }

    public static Scope BeginProc(BattleUnit owner, string sourceName, bool isStatus)
    {
        // A missing name or an unrecorded owner returns default(Scope), which End ignores. A null
        // owner is allowed and gives an ownerless header such as Poison triggers.
        if (string.IsNullOrEmpty(sourceName) || owner != null && !Records(owner))
            return default(Scope);

        string label = isStatus ? Status(sourceName) : Passive(sourceName);
        return Open(owner != null ? Name(owner) + "'s " + label + " triggers" : label + " triggers", sourceName);
    }

    static Scope Open(string line, string source)
    {
        // Start is the current count, so End can insert the header just before the lines recorded
        // inside. The source name and a zero counter are pushed together, and End pops them
        // together.
        var scope = new Scope(entries.Count, Now, depth, line, generation);
        depth++;
        sources.Add(source);
        effects.Add(0);
        return scope;
    }

    public static void End(Scope scope)
    {
        // Scopes must end innermost first. End pops the last source and counter whatever scope it
        // is given, and it checks only that the scope is active and from this battle.
        if (!scope.Active || scope.Generation != generation)
            return;

        depth = Mathf.Max(0, depth - 1);
        if (sources.Count > 0)
            sources.RemoveAt(sources.Count - 1);
        int count = 0;
        if (effects.Count > 0)
        {
            count = effects[effects.Count - 1];
            effects.RemoveAt(effects.Count - 1);
        }
        // A scope that recorded anything counts as one effect of its parent. Example: Poison
        // triggers a passive that deals damage. The damage line makes the passive's count 1, which
        // adds 1 to Poison, so both headers are inserted.
        if (count > 0 && effects.Count > 0)
            effects[effects.Count - 1]++;
        if (!open || scope.Line == null || count == 0 || entries.Count >= MaxEntries)
            return;

        // Inner scopes end before outer ones and start at or after them, so inserting here never
        // shifts an outer scope's start. The Min keeps the index within the list.
        int index = Mathf.Min(scope.Start, entries.Count);
        entries.Insert(index, new Entry(scope.Time, Kind.Proc, scope.Line, scope.Depth));
    }

    /// <summary>" with Slam", unless Slam is already the innermost open source.</summary>
    public static string ActionTail(string source)
    {
        // Naming the innermost open source again would restate what its header or action line
        // already says, so the tail is dropped.
        if (string.IsNullOrEmpty(source) || sources.Count > 0 && sources[sources.Count - 1] == source)
            return string.Empty;
        return " with " + Action(source);
    }

    /// <summary>" (Poison)" for status-sourced outcomes, else " (Fire Resist)" as a passive.</summary>
    public static string Tail(string source, bool isStatus = false)
    {
        // Suppressed under the same rule as ActionTail, so a proc's own effects do not repeat its
        // name.
        if (string.IsNullOrEmpty(source) || sources.Count > 0 && sources[sources.Count - 1] == source)
            return string.Empty;
        return " (" + (isStatus ? Status(source) : Passive(source)) + ")";
    }

    /// <summary>The next use of this action reads as "unleashes" instead of "uses".</summary>
    public static void MarkCharged(ActionInstance action)
    {
        if (action != null)
            charged.Add(action);
    }

    public static void NoteCost(ActionInstance action, float amount, ResourceType type)
    {
        if (action == null || amount <= 0f)
            return;
        // A later note for the same action replaces the earlier one. HP costs are shown in the
        // enemy colour.
        costs[action] = type == ResourceType.MP ? Mp(amount) : Colored(Number(amount) + " HP", EnemyColor);
    }

    /// <summary>Start of every action use.</summary>
    public static Scope BeginUse(ActionInstance action, bool isProc)
    {
        if (action?.caster == null || !Records(action.caster))
            return default(Scope);
        // Remove both tests and clears the mark, so only the first use after MarkCharged reads
        // unleashes.
        string verb = charged.Remove(action) ? "unleashes" : "uses";
        string source = action.GetDisplayName();
        string line = Name(action.caster) + " " + verb + " " + Action(source) + Targets(action);
        // The noted cost is appended once and then removed, giving for example uses Fire on Mantis
        // A (5 MP).
        if (costs.TryGetValue(action, out string cost))
        {
            costs.Remove(action);
            line += " (" + cost + ")";
        }
        if (isProc)
            line += " (proc)";
        return BeginAction(line, source);
    }

    public static void ChargeStarted(ActionInstance action)
    {
        if (action?.caster == null || !Records(action.caster))
            return;
        // Actions with no charge time write nothing here.
        float time = LuaCombatRules.GetChargeTime(action);
        if (time <= 0f)
            return;

        // When the caster's intent is hidden, the action name, the targets and the time are all
        // left out.
        if (Sunglasses.HidesIntentOf(action.caster))
        {
            Add(Kind.Charge, Name(action.caster) + " begins charging ???");
            return;
        }
        Add(Kind.Charge, Name(action.caster) + " begins charging " + Action(action.GetDisplayName()) + Targets(action) + " (" + Seconds(time) + ")");
    }

    public static string Row(BattleUnit unit, int row)
    {
        // Row 0 and below read as front. Party rows count as 2, so any party row above 0 is back.
        // Enemies use the grid height: with 3 rows, row 1 is middle and row 2 is back.
        if (row <= 0)
            return "front row";

        int rows = unit != null && unit.IsEnemy ? BattleLayout.EnemyGridRows : 2;
        return row < rows - 1 ? "middle row" : "back row";
    }

    /// <summary>" on A, B" off the action's target list. An action aimed only at its caster adds nothing.</summary>
    public static string Targets(ActionInstance action)
    {
        List<BattleUnit> targets = action?.targets;
        if (targets == null || targets.Count == 0)
            return string.Empty;
        if (targets.Count == 1 && targets[0] == action.caster)
            return string.Empty;

        return " on " + List(targets);
    }

    public static string List(IReadOnlyList<BattleUnit> units)
    {
        // This local list hides the static names map, though Name still fills that map. Null units
        // are skipped, and the result reads no one, A, or A, B and C.
        var names = new List<string>();
        foreach (BattleUnit unit in units)
        {
            if (unit != null)
                names.Add(Name(unit));
        }
        if (names.Count == 0)
            return "no one";
        if (names.Count == 1)
            return names[0];
        return string.Join(", ", names.GetRange(0, names.Count - 1)) + " and " + names[names.Count - 1];
    }

    /// <summary>Reports a changed target set; an unchanged set writes nothing.</summary>
    public static void Retargeted(ActionInstance action, IEnumerable<BattleUnit> before, IEnumerable<BattleUnit> after)
    {
        if (action?.caster == null || !Records(action.caster))
            return;

        var beforeSet = new List<BattleUnit>(before);
        var afterSet = new List<BattleUnit>(after);
        // Order does not matter. The same count, with every old target present in the new list,
        // counts as unchanged and writes nothing.
        if (beforeSet.Count == afterSet.Count && !beforeSet.Exists(unit => !afterSet.Contains(unit)))
            return;

        Add(Kind.Proc, Action(action.GetDisplayName()) + " now targets " + List(afterSet));
    }

    /// <summary>Damage or heal, read off the change itself so no call site has to restate the arithmetic.</summary>
    public static void HpChanged(BattleUnit unit, float before, float after)
    {
        // Changes under half a point are skipped, since Number would round them to 0.
        if (!Records(unit) || Mathf.Abs(after - before) < 0.5f)
            return;

        // Crossing from below 1 to 1 or more counts as a revive and reports the new total, not the
        // difference: 0 -> 25 reads is revived with 25 HP.
        if (before < 1f && after >= 1f)
            Add(Kind.Heal, Name(unit) + " is revived with " + Heal(after) + " HP");
        else if (after > before)
            Add(Kind.Heal, Name(unit) + " recovers " + Heal(after - before) + " HP");
        else
            Add(Kind.Damage, Name(unit) + " loses " + Damage(before - after) + " HP");
    }

    public static void MpChanged(BattleUnit unit, float before, float after)
    {
        if (!Records(unit) || Mathf.Abs(after - before) < 0.5f)
            return;
        Add(Kind.Resource, after > before ? Name(unit) + " recovers " + Mp(after - before) : Name(unit) + " loses " + Mp(before - after));
    }

    /// <summary>Any other changed stat, e.g. "Die Roll 6 -> 8".</summary>
    public static void Changed(BattleUnit unit, string what, float before, float after)
    {
        if (Records(unit) && Mathf.Abs(after - before) >= 0.5f)
            Add(Kind.Resource, Name(unit) + "'s " + what + " " + Number(before) + " -> " + Number(after));
    }

    public static void ItemObtained(string itemId, int count)
    {
        // There is no unit to check here, so open is tested directly. A zero or negative count
        // writes nothing.
        if (!open || string.IsNullOrEmpty(itemId) || count <= 0)
            return;

        // Falls back to the raw id when the database, the item or its display name is missing.
        string name = GameDatabase.Instance?.GetConsumable(itemId)?.Json?.displayName;
        name = Action(string.IsNullOrEmpty(name) ? itemId : name);
        Add(Kind.Info, count > 1 ? $"Obtained {name} x{count}" : "Obtained " + name);
    }

    public static void RowChanged(BattleUnit unit, int row)
    {
        if (Records(unit))
            Add(Kind.Unit, Name(unit) + " moves to the " + Row(unit, row));
    }

    public static void StatusApplied(StatusInstance inst, BattleUnit target, BattleUnit applier, bool refreshed)
    {
        if (!Records(target) || !Shown(inst, out string status))
            return;

        // Turns are shown only for a positive count. The applier is named only when it differs
        // from the target, with by on a refresh and from on a new status.
        string turns = inst.RemainingTurns.HasValue && inst.RemainingTurns.Value > 0 ? $" ({inst.RemainingTurns.Value})" : string.Empty;
        string by = applier != null && applier != target ? (refreshed ? " by " : " from ") + Name(applier) : string.Empty;
        Add(Kind.Status, refreshed ? Name(target) + "'s " + Status(status) + " is refreshed" + turns + by : Name(target) + " gains " + Status(status) + turns + by);
    }

    public static void StatusResisted(StatusInstance inst, BattleUnit target)
    {
        if (!Records(target) || !Shown(inst, out string status))
            return;
        Add(Kind.Status, Name(target) + " is immune to " + Status(status));
    }

    /// <summary>Marks the next removal of this exact instance as bookkeeping rather than an expiry.</summary>
    public static void QuietRemoval(StatusInstance inst)
    {
        if (inst != null)
            quietRemovals.Add(inst);
    }

    public static void StatusRemoved(StatusInstance inst, BattleUnit target)
    {
        // Remove uses up the mark, so only one removal of the instance is silenced. It runs before
        // the target checks, so the mark is spent even when nothing would be written. Dead targets
        // and hidden statuses write nothing.
        if (inst == null || quietRemovals.Remove(inst) || !Records(target) || !target.IsAlive() || !Shown(inst, out string status))
            return;
        // A removal caused by the status's own source does not count as an effect of that source.
        bool causeIsImplied = sources.Count > 0 && sources[sources.Count - 1] == status;
        // Zero or fewer remaining turns reads as wearing off. Anything else, including no turn
        // count, reads as a plain loss.
        Add(Kind.Status, inst.RemainingTurns.HasValue && inst.RemainingTurns.Value <= 0
            ? Status(status) + " wears off " + Name(target)
            : Name(target) + " loses " + Status(status), isEffect: !causeIsImplied);
    }

    static bool Shown(StatusInstance inst, out string name)
    {
        StatusJson status = inst?.Header?.Json;
        name = status?.displayName;
        // Hidden statuses, and statuses without a display name, never produce a line.
        return status != null && !status.hidden && !string.IsNullOrEmpty(name);
    }

    /// <summary>One hook for statuses and passives that modify a stat, e.g. "Rigged Die: Die Roll 6 -> 8".</summary>
    public static void Modifier(BattleUnit owner, BaseJson source, bool isStatus, string what, float before, float after)
    {
        // Hidden statuses and passives get no label and so write nothing. Other sources use their
        // display name.
        string label = (source as StatusJson)?.hidden == true || (source as PassiveJson)?.hidden == true ? null : source?.displayName;
        if (string.IsNullOrEmpty(label) || Mathf.Abs(after - before) < 0.5f)
            return;
        if (owner != null && !Records(owner))
            return;

        string kind = isStatus ? Status(label) : Passive(label);
        string actor = owner != null ? Name(owner) + "'s " + kind : kind;
        Add(Kind.Proc, actor + ": " + what + " " + Number(before) + " -> " + Number(after));
    }

    public static void ModifierWhileResolving(BattleUnit owner, BaseJson source, bool isStatus, string what, float before, float after)
    {
        if (Resolving > 0)
            Modifier(owner, source, isStatus, what, before, after);
    }

    public static string Name(BattleUnit unit)
    {
        if (unit == null)
            return "someone";
        // Preview copies are named as the unit they were copied from, so both share one memoised
        // name.
        if (unit.UnpreviewedUnit is BattleUnit real)
            unit = real;

        // Units that Begin did not name are named on first use. If a unit with the same side and
        // name exists, a missing count is set to 1. A newcomer beside a lone Mantis becomes Mantis
        // B, while the first keeps its plain name. After Mantis A and B, a newcomer becomes Mantis
        // C.
        if (!names.TryGetValue(unit, out string name))
        {
            bool duplicated = false;
            foreach (var other in names)
            {
                if (SideKey(other.Key) == SideKey(unit)) { duplicated = true; break; }
            }
            if (duplicated && !nameCounts.ContainsKey(SideKey(unit)))
                nameCounts[SideKey(unit)] = 1;
            name = duplicated ? Lettered(unit) : BaseName(unit);
            names[unit] = name;
        }
        return Colored(name, unit.IsEnemy ? EnemyColor : PartyColor);
    }

    public static string Action(string name) => Colored(string.IsNullOrEmpty(name) ? "an action" : name, ActionColor);
    public static string Status(string name) => Colored(string.IsNullOrEmpty(name) ? "a status" : name, StatusColor);
    public static string Passive(string name) => Colored(string.IsNullOrEmpty(name) ? "a passive" : name, PassiveColor);
    public static string Damage(float amount) => Colored(Number(amount), DamageColor);
    public static string Heal(float amount) => Colored(Number(amount), HealColor);
    public static string Mp(float amount) => Colored(Number(amount) + " MP", MpColor);
    public static string Quote(string text) => Escape(text);

    /// <summary>Whole numbers only.</summary>
    public static string Number(float amount) => Mathf.RoundToInt(amount).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Rounded to tenths, with a trailing .0 dropped: 2.36 gives 2.4s and 2.0 gives 2s.
    /// </summary>
    public static string Seconds(float seconds) => (Mathf.Round(seconds * 10f) / 10f).ToString("0.#", CultureInfo.InvariantCulture) + "s";

    /// <summary>
    /// The text is escaped before wrapping, so a &lt; inside a name cannot open a tag of its own.
    /// </summary>
    static string Colored(string text, string color) => "<color=" + color + ">" + Escape(text) + "</color>";

    static string Escape(string text)
    {
        // Only text containing < is wrapped in noparse; all other text passes through unchanged.
        return !string.IsNullOrEmpty(text) && text.IndexOf('<') >= 0 ? "<noparse>" + text + "</noparse>" : text;
    }

    static string BaseName(BattleUnit unit)
    {
        if (!string.IsNullOrEmpty(unit.UnitName))
            return unit.UnitName;
        // Units with no name read as ???, and all such units on one side share a side key.
        return "???";
    }

    /// <summary>
    /// The side prefix keeps a party unit and an enemy with the same name from being lettered
    /// against each other.
    /// </summary>
    static string SideKey(BattleUnit unit) => (unit.IsEnemy ? "enemy:" : "party:") + BaseName(unit);

    static string Lettered(BattleUnit unit)
    {
        int index;
        // A missing key leaves index at 0, so the first lettered unit gets A.
        nameCounts.TryGetValue(SideKey(unit), out index);
        nameCounts[SideKey(unit)] = index + 1;
        return BaseName(unit) + " " + Letter(index);
    }

    /// <summary>A, B, ..., Z, AA, AB, ... so a grid of any size can be told apart.</summary>
    static string Letter(int index)
    {
        // Bijective base 26: 0 -> A, 25 -> Z, 26 -> AA. Tracing 26: 26 % 26 gives A and index
        // becomes 0, then the next pass prepends A and index becomes -1, which ends the loop with
        // AA.
        string letter = string.Empty;
        do
        {
            letter = (char)('A' + index % 26) + letter;
            index = index / 26 - 1;
        } while (index >= 0);
        return letter;
    }
}
