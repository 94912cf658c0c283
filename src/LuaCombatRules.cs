using MoonSharp.Interpreter;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Bridges C# battle code to the Lua "core" table and to per-action Lua hooks, turning missing
/// functions, wrong return types and script errors into fixed fallback values.
/// </summary>
public static class LuaCombatRules
{
    private const float CrowdControlSpeed = 5f;
    private static readonly Dictionary<string, string> lowerStatIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Calls the named core Lua damage function; when that function is missing, every hit deals 1.
    /// </summary>
    private static int CalculateDamageTaken(BattleLua context, float dmg, BattleUnitLua target, string funcName,
      bool ignoreDefense = false, bool ignoreRow = false)
    {
        LuaEnvironment L = LuaEnvironment.Instance;
        DynValue func = L.CoreScript.Globals.Get("core").Table.Get(funcName);

        if (func.Type != DataType.Function)
            return 1;

        DynValue result = L.CoreScript.Call(func, DynValue.FromObject(L.CoreScript, context), dmg, UserData.Create(target), ignoreDefense, ignoreRow);

        // The cast truncates toward zero and the floor of 1 means a landed hit never deals 0 or
        // negative damage, so 0.9 becomes 1.
        return Mathf.Max(1, (int)result.Number);
    }

    /// <summary>Lowercased Lua stat id, cached per input so repeated lookups don't allocate.</summary>
    public static string LowerStatId(string stat)
    {
        // A null stat skips the lookup and then fails inside ToLowerInvariant, because a
        // dictionary key cannot be null.
        if (stat == null || !lowerStatIds.TryGetValue(stat, out string lower))
            lowerStatIds[stat] = lower = stat.ToLowerInvariant();
        return lower;
    }

    /// <summary>
    /// Evaluates a final stat via Lua's evaluateStat() function.
    /// </summary>
    public static float EvaluateStat(BattleUnit unit, string stat)
    {
        Script script = LuaEnvironment.Instance.CoreScript;
        BattleUnitLua unitLua = unit.IsEnemy ? new BattleEnemyLua((BattleEnemy)unit) : new BattlePlayerLua((BattlePlayer)unit);

        DynValue evaluateFunc = script.Globals.Get("core").Table.Get("evaluateStat");
        if (evaluateFunc.Type != DataType.Function) return 0f;

        float value = (float)script.Call(evaluateFunc, unitLua, stat).Number;
        // Enemy multipliers are applied before clamping, so a scaled value can never exceed the
        // stat's defined max.
        if (unit.IsEnemy)
        {
            value = ApplyEnemyMultiplier(stat, value);
        }
        return ClampToStatRange(stat, value);
    }

    /// <summary>
    /// Stat ids here are matched in lowercase exactly, so a caller passing "MaxHP" gets no enemy
    /// scaling.
    /// </summary>
    private static float ApplyEnemyMultiplier(string stat, float value)
    {
        var multipliers = MasterSettings.Instance?.gameBalance?.EnemyMultipliers;
        switch (stat)
        {
            case "maxhp":
                // Balance and ascension factors multiply together; for example 100 base HP with an
                // hp multiplier of 1.5 and an ascension factor of 2 gives 300.
                return value * Positive(multipliers?.hp) * Ascension.EnemyHpMultiplier;
            case "outgoingphysicaldamagepercent":
                return value * Positive(multipliers?.physicalDamage) * Ascension.EnemyDamageMultiplier;
            case "outgoingmagicdamagepercent":
                return value * Positive(multipliers?.spellPower) * Ascension.EnemyDamageMultiplier;
            case "spellchargespeed":
            case "skillchargespeed":
                // Charge speed takes only the ascension factor here; the balance charge-speed
                // multiplier is applied separately in ChargeSpeedMultiplier.
                return value * Ascension.EnemyChargeSpeedMultiplier;
            default:
                return value;
        }
    }

    private static float Positive(float? multiplier)
    {
        // A null, zero or negative multiplier counts as 1, so bad balance data cannot zero out or
        // flip enemy stats.
        return multiplier is > 0f ? multiplier.Value : 1f;
    }

    /// <summary>
    /// Clamps stat values to the min/max of their core or derived stat definition for battle unit stat evaluation.
    /// Values falling outside respective min.max range are returned as the nearest min or max valid value.
    /// </summary>
    public static float ClampToStatRange(string stat, float value)
    {
        // Core stats are looked up before derived stats, so a core stat wins when both share an
        // id.
        StatJson statDef = (StatJson)GameDatabase.Instance?.GetCoreStat(stat) ?? GameDatabase.Instance?.GetDerivedStat(stat);
        if (statDef == null)
            return Mathf.Max(0f, value); // fallback safety
        return Mathf.Clamp(value, statDef.min, statDef.max);
    }

    public static float EvaluateStat(BaseMember member, string stat)
    {
        var script = LuaEnvironment.Instance.CoreScript;
        if (script == null)
        {
            Debug.LogWarning("[LuaCombatRules] EvaluateStat called with null script.");
            return 0f;
        }

        var evaluateFunc = script.Globals.Get("core").Table.Get("evaluateStat");
        if (evaluateFunc.Type != DataType.Function)
        {
            Debug.LogWarning("[LuaCombatRules] Missing evaluateStat function in Lua script.");
            return 0f;
        }

        UnitMemberLua processMember = null;
        if (member.IsEnemy())
        {
            processMember = new EnemyMemberLua(member);
        }
        else
        {
            processMember = new PartyMemberLua(member);

        }

        // The member is passed as a raw C# object, while the BattleUnit overload passes its Lua
        // wrapper the same way.
        var result = script.Call(
          evaluateFunc,
          processMember,
          stat
        );
        float value = (float)result.Number;
        if (member.IsEnemy())
        {
            value = ApplyEnemyMultiplier(stat, value);
        }

        return ClampToStatRange(stat, value);
    }

    public static int CalculatePhysicalDamageTaken(BattleLua context, float dmg, BattleUnitLua target, bool ignoreDefense = false, bool ignoreRow = false)
    {
        return CalculateDamageTaken(context, dmg, target, "calculatePhysicalDamageTaken", ignoreDefense, ignoreRow);
    }

    public static int CalculateMagicDamageTaken(BattleLua context, float dmg, BattleUnitLua target, bool ignoreDefense = false, bool ignoreRow = false)
    {
        return CalculateDamageTaken(context, dmg, target, "calculateMagicDamageTaken", ignoreDefense, ignoreRow);
    }

    public static float GetChargeSpeedForUnit(BattleUnit unit)
    {
        return GetChargeSpeedForUnit(unit, unit?.PendingCharge);
    }

    /// <summary>
    /// Charge-speed variant given the pending action explicitly — for callers that haven't
    /// assigned the action to pendingCharge yet at the time they need the speed.
    /// </summary>
    public static float GetChargeSpeedForUnit(BattleUnit unit, ActionInstance pendingAction)
    {
        // A unit with nothing pending has charge speed 0, which ChargeDisplay treats as "show the
        // raw charge".
        if (pendingAction == null) return 0f;
        float baseSpeed = unit.GetFinalStat(ChargeSpeedStat(pendingAction));
        return baseSpeed * ChargeSpeedMultiplier(unit.IsEnemy);
    }

    /// <summary>BaseMember variant — same math as the BattleUnit path, evaluated on a
    /// BaseMember. Enemy members take the enemy charge-speed multiplier.</summary>
    public static float GetChargeSpeedForMember(BaseMember member, ActionInstance action)
    {
        if (member == null || action == null) return 0f;
        float baseSpeed = member.GetFinalStat(ChargeSpeedStat(action));
        return baseSpeed * ChargeSpeedMultiplier(member.IsEnemy());
    }

    /// <summary>The stat a pending action's charge counts down at: spell charge speed for
    /// Spell, skill charge speed for Skill (and the fallback for any other action type).</summary>
    private static string ChargeSpeedStat(ActionInstance action)
    {
        // Every action type other than Spell, consumables included, charges at skill charge speed.
        return action.Source.Type == ActionType.Spell
          ? "spellchargespeed"
          : "skillchargespeed";
    }

    /// <summary>Player vs enemy charge-speed multiplier from game balance.</summary>
    private static float ChargeSpeedMultiplier(bool isEnemy)
    {
        // Unlike ApplyEnemyMultiplier, this reads balance settings without null checks, so
        // MasterSettings and gameBalance must be loaded before any charge-speed query.
        return isEnemy
          ? MasterSettings.Instance.gameBalance.EnemyMultipliers.chargeSpeed
          : MasterSettings.Instance.gameBalance.PlayerMultipliers.chargeSpeed;
    }

    public static int GetChargeDisplay(BattleUnit caster, ActionInstance action)
    {
        return ChargeDisplay(GetChargeTime(action), () => GetChargeSpeedForUnit(caster, action));
    }

    /// <summary>BaseMember variant: charge at the member's own charge speed.</summary>
    public static int GetChargeDisplay(BaseMember member, ActionInstance action)
    {
        return ChargeDisplay(GetChargeTime(action), () => GetChargeSpeedForMember(member, action));
    }

    /// <summary>
    /// A charge time as displayed: the raw time, or — with the "showTickValues" setting on (the
    /// default) — ceil(charge / chargeSpeed), the real gauge ticks it takes to fill. Charge speed is
    /// lazy so the unit paths skip the stat work entirely while tick values are off.
    /// </summary>
    private static int ChargeDisplay(float charge, System.Func<float> chargeSpeed)
    {
        // Zero and negative charge times both display as 0, so instant actions never show a tick
        // count.
        if (charge <= 0)
            return 0;
        // Only an explicit false turns tick values off; when the settings are missing, ticks are
        // shown.
        if (MasterSettings.Instance?.gameplayOptions?.showTickValues == false)
            return Mathf.RoundToInt(charge);
        float speed = chargeSpeed();
        // A non-positive speed falls back to the raw charge to avoid dividing by zero; for example
        // a charge of 100 at speed 30 displays 4 ticks.
        return Mathf.CeilToInt(speed > 0 ? charge / speed : charge);
    }

    public static float GetSpeedForUnit(BattleUnit unit)
    {
        // Speed multipliers are read before the null check on MasterSettings further down, so that
        // check never guards this read.
        float enemyMultiplier = unit.IsEnemy ? MasterSettings.Instance.gameBalance.EnemyMultipliers.speed : MasterSettings.Instance.gameBalance.PlayerMultipliers.speed;
        float baseSpeed = unit.GetFinalStat("speed") * enemyMultiplier;

        // With instant enemy turns, an enemy's gauge fills in a single tick because it returns its
        // full maxcharge as speed.
        if (MasterSettings.Instance != null && MasterSettings.Instance.gameplayOptions.instantEnemyTurns && unit.IsEnemy)
        {
            // crowd control skip turns should not super-charge
            if (unit.member.GetAllActiveStatuses().Any(s => s.Header?.Json?.isCrowdControl == true && s.IsHookRegistered("onShouldSkipInput")))
                return CrowdControlSpeed;

            // Enemies don't need to wait for tickToReady after ticking to 100.
            // Run them until they reach the end of PreTurn, then stop before taking an action.
            return unit.member.GetFinalStat("maxcharge");
        }

        return baseSpeed;
    }

    /// <summary>
    /// The charge time of an action from its Lua getChargeTime, with enemy, passive and
    /// status charge-time hooks applied.</summary>
    public static float GetChargeTime(ActionInstance action)
    {
        return GetChargeTime(action, applyStatusHooks: true);
    }

    /// <summary>
    /// Like <see cref="GetChargeTime(ActionInstance)"/> but WITHOUT the status onModifyChargeTime hooks.
    /// </summary>
    public static float GetBaseChargeTime(ActionInstance action)
    { 
        return GetChargeTime(action, applyStatusHooks: false);
    }

    private static float GetChargeTime(ActionInstance action, bool applyStatusHooks)
    {
        var result = action.GetChargeTime;
        if (result.Type != DataType.Function)
            return 0f;

        ActionLua actionLua = new ActionLua(action);
        try
        {
            var value = result.Function.Call(actionLua).Number;

            float flt = (float)value;
            // The order is enemy hooks, then passive hooks, then status hooks; each one receives
            // the previous result.
            flt = LuaEnemyHooks.ModifyChargeTime(action, actionLua, flt);
            flt = LuaPassiveHooks.ModifyChargeTime(action, actionLua, flt);
            return applyStatusHooks ? LuaStatusHooks.ModifyChargeTime(action, actionLua, flt) : flt;
        }
        catch (ScriptRuntimeException ex)
        {
            // Any script error yields charge 0, which IsActionInstant treats as instant.
            Debug.LogError($"[LuaCombatRules] Error executing getChargeTime for '{action.GetDisplayName()}': {ex.DecoratedMessage}");
            return 0f;
        }
    }

    public static float GetCost(ActionInstance action)
    {
       var result = action.Source.GetCost;
        if (result.Type != DataType.Function)
            return 0f;

        ActionLua actionLua = new ActionLua(action);
        try
        {
            var value = result.Function.Call(actionLua).Number;

            return (float)value;
        }
        catch (ScriptRuntimeException ex)
        {
            Debug.LogError($"[LuaCombatRules] Error executing getCost for '{action.GetDisplayName()}': {ex.DecoratedMessage}");
            return 0f;
        }
    }

    /// <summary>True for an action whose Lua header defines resolveAction — a "standing" action
    /// that resolves to another action for its user.</summary>
    public static bool IsStandingAction(ActionInstance action)
    {
        // Only ActionHeader sources can be standing actions; consumables never are.
        return action?.Source is ActionHeader ah && ah.ResolveAction is { Type: DataType.Function };
    }

    /// <summary>True for an action whose Lua header defines liveTargets — a predicate that
    /// returns the targets it can confirm are still live.</summary>
    public static bool HasLiveTargets(ActionInstance action)
    {
        return action?.Source is ActionHeader ah && ah.LiveTargets is { Type: DataType.Function };
    }

    /// <summary>Runs the liveTargets predicate and collects the matched units (deduplicated).
    /// Null when there is no predicate, it returns nil, or it errors.</summary>
    public static List<BattleUnit> GetLiveTargets(ActionInstance action)
    {
        if (!HasLiveTargets(action))
            return null;

        try
        {
            // liveTargets runs against a preview built from the action's current targets.
            var result = ((ActionHeader)action.Source).LiveTargets.Function.Call(ActionLua.ForPreview(action, action.targets));
            if (result.IsNil())
                return null;
            var matched = new List<BattleUnit>();
            // A non-table result gives an empty list instead of null; this is different from nil,
            // which gives null.
            if (result.Type == DataType.Table)
                foreach (var entry in result.Table.Values)
                    if (entry.Type == DataType.UserData && entry.UserData.Object is BattleUnitLua bu
                        && bu.Source != null && !matched.Contains(bu.Source))
                        matched.Add(bu.Source);
            return matched;
        }
        catch (ScriptRuntimeException ex)
        {
            Debug.LogError($"[LuaCombatRules] Error executing liveTargets for '{action.GetDisplayName()}': {ex.DecoratedMessage}");
            return null; // fail safe: refuse a combo whose predicate errors
        }
    }

    /// <summary>The row an action strikes from, as returned by its Lua strikesRow — null when
    /// the action has no position override.</summary>
    public static int? GetStrikesRow(ActionInstance action)
    {
        if (!(action?.Source is ActionHeader ah) ||
            ah.StrikesRow is not { Type: DataType.Function } fn)
            return null;
        try
        {
            var result = fn.Function.Call(ActionLua.ForPreview(action, action.targets));
            // Non-numeric returns mean no override, and fractional rows are truncated.
            return result.Type == DataType.Number ? (int)result.Number : null;
        }
        catch (ScriptRuntimeException ex)
        {
            Debug.LogError($"[LuaCombatRules] Error executing strikesRow for '{action.GetDisplayName()}': {ex.DecoratedMessage}");
            return null; // fail safe: no override rather than a wrong one
        }
    }

    /// <summary>The 0-based index a standing action resolves to, or -1 for a non-standing
    /// action or when resolveAction returns no index.</summary>
    public static int ResolveStandInIndex(ActionInstance action)
    {
        if (!IsStandingAction(action))
            return -1;
        try
        {
            var result = ((ActionHeader)action.Source).ResolveAction.Function.Call(new ActionLua(action));
            var idx = result.Type == DataType.Table ? result.Table.Get("index") : DynValue.Nil;
            // Lua index 1 maps to C# index 0; an index of 0 returned from Lua gives -1, the same
            // as no resolution.
            return idx.Type == DataType.Number ? (int)idx.Number - 1 : -1; // Lua index → C#
        }
        catch (ScriptRuntimeException ex)
        {
            Debug.LogError($"[LuaCombatRules] Error executing resolveAction for '{action.GetDisplayName()}': {ex.DecoratedMessage}");
            return -1;
        }
    }

    public static ResourceType GetCostType(ActionInstance action)
    {
        var result = action.Source is ActionHeader ah ? ah.GetCostType
          : action.Source is ConsumableHeader ch ? ch.GetCostType
          : DynValue.Nil;
        if (result.Type != DataType.Function)
            return ResourceType.MP;

        ActionLua actionLua = new ActionLua(action);
        try
        {
            var value = result.Function.Call(actionLua);

            return value.Type == DataType.String && Enum.TryParse<ResourceType>(value.String, true, out var parsed)
              ? parsed
              : ResourceType.MP;
        }
        catch (ScriptRuntimeException ex)
        {
            Debug.LogError($"[LuaCombatRules] Error executing getCostType for '{action.GetDisplayName()}': {ex.DecoratedMessage}");
            return ResourceType.MP;
        }
    }

    public static bool CheckPhysicalHit(BattleUnitLua attacker, BattleUnitLua target)
    {
        DynValue func = LuaEnvironment.Instance.CoreScript.Globals.Get("core").Table.Get("checkPhysicalHit");

        if (func.Type != DataType.Function)
        {
            Debug.LogWarning("[LuaCombatRules] checkPhysicalHit not defined in Lua. Defaulting to always hit.");
            return true;
        }

        DynValue result = LuaEnvironment.Instance.CoreScript.Call(func, attacker, target);
        // Any non-boolean return, nil included, counts as a miss, even though a missing function
        // counts as a hit.
        return result.Type == DataType.Boolean && result.Boolean;
    }

    public static bool CheckMagicHit(BattleUnitLua attacker, BattleUnitLua target)
    {
        DynValue func = LuaEnvironment.Instance.CoreScript.Globals.Get("core").Table.Get("checkMagicHit");

        if (func.Type != DataType.Function)
        {
            Debug.LogWarning("[LuaCombatRules] checkMagicHit not defined in Lua. Defaulting to always hit.");
            return true;
        }

        DynValue result = LuaEnvironment.Instance.CoreScript.Call(func, attacker, target);
        return result.Type == DataType.Boolean && result.Boolean;
    }

    public static bool CheckCrit(BattleUnitLua attacker, BattleUnitLua target)
    {
        DynValue func = LuaEnvironment.Instance.CoreScript.Globals.Get("core").Table.Get("checkCrit");

        if (func.Type != DataType.Function)
        {
            Debug.LogWarning("[LuaCombatRules] checkCrit not defined in Lua. Defaulting to never crit.");
            return false;
        }

        DynValue result = LuaEnvironment.Instance.CoreScript.Call(func, attacker, target);
        return result.Type == DataType.Boolean && result.Boolean;
    }

    private const string CritBonusSource = "critBonus";

    /// <summary>
    /// The crit roll of a landed strike: the core's checkCrit, with the strike's crit bonus (the
    /// striker's own and the defender's beforeHit one) added to the attacker's critchance while it
    /// rolls. The outcome is noted on the strike's result.
    /// </summary>
    public static bool CheckCrit(BattleUnit attacker, BattleUnitLua target, BattleAttackResult result, float critBonus)
    {
        critBonus += result?.CritBonus ?? 0f;
        bool crit;
        if (critBonus != 0f)
        {
            attacker.AddBattleModifier("critchance", critBonus, StatModifierType.Flat, CritBonusSource);
            try { crit = CheckCrit(BattleUnitLua.For(attacker), target); }
            finally { attacker.RemoveBattleModifier("critchance", StatModifierType.Flat, CritBonusSource); }
        }
        else
        {
            crit = CheckCrit(BattleUnitLua.For(attacker), target);
        }
        if (result != null) result.IsCrit = crit;
        return crit;
    }

    /// <summary>
    /// A plain strike that can't crit: one a unit lands on itself, or one on remains.
    /// </summary>
    public static bool TrueStrike(BattleUnit attacker, BattleUnit defender)
        => ReferenceEquals(attacker, defender) || BattleTargeting.IsRemains(defender);

    public static bool EvaluateCanCast(BattleUnit unit, ActionInstance action)
    {
        if (IsStandingAction(action))
        {
            // A standing action is usable only when it resolves to a usable action for this unit.
            var resolved = BattleController.Instance?.ResolveStandIn(unit, action);
            // A standing action checks its resolved action's cooldown and its own canCast
            // recursively; it never reaches its own canCast hook.
            return resolved != null && resolved.currentCooldown <= 0 && EvaluateCanCast(unit, resolved);
        }

        if (action.OncePerBattle && action.usedThisBattle)
        {
            return false;
        }

        // A stand-in action without targets is only usable when its targeting needs none.
        if (action.StandInFor != null && action.targets.Count == 0 &&
            action.Targeting is not (TargetingRule.None or TargetingRule.Self))
        {
            return false;
        }

        var result = action.Source.OnCanCast;
        if (result == null || result.Type != DataType.Function)
            return true;

        try
        {
            var script = result.Function.OwnerScript;
            var value = script.Call(
              result,
              DynValue.FromObject(script, new ActionLua(action))
            );

            // Any non-boolean return from canCast blocks the cast, and a script error also blocks
            // it.
            return value.Type == DataType.Boolean && value.Boolean;
        }
        catch (ScriptRuntimeException ex)
        {
            Debug.LogError($"[LuaCombatRules] canCast() error on '{action.GetDisplayName()}': {ex.DecoratedMessage}");
            return false;
        }
    }

    public static bool EvaluateCanTarget(ActionInstance action, BattleUnit target)
    {
        if (action?.Source?.OnCanTarget is not { Type: DataType.Function } result || target == null)
            return true;

        try
        {
            var script = result.Function.OwnerScript;
            var value = script.Call(
              result,
              DynValue.FromObject(script, new ActionLua(action)),
              DynValue.FromObject(script, BattleUnitLua.For(target))
            );

            // canTarget is the reverse of canCast: only an explicit false refuses a target, and
            // errors allow it.
            return value.Type != DataType.Boolean || value.Boolean;
        }
        catch (ScriptRuntimeException ex)
        {
            Debug.LogError($"[LuaCombatRules] canTarget() error on '{action.GetDisplayName()}': {ex.DecoratedMessage}");
            return true;
        }
    }

    public static bool IsActionInstant(ActionInstance action)
    {
        // This uses the full charge time, status hooks included, so statuses can make an action
        // instant.
        return GetChargeTime(action) <= 0;
    }

    public static (int turns, float mult) ApplyCrowdControlScaling(
    BaseMember member, string statusId, int baseTurns, float currentMult)
    {
        Script script = LuaEnvironment.Instance.CoreScript;
        // The fallback scales turns by the current multiplier and halves it for the next
        // application; for example 3 turns at 1.0 gives 3 turns and then 0.5, and 3 turns at 0.5
        // gives 1 turn and then 0.25.
        if (script == null)
            return (Mathf.FloorToInt(baseTurns * currentMult), currentMult * 0.5f);

        var func = script.Globals.Get("core").Table.Get("applyCrowdControlScaling");
        if (func.Type != DataType.Function)
            return (Mathf.FloorToInt(baseTurns * currentMult), currentMult * 0.5f);

        var memberArg  = DynValue.FromObject(script, new UnitMemberLua(member));
        var idArg      = DynValue.NewString(statusId);
        var turnsArg   = DynValue.NewNumber(baseTurns);
        var multArg    = DynValue.NewNumber(currentMult);

        try
        {
            var result = script.Call(func, memberArg, idArg, turnsArg, multArg);
            if (result.Type == DataType.Table)
            {
                var rv   = result.Table.Get("turns");
                var rm   = result.Table.Get("mult");
                int   t  = rv.Type == DataType.Number ? (int)rv.Number   : Mathf.FloorToInt(baseTurns * currentMult);
                // When Lua returns a table without "mult", the multiplier stays as it was instead
                // of halving.
                float m  = rm.Type == DataType.Number ? (float)rm.Number : currentMult;
                return (t, m);
            }
        }
        catch (ScriptRuntimeException ex)
        {
            Debug.LogError($"[LuaCombatRules] applyCrowdControlScaling error: {ex.DecoratedMessage}");
        }

        return (Mathf.FloorToInt(baseTurns * currentMult), currentMult * 0.5f);
    }

    public static TargetingRule? GetDefaultTargeting(ActionInstance action)
    {
        var result = action.Source is ActionHeader ah ? ah.GetDefaultTargeting
          : action.Source is ConsumableHeader ch ? ch.GetDefaultTargeting
          : DynValue.Nil;
        if (result.Type == DataType.Function)
        {
            try
            {
                var value = result.Function.Call(new ActionLua(action));

                if (value.Type == DataType.String && Enum.TryParse<TargetingRule>(value.String, true, out var parsed))
                    return parsed;
            }
            catch (ScriptRuntimeException ex)
            {
                Debug.LogError($"[LuaCombatRules] getDefaultTargeting error for '{action.GetDisplayName()}': {ex.DecoratedMessage}");
            }
        }

        // Static header targeting is used when no function is defined, when the result is
        // unparseable, or when the script errors.
        return (action.Source as ActionHeader)?.DefaultTargeting
          ?? (action.Source as ConsumableHeader)?.DefaultTargeting;
    }
}
