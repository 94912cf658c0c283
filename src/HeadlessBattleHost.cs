using UnityEngine;

/// <summary>
/// Battle without the battle screen — for runs and replays.
///
/// Builds a controller, its executors, an off-screen stage and an off-screen HUD, then
/// starts the battle through the controller.
/// </summary>
public static class HeadlessBattleHost
{
    static GameObject host;

    public static bool IsUp => host != null;

    /// <summary>Builds the battle and leaves it running: the roster in place and
    /// battle-start applied.</summary>
    public static BattleController Start(string formationId)
    {
        // Only one headless battle exists at a time; starting again tears down the previous host
        // first.
        Close();

        BootstrapSettings.DisableBootstraps = true;
        ExpeditionState.Instance.currentFormation = formationId;
        RunLauncher.RecordBattleStart(formationId);

        host = new GameObject("Headless Battle");
        // Kept across scene loads so the battle survives any scene change made while it runs.
        Object.DontDestroyOnLoad(host);
        var controller = host.AddComponent<BattleController>();
        var action = host.AddComponent<LuaActionExecutor>();
        var enemy = host.AddComponent<LuaEnemyBehaviorExecutor>();
        host.AddComponent<HeadlessBattleStage>();
        host.AddComponent<HeadlessBattleHud>();
        // The executors must be attached before configuring, since the controller is handed the
        // live components.
        controller.ConfigureHeadless(new HeadlessTargetSelector(), action, enemy);

        var setup = BattleSetup.Build();
        // Units are initialized before the battlefield is built because the presenter lays out the
        // roster it creates.
        controller.InitializeUnits(setup.Players, setup.Enemies);

        controller.Presenter.BuildBattlefield(controller.Roster, setup.BackgroundId);
        // Field damage only marks enemies with a flash; the flash itself is render-only in
        // headless views.
        if (setup.FieldDamage > 0f)
            foreach (var unit in setup.Enemies)
                controller.Presenter.FlashUnit(unit, Color.red, 0.15f, 0.5f);

        controller.BattleStart();
        return controller;
    }

    public static void Close()
    {
        if (host == null) return;

        var controller = host.GetComponent<BattleController>();
        // Deactivating first fires OnDisable, so the stage and HUD unregister before the
        // controller is released.
        host.SetActive(false);
        BattleController.Release(controller);
        Object.Destroy(host);
        host = null;
    }
}
