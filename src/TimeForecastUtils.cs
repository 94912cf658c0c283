using System.Collections.Generic;

/// <summary>
/// The battle timeline, shared by the live clock and the turn forecaster. Every unit still in the
/// fight fills its readiness (Rp) at its speed until it reaches the readiness maximum and joins the
/// ready queue; a unit charging an action fills its charge (Cp) at its charge speed instead, until
/// the action's charge time is reached and the action joins the charge queue. Time is counted in
/// ticks: one tick adds one speed's worth.
/// </summary>
public static class TimeForecastUtils
{
    // A crossing closer than this (relative to the gauge's size) counts as reached, so a jump of
    // exactly the next event time never stops a hair short of it through rounding.
    private const float Tolerance = 1e-5f;

    /// <summary>
    /// Speeds, charge speeds and charge times read once per clock update: they come from the
    /// stat scripts, and nothing changes them while the clock only advances.
    /// </summary>
    public class RateCache
    {
        private readonly Dictionary<BattleUnit, float> speeds = new Dictionary<BattleUnit, float>();
        private readonly Dictionary<ActionInstance, float> chargeSpeeds = new Dictionary<ActionInstance, float>();
        private readonly Dictionary<ActionInstance, float> chargeTimes = new Dictionary<ActionInstance, float>();

        public float GetSpeed(BattleUnit unit)
        {
            if (!speeds.TryGetValue(unit, out float speed))
                speeds[unit] = speed = LuaCombatRules.GetSpeedForUnit(unit);
            return speed;
        }

        public float GetChargeSpeed(BattleUnit unit, ActionInstance action)
        {
            if (!chargeSpeeds.TryGetValue(action, out float speed))
                chargeSpeeds[action] = speed = LuaCombatRules.GetChargeSpeedForUnit(unit, action);
            return speed;
        }

        public float GetChargeTime(ActionInstance action)
        {
            if (!chargeTimes.TryGetValue(action, out float time))
                chargeTimes[action] = time = LuaCombatRules.GetChargeTime(action);
            return time;
        }

        public void Clear()
        {
            speeds.Clear();
            chargeSpeeds.Clear();
            chargeTimes.Clear();
        }
    }

    private static bool OnTimeline(BattleUnit unit)
        => unit != null && unit.IsAlive() && !unit.IsRemovedFromBattle;

    /// <summary>
    /// Ticks until the next unit becomes ready or finishes its charge; 0 when one already has, and
    /// infinity when nobody ever will (no one in the fight moves). Units already in the ready
    /// queue are waiting for their turn and have no event ahead.
    /// </summary>
    public static float GetNextEventTime(List<BattleUnit> units, Queue<BattleUnit> readyQueue, RateCache rates = null)
    {
        rates ??= new RateCache();
        float readinessMax = MasterSettings.Instance.internalSettings.readinessMax;
        float next = float.PositiveInfinity;
        foreach (BattleUnit unit in units)
        {
            if (!OnTimeline(unit)) continue;

            float remaining, speed;
            if (unit.IsCharging)
            {
                remaining = rates.GetChargeTime(unit.PendingCharge) - unit.Cp;
                speed = rates.GetChargeSpeed(unit, unit.PendingCharge);
            }
            else
            {
                if (readyQueue != null && readyQueue.Contains(unit)) continue;
                remaining = readinessMax - unit.Rp;
                speed = rates.GetSpeed(unit);
            }

            if (remaining <= 0f) return 0f;
            if (speed <= 0f) continue;
            float time = remaining / speed;
            if (time < next) next = time;
        }
        return next;
    }

    /// <summary>
    /// Moves the timeline <paramref name="deltaTime"/> ticks: readiness and charge fill, and the
    /// units and charges that reach their end join the ready and charge queues, in the order the
    /// units are listed.
    /// </summary>
    public static void AdvanceTime(List<BattleUnit> units, float deltaTime, Queue<BattleUnit> readyQueue,
        Queue<ActionInstance> chargeQueue, RateCache rates = null)
    {
        rates ??= new RateCache();
        float readinessMax = MasterSettings.Instance.internalSettings.readinessMax;
        foreach (BattleUnit unit in units)
        {
            if (!OnTimeline(unit)) continue;

            if (unit.IsCharging)
            {
                ActionInstance charge = unit.PendingCharge;
                float chargeTime = rates.GetChargeTime(charge);
                if (deltaTime > 0f) unit.Cp += rates.GetChargeSpeed(unit, charge) * deltaTime;
                if (unit.Cp >= chargeTime - Tolerance * System.Math.Max(1f, chargeTime))
                {
                    if (unit.Cp < chargeTime) unit.Cp = chargeTime;
                    if (!chargeQueue.Contains(charge)) chargeQueue.Enqueue(charge);
                }
                continue;
            }

            if (readyQueue.Contains(unit)) continue;
            if (deltaTime > 0f) unit.Rp += rates.GetSpeed(unit) * deltaTime;
            if (unit.Rp >= readinessMax - Tolerance * System.Math.Max(1f, readinessMax))
            {
                if (unit.Rp < readinessMax) unit.Rp = readinessMax;
                readyQueue.Enqueue(unit);
            }
        }
    }
}
