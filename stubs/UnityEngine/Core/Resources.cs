// A plain stand-in for Unity's Resources and ScriptableObject, written for this game so it runs as a .NET program.
// Resources.Load returns what the start registered under the path; art that nobody registered comes back as a
// blank placeholder.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Objects = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Func<Object>> s_Factories = new Dictionary<string, Func<Object>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<(Type, string), Object> s_Placeholders = new Dictionary<(Type, string), Object>();

        // Makes a blank stand-in for an art asset (type, path) nobody registered; return null to decline.
        // Other parts of the stand-in chain their own factories onto this one.
        public static Func<Type, string, Object> PlaceholderFactory { get; set; }

        // The types that come back blank when not registered: non-component types of the stand-in's own assembly
        // (textures, sprites, fonts, shaders, materials, font assets ...).
        static bool IsArt(Type t) => t.Assembly == typeof(Object).Assembly && !typeof(Component).IsAssignableFrom(t)
                                     && t != typeof(GameObject) && t != typeof(Object) && !t.IsAbstract;

        static string Norm(string path) => (path ?? "").Replace('\\', '/').Trim('/');

        public static void Register(string path, Object obj) { s_Objects[Norm(path)] = obj; }

        static Object Get(string path)
        {
            path = Norm(path);
            if (s_Objects.TryGetValue(path, out var o) && Object.IsAlive(o)) return o;
            if (s_Factories.TryGetValue(path, out var f))
            {
                o = f();
                if (o != null) s_Objects[path] = o;
                return o;
            }
            return null;
        }

        static Object As(Object o, Type t)
        {
            if (!Object.IsAlive(o)) return null;
            if (t.IsInstanceOfType(o)) return o;
            if (o is GameObject go && (typeof(Component).IsAssignableFrom(t) || t.IsInterface)) return go.GetComponent(t);
            return null;
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance)
        {
            var found = As(Get(path), systemTypeInstance);
            if (found != null) return found;
            if (!IsArt(systemTypeInstance)) return null;
            var key = (systemTypeInstance, Norm(path));
            if (s_Placeholders.TryGetValue(key, out var p) && Object.IsAlive(p)) return p;
            p = PlaceholderFactory?.Invoke(systemTypeInstance, path);
            if (p == null)
            {
                try { p = (Object)Activator.CreateInstance(systemTypeInstance, true); }
                catch (MissingMethodException) { p = (Object)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(systemTypeInstance); }
            }
            string n = Norm(path);
            p.name = n.Substring(n.LastIndexOf('/') + 1);
            s_Placeholders[key] = p;
            return p;
        }

        // MoonSharp's script loader reads every TextAsset under its scripts folder through this.
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string prefix = Norm(path) + "/";
            return s_Objects.Where(p => p.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                                        && systemTypeInstance.IsInstanceOfType(p.Value) && Object.IsAlive(p.Value))
                            .Select(p => p.Value).ToArray();
        }

        internal static IEnumerable<Object> AllRegistered() => s_Objects.Values.Where(o => Object.IsAlive(o) && !(o is GameObject)).ToList();

        internal static void ResetAll()
        {
            s_Objects.Clear();
            s_Factories.Clear();
            s_Placeholders.Clear();
        }
    }

    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> s_Instances = new List<ScriptableObject>();

        public ScriptableObject() { }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            lock (s_Instances) s_Instances.Add(so);
            StandIn.SendScriptableMessage(so, "Awake");
            StandIn.SendScriptableMessage(so, "OnEnable");
            return so;
        }

        internal override void DestroyInternal()
        {
            StandIn.SendScriptableMessage(this, "OnDisable");
            StandIn.SendScriptableMessage(this, "OnDestroy");
            m_Destroyed = true;
            lock (s_Instances) s_Instances.Remove(this);
        }
    }
}
