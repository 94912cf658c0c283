using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

/// <summary>
/// The start. The Unity project's scenes and prefabs are built here in code, with the game's own
/// components and their serialized fields, and the engine stand-in runs the frame loop on the Game
/// scene until Application.Quit.
/// </summary>
public static partial class Program
{
    public static int Main(string[] args)
    {
        // The stand-in always reports batch mode; the plain game is still the player's window, which
        // keeps its profile and applies its unlocks. Harness, agent and batch-simulation runs stay headless.
        if (!Array.Exists(args, a => a is "-rjHarness" or "-rjAgent" or "-rjBattleSim"))
        {
            ProfileService.ForceRecordInBatchMode = true;
            MetaProgression.ForceActive = true;
        }
        Register();
        StandIn.RunInitializeHooks(typeof(Program).Assembly);
        return StandIn.Run("Game");
    }

    /// <summary>
    /// Registers the scenes and the Resources entries; tests call it too.
    /// </summary>
    public static void Register()
    {
        SceneManager.RegisterScene("Game", BuildGameScene);
        SceneManager.RegisterScene("Field", BuildFieldScene);
        new KeyBindingManager().Initialize();
        RegisterUiResources();
        RegisterBattleResources();
    }

    static void BuildGameScene()
    {
        var events = new GameObject("EventSystem");
        events.AddComponent<EventSystem>();
        events.AddComponent<StandaloneInputModule>();
        BuildDebugConsole();

        var host = new GameObject("ScreenHost");
        host.SetActive(false);
        var screens = host.AddComponent<ScreenHost>();
        // The scene's one ear, live whatever screens come and go.
        host.AddComponent<AudioListener>();
        Set(screens, "titleScreen", Prefab(BuildTitlePrefab()));
        Set(screens, "mapScreen", Prefab(BuildMapPrefab()));
        Set(screens, "recruitScreen", Prefab(BuildRecruitPrefab()));
        Set(screens, "battleScreen", Prefab(BuildBattlePrefab()));
        Set(screens, "persistentData", Prefab(BuildPersistentDataPrefab()));
        host.SetActive(true);
    }

    /// <summary>
    /// Keeps a built GameObject as a prefab asset: dormant, out of every scene, cloned by
    /// Instantiate.
    /// </summary>
    public static GameObject Prefab(GameObject go)
    {
        StandIn.MakePrefab(go);
        return go;
    }

    /// <summary>
    /// Sets a serialized field the way the Unity editor does, private ones included.
    /// </summary>
    public static void Set(object target, string field, object value)
    {
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public |
                                            BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (info == null) continue;
            info.SetValue(target, value);
            return;
        }
        throw new MissingFieldException(target.GetType().Name, field);
    }
}
