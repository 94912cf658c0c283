using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The app's host object: one scene that stays open for the whole session, with
/// each screen instantiated beneath it and destroyed again on close. It persists
/// no state of its own (the run already lives in the persistent singletons the
/// screens look up by type), so opening and closing a screen is just spawning and
/// destroying a prefab: there is no teardown checklist and nothing to forget to
/// reset.
///
/// Screens stack. A push (BringToFront, the default for Open) puts the screen on
/// top and keeps everything beneath it open: what is beneath it must still be
/// there underneath when the screen above goes and the parent is brought back.
/// Content ideally lives under the screen's root so the host's visibility
/// authority can hide and show it.
/// Screens own their objects: the host closes a screen as one root plus
/// whatever it adopted.
///
/// Adopting: a screen's scripts create objects with no parent (full-screen
/// haze quads, loading covers) that closing the root would miss. The host
/// watches the host scene's roots and attaches each new one to the screen being
/// built, or else to the front screen (plus whatever a controller claims with
/// Adopt), destroying it with the screen. Objects that already existed when the
/// host woke stay unowned.
/// </summary>
public sealed class ScreenHost : MonoBehaviour
{
  [SerializeField] GameObject titleScreen;
  [SerializeField] GameObject mapScreen;
  [SerializeField] GameObject recruitScreen;
  [SerializeField] GameObject battleScreen;

  [Tooltip("The run's persistent singletons (databases, settings, expedition " +
           "state, transitions).")]
  [SerializeField] GameObject persistentData;

  static ScreenHost instance;
  GameScreen? front;

  sealed class OpenScreen
  {
    public GameScreen id;
    public GameObject root;

    /// Root objects that appeared in the host scene while this screen was up,
    /// destroyed with it so no full-screen leftovers survive a transition (see
    /// the class summary).
    public readonly List<GameObject> adopted = new List<GameObject>();
    public bool visible = true;
  }

  readonly Dictionary<GameScreen, OpenScreen> open = new Dictionary<GameScreen, OpenScreen>();

  /// What has been in the host scene and not been adopted, so a later sweep
  /// only adopts what the screen built.
  readonly HashSet<GameObject> unowned = new HashSet<GameObject>();

  /// The screen currently being built: objects that appear in the scene during
  /// its construction belong to it, whatever order the scripts run in.
  OpenScreen opening;

  public static bool Exists => instance != null;

  /// The screen at the top of the stack (the one the player sees), if any.
  public static GameScreen? Front => instance != null ? instance.front : null;

  /// Whether `screen` is the one on top.
  public static bool IsFront(GameScreen screen) => instance != null && instance.front == screen;

  /// Whether `screen` is currently open (on the stack, beneath others or not).
  public static bool IsOpen(GameScreen screen) => instance != null && instance.open.ContainsKey(screen);

  public static GameObject Root(GameScreen screen) =>
      instance != null && instance.open.TryGetValue(screen, out var os) ? os.root : null;

  /// Everything alive belonging to `screen`: its root first, plus every
  /// adopted object still parked at the scene's top level (a controller may
  /// reparent adopted objects into hierarchies it owns).
  public static List<GameObject> Roots(GameScreen screen)
  {
    var roots = new List<GameObject>();
    if (instance == null || !instance.open.TryGetValue(screen, out var os)) return roots;
    instance.Sweep();
    if (os.root != null) roots.Add(os.root);
    foreach (var go in os.adopted)
      if (go != null && go.transform.parent == null) roots.Add(go);
    return roots;
  }

  /// Every component of type T across the screen's objects, inactive ones
  /// included.
  public static IEnumerable<T> Components<T>(GameScreen screen) where T : Component
  {
    foreach (var root in Roots(screen))
      foreach (var part in root.GetComponentsInChildren<T>(true))
        yield return part;
  }

  /// The first component of type T across the screen's objects, or null.
  public static T Find<T>(GameScreen screen) where T : Component
  {
    foreach (var part in Components<T>(screen)) return part;
    return null;
  }

  void Awake()
  {
    // Only the first host counts. A duplicate destroys itself and leaves the static instance
    // alone.
    if (instance != null && instance != this)
    {
      Destroy(gameObject);
      return;
    }
    instance = this;

    // The host's own scene roots are baselined as unowned: the first sweep
    // must not adopt them into a screen.
    foreach (var root in gameObject.scene.GetRootGameObjects()) unowned.Add(root);
  }

  /// With nothing opened yet, the host starts on the title.
  void Start()
  {
    // Start runs after every Awake, so a screen opened earlier this frame (a launch) keeps the
    // host off the title.
    if (open.Count == 0) Open(GameScreen.Title);
  }

  void OnDestroy()
  {
    if (instance == this) instance = null;
  }

  /// Opening an already-open screen just brings it to front.
  /// `bringToFront: false` opens it beneath the current top and does not move
  /// the front: a quiet backdrop must not steal the input the screen already
  /// holding focus owns.
  public static GameObject Open(GameScreen screen, bool bringToFront = true)
  {
    if (instance == null)
    {
      Debug.LogError($"[ScreenHost] No host to open {screen} on: the game starts from Game.unity.");
      return null;
    }
    return instance.OpenScreenInternal(screen, bringToFront);
  }

  GameObject OpenScreenInternal(GameScreen screen, bool bringToFront)
  {
    // The sweep runs before opening is set, so leftovers go to the old front and not to the new
    // screen.
    Sweep();
    if (open.TryGetValue(screen, out var existing))
    {
      // An already-open screen is never rebuilt. With bringToFront false, calling Open on it does
      // nothing.
      if (bringToFront) front = screen;
      return existing.root;
    }

    var prefab = PrefabFor(screen);
    if (prefab == null)
    {
      Debug.LogError($"[ScreenHost] No prefab for the {screen} screen.");
      return null;
    }

    var previousFront = front;
    // Front is set before Instantiate, so prefab Awake code that queries Front or IsFront sees the
    // new screen.
    if (bringToFront) front = screen;
    var os = new OpenScreen { id = screen };
    open[screen] = os;
    // Every root created during Instantiate, the prefab root included, is attributed to this
    // screen.
    opening = os;
    try
    {
      os.root = Instantiate(prefab);
    }
    catch
    {
      // A screen's Awake can throw: a caught exception must not leave a ghost
      // screen recorded but never built.
      open.Remove(screen);
      front = previousFront;
      throw;
    }
    finally
    {
      opening = null;
    }
    os.root.name = prefab.name;
    // The root can be adopted by its own screen through a sweep inside Awake, so it is taken out
    // of the adopted list to avoid being tracked twice.
    os.adopted.Remove(os.root);
    Opened?.Invoke(screen, os.root);
    return os.root;
  }

  public static void Close(GameScreen screen)
  {
    if (instance != null) instance.CloseInternal(screen);
  }

  public static void CloseAll()
  {
    if (instance == null) return;
    // The keys are copied because CloseInternal removes entries from the dictionary.
    foreach (var screen in new List<GameScreen>(instance.open.Keys))
      instance.CloseInternal(screen);
  }

  void CloseInternal(GameScreen screen)
  {
    // Objects that appeared since the last sweep belong to this screen too:
    // close takes them down with it.
    Sweep();
    // The sweep happens even when the screen is not open, so new roots still get attributed to the
    // front screen.
    if (!open.TryGetValue(screen, out var os)) return;

    // Before the destroys: the controllers clear latches, hover state and
    // injected contexts that die with the root.
    Closing?.Invoke(screen);

    // Untracked before the destroy, which only lands at the end of the frame.
    open.Remove(screen);
    // After a close there is no front until a later Open or BringToFront sets one. Objects that
    // appear in the meantime stay unowned.
    if (front == screen) front = null;

    // Adopted objects still at the host scene's top level go with the screen,
    // hidden ones included.
    var scene = gameObject.scene;
    foreach (var root in os.adopted)
      if (root != null && root.scene == scene && root.transform.parent == null)
      {
        // Marked unowned so a sweep before the frame ends does not adopt the dying object.
        unowned.Add(root);
        Destroy(root);
      }

    if (os.root != null)
    {
      unowned.Add(os.root);
      Destroy(os.root);
    }
  }

  /// Brings an open screen forward without rebuilding it. No-op for screens
  /// that are not open.
  public static void BringToFront(GameScreen screen)
  {
    if (instance == null || !instance.open.ContainsKey(screen)) return;
    instance.Sweep();
    instance.front = screen;
  }

  /// Shows or hides an open screen in place, without closing it. A screen that
  /// is stacked under others but still presents on its own calls this from the
  /// controllers that do the work.
  ///
  /// Visibility is the host's authority: hiding a screen covers every object
  /// under its root and every adopted object still at the scene's top level.
  public static void SetVisible(GameScreen screen, bool visible)
  {
    if (instance == null || !instance.open.TryGetValue(screen, out var os)) return;
    instance.Sweep();
    os.visible = visible;
    // Only top-level adopted objects are toggled. Reparented ones follow their new parent's active
    // state.
    if (os.root != null) os.root.SetActive(visible);
    foreach (var go in os.adopted)
      if (go != null && go.transform.parent == null) go.SetActive(visible);
  }

  /// Whether an open screen is currently shown (SetVisible's state, which
  /// activating or deactivating the root directly would not reflect).
  public static bool IsVisible(GameScreen screen) =>
      instance != null && instance.open.TryGetValue(screen, out var os) && os.visible;

  /// The open screens, the front one starred, hidden ones bracketed.
  public static string Describe()
  {
    if (instance == null) return "no screen host";
    var parts = new List<string>();
    foreach (var os in instance.open.Values)
    {
      var name = $"{os.id}{(instance.front == os.id ? "*" : "")}";
      parts.Add(os.visible ? name : $"[{name}]");
    }
    return parts.Count == 0 ? "none" : string.Join(", ", parts);
  }

  /// Claims an object a screen's controller built without a parent for that
  /// screen's lifetime (see the class summary), moving it into the host scene
  /// and out of any other screen's adopted record, so closing the screen takes
  /// the object down.
  public static void Adopt(GameObject root, GameScreen screen)
  {
    if (instance == null || root == null || root.transform.parent != null) return;
    if (!instance.open.TryGetValue(screen, out var os)) return;
    if (root.scene != instance.gameObject.scene)
      SceneManager.MoveGameObjectToScene(root, instance.gameObject.scene);
    // An object belongs to at most one screen. Claiming it removes any earlier adoption or unowned
    // mark.
    foreach (var other in instance.open.Values) other.adopted.Remove(root);
    instance.unowned.Remove(root);
    os.adopted.Add(root);
  }

  /// The open screen `go` belongs to (its root or an adopted object), or
  /// none. Sweeps first, so objects that just appeared are counted.
  public static GameScreen? Of(GameObject go)
  {
    if (instance == null || go == null) return null;
    instance.Sweep();
    // Ownership is decided by the object's top-level root, so any child resolves to its screen.
    var root = go.transform.root.gameObject;
    foreach (var os in instance.open.Values)
      if (os.root == root || os.adopted.Contains(root)) return os.id;
    return null;
  }

  /// Whether two objects in the same scene belong to the same open screen.
  /// Two objects that belong to no screen count as sharing one.
  public static bool SameScreen(GameObject a, GameObject b)
  {
    if (a == null || b == null || a.scene != b.scene) return false;
    var sa = Of(a);
    var sb = Of(b);
    // Two nulls compare equal, so two unowned objects count as the same screen.
    return sa == sb;
  }

  /// Stands up the game's persistent singletons if they are missing: the
  /// databases, the master settings, the expedition state.
  public static void EnsurePersistentData()
  {
    // The prefab is instantiated only when at least one of the three singletons is missing. A
    // partial set would get a second copy of the ones still alive.
    if (GameDatabase.Instance != null && MasterSettings.Instance != null &&
        ExpeditionState.Instance != null)
      return;
    if (instance == null || instance.persistentData == null)
    {
      Debug.LogError("[ScreenHost] No PersistentData prefab to stand the game's singletons up from.");
      return;
    }
    var go = Instantiate(instance.persistentData);
    go.name = instance.persistentData.name;
    DontDestroyOnLoad(go);
  }

  GameObject PrefabFor(GameScreen screen) => screen switch
  {
    GameScreen.Title => titleScreen,
    GameScreen.Map => mapScreen,
    GameScreen.Recruit => recruitScreen,
    GameScreen.Battle => battleScreen,
    _ => null,
  };

  /// Picks up newly appeared, unowned host-scene root objects. While a screen
  /// build is running, new objects belong to the screen being built; otherwise
  /// to the front screen, or, with no front screen, they stay unowned.
  void Sweep()
  {
    var scene = gameObject.scene;
    // An unloaded scene has no roots to read, for example during teardown.
    if (!scene.IsValid() || !scene.isLoaded) return;
    // Ownership goes first to the screen being built, then to the front screen. With neither, new
    // roots are marked unowned for good.
    var owner = opening ?? (front is GameScreen f && open.TryGetValue(f, out var top) ? top : null);

    foreach (var root in scene.GetRootGameObjects())
    {
      if (unowned.Contains(root) || IsScreenRootOrAdopted(root)) continue;
      if (owner != null) owner.adopted.Add(root);
      else unowned.Add(root);
    }

    // Destroyed entries are pruned from the unowned set. Adopted lists are not pruned, and their
    // readers skip null entries instead.
    unowned.RemoveWhere(go => go == null);
  }

  bool IsScreenRootOrAdopted(GameObject root)
  {
    foreach (var os in open.Values)
      if (os.root == root || os.adopted.Contains(root)) return true;
    return false;
  }

  /// A screen just built, with its root.
  public static event Action<GameScreen, GameObject> Opened;

  /// A screen about to close, while its controllers still run (they clear
  /// latches, hover state and injected contexts that die with the root).
  public static event Action<GameScreen> Closing;
}
