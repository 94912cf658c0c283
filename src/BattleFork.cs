using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using MoonSharp.Interpreter;
using UnityEngine;

/// <summary>
/// Snapshot of the battle's whole reachable state, taken at a trial's
/// checkpoint and written back before every rerun. Also reconciles the
/// unit views and HUD entries the rerun may have changed.
/// </summary>
public sealed class BattleFork
{
    readonly BattleController controller;
    int staticObjectsFrom;
    int staticArraysFrom;
    int rootCount;

    public int Size => objects.Count + arrays.Count;
    public float CaptureMs { get; private set; }
    public float RestoreMs { get; private set; }

    BattleFork(BattleController controller)
    {
        this.controller = controller;
    }

    public static BattleFork Capture(BattleController bc)
    {
        if (bc == null) throw new ArgumentNullException(nameof(bc));
        float start = Time.realtimeSinceStartup;
        var fork = new BattleFork(bc);
        fork.SaveRoot(bc, null);
        if (ExpeditionState.Instance != null)
            fork.SaveRoot(ExpeditionState.Instance, UnwalkedRunFields);
        // Only the controller and the run state count as roots; BuildOrigins names anything
        // reached from them by a path that starts at one of these.
        fork.rootCount = fork.objects.Count;
        fork.Walk();
        // The statics' graph starts here. Anything the roots already reached is in `seen`, so it
        // stays in the first range and is written back before the views are reconciled.
        fork.staticObjectsFrom = fork.objects.Count;
        fork.staticArraysFrom = fork.arrays.Count;
        foreach (var owner in StaticOwners) fork.SaveStatics(owner);
        fork.Walk();
        fork.SaveViews();
        // `seen` is needed only while walking; clearing it frees the references it keeps alive.
        fork.seen.Clear();
        fork.CaptureMs = (Time.realtimeSinceStartup - start) * 1000f;
        return fork;
    }

    public void Restore()
    {
        float start = Time.realtimeSinceStartup;
        // The roster is copied before write-back, because write-back puts the checkpoint's roster
        // back and the units the trial added would be lost.
        var trialRoster = controller.Roster.ToList();
        // Objects and arrays reached from the roots are written back before the views are
        // reconciled, and the statics' graph only after. Reconciling reads the restored roster and
        // unit state, and the stage may change objects that the later write-back then resets.
        WriteBack(0, staticObjectsFrom, 0, staticArraysFrom);
        ReconcileViews(trialRoster);
        WriteBack(staticObjectsFrom, objects.Count, staticArraysFrom, arrays.Count);
        foreach (var (field, value) in statics)
            if (!field.IsInitOnly) field.SetValue(null, value);
        RestoreMs = (Time.realtimeSinceStartup - start) * 1000f;
    }

    void WriteBack(int objectsFrom, int objectsTo, int arraysFrom, int arraysTo)
    {
        for (int i = objectsFrom; i < objectsTo; i++)
        {
            var o = objects[i];
            for (int j = 0; j < o.Fields.Length; j++)
                if (!o.Fields[j].IsInitOnly) o.Fields[j].SetValue(o.Target, o.Values[j]);
        }
        for (int i = arraysFrom; i < arraysTo; i++)
        {
            var (live, saved) = arrays[i];
            // A shallow copy back into the same live array, so every holder of the array sees the
            // checkpoint contents. A multi-dimensional array copies its elements in row-major
            // order.
            Array.Copy(saved, live, saved.Length);
        }
    }

    /// <summary>
    /// Names each finding: the field, which game object it's on, and how it was changed. A count tells you something is wrong; this tells you what and where.
    /// </summary>
    public List<string> Verify(int max = 12)
    {
        int total = 0;
        var found = new List<(object, string, object, object)>();
        void Note(object owner, string field, object was, object now)
        {
            total++;
            // Only the first `max` findings are kept, but every one is counted for the "more"
            // line.
            if (found.Count < max) found.Add((owner, field, was, now));
        }

        foreach (var o in objects)
            for (int i = 0; i < o.Fields.Length; i++)
            {
                var now = o.Fields[i].GetValue(o.Target);
                // Every saved field is compared, readonly ones too, so a change inside an object
                // that write-back cannot reach still shows up.
                if (!Same(o.Values[i], now)) Note(o.Target, FieldName(o.Fields[i]), o.Values[i], now);
            }
        foreach (var (array, saved) in arrays)
            if (saved.Rank != 1)
            {
                var before = saved.GetEnumerator(); var now = array.GetEnumerator();
                for (int i = 0; before.MoveNext() && now.MoveNext(); i++)
                    if (!Same(before.Current, now.Current)) Note(array, $"[{i}]", before.Current, now.Current);
            }
            else
                for (int i = 0; i < saved.Length; i++)
                {
                    var was = saved.GetValue(i);
                    var nowV = array.GetValue(i);
                    if (!Same(was, nowV))
                        Note(array, $"[{i}]", was, nowV);
                }
        foreach (var (f, was) in statics)
        {
            var now = f.GetValue(null);
            if (!Same(was, now)) Note(f.DeclaringType, FieldName(f), was, now);
        }

        var named = new List<string>(found.Count + 1);
        if (found.Count == 0) return named;

        // Origins are built on the first Verify that finds something and are reused afterwards.
        // They reflect the graph as it was saved.
        BuildOrigins();
        foreach (var (owner, field, was, now) in found)
        {
            var where = owner is Type t ? t.Name : PathOf(owner);
            // Element indices follow the path directly: `matches[0]`, not `matches.[0]`.
            named.Add($"{where}{(field.StartsWith("[") ? "" : ".")}{field}: {Change(was, now)}");
        }
        if (total > found.Count) named.Add($"... and {total - found.Count} more");
        return named;
    }

    /// <summary>
    /// A struct or string is compared with .Equals; any other class by handle.
    /// </summary>
    static bool Same(object a, object b) => ReferenceEquals(a, b) || (a != null && b != null && a.GetType() == b.GetType() && (a.GetType().IsValueType || a is string) && a.Equals(b));

    // ---- Naming a finding: which object, holding what ----

    Dictionary<object, (object parent, string via)> origins;  // How each saved object was first reached: the object holding the reference, and what it's called there.

    /// <summary>
    /// Breadth-first, so each object is named along the shortest chain from a root.
    /// </summary>
    void BuildOrigins()
    {
        if (origins != null) return;
        origins = new Dictionary<object, (object, string)>(ReferenceComparer.Instance);
        var bySaved = new Dictionary<object, SavedObject>(ReferenceComparer.Instance);
        foreach (var o in objects) bySaved[o.Target] = o;
        var arraysBy = new Dictionary<object, Array>(ReferenceComparer.Instance);
        foreach (var (live, saved) in arrays) arraysBy[live] = saved;
        var queue = new Queue<object>();

        void Visit(object value, object parent, string via)
        {
            if (value == null) return;
            var t = value.GetType();
            if (t.IsValueType)
            {
                foreach (var f in StructFields(t)) Visit(f.GetValue(value), parent, via + "." + FieldName(f));
                return;
            }
            if ((bySaved.ContainsKey(value) || arraysBy.ContainsKey(value))
                && !origins.ContainsKey(value))
            {
                origins[value] = (parent, via);
                queue.Enqueue(value);
            }
        }

        // Roots are named by their own type.
        foreach (var o in objects.Take(rootCount))
        {
            origins[o.Target] = (null, o.Target.GetType().Name);
            queue.Enqueue(o.Target);
        }
        foreach (var (f, was) in statics)
            Visit(was, f.DeclaringType, FieldName(f));

        while (queue.Count > 0)
        {
            var parent = queue.Dequeue();
            if (bySaved.TryGetValue(parent, out var so))
                for (int i = 0; i < so.Fields.Length; i++)
                    Visit(so.Values[i], parent, FieldName(so.Fields[i]));
            else if (arraysBy.TryGetValue(parent, out var a))
            {
                int i = 0;
                foreach (var element in a) Visit(element, parent, $"[{i++}]");
            }
        }
    }

    string PathOf(object o)
    {
        var parts = new List<string>();
        // The 40-hop cap keeps an unexpected cycle in the origins from looping forever.
        for (int hops = 0; o != null && hops < 40; hops++)
        {
            // An object the breadth-first pass never reached is named by its type instead of a
            // path.
            if (!origins.TryGetValue(o, out var how)) { parts.Add("(unreached " + TypeName(o.GetType()) + ")"); break; }
            parts.Add(how.via);
            if (how.parent is Type root) { parts.Add(root.Name); break; }
            o = how.parent;
        }
        parts.Reverse();
        var sb = new StringBuilder();
        foreach (var part in parts)
            sb.Append(sb.Length > 0 && !part.StartsWith("[") ? "." : "").Append(part);
        return sb.ToString();
    }

    /// <summary>
    /// By what it's called, not how it's implemented: `List<Int32>` rather than `List`1`.
    /// </summary>
    static string TypeName(Type t)
    {
        if (t.IsArray) return TypeName(t.GetElementType()) + "[]";
        if (!t.IsGenericType) return t.Name;
        var name = t.Name; var tick = name.IndexOf('`'); if (tick >= 0) name = name.Substring(0, tick);
        return name + "<" + string.Join(",", t.GetGenericArguments().Select(TypeName)) + ">";
    }

    /// <summary>A struct is described by its key (if any) and the fields that changed; anything else as old -> new.</summary>
    static string Change(object was, object now)
    {
        var t = was?.GetType();
        if (t != null && now != null && t == now.GetType() && t.IsValueType && !t.IsPrimitive && !t.IsEnum)
        {
            var fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var parts = new List<string>();
            // The key, if present, is printed first so you can tell which entry of a collection
            // changed.
            var key = fields.FirstOrDefault(f => f.Name == "key" || f.Name == "_key" || f.Name == "Key");
            if (key != null) parts.Add("key " + Show(key.GetValue(now)));
            foreach (var f in fields)
            {
                var a = f.GetValue(was); var b = f.GetValue(now);
                if (!Same(a, b)) parts.Add($"{FieldName(f)} {Show(a)} -> {Show(b)}");
            }
            return string.Join(", ", parts);
        }
        return $"{Show(was)} -> {Show(now)}";
    }

    static string Show(object v)
    {
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        switch (v)
        {
            case null: return "null";
            // Quoted, and cut to 40 characters.
            case string s: return "\"" + (s.Length > 40 ? s.Substring(0, 40) + "..." : s) + "\"";
            // Round-trip format, so values that differ only in late digits don't print alike.
            case float f: return f.ToString("R", invariant);
            case double d: return d.ToString("R", invariant);
            case bool b: return b ? "true" : "false";
            case Enum e: return e.ToString();
            case IFormattable n when v.GetType().IsPrimitive: return n.ToString(null, invariant);
        }
        if (v is UnityEngine.Object uo) return uo != null ? TypeName(v.GetType()) + " '" + uo.name + "'" : "destroyed " + TypeName(v.GetType());
        if (v is BattleUnit u) return $"{u.UnitName} #{u.UnitID}";   // Name and id, not the handle: which unit it is is the whole of the diagnostic.
        // The data type and the value, without dumping a whole table.
        if (v is DynValue dv) return $"DynValue {dv.Type} {(dv.Type == DataType.Table ? "" : dv.ToPrintString())}".TrimEnd();
        if (v is ICollection c) return $"{TypeName(v.GetType())}(count {c.Count})";
        // The identity hash tells different instances of the same type apart in the output.
        return $"{TypeName(v.GetType())}@{RuntimeHelpers.GetHashCode(v):x}";
    }

    /// <summary>A compiler-generated backing field is named after its property.</summary>
    static string FieldName(FieldInfo f)
    {
        var n = f.Name;
        // For example, `<Hp>k__BackingField` becomes `Hp`.
        return n.Length > 2 && n[0] == '<' && n.EndsWith(">k__BackingField", StringComparison.Ordinal) ? n.Substring(1, n.IndexOf('>') - 1) : n;
    }

    /// <summary>
    /// Every object the battle can reach, in the order it was saved: roots first, then what they reach, then the statics and what they reach.
    /// </summary>
    readonly List<SavedObject> objects = new List<SavedObject>();
    readonly List<(Array Live, Array Saved)> arrays = new List<(Array, Array)>();
    readonly List<(FieldInfo field, object value)> statics = new List<(FieldInfo, object)>();

    /// <summary>
    /// Each unit's display object, remains and HUD state at the checkpoint.
    /// </summary>
    readonly Dictionary<BattleUnit, SavedView> views = new Dictionary<BattleUnit, SavedView>();

    readonly HashSet<object> seen = new HashSet<object>(ReferenceComparer.Instance);
    readonly Stack<object> pending = new Stack<object>();

    void SaveRoot(object root, HashSet<string> unwalked)
    {
        var fields = new List<FieldInfo>();
        // Base types are walked only while they belong to the game assembly, so Unity's engine
        // fields on a MonoBehaviour root are left alone.
        for (var t = root.GetType(); t != null && t.Assembly == GameAssembly; t = t.BaseType)
            fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
        var values = new object[fields.Count];
        for (int i = 0; i < fields.Count; i++)
        {
            values[i] = fields[i].GetValue(root);
            if (unwalked == null || !unwalked.Contains(fields[i].Name)) Enqueue(values[i]);
        }
        objects.Add(new SavedObject { Target = root, Fields = fields.ToArray(), Values = values });
    }

    static readonly Type[] StaticOwners =
    {
        typeof(ExpeditionRNG), typeof(PseudoChance), typeof(BattleLog),
        typeof(BattleUnit), typeof(BaseMember),
    };

    // Run fields that are saved but not walked into.
    static readonly HashSet<string> UnwalkedRunFields = new HashSet<string> { "currentSlayMap", "currentFloor", "generatedMap" };

    static readonly Assembly GameAssembly = typeof(BattleUnit).Assembly;
    static readonly Assembly LuaAssembly = typeof(DynValue).Assembly;
    static readonly Assembly UnityAssembly = typeof(MonoBehaviour).Assembly;
    static readonly Dictionary<Type, Kind> kinds = new Dictionary<Type, Kind>();
    static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
    static readonly Dictionary<Type, FieldInfo[]> structFieldCache = new Dictionary<Type, FieldInfo[]>();

    // Whether the walk saves an object's fields (Object) or keeps only the reference to it (Leaf).
    enum Kind
    {
        Leaf,
        Object
    }

    void Enqueue(object o)
    {
        if (o == null) return;
        var t = o.GetType();
        if (t.IsValueType)
        {
            // A struct has no identity; step into the references it holds.
            foreach (var f in StructFields(t)) Enqueue(f.GetValue(o));
            return;
        }
        // An array has no Kind of its own, so it is walked even when its elements are leaves. Its
        // contents are cloned either way.
        if (!t.IsArray && KindOf(t) == Kind.Leaf) return;  // An array is always walked, whatever its element.
        // Reference identity stops cycles and shared objects: each object is saved once, however
        // many holders it has.
        if (seen.Add(o)) pending.Push(o);
    }

    void SaveObject(object o)
    {
        var fields = FieldsOf(o.GetType());
        var values = new object[fields.Length];
        for (int i = 0; i < fields.Length; i++)
        {
            values[i] = fields[i].GetValue(o);
            Enqueue(values[i]);
        }
        objects.Add(new SavedObject { Target = o, Fields = fields, Values = values });
    }

    /// <summary>
    /// Keeps a shallow clone of the array, and walks its elements if they can hold references.
    /// </summary>
    void SaveArray(Array a)
    {
        arrays.Add((a, (Array)a.Clone()));
        var elem = ((Array)a).GetType().GetElementType();
        if (elem.IsPrimitive || elem.IsEnum || elem.IsPointer || elem == typeof(string)) return;
        // A struct with no reference-holding fields gives nothing to enqueue, so walking its
        // elements is skipped.
        if (elem.IsValueType && StructFields(elem).Length == 0) return;
        foreach (var e in a) Enqueue(e);
    }

    void SaveStatics(Type owner)
    {
        foreach (var f in owner.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        {
            if (f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
            var value = f.GetValue(null);
            statics.Add((f, value));
            Enqueue(value);
        }
    }

    /// <summary>
    /// Saves everything pending, and whatever that reaches in turn.
    /// </summary>
    void Walk()
    {
        while (pending.Count > 0)
        {
            var o = pending.Pop();
            switch (o)
            {
                case Array a: SaveArray(a); break;
                default: SaveObject(o); break;
            }
        }
    }

    static Kind KindOf(Type t)
    {
        if (!kinds.TryGetValue(t, out var kind))
        {
            kind = Classify(t);
            kinds[t] = kind;
        }
        return kind;
    }

    static Kind Classify(Type t)
    {
        if (t == typeof(string) || t.IsPointer || t.IsCOMObject) return Kind.Leaf;
        if (typeof(Delegate).IsAssignableFrom(t) || typeof(MemberInfo).IsAssignableFrom(t)) return Kind.Leaf;
        if (typeof(UnityEngine.Object).IsAssignableFrom(t)) return Kind.Leaf;
        if (typeof(ITargetSelector).IsAssignableFrom(t)) return Kind.Leaf;
        // Compiler-generated types, such as closures and iterator state machines, keep only their
        // reference; their fields are not saved.
        if (t.IsDefined(typeof(CompilerGeneratedAttribute), false) || t.Name.IndexOf('<') >= 0) return Kind.Leaf;
        if (typeof(IEnumerator).IsAssignableFrom(t)) return Kind.Leaf;
        // Game types are walked unless they are loaded content, which a battle only reads.
        if (t.Assembly == GameAssembly) return IsContent(t) ? Kind.Leaf : Kind.Object;
        if (t.Assembly == LuaAssembly)
            return t == typeof(DynValue) || t == typeof(Table) || t == typeof(UserData) || t.Namespace == "MoonSharp.Interpreter.DataStructs"
                ? Kind.Object : Kind.Leaf;
        // Generic collections are walked so their internal arrays are saved; comparers are kept as
        // references.
        if (t.Namespace == "System.Collections.Generic" && t.Name.IndexOf("Comparer", StringComparison.Ordinal) < 0) return Kind.Object;
        return Kind.Leaf;
    }

    // Loaded game content and map data, which a battle reads but does not change.
    static bool IsContent(Type t)
    {
        if (typeof(BaseJson).IsAssignableFrom(t)) return true;
        for (var b = t; b != null; b = b.BaseType)
            if (b.IsGenericType && b.GetGenericTypeDefinition() == typeof(BaseHeader<>)) return true;
        if (t == typeof(GameDatabase) || t == typeof(LuaEnvironment)) return true;
        if (t.Namespace == "Map" || t == typeof(Floor) || t == typeof(SimpleMapGenerator.GeneratedMap)) return true;
        return false;
    }

    static FieldInfo[] FieldsOf(Type type)
    {
        if (fieldCache.TryGetValue(type, out var cached)) return cached;
        var fields = new List<FieldInfo>();
        // The walk stops at Unity's assembly, so engine-side fields are never read or written
        // back.
        for (var t = type; t != null && t != typeof(object) && t.Assembly != UnityAssembly; t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.FieldType.IsPointer) fields.Add(f);
        var result = fields.ToArray();
        fieldCache[type] = result;
        return result;
    }

    static FieldInfo[] StructFields(Type type)
    {
        if (structFieldCache.TryGetValue(type, out var cached)) return cached;
        // The empty placeholder goes in before the fields are read. A struct that holds itself
        // through another struct then sees no fields and does not recurse forever.
        structFieldCache[type] = Array.Empty<FieldInfo>();  // A struct that contains itself indirectly stops here.
        var result = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => CanHoldReference(f.FieldType))
            .ToArray();
        structFieldCache[type] = result;
        return result;
    }

    static bool CanHoldReference(Type t)
    {
        // Decimal is a struct with no references, so it is treated as a value and never walked
        // into.
        if (t.IsPrimitive || t.IsEnum || t.IsPointer || t == typeof(string) || t == typeof(decimal)) return false;
        return !t.IsValueType || StructFields(t).Length != 0;
    }

    void SaveViews()
    {
        var stage = BattleStage.Current;
        var inScene = BattleView.Instance;
        foreach (var u in controller.Roster)
        {
            // Whether a unit has a view, remains and a HUD entry is recorded for every unit in the
            // checkpoint roster.
            var view = BattleStage.ViewFor(u);
            var hud = inScene != null ? inScene.GetLowerEntry(u) : null;
            views[u] = new SavedView
            {
                HasView = view != null,
                ViewActive = (view as MonoBehaviour) ? (view as MonoBehaviour).gameObject.activeSelf : false,  // A missing or destroyed view reads as inactive
                HasRemains = stage != null && BattleStage.RemainsFor(u) != null,
                HasHud = hud != null,
                HudActive = hud != null ? hud.gameObject.activeSelf : false,
            };
        }
    }

    /// <summary>
    /// Puts the unit views, remains and HUD entries back as they were at the checkpoint, and drops those of units the trial added.
    /// </summary>
    void ReconcileViews(List<BattleUnit> trialRoster)
    {
        var stage = BattleStage.Current;
        if (stage == null) return;
        var inScene = BattleView.Instance;

        foreach (var u in trialRoster)
        {
            // A unit missing from the snapshot was added by the trial. Its enemy HUD slot becomes
            // a placeholder, an ally's entry is hidden, and the stage forgets the unit.
            if (views.ContainsKey(u)) continue;
            var hud = inScene != null ? inScene.GetLowerEntry(u) : null;
            if (hud != null)
            {
                if (u.IsEnemy) inScene.ReplaceEnemyEntryWithPlaceholder(u);
                else hud.gameObject.SetActive(false);
            }
            stage.ForgetUnit(u);
        }

        foreach (var entry in views)
        {
            var u = entry.Key;
            var saved = entry.Value;
            var view = BattleStage.ViewFor(u);
            if (saved.HasView && view == null)
            {
                stage.AddUnit(u);
                view = BattleStage.ViewFor(u);
            }
            else if (!saved.HasView && view != null)
            {
                stage.ForgetUnit(u);
                view = null;
            }
            var behaviour = view as MonoBehaviour;
            if (behaviour != null && behaviour.gameObject.activeSelf != saved.ViewActive)
                behaviour.gameObject.SetActive(saved.ViewActive);

            bool hasRemains = BattleStage.RemainsFor(u) != null;
            if (saved.HasRemains && !hasRemains) stage.ShowRemains(u);
            else if (!saved.HasRemains && hasRemains) stage.ClearRemains(u, false);
            else if (hasRemains) stage.MoveRemains(u);
        }

        if (inScene != null)
        {
            foreach (var entry in views)
            {
                var hud = inScene.GetLowerEntry(entry.Key);
                if (hud == null) continue;
                if (!entry.Key.IsEnemy)
                {
                    if (hud.gameObject.activeSelf != entry.Value.HudActive)
                        hud.gameObject.SetActive(entry.Value.HudActive);
                }
                else if (!entry.Value.HasHud) inScene.ReplaceEnemyEntryWithPlaceholder(entry.Key);
                else inScene.UpdateEnemyEntryPosition(entry.Key);
            }
            // Missing enemy entries are added after the loop over existing entries, so a newly
            // added entry is not then repositioned or replaced in the same pass.
            foreach (var entry in views)
                if (entry.Key.IsEnemy && entry.Value.HasHud && inScene.GetLowerEntry(entry.Key) == null)
                    inScene.AddUnitHud(entry.Key);
        }

        // Everything is snapped home before the hover targets are collected, so the cursor gets
        // the restored positions.
        stage.SnapAllHome();
        if (inScene != null && inScene.CursorNavigator != null)
            inScene.CursorNavigator.SetHoverTargets(BattleStage.AllHoverTargets());
    }

    /// <summary>
    /// One object: the fields it has, and what they held at capture.
    /// </summary>
    sealed class SavedObject
    {
        public object Target;
        public FieldInfo[] Fields;
        public object[] Values;
    }

    /// <summary>
    /// Identity, not content: two equal but distinct objects are different objects to the walk.
    /// </summary>
    sealed class ReferenceComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceComparer Instance = new ReferenceComparer();
        public bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }

    struct SavedView
    {
        public bool HasView;
        public bool ViewActive;     // The display object's own activeSelf
        public bool HasRemains;
        public bool HasHud;
        public bool HudActive;
    }
}
