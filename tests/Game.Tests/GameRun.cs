using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

/// <summary>
/// Starts the game the way Program.Main does, on the engine stand-in, with saves in a fresh folder,
/// and drives it as a player: frames pass, buttons are pressed through the event system.
/// </summary>
static class GameRun
{
    /// Errors and exceptions logged from the very start are added to errors when it is given.
    public static int Boot(int frames = 10, System.Collections.Generic.List<string> errors = null)
    {
        StandIn.Reset();
        if (errors != null)
            Application.logMessageReceived += (message, trace, type) =>
            {
                if (type == LogType.Error || type == LogType.Exception) errors.Add(message);
            };
        StandIn.Uncapped = true;
        StandIn.SimulatedFrameTime = 1f / 60f;
        string dir = Path.Combine(Path.GetTempPath(), "game-tests", Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        RunSaveService.DirectoryOverride = dir;
        ProfileService.DirectoryOverride = dir;
        // The profile is read once a process; each test starts from its own fresh one.
        typeof(ProfileService).GetMethod("ReloadForTests", System.Reflection.BindingFlags.Static |
            System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
        // A fresh program: the session's auto-battle toggle starts off, field foes move, no seed is pending, and
        // battles are presented on screen (a batch run cut short leaves its headless presenter).
        AutoBattle.Set(false);
        FloorController.EnemyMovementEnabled = true;
        BattleController.PresenterOverride = null;
        BootstrapSettings.PendingSeed = null;
        Program.Register();
        StandIn.RunInitializeHooks(typeof(Program).Assembly);
        return StandIn.Run("Game", frames);
    }

    public static void Frames(int n) => StandIn.Step(n);

    /// The first live object of that name, inactive ones left out.
    public static GameObject Find(string name) =>
        Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Select(t => t.gameObject).FirstOrDefault(g => g.name == name && g.activeInHierarchy);

    /// The live components of that type, inactive ones left out.
    public static T[] Live<T>() where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => c.gameObject.activeInHierarchy).ToArray();

    public static void Click(GameObject go)
    {
        ExecuteEvents.Execute(go, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
    }

    /// Clicks the live object of that name; a button missing from the screen fails the test.
    public static void Click(string name)
    {
        GameObject go = Find(name);
        Assert.True(go != null, name + " is on screen");
        Click(go);
    }

    public static void Press(KeyBindingManager.GameAction action, int frames = 6)
    {
        KeyBindingManager.Instance.InjectPress(action);
        Frames(frames);
    }

    /// Runs one line in the developer console, as its start-command list does.
    public static void Console(string line)
    {
        var console = DebugConsole.Instance;
        typeof(DebugConsole).GetField("startCommands", System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic).SetValue(console, new System.Collections.Generic.List<string> { line });
        console.RunStartCommands();
    }

    public static bool Until(System.Func<bool> done, int frames = 3000)
    {
        for (int i = 0; i < frames && !done(); i++) Frames(1);
        return done();
    }

    /// A seed on which the lone leader's auto-battle wins every act, whose map has a shop and whose
    /// leader's Attack has no sigil of its own: the title draws a new seed each run.
    public const string Seed = "f9f67728-243a-46d4-a97b-84a3e54dfe7a";

    /// The title's NEW RUN, through the ascension pick when the profile offers one; a seed given
    /// is read when the run's state is reset, frames after the click.
    public static void NewRun(string seed = null)
    {
        Click("Slay Map");
        Frames(2);
        if (AscensionPicker.IsOpen) Click("Level0");
        BootstrapSettings.PendingSeed = seed;
    }

    /// Boot, NEW RUN, the ascension pick, and the party menu a new run opens on closed: the map.
    public static void StartRun(System.Collections.Generic.List<string> errors = null, string seed = null)
    {
        Boot(errors: errors);
        NewRun(seed);
        Assert.True(Until(() => FieldMenu.Instance != null && FieldMenu.Instance.gameObject.activeInHierarchy
                                && Map.MapPlayerTracker.Instance != null));
        Frames(30);
        Press(KeyBindingManager.GameAction.FieldMenu, 30);
        Assert.True(ScreenHost.IsFront(GameScreen.Map));
    }

    /// Clicks the first row's leftmost fight on the map and waits for the battle.
    public static void EnterFirstFight()
    {
        var node = Map.MapView.Instance.MapNodes
            .Where(n => n.Node.point.y == 0 && n.Node.nodeType == Map.NodeType.MinorEnemy)
            .OrderBy(n => n.Node.point.x).First();
        Click(node.gameObject);
        Assert.True(Until(() => BattleController.Instance != null && BattleController.Instance.battleInProgress));
    }

    // ---- in a fight ----

    /// Waits for a party member's command menu; false once the fight is over.
    public static bool WaitForTurn()
    {
        Assert.True(Until(() => BattleOver || PlayerTurn));
        return !BattleOver;
    }

    public static bool BattleOver => BattleController.Instance == null || !BattleController.Instance.battleInProgress;

    public static bool PlayerTurn
    {
        get
        {
            var bc = BattleController.Instance;
            return bc != null && bc.isTakingTurn && bc.currentUnit != null && !bc.currentUnit.IsEnemy
                   && BattleView.Instance.IsCommandMenuShowing;
        }
    }

    /// Moves the battle cursor down to the entry with that label and confirms it.
    public static void Command(string label)
    {
        for (int i = 0; i < 8 && Hover() != label; i++) Press(KeyBindingManager.GameAction.NavigateDown, 4);
        Assert.Equal(label, Hover());
        Press(KeyBindingManager.GameAction.Confirm, 10);
    }

    /// The label of what the battle cursor rests on.
    public static string Hover()
    {
        var hover = BattleCursorNavigator.Instance?.CurrentHover as MonoBehaviour;
        if (hover == null) return null;
        var label = hover.GetComponentInChildren<TMPro.TMP_Text>();
        return label != null ? label.text.Trim().ToUpperInvariant() : hover.gameObject.name.ToUpperInvariant();
    }
}
