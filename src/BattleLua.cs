/*
 * Gives Lua battle scripts their battle operations. It covers unit queries by side, random and
 * lowest- or highest-HP picks, a battle-wide variable table, summons and spawns, charged and
 * queued actions, interrupts, hits, heals, statuses and immediate actions. Long operations run as
 * C# coroutines and go back to Lua as yield requests, resume tokens or blocking booleans, so the
 * script waits until they finish. A hit passes from hitAttempt through HitAttemptCoroutine into
 * HitLanded, and into Fell when the target drops. Most methods read BattleController.Instance and
 * assume a battle is running; only a few check for its absence.
 */
using UnityEngine;
using MoonSharp.Interpreter;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

// Battle-side script API shared by the Lua hosts (actions, statuses and the like).
[MoonSharpUserData]
public abstract class BattleLua : ExpeditionLua
{
    private bool tokenResult;

    public BattleLua() { }

    // Lua-callable wrapper for a battle unit.
    protected static BattleUnitLua ToLua(BattleUnit unit) => BattleUnitLua.For(unit);

    // The context suffix appended to battle log lines written by this host.
    internal virtual string LogSource => null;
    /// <summary>
    /// Action hosts get the action form of the tail, and every other host gets the general form,
    /// told whether it is a status host. Each log line written here ends with this string, so log
    /// lines name the action or status that produced them.
    /// </summary>
    internal string LogTail => this is ActionLua ? BattleLog.ActionTail(LogSource) : BattleLog.Tail(LogSource, this is StatusLua);

    // Lets Lua add a free-form note to the battle log.
    public void logNote(string text)
    {
        // Null, empty or whitespace-only notes are dropped, so no log line is made of the tail
        // alone.
        if (string.IsNullOrWhiteSpace(text)) return;
        BattleLog.Add(BattleLog.Kind.Proc, text + LogTail);
    }

    // Log a damage line against the target. Another caster "hits" the target;
    // self-inflicted damage and status damage read as the target taking it.
    private void LogHit(BattleUnitLua caster, BattleUnitLua target, int damage, BattleController.HitType hitType, bool isCrit, float absorbed)
    {
        BattleUnit unit = target?.Source;
        // No line is written when the target has no battle unit or BattleLog.Records says that
        // unit is not recorded.
        if (unit == null || !BattleLog.Records(unit)) return;
        // Only TRUE and MAGIC add a word to the amount; every other hit type prints as plain
        // "damage".
        string type = hitType == BattleController.HitType.TRUE ? " true" : hitType == BattleController.HitType.MAGIC ? " magic" : "";
        string amount = BattleLog.Damage(damage) + type + " damage";
        BattleUnit source = caster?.Source;
        // The "hits" wording needs a known caster that is a different unit from the target and a
        // host that is not a status. Self-damage, casterless damage and any damage from a status
        // host all read as "X takes N damage".
        string message = source != null && !ReferenceEquals(source, unit) && !(this is StatusLua)
            ? $"{BattleLog.Name(source)} hits {BattleLog.Name(unit)} for {amount}"
            : $"{BattleLog.Name(unit)} takes {amount}";
        if (isCrit) message += " (critical)";
        // The caller passes the barrier lost during the hit, already clamped at zero; anything
        // under half a point is left off the line.
        if (absorbed >= 0.5f) message += $", {BattleLog.Number(absorbed)} absorbed by barrier";
        BattleLog.Add(BattleLog.Kind.Damage, message + LogTail);
    }

    // Log a miss line on the target's team.
    private void LogMiss(BattleUnitLua caster, BattleUnitLua target)
    {
        // Uses the same recording gate as LogHit; with no caster unit the line reads as the target
        // evading rather than being missed.
        if (target?.Source == null || !BattleLog.Records(target.Source)) return;
        string message = caster?.Source != null
            ? $"{BattleLog.Name(caster.Source)} misses {BattleLog.Name(target.Source)}"
            : $"{BattleLog.Name(target.Source)} evades";
        BattleLog.Add(BattleLog.Kind.Miss, message + LogTail);
    }

    // Log a healing line on the target's team. A healer other than the target
    // reads as healing "for"; its own healing (regen etc.) as recovery, and a
    // revival reads as being revived with the amount.
    private void LogHeal(BattleUnit healer, BattleUnit target, float healed, float overheal, bool isCrit, bool revived)
    {
        // Heals under 1 HP write nothing unless they revived the target. So a revive that restores
        // only a sliver of HP is still logged.
        if (target == null || !BattleLog.Records(target) || (healed < 1f && !revived)) return;
        string amount = BattleLog.Heal(healed);
        // Uses the same self-or-other rule as LogHit: self-heals, casterless heals and status-host
        // heals use the "recovers" or "is revived" wording.
        bool byOther = healer != null && !ReferenceEquals(healer, target) && !(this is StatusLua);
        string message = revived
            ? (byOther ? $"{BattleLog.Name(healer)} revives {BattleLog.Name(target)} with {amount} HP" : $"{BattleLog.Name(target)} is revived with {amount} HP")
            : (byOther ? $"{BattleLog.Name(healer)} heals {BattleLog.Name(target)} for {amount}" : $"{BattleLog.Name(target)} recovers {amount} HP");
        if (isCrit) message += " (critical)";
        // Overheal under 1 HP is not shown.
        if (overheal >= 1f) message += $", {BattleLog.Number(overheal)} over";
        BattleLog.Add(BattleLog.Kind.Heal, message + LogTail);
    }

    /// <summary>
    /// A unit is untargetable once it is removed from battle, or while any of its active statuses
    /// has a truthy hide_targeting battle variable. Every living-unit query, interrupt, hit and
    /// heal in this class filters through this check.
    /// </summary>
    private static bool IsTargetable(BattleUnit unit)
    {
        if (unit.IsRemovedFromBattle) return false;
        return !unit.member.GetAllActiveStatuses().Any(s => s.battleVariables.TryGetValue("hide_targeting", out DynValue v) && v.CastToBool());
    }

    // Shows the "Miss!" float on a living target (once per action), logs the miss
    // and plays the miss sound.
    private IEnumerator ShowHiddenMiss(BattleUnitLua caster, BattleUnitLua target, ActionInstance soundAction)
    {
        BattleUnit unit = target?.Source;
        // Ends without effect when the target is missing, dead or removed, or when no battle is
        // running.
        if (unit == null || !unit.IsAlive() || unit.IsRemovedFromBattle || BattleController.Instance == null) yield break;
        // Adds the unit to the running action's HiddenMissShown, so the action can tell that this
        // unit's miss float has already been shown.
        if (this is ActionLua actionLua && actionLua.instance != null) actionLua.instance.HiddenMissShown.Add(unit);
        LogMiss(caster, target);
        BattleSounds.PlayMiss(soundAction);
        // Yields until the presenter's miss text finishes, so the caller resumes only after the
        // float has played.
        yield return BattleController.Instance.Presenter.ShowMissText(unit);
    }

    // Right-to-left then top-to-bottom ordering for lists of Lua targets.
    protected static List<BattleUnitLua> OrderTargetsRightToLeftTopToBottom(IEnumerable<BattleUnitLua> targets)
        => BattleTargeting.OrderRightToLeftTopToBottom(targets, target => target?.Source);

    /// <summary>
    /// Declared as ExpeditionLua, so it works both in and out of battle. In battle the list also
    /// excludes removed and untargetable units. Outside battle every party member flagged isAlive
    /// counts.
    /// </summary>
    public List<ExpeditionLua> GetLivingPlayers()
    {
        // Inside a battle, answer from the battle roster.
        if (BattleController.Instance != null)
        {
            // Widen the battle-typed wrappers back to the declared return type.
            return GetLivingBattlePlayers().Cast<ExpeditionLua>().ToList();
        }
        List<ExpeditionLua> userdata = new List<ExpeditionLua>();
        List<PartyMember> party = ExpeditionState.Instance.party?.PartyMembers;
        // With no party, the result is an empty list rather than an error.
        if (party != null) userdata.AddRange(party.Where(p => p.isAlive).Select(p => new PartyMemberLua(p)));
        return userdata;
    }

    // Alive, targetable players in battle.
    public List<BattleUnitLua> GetLivingBattlePlayers()
        => BattleController.Instance.playerUnits.Where(p => p.IsAlive() && !p.IsRemovedFromBattle && IsTargetable(p)).Select(ToLua).ToList();

    /// <summary>
    /// Applies the same alive, in-battle and targetable filter as GetLivingBattlePlayers, over
    /// enemyUnits; it needs a running battle.
    /// </summary>
    public List<BattleUnitLua> GetLivingEnemies()
        => BattleController.Instance.enemyUnits.Where(p => p.IsAlive() && !p.IsRemovedFromBattle && IsTargetable(p)).Select(ToLua).ToList();

    // Hostile living units for unit (enemies -> players, everyone else -> enemies).
    public List<BattleUnitLua> GetLivingEnemiesOf(BattleUnitLua unit)
    {
        // A nil unit gives an empty list, so the random pickers built on this return nil instead
        // of failing.
        if (unit == null) return new List<BattleUnitLua>();
        return unit.isEnemy ? GetLivingBattlePlayers() : GetLivingEnemies();
    }

    // Same-side units for unit (matching isEnemy), including unit - callers filter self themselves.
    public List<BattleUnitLua> GetLivingAlliesOf(BattleUnitLua unit)
    {
        if (unit == null) return new List<BattleUnitLua>();
        // The unit itself is in the result when it passes the filters.
        return unit.isEnemy ? GetLivingEnemies() : GetLivingBattlePlayers();
    }

    // Units that were dead when the battle began (remains);
    // empty outside battle.
    public List<BattleUnitLua> GetCorpses()
    {
        // Outside battle there is no roster, so no remains are reported.
        if (BattleController.Instance == null) return new List<BattleUnitLua>();
        return BattleTargeting.Remains(BattleController.Instance.Roster)
            .Select(ToLua)
            .ToList();
    }

    // Every unit on unit's side still in battle, dead ones included.
    public List<BattleUnitLua> GetAllAlliesOf(BattleUnitLua unit)
    {
        if (unit == null) return new List<BattleUnitLua>();
        // Unlike GetLivingAlliesOf, dead and untargetable units are kept; only units removed from
        // battle are dropped.
        if (unit.isEnemy) return BattleController.Instance.enemyUnits.Where(u => !u.IsRemovedFromBattle).Select(ToLua).ToList();
        return BattleController.Instance.playerUnits.Where(u => !u.IsRemovedFromBattle).Select(ToLua).ToList();
    }

    /// <summary>
    /// Picks uniformly from GetLivingEnemiesOf using the Combat RNG stream, drawing an index over
    /// the list's Count. It returns nil when that list is empty, which includes a nil unit.
    /// </summary>
    public BattleUnitLua GetRandomEnemyOf(BattleUnitLua unit)
    {
        List<BattleUnitLua> enemies = GetLivingEnemiesOf(unit);
        if (enemies.Count <= 0) return null;
        return enemies[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, enemies.Count)];
    }

    /// <summary>
    /// Works like GetRandomEnemyOf over same-side living units; the unit itself can be picked.
    /// </summary>
    public BattleUnitLua GetRandomAllyOf(BattleUnitLua unit)
    {
        List<BattleUnitLua> allies = GetLivingAlliesOf(unit);
        if (allies.Count <= 0) return null;
        return allies[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, allies.Count)];
    }

    /// <summary>
    /// Excludes the unit by comparing the wrapped BattleUnit rather than the wrapper objects. It
    /// returns nil for a nil unit or when the unit has no other living ally.
    /// </summary>
    public BattleUnitLua GetRandomAllyOtherOf(BattleUnitLua unit)
    {
        if (unit == null) return null;
        List<BattleUnitLua> others = GetLivingAlliesOf(unit).Where(a => !ReferenceEquals(a.Source, unit.Source)).ToList();
        if (others.Count <= 0) return null;
        return others[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, others.Count)];
    }

    /// <summary>
    /// Always draws from the enemy side, whoever calls, with the same filters as GetLivingEnemies.
    /// </summary>
    public BattleUnitLua GetRandomEnemy()
    {
        List<BattleUnitLua> enemies = BattleController.Instance.enemyUnits.Where(e => e.IsAlive() && !e.IsRemovedFromBattle && IsTargetable(e)).Select(ToLua).ToList();
        if (enemies.Count <= 0) return null;
        return enemies[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, enemies.Count)];
    }

    /// <summary>
    /// Includes dead and untargetable enemies; only removed ones are left out.
    /// </summary>
    public List<BattleUnitLua> GetAllEnemies() => BattleController.Instance.enemyUnits.Where(u => !u.IsRemovedFromBattle).Select(ToLua).ToList();

    // ─── Battle-scoped shared table ──────────────────────────────────────
    // Reads return nil outside battle; writes are ignored there.
    public DynValue GetBattleVar(string key)
    {
        // Outside battle a read gives nil instead of touching the controller.
        if (BattleController.Instance == null) return DynValue.Nil;
        return BattleController.Instance.GetBattleVar(key);
    }
    /// <summary>
    /// The null-conditional makes set and clear calls do nothing when no battle is running.
    /// </summary>
    public void SetBattleVar(string key, DynValue value) => BattleController.Instance?.SetBattleVar(key, value);
    public void ClearBattleVar(string key) => BattleController.Instance?.ClearBattleVar(key);
    public void ClearAllBattleVars() => BattleController.Instance?.ClearAllBattleVars();

    // ─── Mid-battle summon helper ───────────────────────────────────────────

    // Summon an enemy at (row, column) during battle and mark it with the "minion"
    // status. Returns the new BattleEnemyLua wrapper, or nil if the summon failed.
    public BattleUnitLua summonMinion(string enemyId, int row, int column)
    {
        // A null result from SummonEnemy means the summon failed and nil goes back to Lua.
        BattleEnemy spawned = BattleController.Instance.SummonEnemy(enemyId, row, column);
        if (spawned != null)
        {
            StatusHeader minionStatus = GameDatabase.Instance.GetStatus("minion");
            // The minion status is applied only when the database has a "minion" status. Without
            // it the summoned enemy is still returned, just unmarked.
            if (minionStatus != null) spawned.enemyMember.FieldApplyStatus(new StatusInstance(minionStatus));
            return new BattleEnemyLua(spawned);
        }
        return null;
    }

    // Yield request that resumes once summoned units have had time to play their intro.
    public DynValue waitForSummonsToLand()
    {
        // Falls back to the core script when this host has no script of its own, so the yield
        // request always has a script to wrap the coroutine in.
        Script s = script ?? LuaEnvironment.Instance.CoreScript;
        return DynValue.NewYieldReq(new DynValue[] { DynValue.FromObject(s, SummonsLand()) });
    }

    private static IEnumerator SummonsLand()
    {
        // The wait lasts the current stage's unit intro time, or 0 seconds when there is no stage.
        float delay = BattleStage.Current?.UnitIntroSeconds ?? 0f;
        yield return Wait.WaitForSeconds(delay);
        // One more frame after the delay lets the frame that ends the intro finish before Lua
        // resumes.
        yield return null;
    }

    // Lua wrapper for BattleController.SpawnEnemyImmediate. Returns nil if the spawn fails.
    public BattleUnitLua spawnEnemyImmediate(string enemyId, int row, int column)
    {
        // Unlike summonMinion, no minion status is applied; the spawned enemy is returned as it
        // comes from the controller.
        BattleEnemy spawned = BattleController.Instance.SpawnEnemyImmediate(enemyId, row, column);
        if (spawned == null) return null;
        return new BattleEnemyLua(spawned);
    }

    // Probe slot occupancy without spawning, so scripts can place units
    // without keeping their own occupancy model.
    public bool isEnemySlotEmpty(int row, int column)
        => BattleController.Instance.IsEnemyPositionEmpty(row, column);

    // True when the slot holds remains: dead when combat began. Safe outside battle (false).
    public bool enemySlotHasRemains(int row, int column)
        => BattleController.Instance != null && BattleController.Instance.EnemySlotHasRemains(row, column);

    // ─── Charged-action primitive ───────────────────────────────────────────

    // Build an ActionInstance from the ID, resolve default targets, set it as the caster's
    // pending charge, log the charge start and, for players, play the idle pose.
    public void SetPendingAction(BattleUnitLua caster, string action, List<BattleUnitLua> targets)
    {
        // A missing caster or empty action ID returns without effect or error.
        if (caster == null || string.IsNullOrEmpty(action)) return;
        ActionHeader actionHeader = GameDatabase.Instance.GetAction(action);
        ActionInstance instance = ActionInstance.FromAbility(actionHeader, caster.Source);
        // When FromAbility yields no instance, nothing is set on the caster.
        if (instance == null) return;
        List<BattleUnit> resolvedTargetList = (targets ?? new List<BattleUnitLua>()).Where(t => t != null).Select(t => t.Source).ToList();
        // With no usable targets given, self-targeting actions target the caster. Other targeting
        // rules, except None, keep the empty list and store _originalTargetIsEnemy as the opposite
        // of the caster's side: true for a player caster, false for an enemy caster.
        if (resolvedTargetList.Count == 0)
        {
            if (actionHeader.Targeting == TargetingRule.Self)
            {
                resolvedTargetList.Add(caster.Source);
            }
            else if (actionHeader.Targeting != TargetingRule.None)
            {
                instance.battleVariables["_originalTargetIsEnemy"] = DynValue.NewBoolean(!caster.isEnemy);
            }
        }
        instance.SetTargets(resolvedTargetList);
        // GetLiveTargets may narrow the target set; a null result keeps the list already set.
        List<BattleUnit> liveTargets = LuaCombatRules.GetLiveTargets(instance);
        if (liveTargets != null) instance.SetTargets(liveTargets);
        // The charge is stored straight on PendingCharge, without going through
        // BattleController.StartCharging as StartChargingAction does.
        caster.Source.PendingCharge = instance;
        BattleLog.ChargeStarted(instance);
        // Players show their idle pose while charging.
        if (!caster.isEnemy) BattleStage.ViewFor(caster.Source)?.PlayIdlePose();
    }

    // Generalized StartCharging: build an ActionInstance from the Lua ID, optionally apply
    // battle variable overrides and an explicit target list, then run the C# charging
    // machinery with the resulting instance.
    public void StartChargingAction(BattleUnitLua caster, string actionId, List<BattleUnitLua> targets, Table battleVars = null)
    {
        // Resolves targets exactly as SetPendingAction does, including the self default and the
        // _originalTargetIsEnemy flag.
        if (caster == null || string.IsNullOrEmpty(actionId)) return;
        ActionHeader actionHeader = GameDatabase.Instance.GetAction(actionId);
        ActionInstance instance = ActionInstance.FromAbility(actionHeader, caster.Source);
        if (instance == null) return;
        List<BattleUnit> resolvedTargetList = (targets ?? new List<BattleUnitLua>()).Where(t => t != null).Select(t => t.Source).ToList();
        if (resolvedTargetList.Count == 0)
        {
            if (actionHeader.Targeting == TargetingRule.Self)
            {
                resolvedTargetList.Add(caster.Source);
            }
            else if (actionHeader.Targeting != TargetingRule.None)
            {
                instance.battleVariables["_originalTargetIsEnemy"] = DynValue.NewBoolean(!caster.isEnemy);
            }
        }
        instance.SetTargets(resolvedTargetList);
        // Overrides are copied after the targets are set and replace same-named keys, including
        // _originalTargetIsEnemy. Each key is cast to a string first.
        if (battleVars != null)
        {
            foreach (TablePair overridePair in battleVars.Pairs)
            {
                string key = overridePair.Key.CastToString();
                DynValue flag = overridePair.Value;
                instance.battleVariables[key] = flag;
            }
        }
        // No GetLiveTargets pass runs here; the controller's StartCharging receives the targets as
        // resolved above.
        BattleController.Instance.StartCharging(caster.Source, instance);
    }

    public BattleUnitLua GetRandomPlayer()
    {
        // Draws uniformly from GetLivingBattlePlayers, so untargetable and removed players are
        // never chosen.
        List<BattleUnitLua> players = GetLivingBattlePlayers();
        if (players.Count <= 0) return null;
        return players[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, players.Count)];
    }

    public BattleUnitLua GetLowestHPPlayer()
    {
        List<BattleUnitLua> lowestHpPlayers = GetLivingBattlePlayers();
        if (lowestHpPlayers.Count == 0) return null;
        // Compares HP as a fraction from getHPPercent, not raw HP. So a 50-HP unit at half health
        // loses to a 500-HP unit at a third.
        float lowestPercent = lowestHpPlayers[0].getHPPercent();
        List<BattleUnitLua> candidates = new List<BattleUnitLua> { lowestHpPlayers[0] };
        foreach (BattleUnitLua u in lowestHpPlayers.Skip(1))
        {
            float percent = u.getHPPercent();
            if (percent < lowestPercent)
            {
                lowestPercent = percent;
                candidates.Clear();
                candidates.Add(u);
            }
            else if (Math.Abs(percent - lowestPercent) < 0.001f)
            {
                candidates.Add(u);
            }
        }
        // The tie is broken with the Combat RNG stream.
        return candidates[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, candidates.Count)];
    }

    /// <summary>
    /// Enemy counterpart of GetLowestHPPlayer, with the same percent comparison and 0.001 tie
    /// margin.
    /// </summary>
    public BattleUnitLua GetLowestHPEnemy()
    {
        List<BattleUnitLua> enemies = GetLivingEnemies();
        if (enemies.Count == 0) return null;

        float lowestPercent = enemies[0].getHPPercent();
        List<BattleUnitLua> candidates = new List<BattleUnitLua> { enemies[0] };

        foreach (BattleUnitLua e in enemies.Skip(1))
        {
            float percent = e.getHPPercent();
            if (percent < lowestPercent)
            {
                lowestPercent = percent;
                candidates.Clear();
                candidates.Add(e);
            }
            else if (Math.Abs(percent - lowestPercent) < 0.001f)
            {
                candidates.Add(e);
            }
        }

        return candidates[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, candidates.Count)];
    }

    /// <summary>
    /// Compares raw HP truncated to an int, not percent, and ties need exact equality after
    /// truncation. Example: 40.7 and 40.2 both become 40 and tie, and a random pick decides.
    /// </summary>
    public BattleUnitLua GetHighestHPEnemy()
    {
        List<BattleUnitLua> enemies = GetLivingEnemies();
        if (enemies.Count == 0) return null;

        int highestHp = (int)enemies[0].getHP();
        List<BattleUnitLua> candidates = new List<BattleUnitLua> { enemies[0] };

        foreach (BattleUnitLua e in enemies.Skip(1))
        {
            int hp = (int)e.getHP();
            if (hp > highestHp)
            {
                highestHp = hp;
                candidates.Clear();
                candidates.Add(e);
            }
            else if (hp == highestHp)
            {
                candidates.Add(e);
            }
        }

        return candidates[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, candidates.Count)];
    }

    /// <summary>
    /// Player counterpart of GetHighestHPEnemy, with the same truncated raw-HP comparison.
    /// </summary>
    public BattleUnitLua GetHighestHPPlayer()
    {
        List<BattleUnitLua> players = GetLivingBattlePlayers();
        if (players.Count == 0) return null;

        int highestHp = (int)players[0].getHP();
        List<BattleUnitLua> candidates = new List<BattleUnitLua> { players[0] };

        foreach (BattleUnitLua p in players.Skip(1))
        {
            int hp = (int)p.getHP();
            if (hp > highestHp)
            {
                highestHp = hp;
                candidates.Clear();
                candidates.Add(p);
            }
            else if (hp == highestHp)
            {
                candidates.Add(p);
            }
        }

        return candidates[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, candidates.Count)];
    }

    public void StartCharging(BattleUnitLua unit, string actionId, List<BattleUnitLua> targetList)
    {
        // An unknown action ID is logged as an error and nothing is charged.
        ActionHeader action = GameDatabase.Instance.GetAction(actionId);
        if (action == null)
        {
            UnityEngine.Debug.LogError($"[Lua] Invalid action ID: {actionId}");
            return;
        }

        ActionInstance instance = ActionInstance.FromAbility(action, unit.Source);

        // With no target list, the instance keeps whatever targets FromAbility gave it. There is
        // no self default and no battle-variable override here, unlike StartChargingAction.
        if (targetList != null)
        {
            List<BattleUnit> resolvedTargets = targetList.Select(x => x.Source).ToList();
            instance.SetTargets(resolvedTargets);
        }

        BattleController.Instance.StartCharging(unit.Source, instance);
    }

    /// <summary>
    /// Builds the instance the same way StartCharging does, but only stores it as the unit's
    /// QueuedAction; no controller call is made.
    /// </summary>
    public void setQueuedAction(BattleUnitLua unit, string actionId, List<BattleUnitLua> targetList)
    {
        ActionHeader action = GameDatabase.Instance.GetAction(actionId);
        if (action == null)
        {
            UnityEngine.Debug.LogError($"[Lua] Invalid action ID: {actionId}");
            return;
        }

        ActionInstance instance = ActionInstance.FromAbility(action, unit.Source);

        if (targetList != null)
        {
            List<BattleUnit> resolvedTargets = targetList.Select(x => x.Source).ToList();
            instance.SetTargets(resolvedTargets);
        }

        unit.Source.QueuedAction = instance;
    }

    public DynValue interrupt(BattleUnitLua caster, List<BattleUnitLua> targets, List<string> validTypes)
    {
        if (validTypes == null || validTypes.Count == 0)
        {
            // A missing or empty type filter becomes {"all"}, so any charge type can be
            // interrupted.
            validTypes = new List<string> { "all" };
        }

        if (caster == null || targets == null)
        {
            // Without a caster or a target list, Lua gets false at once and no coroutine runs.
            return DynValue.False;
        }

        // BlockBool runs InterruptCoroutine with a finish callback. The value passed to finish
        // tells whether at least one target was interrupted.
        return BlockBool(finish => InterruptCoroutine(caster, targets, validTypes, finish), true);
    }

    private IEnumerator InterruptCoroutine(BattleUnitLua caster, List<BattleUnitLua> targets, List<string> types, Action<bool> finishCallback)
    {
        bool anySuccess = false;
        foreach (BattleUnitLua target in targets)
        {
            // Opponents out of targeting reach cannot be interrupted; allies always can.
            if (caster?.Source != null && target.Source.IsEnemy != caster.Source.IsEnemy && !IsTargetable(target.Source)) continue;

            // Targets that are not charging anything are skipped.
            ActionInstance targetCharge = target.Source.PendingCharge;
            if (targetCharge == null) continue;

            // The charge's Type enum name is lowercased before the match, so the filter entries
            // must be lowercase; a charge whose Type prints as Foo matches "foo".
            string currentType = targetCharge.Type.ToString().ToLowerInvariant();
            if (!types.Contains(currentType) && !types.Contains("all")) continue;

            if (BattleLog.Records(target.Source))
                BattleLog.Add(BattleLog.Kind.Interrupt, $"{BattleLog.Name(caster.Source)} interrupts {BattleLog.Name(target.Source)}'s {BattleLog.Action(targetCharge.GetDisplayName())}{LogTail}");

            // Clearing the charge and zeroing Cp and Rp must happen before the trackers and hooks
            // below run, so they see the target already cancelled.
            target.Source.PendingCharge = null;
            target.Source.Cp = 0;
            target.Source.Rp = 0;
            anySuccess = true;

            // Record before the hooks, which may spawn replacement charges the record
            // must not contradict.
            MetaProgression.OnInterrupted(caster.Source, target.Source);
            EpithetTracker.OnInterrupted(caster.Source, target.Source);
            InterruptLesson.OnCancelled(caster.Source, target.Source, targetCharge);
            // Takes the target out of the controller's charge queue after the trackers have
            // recorded the cancel and before the Lua hooks run.
            BattleController.Instance.RemoveFromChargeQueue(target.Source);
            // onInterrupt fires with the caster first; onInterrupted then fires from the target's
            // side, with the two units swapped.
            yield return LuaHookDispatcher.Run("onInterrupt", caster.Source, target.Source, targetCharge);
            yield return LuaHookDispatcher.Run("onInterrupted", target.Source, caster.Source, targetCharge);
            // Plays the target's ready animation once its charge has been removed.
            BattleController.Instance.Presenter.PlayReadyAnimation(target.Source);
        }
        // Give the cancel cascade a frame to settle before reporting the result.
        yield return null;
        // InterruptLesson is told the outcome even when no target was interrupted.
        InterruptLesson.OnInterruptResolved(caster.Source, anySuccess);
        finishCallback(anySuccess);
    }

    /// <summary>
    /// Returns a ResumeToken that Lua waits on. The token resumes with a list of tables holding
    /// target, hit, crit and damage, one per processed target, in target order.
    /// </summary>
    public DynValue hitAttempt(float power, Table flags, BattleUnitLua caster, List<BattleUnitLua> targets, bool isProc = false)
    {
        Script scriptToUse = script ?? LuaEnvironment.Instance.CoreScript;

        // A hit started while an infusion proc is running counts as a proc itself.
        if (caster != null && caster.Source.InfusionProcActive) isProc = true;

        // The token exists before the coroutine starts, so the finish callback can resume it no
        // matter when the coroutine ends.
        ResumeToken token = new ResumeToken(null);

        IEnumerator corout = HitAttemptCoroutine(power, flags, caster, targets, (results) =>
        {
            Table resultsTable = new Table(scriptToUse);
            foreach (var r in results)
            {
                Table resultTable = new Table(scriptToUse);
                resultTable.Set("target", DynValue.FromObject(scriptToUse, r.target));
                resultTable.Set("hit", DynValue.NewBoolean(r.hit));
                resultTable.Set("crit", DynValue.NewBoolean(r.crit));
                resultTable.Set("damage", DynValue.NewNumber(r.damage));
                resultsTable.Append(DynValue.NewTable(resultTable));
            }
            token.TryResume(DynValue.NewTable(resultsTable));
        }, isProc);

        // The coroutine is handed to LuaExecutor.RunAwaited; the method itself returns the token
        // without waiting.
        LuaExecutor.Instance.RunAwaited(corout);

        return DynValue.FromObject(scriptToUse, token);
    }

    // power_scale: the calling action's per-row multiplier, read live
    // (1.0 for every other host).
    private float ActionPowerScale()
        => this is ActionLua actionLua && actionLua.instance != null && actionLua.instance.battleVariables.TryGetValue("power_scale", out DynValue ps) && ps.Type == DataType.Number ? (float)ps.Number : 1f;

    private IEnumerator HitAttemptCoroutine(float power, Table flags, BattleUnitLua caster, List<BattleUnitLua> targets, Action<List<HitResult>> finishCallback, bool isProc = false)
    {
        // Flags read from a Lua table arrive as CLR objects, with numbers as double. A flag of the
        // wrong type, or an absent one, falls back to false or 0.
        bool ignoreDefense = flags["ignoredefense"] is bool igDef ? igDef : false;
        float critBonus = flags["critbonus"] is double cb ? (float)cb : 0.0f;
        bool undodgeable = flags["undodgeable"] is bool undod ? undod : false;
        bool physical = flags["physical"] is bool ph ? ph : false;
        bool killLast = flags["kill_last"] is bool kl ? kl : false;

        BattleUnit casterUnit = caster?.Source;
        // A nil caster is thrown as an error rather than treated as a miss.
        if (casterUnit == null) throw new NullReferenceException("Null caster passed to hitAttempt");

        // Only run BeforeHit hooks once per hitAttempt, not per target.
        LuaStatusHooks.BeforeHitModifiers preHit = default(LuaStatusHooks.BeforeHitModifiers);
        bool bhDone = false;
        float finalPower = power;
        // Procs skip the BeforeHit status hooks and the pre-hit multiplier. Otherwise each hook
        // that returns a tuple of at least two values replaces ignoreDefense and critBonus in
        // turn. BeforeHitModifiers.From then gathers all the returns.
        if (!isProc)
        {
            RunOnHitStatus(casterUnit, "BeforeHit", null, (d, result) =>
            {
                if (result.Type == DataType.Tuple && result.Tuple.Length >= 2)
                {
                    ignoreDefense = result.Tuple[0].CastToBool();
                    critBonus = (float)result.Tuple[1].CastToNumber().Value;
                }
            }, results =>
            {
                preHit = LuaStatusHooks.BeforeHitModifiers.From(results, ignoreDefense, critBonus);
                bhDone = true;
            });
            while (!bhDone) yield return null;
            // Runs only after the polling loop above has seen bhDone, so the multiplier sees the
            // final BeforeHit modifiers.
            finalPower = LuaPassiveHooks.PreHitPowerMultiplier(casterUnit, finalPower, physical, isProc, this, preHit);
        }

        // Procs skip both the damageRandomFactor roll and ModifyPowerMultipliers. So a proc hit
        // keeps its given power, apart from power_scale later on.
        if (!isProc) finalPower *= LuaDice.RandomPower(casterUnit.GetFinalStat("damageRandomFactor"));
        if (!isProc) finalPower = LuaPassiveHooks.ModifyPowerMultipliers(casterUnit, finalPower, physical, null);

        List<HitResult> hitResultList = new List<HitResult>();

        foreach (BattleUnitLua requestedTarget in targets)
        {
            BattleUnitLua target = requestedTarget;
            // Resolve continuation flags up front so a yield/resume can't clobber them.
            bool targetable = IsTargetable(target.Source);
            // Aliveness and targetability are read before any yield, so the checks below use the
            // state the target had when the loop reached it.
            bool targetAlive = target.Source.IsAlive();
            // A hittype flag of "miss", in any case, forces a miss for every target even when the
            // attack itself connects.
            bool explicitMissHit = flags["hittype"] is string hitTypeName && string.Equals(hitTypeName, "miss", StringComparison.OrdinalIgnoreCase);
            bool explicitHitTypeFlag = flags["hittype"] is string;
            bool derivedMissHit = false;
            bool didHitCheck = false;
            bool isSweepTarget = false;
            // A target counts as a sweep target only when its side still has more than one living,
            // targetable unit at that moment.
            if (killLast && targetable && targetAlive)
            {
                List<BattleUnitLua> liveEnemies = target.Source.IsEnemy
                    ? BattleController.Instance.enemyUnits.Where(u => u.IsAlive() && IsTargetable(u)).Cast<BattleUnit>().Select(ToLua).ToList()
                    : BattleController.Instance.playerUnits.Where(u => u.IsAlive() && IsTargetable(u)).Cast<BattleUnit>().Select(ToLua).ToList();
                isSweepTarget = liveEnemies.Count > 1;
            }

            // Dead targets are never attacked. GetAttackTargetUnit may return a different unit,
            // and that unit replaces the target for the rest of this iteration.
            BattleUnit attackTargetResult = targetAlive ? casterUnit.GetAttackTargetUnit(target.Source) : null;
            if (attackTargetResult == null)
            {
                // An unresolved target gives a result with hit false and no damage. A targetable
                // one that is charging records itself in its own PendingAction's missedTargets.
                hitResultList.Add(new HitResult { target = target, hit = false });
                if (targetable && target.Source.PendingAction != null)
                {
                    target.Source.PendingAction.missedTargets.Add(target.Source);
                }
                continue;
            }
            target = ToLua(attackTargetResult);
            BattleController.HitType defaultType = casterUnit.GetAttackingHitType();
            // Undodgeable forces DEFAULT; an explicit hittype flag overrides both. Names are
            // upper-cased before parsing, so "magic" becomes MAGIC, and an unknown name falls back
            // to DEFAULT.
            BattleController.HitType hitType = undodgeable ? BattleController.HitType.DEFAULT : defaultType;
            if (flags["hittype"] is string hitTypeString)
            {
                string key = hitTypeString.ToUpperInvariant();
                if (!Enum.TryParse(key, out hitType))
                {
                    hitType = BattleController.HitType.DEFAULT;
                }
            }

            BattleAttackResult attackResultValue = new BattleAttackResult
            {
                Attacker = casterUnit,
                Defender = target.Source,
                IsUnique = undodgeable,
                IsPhysical = physical,
                IgnoreHitType = ignoreDefense,
                HitType = hitType
            };
            // Collects the non-nil return of each BeforeAttack hook, paired with the returning
            // member's unit. Each hook runs in its host's script, falling back to this host's
            // script and then the core script.
            IEnumerator callBeforeAttack = LuaHookDispatcher.RunCollect<DynValue, DynValue>(
                "BeforeAttack",
                casterUnit,
                target.Source,
                null,
                v => v.IsNotNil().Select(result => new Tuple<BattleUnit, DynValue>(v.Member, result)),
                s => LuaUnitHost.ForMember(s)?.Script ?? script ?? LuaEnvironment.Instance.CoreScript);

            IEnumerator corout = casterUnit.BattleAttack(target.Source, attackResultValue, callBeforeAttack, true);
            yield return corout;
            // The hit type is read back after BattleAttack, because the attack and its
            // BeforeAttack hooks can change it on the attack result.
            hitType = attackResultValue.HitType;

            // An explicit miss flag sets Result to the value the miss test below treats as a miss.
            if (explicitHitTypeFlag && explicitMissHit) attackResultValue.Result = 3;
            // Without a hittype flag, a Result still at 0 is settled here. A requested miss
            // misses; an undodgeable attack sets Result to 1 and skips the dodge; a miss table, or
            // an untouchable target that is not hit-remains, misses; anything else rolls the
            // target's dodge.
            if (!explicitHitTypeFlag && attackResultValue.Result == 0)
            {
                // BeforeAttack can request a guaranteed miss.
                if (attackResultValue.MissAttack) derivedMissHit = true;
                else if (attackResultValue.IsUnique) attackResultValue.Result = 1;
                else if (attackResultValue.isMissTable || (!target.Source.IsHitRemains && !target.Source.IsUnitTouchable))
                {
                    derivedMissHit = true;
                }
                else
                {
                    attackResultValue.isDodgeAttempted = true;
                    // TRUE hits pass the attack result into the dodge roll; other hit types roll
                    // with the caster alone.
                    corout = attackResultValue.HitType == BattleController.HitType.TRUE
                        ? target.Source.RollDodge(casterUnit, attackResultValue)
                        : target.Source.RollDodge(casterUnit);
                    yield return corout;
                }
            }

            // A block turns the hit into a true hit.
            if (target.Source.unitTurn >= 0.5f) hitType = BattleController.HitType.TRUE;

            // Marks that the attack was resolved, so the crit check below receives the attack
            // result.
            didHitCheck = true;
            Debug.Log($"[Lua] hitAttempt target={target.Source.BattleUnitId} hitType={hitType} result={attackResultValue.Result} ignoreDefense={ignoreDefense} undodgeable={undodgeable} isMissTable={attackResultValue.isMissTable}");

            // A requested miss always misses. Without a hittype flag, a MISS hit type misses, and
            // so does Result 3 on any hit type other than TRUE. So a TRUE hit with Result 3 still
            // lands.
            if (attackResultValue.MissAttack || (!explicitHitTypeFlag && (hitType == BattleController.HitType.MISS || (hitType != BattleController.HitType.TRUE && attackResultValue.Result == 3)))) derivedMissHit = true;

            bool actualMiss = explicitMissHit || derivedMissHit;

            // Missed targets still log via missedTargets.
            bool empowerMissStops = isSweepTarget && attackResultValue.MissAttack;
            // A sweep target whose attack asked for a miss also takes the miss path.
            if (actualMiss || empowerMissStops)
            {
                int missDamage = 0;
                hitResultList.Add(new HitResult
                {
                    target = target,
                    hit = false,
                    crit = false,
                    damage = missDamage,
                    kill = false
                });
                LogMiss(caster, target);
                EpithetTracker.OnMiss(casterUnit, target.Source);
                // onMiss runs, and missedTargets is updated, only for targets that were targetable
                // when the loop reached them. The hook gets this host as an ActionLua, or nil for
                // other hosts.
                if (targetable)
                {
                    if (target.Source.PendingAction != null)
                    {
                        target.Source.PendingAction.missedTargets.Add(target.Source);
                    }
                    yield return LuaHookDispatcher.Run("onMiss", casterUnit, target.Source, this as ActionLua);
                }
                continue;
            }

            if (killLast && !targetAlive && targetable && isSweepTarget)
            {
                hitResultList.Add(new HitResult
                {
                    target = target,
                    hit = false,
                    crit = false,
                    damage = 0,
                    kill = false,
                    hitType = hitType
                });
                continue;
            }

            float damagePower = finalPower;
            ActionLua ownerAction = this as ActionLua;
            bool critPower = false;
            // TrueStrike rules out a crit before any roll. CheckCrit receives the attack result
            // only when an attack check ran, plus the BeforeHit crit bonus.
            if (!LuaCombatRules.TrueStrike(casterUnit, target.Source) && LuaCombatRules.CheckCrit(casterUnit, target, didHitCheck ? attackResultValue : null, critBonus))
            {
                critPower = true;
            }
            // power_scale multiplies last, after the crit check.
            damagePower *= ActionPowerScale();

            // BattleDamage turns the scaled power into the damage figure; HitLanded applies it
            // later, after the damage hooks.
            int damage = target.Source.BattleDamage(damagePower, hitType, caster.Source, ownerAction, critPower);

            // The reported crit is the attack result's IsCrit flag. The kill value here is
            // provisional: HitLanded works out the real kill from HP before and after.
            hitResultList.Add(new HitResult
            {
                target = target,
                hit = true,
                crit = attackResultValue.IsCrit,
                damage = damage,
                kill = damage >= target.Source.getHP() || killLast
            });
            // HitLanded takes the result just added and runs the rest of the strike before the
            // loop moves on, so multi-target hits resolve one target at a time.
            yield return HitLanded(caster, target, hitResultList[hitResultList.Count - 1], hitType, ownerAction, physical, isProc);
        }
        // Runs once after every target, with results in target order; this is what resumes the Lua
        // token.
        finishCallback(hitResultList);
    }

    // Runs the named hook of the unit's own statuses in the background, with (unit, other,
    // status): each status's return goes to onEach as it comes, and onDone gets them all. The
    // striker's BeforeHit (once per hitAttempt) is such a hook; its returns are
    // (ignoreDefense, critBonus) or a table of the two.
    private static void RunOnHitStatus(BattleUnit unit, string hookName, BattleUnit other,
        Action<StatusInstance, DynValue> onEach, Action<List<DynValue>> onDone)
    {
        LuaExecutor.Instance.Run(RunOnHitStatusSteps(unit, hookName, other, onEach, onDone));
    }

    private static IEnumerator RunOnHitStatusSteps(BattleUnit unit, string hook, BattleUnit other,
        Action<StatusInstance, DynValue> onEach, Action<List<DynValue>> onDone)
    {
        List<DynValue> results = new List<DynValue>();
        // The status list is copied first, so statuses a hook adds or removes do not change the
        // sequence being walked.
        foreach (StatusInstance inst in unit.member.GetAllActiveStatuses().ToList())
        {
            // Statuses without this hook registered, or whose hook is not a function, are skipped
            // and add nothing to the results.
            if (!inst.IsHookRegistered(hook)) continue;
            DynValue fn = inst.GetHookFunction(hook);
            if (fn.Type != DataType.Function) continue;
            Script owner = inst.Header.Script;
            DynValue result = DynValue.Nil;
            // Each hook runs in its status header's script with (unit, other, status). A nil
            // return is stored as Lua nil.
            yield return LuaExecutor.Instance.RunLua(fn, owner, r => result = r ?? DynValue.Nil, null,
                DynValue.FromObject(owner, ToLua(unit)), DynValue.FromObject(owner, ToLua(other)),
                DynValue.FromObject(owner, new StatusLua(inst)));
            // onEach sees each result as soon as its hook finishes; onDone gets them all
            // afterwards, in status order.
            onEach(inst, result);
            results.Add(result);
        }
        onDone(results);
    }

    // The rest of a landed strike: the damage hooks settle its damage, the target takes it, and
    // the log, the hit animation, the hit hooks, the caster's on-hit procs and a fall follow.
    private IEnumerator HitLanded(BattleUnitLua caster, BattleUnitLua target, HitResult hit,
        BattleController.HitType hitType, ActionLua ownerAction, bool physical, bool isProc)
    {
        BattleUnit attacker = caster.Source;
        BattleUnit victim = target.Source;
        ActionInstance action = ownerAction?.instance;
        // A DEFAULT hit type is replaced by the attacker's attacking hit type, and that type is
        // stored on the hit.
        if (hitType == BattleController.HitType.DEFAULT) hitType = attacker.GetAttackingHitType();
        hit.hitType = hitType;

        int damage = hit.damage;
        // While the victim has an active status with nullify_damage set, damage is zeroed and the
        // damage hooks do not run.
        if (NullifiesDamage(victim))
        {
            damage = 0;
        }
        else
        {
            // BattleLog.Resolving is raised only while the damage hooks run, and must drop back
            // afterwards to stay balanced.
            BattleLog.Resolving++;
            // Every hit type except MAGIC is passed as physical, so TRUE hits go through the
            // physical damage hooks.
            yield return LuaHookDispatcher.CalculateDamage(caster, target, damage, hitType != BattleController.HitType.MAGIC, d => damage = d);
            BattleLog.Resolving--;
        }

        // HP and barrier are read before TakeDamage, so the kill test, the absorbed amount and the
        // overflow all compare against the state before the hit.
        float hpBefore = victim.CurrHP;
        float barrierBefore = victim.barrier;
        victim.HPBeforeLastHit = hpBefore;
        victim.TakeDamage(damage);
        hit.damage = damage;
        // A kill needs at least 1 HP before the hit and a dead victim after. Hitting a unit
        // already below 1 HP never counts as a kill.
        hit.kill = hpBefore >= 1f && !victim.IsAlive();
        // The absorbed amount is the barrier drop, clamped at zero.
        LogHit(caster, target, damage, hitType, hit.crit, Mathf.Max(0f, barrierBefore - victim.barrier));
        EpithetTracker.OnHit(attacker, victim, damage, hpBefore, this is StatusLua, action);
        MetaProgression.OnHitLanded(attacker, victim, hit.crit);

        BattleController battle = BattleController.Instance;
        BattleSounds.PlayHit(action);
        // The hit animation plays only while a battle is running; the sound plays either way.
        if (battle != null) yield return battle.Presenter.PlayHitAnimation(victim, 0.5f, damage, hitType, hit.crit);

        string type = hitType.ToString().ToLowerInvariant();
        // onHit runs twice: once with the short argument list and once with the action and the
        // lowercased hit type added.
        yield return LuaHookDispatcher.Run("onHit", attacker, victim, damage, hit.crit);
        yield return LuaHookDispatcher.Run("onHit", attacker, victim, damage, hit.crit, action, type);
        yield return LuaHookDispatcher.Run("onHitTaken", attacker, victim, damage, hit.crit, action, type);
        if (battle != null)
        {
            // onAllyHitTaken goes to the victim's living, in-battle teammates, excluding the
            // victim. The list is copied first so hooks cannot change it mid-loop.
            IEnumerable<BattleUnit> side = victim.IsEnemy ? battle.enemyUnits.Cast<BattleUnit>() : battle.playerUnits.Cast<BattleUnit>();
            foreach (BattleUnit ally in side.Where(u => u != victim && u.IsAlive() && !u.IsRemovedFromBattle).ToList())
                yield return LuaHookDispatcher.Run("onAllyHitTaken", ally, victim, damage, hit.crit, action, type);
        }
        if (hit.crit) yield return LuaHookDispatcher.Run("onCrit", attacker, victim, damage);

        // Infusion procs run after all the hit hooks. The strike passes runEffects true and
        // procChanceOnHit false, so only basic attacks or physical hits can trigger them.
        foreach (IEnumerator proc in ApplyOnHitEffects(caster, target, true, isProc, false, physical, hit.crit))
            yield return proc;

        // Overflow is damage beyond the HP the victim had, with that HP rounded up. Example: 30
        // damage against 12.4 HP gives 30 - 13 = 17.
        if (hit.kill) yield return Fell(attacker, victim, damage - Mathf.CeilToInt(hpBefore));
    }

    // A unit struck down: its death, allies' and foes' hooks and the killer's, then the battle
    // takes it out, unless a hook brought it back.
    private static IEnumerator Fell(BattleUnit killer, BattleUnit victim, int overflow)
    {
        BattleController battle = BattleController.Instance;
        // Nothing happens without a running battle, or when the victim is already marked HasDied,
        // so a unit is not felled twice.
        if (battle == null || victim.HasDied) yield break;

        // Order: the victim's onDeath, then its living allies' onAllyDeath, then living foes'
        // onEnemyDeath, then the killer's fatal and kill handlers. Each step runs the C# core hook
        // first, then the Lua hook.
        yield return LuaHookDispatcher.Run("onDeath", victim);
        IEnumerable<BattleUnit> allies = victim.IsEnemy ? battle.enemyUnits.Cast<BattleUnit>() : battle.playerUnits.Cast<BattleUnit>();
        IEnumerable<BattleUnit> foes = victim.IsEnemy ? battle.playerUnits.Cast<BattleUnit>() : battle.enemyUnits.Cast<BattleUnit>();
        foreach (BattleUnit ally in allies.Where(u => u != victim && u.IsAlive() && !u.IsRemovedFromBattle).ToList())
            yield return LuaHookDispatcher.Run("onAllyDeath", ally, victim, killer);
        foreach (BattleUnit foe in foes.Where(u => u.IsAlive() && !u.IsRemovedFromBattle).ToList())
            yield return LuaHookDispatcher.Run("onEnemyDeath", foe, victim, killer);
        if (killer != null)
        {
            yield return LuaCoreHooks.OnFatal(new BattleUnitLua(killer), new BattleUnitLua(victim), overflow);
            // The Lua onFatal and onKill hooks receive the overflow as a float, while the core
            // hooks take it as an int.
            yield return LuaHookDispatcher.Run("onFatal", killer, victim, (float)overflow);
            yield return LuaCoreHooks.OnKill(new BattleUnitLua(killer), new BattleUnitLua(victim), overflow);
            yield return LuaHookDispatcher.Run("onKill", killer, victim, (float)overflow);
        }

        // A hook that brought the victim back alive stops the removal, so the unit stays in
        // battle.
        if (victim.IsAlive()) yield break;
        battle.KillUnit(victim);
        yield return battle.HandleDeathAndContinue(victim);
    }

    /// <summary>
    /// Returns a yield request wrapping HealCoroutine, so Lua waits for the heals. The same value
    /// is also stored in the script's __yield global.
    /// </summary>
    public DynValue heal(float amount, BattleUnitLua caster, List<BattleUnitLua> targets, bool skipDead = true, bool isProc = false, bool allowCrit = false)
    {
        Script scriptToUse = script ?? LuaEnvironment.Instance.CoreScript;
        IEnumerator corout = HealCoroutine(amount, caster, targets, skipDead, isProc, allowCrit, false);
        DynValue result = DynValue.NewYieldReq(new DynValue[] { DynValue.FromObject(scriptToUse, corout) });
        scriptToUse.Globals["__yield"] = result;
        return result;
    }

    // healItem: item-sourced healing; item power modifiers apply before the
    // usual power chain.
    public DynValue healItem(float amount, BattleUnitLua caster, List<BattleUnitLua> targets, bool skipDead = true, bool allowCrit = false)
    {
        Script scriptToUse = script ?? LuaEnvironment.Instance.CoreScript;
        IEnumerator corout = HealCoroutine(amount, caster, targets, skipDead, false, allowCrit, true);
        DynValue result = DynValue.NewYieldReq(new DynValue[] { DynValue.FromObject(scriptToUse, corout) });
        scriptToUse.Globals["__yield"] = result;
        return result;
    }

    // getItemPower: what an item's power scales to for caster, following the chain
    // itemPower -> power -> instantPower/chargedPower. Procs and a missing caster
    // return the amount unscaled.
    public float getItemPower(float amount, BattleUnitLua caster, bool isProc = false)
    {
        // Procs and a nil caster return the amount unchanged.
        if (isProc || caster == null) return amount;
        float power = LuaPassiveHooks.ModifyItemPower(caster.Source, amount);
        power = LuaPassiveHooks.ModifyPower(caster.Source, power, null);
        if (this is ActionLua actionLua)
            power = actionLua.getChargeTime() > 0f ? LuaPassiveHooks.ModifyChargedPower(caster.Source, power) : LuaPassiveHooks.ModifyInstantPower(caster.Source, power);
        return power;
    }

    // ─── Preview chain (action tooltips) ───────────────────────────────────────
    // The battle unit behind a preview caster; with no caster, the action's own caster.
    private BattleUnit PreviewUnit(ExpeditionLua who)
    {
        BattleUnit unit = (who as BattleUnitLua)?.Source;
        if (unit == null)
        {
            // A caster that is not a battle wrapper gives no unit. A null caster falls back to the
            // running action's caster.
            if (who != null) return null;       // a party wrapper has no battle chain
            unit = (this as ActionLua)?.instance?.caster; // self stands in for missing args
        }
        return unit;
    }

    // The non-battle twin of PreviewUnit: the member behind the wrapper,
    // or the action's owner.
    private BaseMember PreviewMember(ExpeditionLua who)
    {
        BaseMember member = (who as UnitMemberLua)?.Member;
        // A wrapper without a member also falls back to the action's owner.
        if (member == null) member = (this as ActionLua)?.instance?.Owner;
        return member;
    }

    // True when the previewed action comes from a consumable.
    private bool PreviewIsConsumable => this is ActionLua actionLua && actionLua.instance?.Source is ConsumableHeader;

    // Charge time in play: nil when the action source cannot tell, true when
    // charging, false when instant.
    private bool? PreviewIsCharged => this is ActionLua actionLua && actionLua.instance != null ? (bool?)(LuaCombatRules.GetChargeTime(actionLua.instance) > 0f) : null;

    // action:preview_power(caster, base_power, hit_type?, is_proc?) -> the caster's
    // power after its power chain and hit-power modifiers, scaled by power_scale.
    // A non-battle caster previews through its member's chain.
    // hit_type "true" returns the base unchanged.
    public float previewPower(ExpeditionLua caster, float basePower, string hitType = "physical", bool isProc = false)
    {
        // An empty or null hit type counts as "physical". "true", in any case, skips every
        // modifier and power_scale.
        if ((string.IsNullOrEmpty(hitType) ? "physical" : hitType.ToLowerInvariant()) == "true") return basePower;
        float power = basePower;
        BattleUnit unit = PreviewUnit(caster);
        // With no battle unit, the member preview chain is used. With no member either, the base
        // power comes back unchanged.
        if (unit == null)
        {
            BaseMember member = PreviewMember(caster);
            if (member == null) return basePower;
            return LuaPassiveHooks.PreviewMemberPower(member, power, PreviewIsConsumable, PreviewIsCharged, isProc, this);
        }
        // A proc preview skips item, power and charge modifiers, but hit power and power_scale
        // still apply, unlike hitAttempt, where procs skip their multipliers.
        if (!isProc)
        {
            if (PreviewIsConsumable) power = LuaPassiveHooks.ModifyItemPower(unit, power);
            power = LuaPassiveHooks.ModifyPower(unit, power, this);
            if (PreviewIsCharged is bool charged) power = charged ? LuaPassiveHooks.ModifyChargedPower(unit, power) : LuaPassiveHooks.ModifyInstantPower(unit, power);
        }
        return LuaPassiveHooks.ModifyHitPower(unit, power) * ActionPowerScale();
    }

    // action:preview_before_hit_for(caster, target, ignore_defense, crit_bonus) ->
    // (ignore_defense, crit_bonus) standing now against that target, for
    // target-dependent BeforeHit Lua hooks.
    public DynValue previewBeforeHitFor(ExpeditionLua caster, BattleUnitLua target, bool ignoreDefense, float critBonus)
    {
        BattleUnit unit = PreviewUnit(caster);
        // Without a unit or a target the given values come back unchanged, as a tuple.
        if (unit == null || target == null) return DynValue.NewTuple(DynValue.NewBoolean(ignoreDefense), DynValue.NewNumber(critBonus));
        LuaStatusHooks.BeforeHitModifiers mods = LuaStatusHooks.PreviewBeforeHit(unit, target.Source, ignoreDefense, critBonus);
        return DynValue.NewTuple(DynValue.NewBoolean(mods.IgnoreDefense), DynValue.NewNumber(mods.CritBonus));
    }

    // action:preview_damage_hooks_for(caster, target, damage, is_physical) ->
    // damage after the caster- and target-dependent passive and status damage
    // hooks.
    public int previewDamageHooksFor(ExpeditionLua caster, BattleUnitLua target, int damage, bool isPhysical)
    {
        BattleUnit unit = PreviewUnit(caster);
        if (unit == null || target == null) return damage;
        BattleUnit victim = target.Source;

        // Runs the passive pass with the flag set, both status passes, then the passive pass with
        // it cleared, so the status hooks sit between the two passive passes.
        damage = LuaPassiveHooks.PreviewDamage(unit, victim, damage, isPhysical, true, this);
        damage = LuaStatusHooks.PreviewDamage(unit, victim, damage, isPhysical, true, this);
        damage = LuaStatusHooks.PreviewDamage(unit, victim, damage, isPhysical, false, this);
        return LuaPassiveHooks.PreviewDamage(unit, victim, damage, isPhysical, false, this);
    }

    /// <summary>
    /// Healing counterpart to previewPower: the caster's power chain and healing
    /// modifiers, power_scale, a guaranteed crit when crit chance reaches 100, then
    /// the target's received-healing modifiers. Feeds action tooltips.
    /// </summary>
    public float previewHealing(ExpeditionLua caster, BattleUnitLua target, float amount, bool isItem = false, bool isProc = false, bool allowCrit = false)
    {
        float power = amount;
        BattleUnit unit = PreviewUnit(caster);
        if (unit == null)
        {
            BaseMember member = PreviewMember(caster);
            // Outside battle, an item preview is counted either when isItem is passed or when the
            // action comes from a consumable.
            if (member != null) return LuaPassiveHooks.PreviewMemberHealing(member, power, isItem || PreviewIsConsumable, PreviewIsCharged, isProc, this);
            // With no caster member, only the target's received-healing modifiers apply, with no
            // caster passed.
            if (target?.Source != null) return LuaPassiveHooks.ModifyHealReceived(target.Source, null, power, true);
            return power;
        }
        if (!isProc)
        {
            // Unlike previewPower, item power here follows the isItem argument only, not whether
            // the action is a consumable.
            if (isItem) power = LuaPassiveHooks.ModifyItemPower(unit, power);
            power = LuaPassiveHooks.ModifyPower(unit, power, this);
            if (PreviewIsCharged is bool charged) power = charged ? LuaPassiveHooks.ModifyChargedPower(unit, power) : LuaPassiveHooks.ModifyInstantPower(unit, power);
        }
        power = LuaPassiveHooks.ModifyHealing(unit, power);
        power *= ActionPowerScale();
        // The crit is only shown when it is certain: critchance of at least 100, with crits
        // allowed or the spell_crit passive. Example: 20 power with critstrength 1.5 previews as
        // 30.
        if (!isProc && (allowCrit || ToLua(unit).hasPassive("spell_crit")) && unit.GetFinalStat("critchance") >= 100f) power = Mathf.FloorToInt(power * unit.GetFinalStat("critstrength"));
        if (target?.Source == null) return power;
        return LuaPassiveHooks.ModifyHealReceived(target.Source, unit, power, true);
    }

    private IEnumerator HealCoroutine(float amount, BattleUnitLua caster, List<BattleUnitLua> targets, bool skipDead, bool isProc, bool allowCrit, bool isItem)
    {
        BattleUnit casterUnit = null;
        if (caster != null) casterUnit = caster.Source;

        float finalAmount = amount;
        // Resolving stays raised across the caster-side power chain and drops again before targets
        // are handled.
        BattleLog.Resolving++;

        // Caster-side power chain first, then the per-target heal_received hooks.
        if (!isProc && casterUnit != null)
        {
            if (isItem) finalAmount = LuaPassiveHooks.ModifyItemPower(casterUnit, finalAmount);
            finalAmount = LuaPassiveHooks.ModifyPower(casterUnit, finalAmount, null);
            if (this is ActionLua actionLua) finalAmount = actionLua.getChargeTime() > 0f ? LuaPassiveHooks.ModifyChargedPower(casterUnit, finalAmount) : LuaPassiveHooks.ModifyInstantPower(casterUnit, finalAmount);
        }
        if (casterUnit != null)
        {
            finalAmount = LuaPassiveHooks.ModifyHealing(casterUnit, finalAmount);
        }

        BattleLog.Resolving--;

        // power_scale multiplies last, after all caster-side healing modifiers.
        finalAmount *= ActionPowerScale();

        // Only single-target heals retarget. A dead target is swapped for a random living,
        // targetable unit of its side. With none, or with a living untargetable target, the heal
        // ends without healing anyone.
        if (skipDead && targets.Count == 1)
        {
            BattleUnitLua t = targets[0];
            if (!t.Source.IsAlive())
            {
                List<BattleUnitLua> alive = (t.Source.IsEnemy ? BattleController.Instance.enemyUnits.Cast<BattleUnit>() : BattleController.Instance.playerUnits.Cast<BattleUnit>()).Where(u => u.IsAlive() && IsTargetable(u)).Select(ToLua).ToList();
                if (alive.Count <= 0) yield break;
                targets = new List<BattleUnitLua> { alive[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, alive.Count)] };
            }
            else if (!IsTargetable(t.Source))
            {
                yield break;
            }
        }

        // Crits are possible only for non-procs whose caster has spell_crit, or when crits are
        // allowed.
        bool allowCritNow = !isProc && ((caster != null && caster.hasPassive("spell_crit")) || allowCrit);

        foreach (BattleUnitLua target in targets)
        {
            // With skipDead false, a dead but targetable unit still receives the heal; that is how
            // revives happen.
            if (!IsTargetable(target.Source)) continue;   // Hidden from targeting -> no heal
            if (skipDead && !target.Source.IsAlive()) continue;

            float amountForTarget = finalAmount;
            // Heals crit only for spell_crit casters or when allowed, never as procs.
            bool isCrit = false;
            if (allowCritNow && caster != null)
            {
                isCrit = LuaCombatRules.CheckCrit(caster, target);
            }
            if (isCrit)
            {
                BattleController.Instance.Presenter.FlashScreen(MasterSettings.Instance.colorSettings.combatNumberHealColor);
                // A crit floors the scaled amount. Example: 25 with critstrength 1.5 becomes 37.
                if (caster != null) amountForTarget = Mathf.FloorToInt(amountForTarget * caster.getFinalStat("critstrength"));
            }

            BattleLog.Resolving++;
            // Received-healing modifiers run with their last argument false, where the preview
            // passes true.
            amountForTarget = LuaPassiveHooks.ModifyHealReceived(target.Source, casterUnit, amountForTarget, false);
            BattleLog.Resolving--;

            float preHP = target.getHP();
            // The amount is truncated to an int before healing, and healed is measured from the HP
            // change rather than from the request.
            target.heal((int)amountForTarget);
            // A revive means HP went from under 1 to at least 1. A revived enemy that is off stage
            // is returned to the stage.
            if (preHP < 1f && target.getHP() >= 1f && target.Source.IsOffStage && target.Source is BattleEnemy raised)
                BattleController.Instance.ReturnToStage(raised);
            float healed = target.getHP() - preHP;
            // Example: a 40 heal on a unit missing 25 HP gives healed 25 and overheal 15.
            float overheal = Mathf.Max(0f, amountForTarget - healed);
            LogHeal(casterUnit, target.Source, healed, overheal, isCrit, preHP < 1f && target.getHP() >= 1f);
            EpithetTracker.OnHealed(casterUnit, target.Source, healed, preHP < 1f && target.getHP() >= 1f);
            MetaProgression.OnHealed(casterUnit, target.Source, healed);
            BattleSounds.PlayHeal(this is ActionLua matactionlua ? matactionlua.instance : null);
            // The animation shows the requested amount after modifiers, not the amount actually
            // healed.
            yield return BattleController.Instance.Presenter.PlayHealAnimation(target.Source, 0.5f, (int)amountForTarget, isCrit);

            // Hook sees the actual amount healed (clamped at max HP), not the raw input.
            yield return LuaHookDispatcher.Run("onReceiveHeal", target.Source, casterUnit, healed);

            // Announce onGiveHeal so Lua passives can react on the caster's side.
            if (caster != null)
            {
                // onGiveHeal and the heal's onCrit fire only when a caster was given;
                // onReceiveHeal fires either way.
                yield return LuaHookDispatcher.Run("onGiveHeal", casterUnit, target.Source, healed, overheal);
                if (isCrit)
                    yield return LuaHookDispatcher.Run("onCrit", casterUnit, target.Source, (int)amountForTarget);
            }
        }
    }

    // Chance-on-hit (infusion) procs for a landed hit: each infusion action rolls
    // separately and runs as a proc against the target.
    private IEnumerable<IEnumerator> ApplyOnHitEffects(BattleUnitLua caster, BattleUnitLua target, bool runEffects, bool isProc, bool procChanceOnHit, bool physical, bool isCrit = false)
    {
        // Procs never chain: a proc hit, or a call with runEffects off, yields no further procs.
        if (!runEffects || isProc) yield break;
        if (caster == null) yield break;
        // Infusions fire on the basic weapon attacks, physical hits, or when the
        // caller asks for them explicitly.
        if (!(this is ActionLua actionLua && (string.Equals(actionLua.instance.Id, "attack", StringComparison.OrdinalIgnoreCase) || string.Equals(actionLua.instance.Id, "ohandattack", StringComparison.OrdinalIgnoreCase))) && !physical && !procChanceOnHit) yield break;
        List<string> actions = caster.Source.GetChanceOnHitActionIds();
        if (actions.Count == 0) yield break;
        // procsOnCrit turns each infusion on a crit into a guaranteed proc.
        bool forced = isCrit && LuaPassiveHooks.HasHook(caster.Source, "procsOnCrit");
        // The chanceonhit stat is a percent, divided by 100 into a probability for the roll; 25
        // becomes 0.25.
        float chance = caster.Source.GetFinalStat("chanceonhit");
        // Each infusion copy rolls under its own key.
        Dictionary<string, int> copies = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (string actionId in actions)
        {
            string procKey = OnHitCopyKey(copies, "proc_", actionId);
            // PseudoChance rolls under a key per infusion copy and per caster, so each copy keeps
            // its own roll history.
            if (!forced && !PseudoChance.Roll(ExpeditionRNG.RNGType.Combat, procKey, caster.Source, chance / 100f)) continue;
            ActionHeader header = GameDatabase.Instance.GetAction(actionId);
            // Infusion IDs missing from the database are skipped after passing the roll.
            if (header == null) continue;
            ActionInstance instance = ActionInstance.FromTemporaryAbility(header, caster.Source);
            instance.SetTargets(new List<BattleUnit> { target.Source });
            // Marked is_proc, so an immediate execution of this instance skips onPreExecute.
            instance.battleVariables["is_proc"] = DynValue.NewBoolean(true);
            bool previousProcState = caster.Source.InfusionProcActive;
            // While the proc runs, InfusionProcActive makes any hitAttempt inside it count as a
            // proc, which stops further infusions. The previous value is restored afterwards so
            // nested calls unwind correctly.
            caster.Source.InfusionProcActive = true;
            yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(instance, null);
            caster.Source.InfusionProcActive = previousProcState;
        }
    }

    private static string OnHitCopyKey(Dictionary<string, int> copies, string kind, string id)
    {
        // Counts repeated IDs, so duplicate infusions get distinct keys. Example: fire, fire, ice
        // gives proc_fire#1, proc_fire#2, proc_ice#1.
        copies[id] = copies.TryGetValue(id, out int seen) ? seen + 1 : 1;
        return kind + id + "#" + copies[id];
    }

    // Apply a status to a target.
    // statusId - ID of the status.
    // target - Lua BattleUnitLua wrapper for the unit receiving the status.
    // applier - Optional Lua BattleUnitLua wrapper for the unit applying it (defaults to target).
    // Returns a yield request for the apply, or nil on bad input (missing status, no target).
    public DynValue applyStatus(string statusId, BattleUnitLua target, BattleUnitLua applier = null, DynValue turnsDyn = null, bool silent = false, bool exact = false)
    {
        Script scriptToUse = script ?? LuaEnvironment.Instance.CoreScript;

        if (string.IsNullOrEmpty(statusId)) { Debug.LogError("[Lua.applyStatus] missing statusId"); return DynValue.Nil; }
        if (target == null) { Debug.LogError($"[Lua.applyStatus] target is null for status '{statusId}'"); return DynValue.Nil; }

        // The status is looked up in StatusDb directly; an unknown ID is logged and nil is
        // returned.
        StatusHeader status = GameDatabase.Instance.StatusDb.Get(statusId);
        if (status == null) { Debug.LogError($"[Lua.applyStatus] no such status '{statusId}' in StatusDb"); return DynValue.Nil; }

        // Build a temporary instance from the header, then override turns if requested
        StatusInstance instance = new StatusInstance(status) { ExactTurns = exact };
        // Turns are overridden only by a non-zero number, truncated toward zero (2.7 becomes 2).
        // Nil, 0 or a non-number keeps the header's turn count.
        if (turnsDyn != null && turnsDyn.Type == DataType.Number && (int)turnsDyn.Number != 0)
        {
            instance.RemainingTurns = (int)turnsDyn.Number;
        }

        BattleUnit targetUnit = target.Source;
        // With no applier, the target counts as applying the status to itself.
        BattleUnit applierUnit = applier?.Source ?? targetUnit;

        // The silent flag is passed inverted, as the last argument to BattleApplyStatus.
        IEnumerator corout = targetUnit.member.BattleApplyStatus(instance, targetUnit, applierUnit, !silent);
        // Wrap as a yield request so Lua awaits the coroutine and continues.
        DynValue result = DynValue.FromObject(scriptToUse, corout);
        return DynValue.NewYieldReq(new DynValue[] { result });
    }

    // Run the onImmunity hook. Called by Lua when the target ignores the status
    // being applied; the immunity rule itself lives in Lua.
    public DynValue triggerImmunity(BattleUnitLua target, BattleUnitLua applier = null)
    {
        Script scriptToUse = script ?? LuaEnvironment.Instance.CoreScript;
        // A nil target returns nil without logging or running the hook.
        if (target == null) return DynValue.Nil;

        BattleUnit targetUnit = target.Source;
        BattleUnit applierUnit = applier?.Source ?? targetUnit;

        // The immunity line is logged before the hook runs, and only for recorded units.
        if (BattleLog.Records(targetUnit))
            BattleLog.Add(BattleLog.Kind.Status, $"{BattleLog.Name(targetUnit)} is immune{LogTail}");

        IEnumerator corout = LuaHookDispatcher.Run("onImmunity", targetUnit, applierUnit, null);
        DynValue result = DynValue.FromObject(scriptToUse, corout);
        return DynValue.NewYieldReq(new DynValue[] { result });
    }

    // True when an active status on the unit sets nullify_damage.
    private static bool NullifiesDamage(BattleUnit unit)
        => unit?.member != null && unit.member.GetAllActiveStatuses().Any(s => s.battleVariables.TryGetValue("nullify_damage", out DynValue v) && v.CastToBool());

    // Execute an immediate (free, non-turn-consuming) action by ID from Lua.
    // battleVars are copied onto the action's battle variables.
    public DynValue executeImmediate(BattleUnitLua caster, string actionId, List<BattleUnitLua> targets, Table battleVars = null)
    {
        // BlockBool turns the coroutine's finish value into the result Lua gets back: false when
        // nothing ran, true once the action has fully executed.
        return BlockBool(done => ExecuteImmediateCoroutine(caster, actionId, targets, battleVars, done), true);
    }

    private IEnumerator ExecuteImmediateCoroutine(BattleUnitLua caster, string actionId, List<BattleUnitLua> targets, Table battleVars, Action<bool> onFinish)
    {
        // A nil caster or an unknown action reports false and ends the coroutine, so the caller is
        // not left waiting.
        if (caster == null) { onFinish(false); yield break; }

        ActionHeader actionHeader = GameDatabase.Instance.GetAction(actionId);
        if (actionHeader == null) { Debug.LogError($"[Lua] executeImmediate: unknown action '{actionId}'"); onFinish(false); yield break; }

        // Temporary instance for this one execution.
        ActionInstance instance = ActionInstance.FromTemporaryAbility(actionHeader, caster.Source);
        // Marks the temporary instance immediate, so it stays apart from the caster's own charge
        // or queued action.
        instance.IsImmediate = true;
        if (targets != null) instance.SetTargets(targets.Select(t => t.Source).ToList());

        // Row aiming runs after the targets are set and before the battle-variable overrides are
        // copied.
        BattleController.Instance.AimCopyAtRow(instance);

        if (battleVars != null)
        {
            foreach (TablePair overridePair in battleVars.Pairs)
            {
                string key = overridePair.Key.CastToString();
                DynValue flag = overridePair.Value;
                instance.battleVariables[key] = flag;
            }
        }

        if (instance.targets != null && instance.targets.Count > 0)
        {
            // Each target is wrapped by side, as an enemy or player wrapper, so modifyTargets
            // hooks get the specific wrapper type.
            List<BattleUnitLua> targetUnits = instance.targets.Select((Func<BattleUnit, BattleUnitLua>)(t => t.IsEnemy ? (BattleUnitLua)new BattleEnemyLua((BattleEnemy)t) : (BattleUnitLua)new BattlePlayerLua((BattlePlayer)t))).ToList();
            List<BattleUnitLua> modifiedTargets = new List<BattleUnitLua>();
            // Hooks fill modifiedTargets. An empty list keeps the current targets; a non-empty one
            // replaces them.
            yield return LuaHookDispatcher.Run("modifyTargets", caster.Source, targetUnits, instance, modifiedTargets);
            if (modifiedTargets.Count > 0)
            {
                instance.SetTargets(modifiedTargets.Select(x => x.Source).ToList());
            }
        }

        // A free (immediate) action must precharge itself so its rolls read this
        // action's values. Runs on the temporary instance, never the caster's queued action.
        yield return BattleController.Instance.PrechargeAction(instance);
        // onPreExecute is skipped when is_proc is truthy, whether the flag came from an infusion
        // or from battleVars.
        if (!(instance.battleVariables.TryGetValue("is_proc", out DynValue procFlag) && procFlag.CastToBool())) yield return LuaHookDispatcher.Run("onPreExecute", instance);
        yield return LuaActionExecutor.Instance.ExecuteActionCoroutine(instance, null);

        yield return LuaHookDispatcher.Run("onActionExecuted", instance);

        // Only player casters notify allies. Each other living player gets onAllyAction; enemy
        // casters notify only the enemy action observers below.
        if (!instance.caster.IsEnemy)
        {
            BattlePlayer bp = (BattlePlayer)instance.caster;
            foreach (BattlePlayer otherPlayer in BattleController.Instance.playerUnits)
            {
                if (otherPlayer != bp && otherPlayer.IsAlive())
                {
                    yield return LuaHookDispatcher.Run("onAllyAction", otherPlayer, bp, instance);
                }
            }
        }
        yield return BattleController.Instance.RunEnemyActionObservers(instance);
        // Pending revives are flushed before the action reports true, so Lua resumes with them
        // already resolved.
        yield return BattleController.Instance.FlushRevives();

        onFinish(true);
    }
}
