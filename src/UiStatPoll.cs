/*
 * Caches the UI's stat reads per unit or per action. Each public getter first calls
 * EnsureCurrentFrame, which clears all five dictionaries when the controller, its frozen input
 * window or the instant-enemy-turns option differs from its stamp, when the frame counter is lower
 * than the stamped frame, or when a periodic refresh is due. A missing entry is then computed
 * once, from the unit's property or from LuaCombatRules, and reused until the next clear. Keys are
 * the object references themselves.
 */
using System.Collections.Generic;

/// <summary>
/// The UI's per-frame view of a unit's stats. Each total is resolved once and cached
/// until the battle state stamps change or a periodic refresh is due.
/// </summary>
public static class UiStatPoll
{
    private static int stampedFrame = -1;

    private static readonly Dictionary<BattleUnit, float> maxHp = new Dictionary<BattleUnit, float>();
    private static readonly Dictionary<BattleUnit, float> maxMp = new Dictionary<BattleUnit, float>();
    private static readonly Dictionary<BattleUnit, float> speed = new Dictionary<BattleUnit, float>();
    private static readonly Dictionary<ActionInstance, float> chargeTime = new Dictionary<ActionInstance, float>();
    private static readonly Dictionary<(BattleUnit, ActionInstance), float> chargeSpeed =
        new Dictionary<(BattleUnit, ActionInstance), float>();

    private static void EnsureCurrentFrame()
    {
        int frame = UnityEngine.Time.frameCount;
        BattleController controller = BattleController.Instance;
        int inputWindow = controller != null ? controller.FrozenInputWindow : 0;
        bool instantTurns = MasterSettings.Instance != null
            && MasterSettings.Instance.gameplayOptions != null
            && MasterSettings.Instance.gameplayOptions.instantEnemyTurns;

        // Any stamp mismatch counts as a change, and a change rebuilds even inside a frozen input
        // window.
        bool changed = frame < stampedFrame
            || controller != stampedController
            || inputWindow != stampedWindow
            || instantTurns != stampedInstantTurns;
        // With the window at 0 and a stamp at frame 100, the next rebuild comes at frame 105;
        // while the window is nonzero, only stamp changes clear the caches.
        bool refreshDue = inputWindow == 0 && (frame - stampedFrame) >= RefreshIntervalFrames;
        if (!changed && !refreshDue)
        {
            return;
        }

        // New stamps are stored before clearing, so later calls in the same frame hit the cache.
        stampedFrame = frame;
        stampedController = controller;
        stampedWindow = inputWindow;
        stampedInstantTurns = instantTurns;
        maxHp.Clear();
        maxMp.Clear();
        speed.Clear();
        chargeTime.Clear();
        chargeSpeed.Clear();
    }

    // Periodic full rebuild for stat changes the stamps above don't see; skipped while
    // an input window is frozen.
    private const int RefreshIntervalFrames = 5;
    private static BattleController stampedController;
    private static int stampedWindow;
    private static bool stampedInstantTurns;

    public static float MaxHp(BattleUnit unit)
    {
        EnsureCurrentFrame();
        if (!maxHp.TryGetValue(unit, out float value))
        {
            // The first call for a unit after a clear reads MaxHP; later calls return the cached
            // value even if the unit's total has changed since.
            maxHp[unit] = value = unit.MaxHP;
        }

        return value;
    }

    public static float MaxMp(BattleUnit unit)
    {
        EnsureCurrentFrame();
        if (!maxMp.TryGetValue(unit, out float value))
        {
            maxMp[unit] = value = unit.MaxMP;
        }

        return value;
    }

    public static float Speed(BattleUnit unit)
    {
        EnsureCurrentFrame();
        if (!speed.TryGetValue(unit, out float value))
        {
            speed[unit] = value = LuaCombatRules.GetSpeedForUnit(unit);
        }

        return value;
    }

    /// <summary>
    /// Charge time and charge speed sit behind the same cache as the stat totals above.
    /// </summary>
    public static float ChargeTime(ActionInstance action)
    {
        EnsureCurrentFrame();
        if (!chargeTime.TryGetValue(action, out float value))
        {
            chargeTime[action] = value = LuaCombatRules.GetChargeTime(action);
        }

        return value;
    }

    public static float ChargeSpeed(BattleUnit unit, ActionInstance action)
    {
        EnsureCurrentFrame();
        if (!chargeSpeed.TryGetValue((unit, action), out float value))
        {
            // The key is the (unit, action) pair, so the same action used by two units is cached
            // separately.
            chargeSpeed[(unit, action)] = value = LuaCombatRules.GetChargeSpeedForUnit(unit, action);
        }

        return value;
    }
}
