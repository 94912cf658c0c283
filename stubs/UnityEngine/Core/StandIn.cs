// A plain stand-in for Unity's engine loop, written for this game so it runs as a .NET program.
// The start (Program.cs) registers scenes and prefabs, then calls Run; tests call Step and Reset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StandIn
    {
        // When true, frames are not paced to Application.targetFrameRate.
        public static bool Uncapped { get; set; }
        // When above zero, every frame advances the clocks by this many seconds instead of the real elapsed time.
        public static float SimulatedFrameTime { get; set; }
        // The code given to Application.Quit, once it was called.
        public static int? ExitCode => s_QuitRequested ? s_ExitCode : (int?)null;
        // Raised after LateUpdate each frame, where Unity would render (canvases hook in here).
        public static event Action BeforeRender;

        static List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static List<MonoBehaviour> s_PendingStart = new List<MonoBehaviour>();
        static List<Object> s_DestroyQueue = new List<Object>();
        static List<KeyValuePair<float, Object>> s_TimedDestroy = new List<KeyValuePair<float, Object>>();
        static List<GameObject> s_Prefabs = new List<GameObject>();
        static int s_PrefabMode;
        internal static bool s_QuitRequested;
        internal static int s_ExitCode;

        // ---------------- public API ----------------

        // Invokes the static [RuntimeInitializeOnLoadMethod] methods of the assembly: BeforeSceneLoad ones first.
        public static void RunInitializeHooks(Assembly asm)
        {
            var hooks = new List<(MethodInfo m, RuntimeInitializeLoadType t)>();
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a != null && m.GetParameters().Length == 0) hooks.Add((m, a.loadType));
                }
            int Rank(RuntimeInitializeLoadType t)
            {
                switch (t)
                {
                    case RuntimeInitializeLoadType.SubsystemRegistration: return 0;
                    case RuntimeInitializeLoadType.AfterAssembliesLoaded: return 1;
                    case RuntimeInitializeLoadType.BeforeSplashScreen: return 2;
                    case RuntimeInitializeLoadType.BeforeSceneLoad: return 3;
                    // AfterSceneLoad hooks, and any other type, run in this same call right after
                    // the earlier ranks. They do not wait until the first scene has loaded, as
                    // they would in Unity.
                    default: return 4;
                }
            }
            foreach (var h in hooks.OrderBy(h => Rank(h.t)))
            {
                try { h.m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // Loads the first scene and runs frames until Application.Quit (returns its code) or maxFrames are done.
        public static int Run(string firstScene, int maxFrames = -1)
        {
            SceneManager.LoadSceneNow(firstScene, LoadSceneMode.Single, null);
            int frames = 0;
            var clock = Stopwatch.StartNew();
            while (!s_QuitRequested && (maxFrames < 0 || frames < maxFrames))
            {
                double begin = clock.Elapsed.TotalSeconds;
                Frame();
                frames++;
                // A vSync count paces frames at the screen's refresh over that count and overrides
                // the target frame rate, as in Unity.
                int vSync = QualitySettings.vSyncCount;
                int fps = vSync > 0 ? (int)System.Math.Round(Screen.currentResolution.refreshRateRatio.value / vSync)
                    : Application.targetFrameRate;
                if (!Uncapped && fps > 0 && !s_QuitRequested)
                {
                    double left = begin + 1.0 / fps - clock.Elapsed.TotalSeconds;
                    if (left > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(left));
                }
            }
            if (s_QuitRequested) Shutdown();
            return s_QuitRequested ? s_ExitCode : 0;
        }

        // Runs frames (for tests); stops early once Application.Quit was called.
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames && !s_QuitRequested; i++) Frame();
        }

        // Destroys everything and clears scenes, registrations, time and quit state (for tests).
        public static void Reset()
        {
            foreach (var go in AllSceneObjects().Where(g => g.transform.parent == null).ToList()) SafeDestroy(go);
            foreach (var go in s_Prefabs.ToList()) SafeDestroy(go);
            Collider2D.s_Live.Clear();
            s_Behaviours = new List<MonoBehaviour>();
            s_PendingStart = new List<MonoBehaviour>();
            s_DestroyQueue = new List<Object>();
            s_TimedDestroy = new List<KeyValuePair<float, Object>>();
            s_Prefabs = new List<GameObject>();
            s_PrefabMode = 0;
            s_DeferActivation = 0;
            s_QuitRequested = false;
            s_ExitCode = 0;
            CoroutineRunner.Reset();
            SceneManager.ResetAll();
            Resources.ResetAll();
            Time.ResetAll();
            Application.ResetEvents();
            Input.HeldAxes.Clear();
            Input.PressedOnFrame.Clear();
        }
        static void SafeDestroy(GameObject go)
        {
            try { DestroyNow(go); } catch (Exception e) { Debug.LogException(e); }
        }

        // Makes an existing root object a prefab template: it leaves its scene and never runs its life cycle.
        public static GameObject MakePrefab(GameObject go)
        {
            var root = go.transform.root.gameObject;
            if (root != go) go.transform.SetParent(null, false);
            bool wasActive = go.activeInHierarchy;
            RemoveRoot(go);
            go.m_PrefabAsset = true;
            if (wasActive) HierarchyActiveChanged(go, false);
            if (!s_Prefabs.Contains(go)) s_Prefabs.Add(go);
            return go;
        }

        // Creates a prefab template: every GameObject created inside build() is dormant (no Awake, no OnEnable)
        // until it is instantiated.
        public static GameObject CreatePrefab(string name, Action<GameObject> build)
        {
            s_PrefabMode++;
            GameObject root;
            try
            {
                root = new GameObject(name);
                build?.Invoke(root);
            }
            finally { s_PrefabMode--; }
            return root;
        }

        // Same as CreatePrefab with a RectTransform on the root.
        public static GameObject CreateUIPrefab(string name, Action<GameObject> build)
        {
            return CreatePrefab(name, root => { root.AddComponent<RectTransform>(); build?.Invoke(root); });
        }

        // True while CreatePrefab's build runs.
        public static bool BuildingPrefab => s_PrefabMode > 0;

        // ---------------- frame ----------------

        static void Frame()
        {
            Time.BeginFrame();
            SceneManager.ProcessPending();
            ProcessTimedDestroys();
            StartPhase();
            // FixedUpdate runs exactly once per frame here, whatever the frame's length. Unity
            // runs it zero or more times per frame to keep pace with the fixed timestep.
            Call(m => m.fixedUpdate);
            Call(m => m.update);
            CoroutineRunner.Tick(false);
            Call(m => m.lateUpdate);
            ProcessDestroyQueue();
            try { BeforeRender?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            CoroutineRunner.Tick(true);
            ProcessDestroyQueue();
        }

        static void StartPhase()
        {
            for (int i = 0; i < s_PendingStart.Count; i++)
            {
                var mb = s_PendingStart[i];
                if (!Object.IsAlive(mb) || mb.m_Started) { s_PendingStart.RemoveAt(i--); continue; }
                if (!mb.isActiveAndEnabled) continue;
                s_PendingStart.RemoveAt(i--);
                mb.m_Started = true;
                RunStart(mb);
            }
        }

        static void RunStart(MonoBehaviour mb)
        {
            var msg = Msgs(mb);
            if (msg.start == null) return;
            try
            {
                var r = msg.start.Invoke(mb, null);
                if (r is IEnumerator e && Object.IsAlive(mb) && mb.gameObject.activeInHierarchy) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); }
            catch (Exception e) { Debug.LogException(e, mb); }
        }

        static void Call(Func<Messages, Action> pick)
        {
            var snapshot = s_Behaviours.ToArray();
            bool dead = false;
            foreach (var mb in snapshot)
            {
                if (mb.m_Destroyed) { dead = true; continue; }
                if (!mb.m_Started || !mb.isActiveAndEnabled) continue;
                var a = pick(mb.m_Messages);
                if (a == null) continue;
                try { a(); }
                catch (Exception e) { Debug.LogException(e, mb); }
            }
            if (dead) s_Behaviours.RemoveAll(b => b.m_Destroyed);
        }

        // ---------------- messages ----------------

        public sealed class Messages
        {
            internal Action awake, onEnable, update, lateUpdate, fixedUpdate, onDisable, onDestroy, onTransformChildrenChanged, onRectTransformDimensionsChange;
            internal MethodInfo start;
        }

        sealed class TypeMessages
        {
            internal MethodInfo awake, onEnable, start, update, lateUpdate, fixedUpdate, onDisable, onDestroy, onTransformChildrenChanged, onRectTransformDimensionsChange;
            internal int order;
        }
        static readonly Dictionary<Type, TypeMessages> s_TypeMessages = new Dictionary<Type, TypeMessages>();

        static MethodInfo Find(Type t, string name)
        {
            for (var k = t; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
            {
                var m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        static TypeMessages ForType(Type t)
        {
            if (s_TypeMessages.TryGetValue(t, out var tm)) return tm;
            tm = new TypeMessages
            {
                awake = Find(t, "Awake"), onEnable = Find(t, "OnEnable"), start = Find(t, "Start"),
                update = Find(t, "Update"), lateUpdate = Find(t, "LateUpdate"), fixedUpdate = Find(t, "FixedUpdate"),
                onDisable = Find(t, "OnDisable"), onDestroy = Find(t, "OnDestroy"),
                onTransformChildrenChanged = Find(t, "OnTransformChildrenChanged"),
                onRectTransformDimensionsChange = Find(t, "OnRectTransformDimensionsChange"),
                order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
            };
            s_TypeMessages[t] = tm;
            return tm;
        }

        static Action Bind(MonoBehaviour mb, MethodInfo m)
        {
            if (m == null) return null;
            if (m.ReturnType == typeof(void)) return (Action)Delegate.CreateDelegate(typeof(Action), mb, m);
            return () => m.Invoke(mb, null);
        }

        internal static Messages Msgs(MonoBehaviour mb)
        {
            if (mb.m_Messages != null) return mb.m_Messages;
            var tm = ForType(mb.GetType());
            var msg = new Messages
            {
                awake = Bind(mb, tm.awake), onEnable = Bind(mb, tm.onEnable), update = Bind(mb, tm.update),
                lateUpdate = Bind(mb, tm.lateUpdate), fixedUpdate = Bind(mb, tm.fixedUpdate), onDisable = Bind(mb, tm.onDisable),
                onDestroy = Bind(mb, tm.onDestroy), onTransformChildrenChanged = Bind(mb, tm.onTransformChildrenChanged),
                onRectTransformDimensionsChange = Bind(mb, tm.onRectTransformDimensionsChange), start = tm.start,
            };
            mb.m_Messages = msg;
            return msg;
        }

        static void Send(MonoBehaviour mb, Action a)
        {
            if (a == null) return;
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); }
            catch (Exception e) { Debug.LogException(e, mb); }
        }

        // ---------------- life cycle ----------------

        internal static Component CreateComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            if (type.Assembly != typeof(Object).Assembly) Cloner.FillSerializedDefaults(c);
            return c;
        }

        // While a scene is being built, nothing comes alive: the whole scene does once it is complete,
        // so Awake sees the fields the build set and every object of the scene exists.
        internal static int s_DeferActivation;

        internal static void ActivateRoots(IEnumerable<GameObject> roots)
        {
            foreach (var go in roots.ToArray())
                if (Object.IsAlive(go) && go.activeInHierarchy) ActivateTree(go);
        }

        internal static void ComponentAdded(Component c)
        {
            if (s_DeferActivation > 0) return;
            if (c is Behaviour b && c.m_GameObject.activeInHierarchy) Activate(b);
        }

        static void Activate(Behaviour b)
        {
            if (b.m_Destroyed) return;
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                if (b is MonoBehaviour mb)
                {
                    Register(mb);
                    Send(mb, Msgs(mb).awake);
                }
            }
            if (b.m_Destroyed || !b.m_Enabled || b.m_EnableCalled || !b.m_GameObject.activeInHierarchy) return;
            b.m_EnableCalled = true;
            if (b is Collider2D c2d) Collider2D.s_Live.Add(c2d);
            if (b is MonoBehaviour m2) Send(m2, Msgs(m2).onEnable);
        }

        static void Deactivate(Behaviour b)
        {
            if (!b.m_EnableCalled) return;
            b.m_EnableCalled = false;
            if (b is Collider2D c2d) Collider2D.s_Live.Remove(c2d);
            if (b is MonoBehaviour mb) Send(mb, Msgs(mb).onDisable);
        }

        static void Register(MonoBehaviour mb)
        {
            int order = ForType(mb.GetType()).order;
            int i = s_Behaviours.Count;
            while (i > 0 && ForType(s_Behaviours[i - 1].GetType()).order > order) i--;
            s_Behaviours.Insert(i, mb);
            s_PendingStart.Add(mb);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.m_Destroyed || b.m_GameObject == null || !b.m_GameObject.activeInHierarchy) return;
            if (b.m_Enabled) { if (s_DeferActivation == 0) Activate(b); }
            else Deactivate(b);
        }

        internal static void HierarchyActiveChanged(GameObject go, bool nowActive)
        {
            if (nowActive) { if (s_DeferActivation == 0) ActivateTree(go); }
            else DeactivateTree(go);
        }

        static void ActivateTree(GameObject go)
        {
            if (go.m_Destroyed || !go.activeInHierarchy) return;
            foreach (var c in go.m_Components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                if (c is Behaviour b) Activate(b);
            }
            foreach (var child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) ActivateTree(child.m_GameObject);
        }

        static void DeactivateTree(GameObject go)
        {
            if (go.m_Destroyed) return;
            foreach (var c in go.m_Components.ToArray())
            {
                if (c is Behaviour b) Deactivate(b);
                if (c is MonoBehaviour mb) CoroutineRunner.StopAll(mb);
            }
            foreach (var child in go.m_Transform.m_Children.ToArray()) DeactivateTree(child.m_GameObject);
        }

        internal static void ChildrenChanged(Transform t)
        {
            if (t.m_Destroyed || !t.m_GameObject.activeInHierarchy) return;
            foreach (var c in t.m_GameObject.m_Components.ToArray())
                if (c is MonoBehaviour mb && mb.m_Awoken && mb.isActiveAndEnabled) Send(mb, Msgs(mb).onTransformChildrenChanged);
        }

        internal static void RectDimensionsChanged(RectTransform rt)
        {
            var go = rt.m_GameObject;
            if (go == null || rt.m_Destroyed || !go.activeInHierarchy) return;
            foreach (var c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb && mb.m_Awoken && mb.isActiveAndEnabled) Send(mb, Msgs(mb).onRectTransformDimensionsChange);
        }

        // ---------------- destruction ----------------

        internal static void QueueDestroy(Object obj, float t)
        {
            if (t > 0f) { s_TimedDestroy.Add(new KeyValuePair<float, Object>(Time.time + t, obj)); return; }
            if (obj.m_DestroyQueued) return;
            obj.m_DestroyQueued = true;
            s_DestroyQueue.Add(obj);
        }

        static void ProcessTimedDestroys()
        {
            if (s_TimedDestroy.Count == 0) return;
            float now = Time.time;
            var due = s_TimedDestroy.Where(p => p.Key <= now).ToList();
            if (due.Count == 0) return;
            s_TimedDestroy.RemoveAll(p => p.Key <= now);
            foreach (var p in due) Object.Destroy(p.Value);
        }

        static void ProcessDestroyQueue()
        {
            while (s_DestroyQueue.Count > 0)
            {
                var list = s_DestroyQueue;
                s_DestroyQueue = new List<Object>();
                foreach (var o in list)
                {
                    if (o.m_Destroyed) continue;
                    DestroyNow(o);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null || obj.m_Destroyed) return;
            obj.DestroyInternal();
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            if (go.activeInHierarchy) DeactivateTree(go);
            DestroyTree(go);
            var t = go.m_Transform;
            if (t.m_Parent != null) { var p = t.m_Parent; p.m_Children.Remove(t); t.m_Parent = null; ChildrenChanged(p); }
            else { RemoveRoot(go); s_Prefabs.Remove(go); }
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var child in go.m_Transform.m_Children.ToArray()) DestroyTree(child.m_GameObject);
            foreach (var c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    CoroutineRunner.StopAll(mb);
                    if (mb.m_Awoken) Send(mb, Msgs(mb).onDestroy);
                }
                c.m_Destroyed = true;
            }
            go.m_Destroyed = true;
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            // Destroying a Transform is silently ignored here, whereas Unity logs an error saying
            // this is not allowed.
            if (c is Transform) return;
            if (c is Behaviour b) Deactivate(b);
            if (c is MonoBehaviour mb)
            {
                CoroutineRunner.StopAll(mb);
                if (mb.m_Awoken) Send(mb, Msgs(mb).onDestroy);
            }
            c.m_Destroyed = true;
            c.m_GameObject?.m_Components.Remove(c);
        }

        // ---------------- scene membership ----------------

        internal static void RegisterNewGameObject(GameObject go)
        {
            AddRoot(go, -1);
        }

        // Adds a parentless object to a scene (-1: the scene being built, else the active scene).
        internal static void AddRoot(GameObject go, int sceneHandle)
        {
            if (s_PrefabMode > 0) { go.m_PrefabAsset = true; if (!s_Prefabs.Contains(go)) s_Prefabs.Add(go); return; }
            go.m_PrefabAsset = false;
            SceneManager.AddRoot(go, sceneHandle);
        }

        internal static void RemoveRoot(GameObject go)
        {
            SceneManager.RemoveRoot(go);
            s_Prefabs.Remove(go);
        }

        internal static List<Transform> RootTransforms(Transform t) => null;

        // Every object of the loaded scenes and of DontDestroyOnLoad, depth first (prefab templates excluded).
        internal static List<GameObject> AllSceneObjects()
        {
            var result = new List<GameObject>();
            foreach (var root in SceneManager.AllRoots())
                Collect(root.m_Transform, result);
            return result;
        }
        static void Collect(Transform t, List<GameObject> into)
        {
            if (t.m_Destroyed) return;
            into.Add(t.m_GameObject);
            foreach (var c in t.m_Children) Collect(c, into);
        }

        internal static IEnumerable<Object> AllAssets() => Resources.AllRegistered().Concat(ScriptableObject.s_Instances.Where(Object.IsAlive));

        internal static void SendScriptableMessage(ScriptableObject so, string name)
        {
            for (var k = so.GetType(); k != null && k != typeof(ScriptableObject); k = k.BaseType)
            {
                var m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(so, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, so); }
                return;
            }
        }

        // ---------------- quitting ----------------

        static void Shutdown()
        {
            foreach (var mb in s_Behaviours.ToArray())
            {
                if (mb.m_Destroyed) continue;
                var m = Find(mb.GetType(), "OnApplicationQuit");
                if (m != null) Send(mb, () => m.Invoke(mb, null));
            }
            foreach (var go in AllSceneObjects().Where(g => g.transform.parent == null).ToList()) SafeDestroy(go);
        }
    }
}
