// A plain stand-in for Unity's Object base class, written for this game so it runs as a .NET program.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        static int s_NextId = 0;
        int m_InstanceID;
        string m_Name;
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;

        public Object() { m_InstanceID = System.Threading.Interlocked.Add(ref s_NextId, 2); }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }
        // A component's name is its GameObject's name.
        internal virtual string GetName() => m_Name ?? "";
        internal virtual void SetName(string value) { m_Name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;
        internal void RenewInstanceID() { m_InstanceID = System.Threading.Interlocked.Add(ref s_NextId, 2); }

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = !IsAlive(a), bn = !IsAlive(b);
            if (an && bn) return true;
            if (an || bn) return false;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);
        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            if (other == null) return !IsAlive(this);
            return false;
        }
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            StandIn.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored here, so an asset is destroyed either way.
        /// Unity refuses to destroy an asset with DestroyImmediate unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            StandIn.DestroyNow(obj);
        }

        // Called for plain objects (assets) when destroyed; GameObject and Component override the work.
        internal virtual void DestroyInternal() { m_Destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!IsAlive(go)) return;
            SceneManagement.SceneManager.MoveToDontDestroy(go.transform.root.gameObject);
        }
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);

        // Makes a copy of a plain (non-scene) object such as a material or a scriptable object.
        internal virtual Object CloneAsset()
        {
            var c = (Object)MemberwiseClone();
            c.RenewInstanceID();
            c.m_Destroyed = false; c.m_DestroyQueued = false;
            return c;
        }

        // ---- finding ----
        static IEnumerable<T> Live<T>(bool includeInactive) where T : Object
        {
            if (typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T).IsInterface)
            {
                foreach (var go in StandIn.AllSceneObjects())
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    foreach (var c in go.m_Components)
                        if (c is T t && IsAlive(c)) yield return t;
                }
            }
            else if (typeof(T) == typeof(GameObject) || typeof(T) == typeof(Object))
            {
                // When T is Object, only scene GameObjects come back, never components or assets.
                // Unity's search for Object returns every kind of loaded object.
                foreach (var go in StandIn.AllSceneObjects())
                    if (includeInactive || go.activeInHierarchy) yield return go as T;
            }
            else
            {
                foreach (var o in StandIn.AllAssets())
                    if (o is T t && IsAlive(o)) yield return t;
            }
        }

        public static T FindObjectOfType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => Live<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live<T>(false).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => Live<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Sorted(Live<T>(false), sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => Sorted(Live<T>(inactive == FindObjectsInactive.Include), sortMode);
        static T[] Sorted<T>(IEnumerable<T> e, FindObjectsSortMode m) where T : Object
            => m == FindObjectsSortMode.InstanceID ? e.OrderBy(o => o.GetInstanceID()).ToArray() : e.ToArray();
    }
}
