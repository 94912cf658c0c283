using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Starts the game the way Program.Main does, on the engine stand-in, with saves in a fresh folder,
/// and drives it as a player: frames pass, buttons are pressed through the event system.
/// </summary>
static class GameRun
{
    public static int Boot(int frames = 10)
    {
        StandIn.Reset();
        StandIn.Uncapped = true;
        StandIn.SimulatedFrameTime = 1f / 60f;
        string dir = Path.Combine(Path.GetTempPath(), "game-tests", Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        RunSaveService.DirectoryOverride = dir;
        ProfileService.DirectoryOverride = dir;
        // The profile is read once a process; each test starts from its own fresh one.
        typeof(ProfileService).GetMethod("ReloadForTests", System.Reflection.BindingFlags.Static |
            System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
        // A fresh program: the session's auto-battle toggle starts off.
        AutoBattle.Set(false);
        Program.Register();
        StandIn.RunInitializeHooks(typeof(Program).Assembly);
        return StandIn.Run("Game", frames);
    }

    public static void Frames(int n) => StandIn.Step(n);

    /// The first live object of that name, inactive ones left out.
    public static GameObject Find(string name) =>
        Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Select(t => t.gameObject).FirstOrDefault(g => g.name == name && g.activeInHierarchy);

    public static void Click(GameObject go)
    {
        ExecuteEvents.Execute(go, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
    }

    public static void Click(string name) => Click(Find(name));
}
