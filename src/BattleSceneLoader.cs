using UnityEngine;

/// <summary>
/// Lifetime and population of the battle surface.
/// </summary>
public class BattleSceneLoader : MonoBehaviour
{
    [Header("Scene References")]
    [Tooltip("Controller that runs the battle loop")]
    [SerializeField] private BattleController controller;

    public static BattleSceneLoader Instance { get; private set; }

    private bool built;
    private bool started;

    /// <summary>Construction has finished: the UI exists and the combatants are
    /// in place.</summary>
    public static bool IsBuilt => Instance != null && Instance.built;

    /// <summary>The battle has been released and its start has been issued.
    /// Scripted scenes wait on this before staging.</summary>
    public static bool IsStarted => Instance != null && Instance.started;

    /// <summary>
    /// When set, the battle is built as a backdrop and does not start until
    /// <see cref="ReleaseStart"/> is called, so scripted scenes can stage the
    /// live units before the first turn.
    /// </summary>
    private static bool holdStart;

    public static void LoadBattle(bool holdStart = false)
    {
        // Must be set before the screen opens, because the loader reads the flag from its own
        // initialisation coroutine.
        BattleSceneLoader.holdStart = holdStart;
        ScreenHost.Open(GameScreen.Battle, true);
    }

    /// <summary>Begin a battle held at <see cref="LoadBattle"/>. The flag is
    /// cleared whether or not a loader is registered.</summary>
    public static void ReleaseStart()
    {
        holdStart = false;
    }

    private void Awake()
    {
        // Only the first loader survives; a duplicate destroys itself before it can register or
        // install anything.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        BattlePauseMenu.Install();
        WeirdLook.BeginIfWanted(transform.root);

        StartCoroutine(InitializeNextFrame());
    }

    private System.Collections.IEnumerator InitializeNextFrame()
    {
        // Waits one frame so that other components' Awake and Start have run before the units are
        // built.
        yield return null;
        InitializeCombatants();
        WeirdLook.ApplyIfWanted(transform.root);
        // built is set even when the controller reference is missing, so IsBuilt does not on its
        // own guarantee that units exist.
        built = true;

        // A scene that asked to be held stays at its dressed standstill until
        // it releases the battle; everything else starts the contest here.
        while (holdStart)
            yield return null;
        // Set before BattleStart so that scenes polling IsStarted see it no later than the first
        // turn.
        started = true;
        controller.BattleStart();
    }

    private void InitializeCombatants()
    {
        if (controller == null)
        {
            Debug.LogError("[BattleSceneLoader] controller reference is missing");
            return;
        }

        BattleSetup setup = BattleSetup.Build();

        controller.InitializeUnits(setup.Players, setup.Enemies);
        string backgroundId = setup.BackgroundId;
        controller.Presenter.BuildBattlefield(controller.Roster, backgroundId);
        
        // The positive field damage is only shown here as a red flash on enemies; no damage is
        // applied in this method.
        if(setup.FieldDamage > 0)
        {
            foreach (var enemy in setup.Enemies)
                controller.Presenter.FlashUnit(enemy, Color.red, .15f, .5f);
        }
    }

    public void UnloadBattle()
    {
        // Cleared first so that IsBuilt and IsStarted report false while the screen closes.
        if (Instance == this)
            Instance = null;
        ScreenHost.Close(GameScreen.Battle);
        // The Unity null check covers a loader that was already destroyed during the close.
        if (this != null)
            Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
        // A loader destroyed before its battle started must not leave the hold
        // set, or every later battle would stand still.
        if (!started)
            holdStart = false;
    }
}
