// A plain stand-in for Unity's Instantiate, written for this game so it runs as a .NET program.
// Clones a whole GameObject hierarchy with its components; references into the original hierarchy are
// pointed at the matching clones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        // Fields of these classes are the stand-in's own bookkeeping; the clone gets its own.
        static readonly HashSet<Type> s_Bookkeeping = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform), typeof(GameObject),
        };

        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var cloneRoot = CloneTree(srcGo, map, true);
            cloneRoot.name = srcGo.name + "(Clone)";

            // Copy the fields now that every object of the hierarchy has its clone.
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component sc && !(sc is Transform)) CopyFields(sc, (Component)pair.Value, map);

            var t = cloneRoot.m_Transform;
            var st = srcGo.m_Transform;
            if (position.HasValue)
            {
                t.SetParentSilently(parent);
                t.position = position.Value;
                t.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent != null && worldPositionStays)
            {
                Vector3 wp = st.position; Quaternion wr = st.rotation; Vector3 ws = st.lossyScale;
                t.SetParentSilently(parent);
                t.rotation = wr;
                Vector3 ps = parent.lossyScale;
                t.m_LocalScale = new Vector3(ps.x != 0 ? ws.x / ps.x : ws.x, ps.y != 0 ? ws.y / ps.y : ws.y, ps.z != 0 ? ws.z / ps.z : ws.z);
                t.position = wp;
            }
            else
            {
                t.SetParentSilently(parent);
            }

            if (cloneRoot.activeInHierarchy) StandIn.HierarchyActiveChanged(cloneRoot, true);
            if (parent != null) StandIn.ChildrenChanged(parent);

            if (original is GameObject) return cloneRoot;
            return (Object)map[original];
        }

        // Creates the objects and components of the hierarchy without running any life cycle.
        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, bool isRoot)
        {
            var go = new GameObject(src.name, Silent.Instance, src.m_Transform is RectTransform);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.isStatic = src.isStatic;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src.m_Transform] = go.m_Transform;
            go.m_Transform.CopyLocalValues(src.m_Transform);
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = StandIn.CreateComponent(c.GetType());
                nc.m_GameObject = go;
                nc.hideFlags = c.hideFlags;
                if (c is Behaviour b) ((Behaviour)nc).m_Enabled = b.m_Enabled;
                go.m_Components.Add(nc);
                map[c] = nc;
            }
            foreach (var child in src.m_Transform.m_Children)
            {
                if (child.m_Destroyed) continue;
                var cg = CloneTree(child.m_GameObject, map, false);
                cg.m_Transform.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(cg.m_Transform);
            }
            return go;
        }

        static FieldInfo[] FieldsOf(Type t)
        {
            if (s_Fields.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var k = t; k != null && !s_Bookkeeping.Contains(k); k = k.BaseType)
            {
                bool stubType = k.Assembly == typeof(Object).Assembly;
                foreach (var fi in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(fi.FieldType)) continue;
                    if (stubType || IsSerialized(fi)) list.Add(fi);
                }
            }
            f = list.ToArray();
            s_Fields[t] = f;
            return f;
        }

        // Unity never leaves a serialized list, array or string null: a new component has them empty.
        internal static void FillSerializedDefaults(object c)
        {
            for (var k = c.GetType(); k != null && k.Assembly != typeof(Object).Assembly; k = k.BaseType)
                foreach (var fi in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(fi) || fi.GetValue(c) != null) continue;
                    var t = fi.FieldType;
                    if (t == typeof(string)) fi.SetValue(c, "");
                    else if (t.IsArray && t.GetArrayRank() == 1) fi.SetValue(c, Array.CreateInstance(t.GetElementType(), 0));
                    else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) fi.SetValue(c, Activator.CreateInstance(t));
                }
        }

        // The fields Unity would serialize: public or [SerializeField], not [NonSerialized], not readonly.
        static bool IsSerialized(FieldInfo fi)
        {
            if (fi.IsInitOnly || fi.IsNotSerialized) return false;
            return fi.IsPublic || fi.IsDefined(typeof(SerializeField), false) || fi.IsDefined(typeof(SerializeReference), false);
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var fi in FieldsOf(src.GetType()))
            {
                object v = fi.GetValue(src);
                fi.SetValue(dst, CopyValue(v, map, 0));
            }
        }

        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out var m) ? m : uo;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Type || v is Delegate) return v;
            if (depth > 10) return v;
            // Two fields that share one plain object in the original share one copy in the clone.
            // Unity's serialization, outside SerializeReference, gives each field its own copy.
            if (map.TryGetValue(v, out var done)) return done;
            // A struct is returned as it is, so any hierarchy reference it holds still points at
            // the original, whereas Unity's Instantiate points serialized references at the clone.
            if (t.IsValueType) return v;
            if (v is Array arr)
            {
                var na = Array.CreateInstance(t.GetElementType(), arr.Length);
                map[v] = na;
                for (int i = 0; i < arr.Length; i++) na.SetValue(CopyValue(arr.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (v is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (var e in list) nl.Add(CopyValue(e, map, depth + 1));
                return nl;
            }
            if (v is UnityEngine.Events.UnityEventBase ev)
            {
                var ne = (UnityEngine.Events.UnityEventBase)Activator.CreateInstance(t, true);
                map[v] = ne;
                ev.CopyPersistentTo(ne, d => Retarget(d, map));
                return ne;
            }
            // A dictionary or a non-[Serializable] object is shared with the original rather than
            // copied. Unity does not serialize these, so its clone keeps the value set by the new
            // component's own initializers.
            if (v is IDictionary || !t.IsSerializable) return v;
            object n;
            try { n = Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { n = RuntimeHelpers.GetUninitializedObject(t); }
            map[v] = n;
            CopyPlainFields(v, n, map, depth);
            return n;
        }

        // Points a listener wired on the original at the matching clone (directly or through a closure).
        static Delegate Retarget(Delegate d, Dictionary<object, object> map)
        {
            var target = d.Target;
            if (target == null) return d;
            if (target is Object o)
                return map.TryGetValue(o, out var no) ? Delegate.CreateDelegate(d.GetType(), no, d.Method) : d;
            var tt = target.GetType();
            if (!tt.IsDefined(typeof(CompilerGeneratedAttribute), false)) return d;
            var nt = RuntimeHelpers.GetUninitializedObject(tt);
            bool changed = false;
            foreach (var fi in tt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var v = fi.GetValue(target);
                if (v is Object fo && map.TryGetValue(fo, out var nv)) { v = nv; changed = true; }
                fi.SetValue(nt, v);
            }
            return changed ? Delegate.CreateDelegate(d.GetType(), nt, d.Method) : d;
        }

        static void CopyPlainFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            for (var k = src.GetType(); k != null && k != typeof(object) && k != typeof(ValueType); k = k.BaseType)
                foreach (var fi in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (fi.IsNotSerialized || typeof(Delegate).IsAssignableFrom(fi.FieldType)) continue;
                    fi.SetValue(dst, CopyValue(fi.GetValue(src), map, depth + 1));
                }
        }
    }

    // Marks the GameObject constructor used while cloning: no scene registration and no life cycle.
    internal sealed class Silent { internal static readonly Silent Instance = new Silent(); }
}
