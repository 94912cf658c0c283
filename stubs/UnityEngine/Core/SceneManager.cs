// A plain stand-in for Unity's scene management, written for this game so it runs as a .NET program.
// A scene is whatever the start registered under its name: loading it runs that build action.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle => m_Handle;
        internal SceneManager.SceneData Data => SceneManager.Get(m_Handle);
        public string name => Data?.name;
        public bool isLoaded => Data?.isLoaded ?? false;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects() => Data == null ? new GameObject[0] : Data.roots.Where(Object.IsAlive).ToArray();
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            internal int handle;
            internal string name;
            internal int buildIndex;
            internal bool isLoaded;
            internal readonly List<GameObject> roots = new List<GameObject>();
        }

        static readonly List<KeyValuePair<string, Action>> s_Registered = new List<KeyValuePair<string, Action>>();
        static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static SceneData s_Active;
        static SceneData s_Ddol;
        static SceneData s_Building;
        static int s_NextHandle = 1;
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> s_Pending = new List<(string, LoadSceneMode, AsyncOperation)>();

        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityEngine.Events.UnityAction<Scene> sceneUnloaded;
        public static event UnityEngine.Events.UnityAction<Scene, Scene> activeSceneChanged;

        // Registers a scene: loading it destroys the old scene's roots (except DontDestroyOnLoad ones) and calls build().
        public static void RegisterScene(string name, Action build)
        {
            int i = s_Registered.FindIndex(p => p.Key == name);
            if (i >= 0) s_Registered[i] = new KeyValuePair<string, Action>(name, build);
            else s_Registered.Add(new KeyValuePair<string, Action>(name, build));
        }

        internal static SceneData Get(int handle) => s_Scenes.TryGetValue(handle, out var d) ? d : null;

        static SceneData NewScene(string name, int buildIndex)
        {
            var d = new SceneData { handle = s_NextHandle++, name = name, buildIndex = buildIndex, isLoaded = true };
            s_Scenes[d.handle] = d;
            return d;
        }

        static SceneData Active
        {
            get
            {
                if (s_Active == null)
                {
                    // Objects made before any scene loads live in an unnamed scene that the first scene takes over.
                    s_Active = NewScene("", -1);
                    s_Loaded.Add(s_Active);
                }
                return s_Active;
            }
        }

        static SceneData Ddol
        {
            get
            {
                if (s_Ddol == null) s_Ddol = NewScene("DontDestroyOnLoad", -1);
                return s_Ddol;
            }
        }

        internal static void AddRoot(GameObject go, int handle)
        {
            var d = handle > 0 ? Get(handle) : null;
            if (d == null || !d.isLoaded) d = s_Building ?? Active;
            go.m_SceneHandle = d.handle;
            if (!d.roots.Contains(go)) d.roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go)
        {
            var d = Get(go.m_SceneHandle);
            d?.roots.Remove(go);
        }

        internal static void MoveToDontDestroy(GameObject root)
        {
            // A child object is silently skipped here. Unity logs a warning that DontDestroyOnLoad
            // only works for root objects or components on root objects.
            if (root.m_PrefabAsset || root.transform.parent != null) return;
            RemoveRoot(root);
            root.m_SceneHandle = Ddol.handle;
            Ddol.roots.Add(root);
        }

        internal static IEnumerable<GameObject> AllRoots()
        {
            var list = new List<GameObject>();
            foreach (var d in s_Loaded) list.AddRange(d.roots);
            if (s_Ddol != null) list.AddRange(s_Ddol.roots);
            return list;
        }

        public static int sceneCount => s_Loaded.Count;
        public static Scene GetActiveScene() => new Scene(Active.handle);
        public static Scene GetSceneAt(int index) => new Scene(s_Loaded[index].handle);
        public static Scene GetSceneByName(string name)
        {
            var d = s_Loaded.FirstOrDefault(s => s.name == name);
            return new Scene(d?.handle ?? 0);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            var d = Get(scene.handle);
            // A child object is silently left where it is here, whereas Unity throws an
            // ArgumentException for an object that is not a scene root.
            if (d == null || go.transform.parent != null) return;
            RemoveRoot(go);
            go.m_SceneHandle = d.handle;
            d.roots.Add(go);
        }

        // Loading completes at the start of the next frame, as in Unity.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!IsRegistered(sceneName)) { Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been registered."); return; }
            s_Pending.Add((sceneName, mode, null));
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!IsRegistered(sceneName)) { Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been registered."); return null; }
            var op = new AsyncOperation();
            s_Pending.Add((sceneName, mode, op));
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var d = Get(scene.handle);
            // The unload happens at once, inside this call, and the returned operation is already
            // done. In Unity, UnloadSceneAsync finishes over later frames.
            if (d == null || !d.isLoaded || s_Loaded.Count <= 1) return null;
            Unload(d);
            if (s_Active == d) { var old = d; s_Active = s_Loaded[0]; activeSceneChanged?.Invoke(new Scene(old.handle), new Scene(s_Active.handle)); }
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        static bool IsRegistered(string name) => s_Registered.Any(p => p.Key == name);

        static void Unload(SceneData d)
        {
            foreach (var go in d.roots.ToArray()) if (Object.IsAlive(go)) StandIn.DestroyNow(go);
            d.roots.Clear();
            d.isLoaded = false;
            s_Loaded.Remove(d);
            sceneUnloaded?.Invoke(new Scene(d.handle));
        }

        // Runs the loads requested since the last frame.
        internal static void ProcessPending()
        {
            if (s_Pending.Count == 0) return;
            var list = s_Pending.ToList();
            s_Pending.Clear();
            foreach (var p in list)
            {
                if (p.op != null && !p.op.allowSceneActivation)
                {
                    p.op.SetProgress(0.9f);
                    s_Pending.Add(p);
                    continue;
                }
                LoadSceneNow(p.name, p.mode, p.op);
            }
        }

        internal static void LoadSceneNow(string name, LoadSceneMode mode, AsyncOperation op)
        {
            int index = s_Registered.FindIndex(p => p.Key == name);
            if (index < 0) throw new ArgumentException("Scene '" + name + "' couldn't be loaded because it has not been registered.");
            var build = s_Registered[index].Value;
            var scene = NewScene(name, index);
            var old = Active;
            if (mode == LoadSceneMode.Single)
            {
                foreach (var d in s_Loaded.ToArray())
                {
                    if (d.name == "" && d.buildIndex < 0)
                    {
                        // The unnamed start-up scene: its objects move into the first real scene.
                        foreach (var go in d.roots) { go.m_SceneHandle = scene.handle; scene.roots.Add(go); }
                        d.roots.Clear();
                        d.isLoaded = false;
                        s_Loaded.Remove(d);
                    }
                    else Unload(d);
                }
            }
            s_Loaded.Add(scene);
            if (mode == LoadSceneMode.Single) s_Active = scene;
            var prevBuilding = s_Building;
            s_Building = scene;
            StandIn.s_DeferActivation++;
            try { build?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { s_Building = prevBuilding; StandIn.s_DeferActivation--; }
            if (StandIn.s_DeferActivation == 0) StandIn.ActivateRoots(scene.roots.Concat(s_Ddol?.roots ?? new List<GameObject>()));
            if (mode == LoadSceneMode.Single && old != scene) activeSceneChanged?.Invoke(new Scene(old.handle), new Scene(scene.handle));
            op?.Complete();
            sceneLoaded?.Invoke(new Scene(scene.handle), mode);
        }

        internal static void ResetAll()
        {
            s_Registered.Clear();
            s_Scenes.Clear();
            s_Loaded.Clear();
            s_Pending.Clear();
            s_Active = null;
            s_Ddol = null;
            s_Building = null;
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        bool m_Done;
        float m_Progress;
        public bool isDone => m_Done;
        public float progress => m_Progress;
        public bool allowSceneActivation { get; set; } = true;
        Action<AsyncOperation> m_Completed;

        internal void SetProgress(float p) => m_Progress = p;
        internal void Complete()
        {
            if (m_Done) return;
            m_Done = true;
            m_Progress = 1f;
            var c = m_Completed; m_Completed = null;
            c?.Invoke(this);
        }
    }
}
