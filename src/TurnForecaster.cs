/*
 * Predicts the next turn events (ready starts and charge completions) by running the turn clock
 * forward on the results of each unit's Clone(). The three public entry points differ only in the
 * preview they set up (none, a selected action, a stall), and all pass it to SimulateForecast.
 * Each pass of the simulation resolves every due charge completion, then every due ready start,
 * then advances time to the next event through TimeForecastUtils. Enemy ready starts can be
 * hidden, and each player unit's ready and charge events can be limited to one each. The list is
 * padded with empty events up to the requested count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Predicts future turn order events (RP starts and charge completions)
/// over the next N events without modifying live battle state.
/// </summary>
public class TurnForecaster
{
    /// <summary>
    /// Event count used when a caller passes none; the result is padded to this length.
    /// </summary>
    private const int DefaultForecastCount = 10;

    /// <summary>
    /// Simulates upcoming turn events from cloned battle state.
    /// </summary>
    public List<ForecastEvent> GetForecast(
        IEnumerable<BattleUnit> originals,
        int forecastCount = DefaultForecastCount,
        bool hideEnemyStarts = false,
        bool filterTurnListEvents = false)
    {
        // No previewed unit, action or stalling unit, so the clones run from their current state.
        return SimulateForecast(originals, null, null, null, forecastCount, hideEnemyStarts, filterTurnListEvents);
    }

    /// <summary>
    /// Simulates upcoming turn events as if a previewed unit already used a selected action.
    /// </summary>
    public List<ForecastEvent> GetPreviewForecast(
        IEnumerable<BattleUnit> originals,
        BattleUnit previewedUnit,
        ActionInstance previewAction,
        int forecastCount = DefaultForecastCount,
        bool hideEnemyStarts = false,
        bool filterTurnListEvents = false)
    {
        // The clone whose UnpreviewedUnit is previewedUnit gets previewAction as its pending
        // charge, with its charge progress reset to zero.
        return SimulateForecast(originals, previewedUnit, previewAction, null, forecastCount, hideEnemyStarts, filterTurnListEvents);
    }

    /// <summary>
    /// Simulates upcoming turn events as if the previewed unit stalled.
    /// </summary>
    public List<ForecastEvent> GetPreviewForStall(
        IEnumerable<BattleUnit> originals,
        BattleUnit stallingUnit,
        int forecastCount = DefaultForecastCount,
        bool hideEnemyStarts = false,
        bool filterTurnListEvents = false)
    {
        // The stalling unit is matched to its clone by UnitName, not by reference.
        return SimulateForecast(originals, null, null, stallingUnit, forecastCount, hideEnemyStarts, filterTurnListEvents);
    }

    private List<ForecastEvent> SimulateForecast(
        IEnumerable<BattleUnit> originals,
        BattleUnit previewedUnit,
        ActionInstance previewAction,
        BattleUnit stallingUnit,
        int forecastCount,
        bool hideEnemyStarts,
        bool filterTurnListEvents)
    {
        // A null originals gives an empty clone list: no unit can be queued or shown, so the loop
        // exits at once and the result is all padding.
        var clones = (originals ?? Enumerable.Empty<BattleUnit>()).Select(u => u.Clone()).ToList();
        // One cache serves every charge-time and speed lookup in this run.
        TimeForecastUtils.RateCache rates = new TimeForecastUtils.RateCache();

        Queue<BattleUnit> readyQueue = new Queue<BattleUnit>();
        Queue<ActionInstance> chargeQueue = new Queue<ActionInstance>();
        List<ForecastEvent> result = new List<ForecastEvent>();

        // Sum of all time advances; each event reports its ceiling, so an event at elapsed 2.3
        // shows TicksUntilEvent 3.
        float elapsed = 0f;
        // Only built when filtering, keyed by the UnitID of the unpreviewed unit; it records
        // whether that unit's ready and charge events have been shown.
        Dictionary<int, (bool readyShown, bool chargeShown)> playerUnitVisibility = filterTurnListEvents
            ? new Dictionary<int, (bool readyShown, bool chargeShown)>()
            : null;
        if (hideEnemyStarts)
        {
            bool anyPlayers = clones.Any(u => u.IsAlive() && !u.IsEnemy && !u.IsRemovedFromBattle);
            // Hiding enemy starts needs at least one alive, present player clone; otherwise the
            // flag is turned off for this run.
            if (!anyPlayers)
            {
                // Do not silently hide the entire forecast when the original battle state has no
                // alive player units to anchor hidden enemy turns against.
                hideEnemyStarts = false;
            }
        }

        // Add forecast-only CC turn tracking (does not modify authoritative battle status state).
        var ccTurnsRemaining = new Dictionary<BattleUnit, int>();
        // Each clone maps to its first crowd-control status with an onShouldSkipInput hook. Its
        // turn budget is RemainingTurns, or forecastCount when that is null, so a 2-turn stun
        // marks that unit's next two ready events.
        var ccStatus = new Dictionary<BattleUnit, StatusInstance>();
        foreach (var clone in clones)
        {
            StatusInstance ccInstance = GetSkipTurnStatus(clone);
            ccStatus[clone] = ccInstance;
            if (ccInstance != null)
            {
                ccTurnsRemaining[clone] = ccInstance.RemainingTurns ?? forecastCount;
            }
            else
            {
                ccTurnsRemaining[clone] = 0;
            }
        }

        float readinessMax = MasterSettings.Instance.internalSettings.readinessMax;

        // Apply preview action charge-start to clone state.
        if (previewAction != null && previewedUnit != null)
        {
            // Matched through UnpreviewedUnit, so the original unit's clone is the one that gets
            // the previewed charge.
            BattleUnit clonedPreviewed = clones.FirstOrDefault(u => u.UnpreviewedUnit == previewedUnit);
            if (clonedPreviewed != null)
            {
                clonedPreviewed.PendingCharge = previewAction;
                clonedPreviewed.Cp = 0f;
            }
        }

        // Apply stall preview as an immediate stall at current time.
        if (stallingUnit != null)
        {
            BattleUnit clonedStalling = clones.FirstOrDefault(u => u.UnitName == stallingUnit.UnitName);
            if (clonedStalling != null)
            {
                clonedStalling.IsStalling = true;
            }
        }

        // Seeds both queues with units already due at time zero. A charging unit is only checked
        // against its charge time, never against its RP, so it cannot be queued twice.
        foreach (BattleUnit unit in clones)
        {
            if (!unit.IsAlive() || unit.IsRemovedFromBattle)
            {
                continue;
            }

            if (unit.IsCharging && unit.PendingCharge != null)
            {
                float nativeTime = rates.GetChargeTime(unit.PendingCharge);
                if (unit.Cp >= nativeTime && !chargeQueue.Contains(unit.PendingCharge))
                {
                    chargeQueue.Enqueue(unit.PendingCharge);
                }
            }
            else if (unit.Rp >= readinessMax && !readyQueue.Contains(unit))
            {
                readyQueue.Enqueue(unit);
            }
        }

        // Each pass resolves charges before ready starts, then advances time only when both queues
        // are empty.
        while (result.Count < forecastCount)
        {
            SortChargeQueue(chargeQueue);
            while (chargeQueue.Count > 0 && result.Count < forecastCount)
            {
                ActionInstance action = chargeQueue.Dequeue();
                // The owner is found by reference to its pending charge; an action no clone still
                // holds is dropped.
                BattleUnit owner = clones.FirstOrDefault(u => u.PendingCharge == action);
                if (owner == null || owner.IsRemovedFromBattle)
                {
                    continue;
                }

                ForecastEvent chargeEvent = new ForecastEvent
                {
                    Unit = owner,
                    Action = action,
                    IsChargeCompletion = true,
                    TicksUntilEvent = Mathf.Max(0, Mathf.CeilToInt(elapsed))
                };
                if (!ShouldSkipEvent(chargeEvent, hideEnemyStarts, filterTurnListEvents, playerUnitVisibility))
                {
                    result.Add(chargeEvent);
                }

                // The owner pays the action's RP cost, floored at zero (80 RP with a cost of 100
                // leaves 0). Clearing the charge sends the unit down the ready path on later
                // scans.
                owner.Rp -= action.Rpcost;
                owner.Rp = Mathf.Max(0f, owner.Rp);
                owner.PendingCharge = null;
                owner.Cp = 0f;
            }

            SortReadyQueue(readyQueue);
            while (readyQueue.Count > 0 && result.Count < forecastCount)
            {
                BattleUnit unit = readyQueue.Dequeue();
                if (unit.IsRemovedFromBattle)
                {
                    continue;
                }

                // A stalling unit produces no event. Its RP drops to zero, then is set to
                // readinessMax minus speed times the time to the next event, clamped. With a max
                // of 100, speed 10 and a next event 3 away, RP becomes 70. When no next event
                // exists, RP stays at 0.
                if (unit.IsStalling)
                {
                    unit.IsStalling = false;
                    unit.Rp = 0f;
                    float nextStallTime = TimeForecastUtils.GetNextEventTime(clones, readyQueue, rates);
                    if (!float.IsInfinity(nextStallTime))
                    {
                        float speed = rates.GetSpeed(unit);
                        unit.Rp = readinessMax - (speed * nextStallTime);
                        unit.Rp = Mathf.Clamp(unit.Rp, 0f, readinessMax);
                    }
                    // Stall resolves the queue like a clock snap; downstream shifts.
                    readyQueue.Clear();
                    // Leaves the ready loop with the rest of the queue dropped; those units are
                    // picked up again by later scans.
                    break;
                }

                StatusInstance ccInstance = null;
                // Each ready turn of a crowd-controlled unit spends one turn of its budget, and
                // the event carries the status.
                if (ccTurnsRemaining.TryGetValue(unit, out int turnsRemaining) && turnsRemaining > 0)
                {
                    ccInstance = ccStatus[unit];
                    ccTurnsRemaining[unit] = turnsRemaining - 1;
                }

                ForecastEvent readyEvent = new ForecastEvent
                {
                    Unit = unit,
                    Action = null,
                    IsChargeCompletion = false,
                    CrowdControlStatus = ccInstance,
                    TicksUntilEvent = Mathf.Max(0, Mathf.CeilToInt(elapsed))
                };
                if (!ShouldSkipEvent(readyEvent, hideEnemyStarts, filterTurnListEvents, playerUnitVisibility))
                {
                    result.Add(readyEvent);
                }

                // RP is reset even when the event was filtered out, so hidden turns still move the
                // simulated clock.
                unit.Rp = 0f;
            }

            if (result.Count >= forecastCount)
            {
                break;
            }

            if (readyQueue.Count == 0 && chargeQueue.Count == 0)
            {
                // Stops early when no remaining unit could produce a shown event under the current
                // filters; the rest is padding.
                if (!HasPotentialVisibleEvents(clones, hideEnemyStarts, filterTurnListEvents, playerUnitVisibility, ccTurnsRemaining))
                {
                    // No further events are visible under current filters.
                    break;
                }

                float deltaTime = TimeForecastUtils.GetNextEventTime(clones, readyQueue, rates);
                if (float.IsInfinity(deltaTime))
                {
                    Debug.LogWarning("TurnForecaster: No further events possible. Ending forecast early.");
                    break;
                }

                // A non-positive step means units are already due, so the list is rescanned
                // instead of advancing time; if that finds nothing, the forecast ends.
                if (deltaTime <= 0f)
                {
                    EnqueueImmediateUnits(clones, readyQueue, chargeQueue, readinessMax, rates);
                    if (readyQueue.Count > 0 || chargeQueue.Count > 0)
                    {
                        continue;
                    }

                    Debug.LogWarning("TurnForecaster: Non-positive next event time with no immediate units. Ending forecast early.");
                    break;
                }

                // Both queues are passed to the time advance and then re-sorted into turn order.
                TimeForecastUtils.AdvanceTime(clones, deltaTime, readyQueue, chargeQueue, rates);
                elapsed += deltaTime;
                SortReadyQueue(readyQueue);
                SortChargeQueue(chargeQueue);
            }
        }

        // Pad any remainder with empty events when the simulation cannot fill the requested count.
        while (result.Count < forecastCount)
        {
            // Padding entries have no unit or action and report zero ticks.
            result.Add(new ForecastEvent
            {
                Unit = null,
                Action = null,
                IsChargeCompletion = false,
                TicksUntilEvent = 0
            });
        }

        return result;
    }

    /// <summary>
    /// Applies the same due checks as the initial seeding, also skipping null entries, then sorts
    /// both queues.
    /// </summary>
    private void EnqueueImmediateUnits(IEnumerable<BattleUnit> units, Queue<BattleUnit> readyQueue, Queue<ActionInstance> chargeQueue, float readinessMax, TimeForecastUtils.RateCache rates)
    {
        foreach (BattleUnit unit in units)
        {
            if (unit == null || !unit.IsAlive() || unit.IsRemovedFromBattle)
            {
                continue;
            }

            if (unit.IsCharging && unit.PendingCharge != null)
            {
                float nativeTime = rates.GetChargeTime(unit.PendingCharge);
                if (unit.Cp >= nativeTime && !chargeQueue.Contains(unit.PendingCharge))
                {
                    chargeQueue.Enqueue(unit.PendingCharge);
                }
            }
            else if (unit.Rp >= readinessMax && !readyQueue.Contains(unit))
            {
                readyQueue.Enqueue(unit);
            }
        }

        SortReadyQueue(readyQueue);
        SortChargeQueue(chargeQueue);
    }

    /// <summary>
    /// Indices make the sort stable: when CompareReadyUnits ties, the later-queued unit goes first.
    /// If A was queued at 0 and B at 1 with equal keys, B comes out ahead.
    /// </summary>
    private void SortReadyQueue(Queue<BattleUnit> queue)
    {
        var wrapped = queue.Select((unit, index) => (unit, index)).ToList();
        wrapped.Sort((a, b) =>
        {
            int cmp = CompareReadyUnits(a.unit, b.unit);
            if (cmp != 0)
            {
                return cmp;
            }

            // On ties, later-queued units come first.
            return b.index.CompareTo(a.index);
        });

        queue.Clear();
        foreach (var entry in wrapped)
        {
            queue.Enqueue(entry.unit);
        }
    }

    private void SortChargeQueue(Queue<ActionInstance> queue)
    {
        List<ActionInstance> actions = queue.ToList();
        actions.Sort(CompareChargeActions);

        queue.Clear();
        foreach (ActionInstance action in actions)
        {
            queue.Enqueue(action);
        }
    }

    /// <summary>
    /// Order is higher RP first, then stalling units, then enemies, then the higher column, then
    /// the lower UnitID. Two units at 100 RP, one an enemy, put the enemy first.
    /// </summary>
    private int CompareReadyUnits(BattleUnit a, BattleUnit b)
    {
        int cmp = b.Rp.CompareTo(a.Rp);
        if (cmp != 0)
        {
            return cmp;
        }

        if (a.IsStalling && !b.IsStalling)
        {
            return -1;
        }
        if (!a.IsStalling && b.IsStalling)
        {
            return 1;
        }

        if (a.IsEnemy && !b.IsEnemy)
        {
            return -1;
        }
        if (!a.IsEnemy && b.IsEnemy)
        {
            return 1;
        }

        cmp = b.Position.Column.CompareTo(a.Position.Column);
        if (cmp != 0)
        {
            return cmp;
        }

        return a.UnitID.CompareTo(b.UnitID);
    }

    /// <summary>
    /// Charge completions ignore RP: enemy casters first, then the higher caster column, then the
    /// lower caster UnitID.
    /// </summary>
    private int CompareChargeActions(ActionInstance a, ActionInstance b)
    {
        if (!a.caster.IsEnemy && b.caster.IsEnemy)
        {
            return 1;
        }
        if (a.caster.IsEnemy && !b.caster.IsEnemy)
        {
            return -1;
        }

        int cmp = b.caster.Position.Column.CompareTo(a.caster.Position.Column);
        if (cmp != 0)
        {
            return cmp;
        }

        return a.caster.UnitID.CompareTo(b.caster.UnitID);
    }

    /// <summary>
    /// Returns true to leave the event out of the result. Crowd-control events are always shown;
    /// enemy ready starts are hidden when requested; with filtering on, each player unit shows at
    /// most one ready event and one charge event.
    /// </summary>
    private bool ShouldSkipEvent(
        ForecastEvent fe,
        bool hideEnemyStarts,
        bool filterTurnListEvents,
        Dictionary<int, (bool readyShown, bool chargeShown)> seenPlayerUnitEvents)
    {
        if (fe.CrowdControlStatus != null)
        {
            return false;
        }

        // Hiding enemy starts hides only start-ready enemy events; charge completions and CC turns stay visible.
        if (hideEnemyStarts
            && fe.Unit != null
            && fe.Unit.IsEnemy
            && fe.Action == null
            && !fe.IsChargeCompletion)
        {
            return true;
        }

        if (!filterTurnListEvents || fe.Unit == null || fe.Unit.IsEnemy)
        {
            return false;
        }

        if (seenPlayerUnitEvents == null)
        {
            seenPlayerUnitEvents = new Dictionary<int, (bool readyShown, bool chargeShown)>();
        }

        // Preview clones count as their original unit, so a previewed unit's events share one
        // record with it.
        BattleUnit watchedUnit = fe.Unit.UnpreviewedUnit ?? fe.Unit;
        bool isChargeShown = fe.Action != null && fe.IsChargeCompletion;

        // Ready and charge events are tracked separately per unit; each is shown once.
        if (seenPlayerUnitEvents.TryGetValue(watchedUnit.UnitID, out var shown))
        {
            if (isChargeShown && shown.chargeShown)
            {
                return true;
            }
            if (!isChargeShown && shown.readyShown)
            {
                return true;
            }
        }

        // The first event of each kind marks that kind as shown for this unit, and the record is
        // written back.
        if (isChargeShown)
        {
            shown.chargeShown = true;
        }
        else
        {
            shown.readyShown = true;
        }

        seenPlayerUnitEvents[watchedUnit.UnitID] = shown;
        return false;
    }

    /// <summary>
    /// Returns true when some alive, present unit could still add a shown event. It mirrors the
    /// rules ShouldSkipEvent applies.
    /// </summary>
    private bool HasPotentialVisibleEvents(
        IEnumerable<BattleUnit> units,
        bool hideEnemyStarts,
        bool filterTurnListEvents,
        Dictionary<int, (bool readyShown, bool chargeShown)> seenPlayerUnitEvents,
        Dictionary<BattleUnit, int> ccTurnsRemaining)
    {
        if (seenPlayerUnitEvents == null)
        {
            seenPlayerUnitEvents = new Dictionary<int, (bool readyShown, bool chargeShown)>();
        }

        foreach (BattleUnit unit in units)
        {
            if (unit == null || !unit.IsAlive() || unit.IsRemovedFromBattle)
            {
                continue;
            }

            // When enemy starts are hidden, only a pending enemy charge or remaining crowd-control
            // turns can still produce a visible event.
            if (unit.IsEnemy)
            {
                // With enemy starts visible, any living enemy can still produce an event.
                if (!hideEnemyStarts)
                {
                    return true;
                }

                // Hidden enemy starts are ready-state events. Charge completions remain visible.
                if (unit.IsCharging && unit.PendingCharge != null)
                {
                    return true;
                }

                if (ccTurnsRemaining != null && ccTurnsRemaining.TryGetValue(unit, out int enemyTurnsRemaining) && enemyTurnsRemaining > 0)
                {
                    return true;
                }

                continue;
            }
            else
            {
                if (!filterTurnListEvents)
                {
                    return true;
                }

                BattleUnit watchedUnit = unit.UnpreviewedUnit ?? unit;
                // A missing entry reads as both kinds unshown, so an unseen player unit counts as
                // a potential event.
                seenPlayerUnitEvents.TryGetValue(watchedUnit.UnitID, out var shown);
                if (!shown.readyShown)
                {
                    return true;
                }

                if (unit.IsCharging && unit.PendingCharge != null && !shown.chargeShown)
                {
                    return true;
                }
            }

            // Reached only by filtered player units that have shown both kinds of event; remaining
            // crowd-control turns still produce shown events.
            if (ccTurnsRemaining != null && ccTurnsRemaining.TryGetValue(unit, out int turnsRemaining) && turnsRemaining > 0)
            {
                return true;
            }
        }

        return false;
    }

    private StatusInstance GetSkipTurnStatus(BattleUnit unit)
    {
        // Returns the first match in the order GetAllActiveStatuses yields statuses, and null when
        // none is a crowd-control status with that hook registered.
        foreach (StatusInstance status in unit.member.GetAllActiveStatuses())
        {
            if (status.Header?.Json?.isCrowdControl == true && status.IsHookRegistered("onShouldSkipInput"))
            {
                return status;
            }
        }
        return null;
    }
}
