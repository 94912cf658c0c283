/*
 * Exposes one ActionInstance to Lua scripts. The constructor wraps the caster, the owning member
 * and the targets in Lua-facing objects once. The methods then read or write the instance through
 * those wrappers. Targets come from explicit preview targets, else from the instance's own list,
 * and are cached. setTargets rewrites the instance and that cache together so they stay in step.
 * BattleEffectsLua turns Lua option tables into projectile and effect specs and into unit lists,
 * and maps preview units to their unpreviewed units before handing them to the current battle
 * stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;

[MoonSharpUserData]
public class ActionLua : BattleLua
{
    /// <summary>
    /// Null when the instance has no battle caster; getCaster and getMainhand then fall back to
    /// casterMember.
    /// </summary>
    public readonly BattleUnitLua caster;
    public readonly UnitMemberLua casterMember;
    /// <summary>
    /// Snapshot taken at construction; later changes to instance.targets are seen here only when
    /// they go through setTargets.
    /// </summary>
    readonly List<BattleUnitLua> targets;
    public readonly ActionInstance instance;
    readonly bool isPreview;
    internal override string LogSource => instance?.GetDisplayName();

    public ActionLua(ActionInstance actionInstance)
        : this(actionInstance, null, false) { }

    /// <summary>
    /// A null previewTargets becomes an empty sequence, not null, so a preview wrapper never falls
    /// back to the instance's own targets.
    /// </summary>
    public static ActionLua ForPreview(ActionInstance actionInstance, IEnumerable<BattleUnit> previewTargets = null)
    {
        return new ActionLua(actionInstance, previewTargets ?? Enumerable.Empty<BattleUnit>(), true);
    }

    ActionLua(ActionInstance actionInstance, IEnumerable<BattleUnit> targetUnits, bool isPreview)
    {
        instance = actionInstance;
        this.isPreview = isPreview;
        // Stays null when OnExecute or its Function is missing.
        script = actionInstance.OnExecute?.Function?.OwnerScript;
        if (actionInstance.caster != null)
            caster = actionInstance.caster.IsEnemy
                ? (BattleUnitLua)new BattleEnemyLua((BattleEnemy)actionInstance.caster)
                : new BattlePlayerLua((BattlePlayer)actionInstance.caster);
        if (actionInstance.Owner != null)
            casterMember = actionInstance.Owner.IsEnemy()
                ? (UnitMemberLua)new EnemyMemberLua(actionInstance.Owner)
                : new PartyMemberLua(actionInstance.Owner);
        // The order of preference is explicit targets, then the instance's targets, then none.
        IEnumerable<BattleUnit> units = targetUnits ?? actionInstance.targets ?? Enumerable.Empty<BattleUnit>();
        // Null units are dropped, and each remaining unit gets a new enemy or player wrapper
        // chosen by its IsEnemy flag.
        targets = units.Where(unit => unit != null)
            .Select(unit => unit.IsEnemy ? (BattleUnitLua)new BattleEnemyLua((BattleEnemy)unit)
                : new BattlePlayerLua((BattlePlayer)unit))
            .ToList();
    }
    public string getId() => instance.Id;

    public float getChargeTime() => LuaCombatRules.GetChargeTime(instance);

    public float getBaseChargeTime() => LuaCombatRules.GetBaseChargeTime(instance);

    /// <summary>
    /// Computes a tooltip value with no particular target, by passing null as the first argument to
    /// previewPower.
    /// </summary>
    public float getTooltipModifiedPower(float basePower, string hitType = "physical", bool isProc = false)
        => previewPower(null, basePower, hitType, isProc);

    /// <summary>
    /// Prefers the battle wrapper, falls back to the member wrapper, and is null when the instance
    /// has neither.
    /// </summary>
    public ExpeditionLua getCaster() => (ExpeditionLua)caster ?? casterMember;

    /// <summary>
    /// The battle caster's side decides first; with no caster the Owner decides; with neither the
    /// result is false.
    /// </summary>
    public bool isEnemy
    {
        get => instance.caster != null ? instance.caster.IsEnemy
            : instance.Owner != null && instance.Owner.IsEnemy();
    }

    /// <summary>
    /// An enemy member without a battle caster yields Nil, because only party members are checked
    /// here.
    /// </summary>
    public DynValue getMainhand()
    {
        if (caster != null) return caster.getMainhand();
        if (casterMember is PartyMemberLua member) return member.getMainhand();
        return DynValue.Nil;
    }

    /// <summary>
    /// Returns the first stored target unless it is dead and the targeting rule excludes dead
    /// units. In that case a preview returns the first living stored target, or null if there is
    /// none. A live action picks a random living unit from the dead target's side with the combat
    /// RNG, so previews stay deterministic. An empty target list returns null.
    /// </summary>
    public BattleUnitLua getFirstTarget()
    {
        BattleUnitLua first = targets.FirstOrDefault();
        if (first != null && !first.isAlive && !IncludesDead(instance.Targeting))
        {
            if (isPreview) return targets.FirstOrDefault(t => t.isAlive);
            List<BattleUnitLua> living = first.isEnemy ? GetLivingEnemies() : GetLivingBattlePlayers();
            return living.Count > 0 ? living[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Combat, 0, living.Count)] : null;
        }

        return first;
    }

    /// <summary>
    /// With one target, a dead target may be redirected through getFirstTarget unless the rule
    /// allows dead units. With several targets, dead ones are filtered out instead of redirected,
    /// and the rest are sorted into board order.
    /// </summary>
    public List<BattleUnitLua> getChosenTargets()
    {
        bool includeDead = IncludesDead(instance.Targeting);
        if (targets.Count == 1)
        {
            BattleUnitLua target = includeDead ? targets.FirstOrDefault() : getFirstTarget();
            return target == null ? new List<BattleUnitLua>() : new List<BattleUnitLua> { target };
        }

        return OrderTargetsRightToLeftTopToBottom(includeDead
            ? new List<BattleUnitLua>(targets)
            : targets.Where(t => t == null || t.isAlive).ToList());
    }

    /// <summary>
    /// Returns a copy, so Lua code can't change the cached list.
    /// </summary>
    public List<BattleUnitLua> getTargets() => new List<BattleUnitLua>(targets);

    public bool isPreviewing() => isPreview;

    /// <summary>
    /// Unlike getChosenTargets, this applies no redirection and no reordering; it only filters out
    /// dead units when the rule excludes them.
    /// </summary>
    public List<BattleUnitLua> getPreviewTargets()
    {
        bool includeDead = IncludesDead(instance.Targeting);
        return targets.Where(t => includeDead || t.isAlive).ToList();
    }

    public DynValue previewBeforeHit(BattleUnitLua target, bool ignoreDefense, float critBonus)
        => previewBeforeHitFor(caster, target, ignoreDefense, critBonus);

    public int previewDamageHooks(BattleUnitLua target, int damage, bool isPhysical)
        => previewDamageHooksFor(caster, target, damage, isPhysical);

    static bool IncludesDead(TargetingRule rule)
    {
        return BattleTargeting.IncludesDead(rule);
    }

    public void SetActionBattleVar(string key, DynValue value)
    {
        instance.battleVariables[key] = value;
    }

    public DynValue GetActionBattleVar(string key)
    {
        // Missing keys come back as nil, so Lua can't tell an unset key from one set to nil.
        return instance.battleVariables.TryGetValue(key, out DynValue value) ? value : DynValue.Nil;
    }

    public void SetActionPersistentVar(string key, DynValue value)
    {
        instance.persistentVariables[key] = value;
    }

    public DynValue GetActionPersistentVar(string key)
    {
        return instance.persistentVariables.TryGetValue(key, out DynValue value) ? value : DynValue.Nil;
    }

    /// <summary>Lowercase ability type for abilities; "consumable" otherwise.</summary>
    public string getType()
    {
        return instance.IsAbility
            ? ((ActionHeader)instance.Source).Type.ToString().ToLowerInvariant()
            : "consumable";
    }

    /// <summary>
    /// Consumables always count as reflectable; abilities use their authored flag.
    /// </summary>
    public bool isReflectable()
        => !instance.IsAbility || ((ActionHeader)instance.Source).Json.reflectable;

    public string getCostType() => instance.CostType().ToString().ToLowerInvariant();

    /// <summary>
    /// Returns the enum name in its own casing, while getCostType returns lowercase.
    /// </summary>
    public string getTargeting() => instance.Targeting.ToString();

    /// <summary>The targeting authored on the ability's header.
    /// Empty when the source is no ability or the targeting is unauthored.</summary>
    public string getBaseTargeting()
    {
        return (instance.Source as ActionHeader)?.Json.targeting ?? "";
    }

    /// <summary>
    /// Drops null wrappers and those without a Source, and removes duplicate units. For example,
    /// [A, A, nil] becomes [A], and a null list clears all targets. The old list is kept so the log
    /// can show the change.
    /// </summary>
    public void setTargets(List<BattleUnitLua> units)
    {
        List<BattleUnit> before = instance.targets?.ToList() ?? new List<BattleUnit>();
        var after = (units ?? new List<BattleUnitLua>()).Where(u => u?.Source != null).Select(u => u.Source).Distinct().ToList();
        instance.SetTargets(after);
        targets.Clear();
        targets.AddRange(after.Select(BattleUnitLua.For));
        BattleLog.Retargeted(instance, before, after);
    }

    public void setTargeting(string rule)
    {
        // The match ignores case; an unrecognised rule is ignored, and any earlier override stays
        // in place.
        if (Enum.TryParse(rule, true, out TargetingRule parsed))
            instance.TargetingOverride = parsed;
    }

    public int getCooldown() => instance.Cooldown;

    public int getCooldownPerCast() => instance.CooldownPerCast;

    public bool getOncePerBattle() => instance.OncePerBattle;

    public bool isImmediate() => instance.IsImmediate;

    /// <summary>
    /// Builds its tables on the script that is passed in, not on the wrapper's field. It returns an
    /// empty table when there is no battle or the action has no caster.
    /// </summary>
    public DynValue getActionHistory(Script script)
    {
        Table history = new Table(script);
        BattleController battle = BattleController.Instance;
        BattleUnit currentCaster = instance.caster;
        if (battle == null || currentCaster == null) return DynValue.NewTable(history);

        int index = 0;
        // Entries follow the battle's history order, with a 1-based index.
        foreach ((BattleUnit unit, IActionSource source, _) in battle.ActionHistory)
        {
            var header = source as ActionHeader;
            // The name falls back from the ability's display name, to the consumable's display
            // name, to the raw id.
            string name = header?.Json.displayName ?? (source as ConsumableHeader)?.Json.displayName ?? source.Id;
            Table entry = new Table(script);
            entry.Set("index", DynValue.NewNumber(++index));
            entry.Set("caster", DynValue.FromObject(script, ToLua(unit)));
            entry.Set("id", DynValue.NewString(source.Id));
            entry.Set("name", DynValue.NewString(name));
            entry.Set("type", DynValue.NewString(header != null ? header.Type.ToString().ToLowerInvariant() : "consumable"));
            entry.Set("hidden", DynValue.NewBoolean(header != null && header.Json.hideFromActionScreen));
            // True only for other units on the current caster's side; the caster's own past
            // actions count as not allied.
            entry.Set("ally", DynValue.NewBoolean(!ReferenceEquals(unit, currentCaster) && unit.IsEnemy == currentCaster.IsEnemy));
            history.Append(DynValue.NewTable(entry));
        }
        return DynValue.NewTable(history);
    }
}

/// <summary>
/// Static helpers that parse Lua arguments and drive the current battle stage.
/// </summary>
public static class BattleEffectsLua
{
    public static float Launch(BattleUnit from, DynValue targets, string id, DynValue opts)
    {
        IBattleStage stage = BattleStage.Current;
        // Returns 0 when there is no stage, no source unit or a blank id, and also when no targets
        // resolve.
        if (stage == null || from == null || string.IsNullOrWhiteSpace(id)) return 0f;
        var to = ReadUnits(targets);
        return to.Count == 0 ? 0f : stage.LaunchProjectiles(Resolve(from), to, ReadProjectile(id, opts));
    }

    public static float Play(BattleUnit unit, string id, DynValue opts)
    {
        IBattleStage stage = BattleStage.Current;
        return stage == null || unit == null || string.IsNullOrWhiteSpace(id) ? 0f : stage.PlayEffect(Resolve(unit), ReadEffect(id, opts));
    }

    public static DynValue WaitFor(float seconds, Script script)
    {
        // A duration of zero or less returns nil at once, with no yield. Otherwise it returns a
        // yield request that hands a wait enumerator to whatever resumes the coroutine.
        if (seconds <= 0f) return DynValue.Nil;
        System.Collections.IEnumerator wait = Wait.WaitForSeconds(seconds);
        return DynValue.NewYieldReq(new DynValue[] { DynValue.FromObject(script, wait) });
    }

    public static BattleProjectileSpec ReadProjectile(string id, DynValue opts)
    {
        BattleProjectileSpec spec = BattleProjectileSpec.For(id);
        // A missing or non-table opts leaves the defaults for this id unchanged.
        if (opts == null || opts.Type != DataType.Table) return spec;
        Table t = opts.Table;
        spec.Duration = Mathf.Max(0f, Number(t, "duration", spec.Duration));
        spec.Arc = Number(t, "arc", spec.Arc);
        // Scale multiplies the default and is not a replacement for it. For example, a default of
        // 1.5 with scale 2 gives 3; a factor of zero or less clamps to 0.01.
        spec.Scale *= Mathf.Max(.01f, Number(t, "scale", 1f));
        spec.Rotate = Bool(t, "rotate", spec.Rotate);
        spec.Spin = Number(t, "spin", spec.Spin);
        spec.Stagger = Mathf.Max(0f, Number(t, "stagger", spec.Stagger));
        spec.ImpactScale = Mathf.Max(.01f, Number(t, "impactScale", spec.ImpactScale));
        spec.StartOffset = Vector(t, "startOffset", spec.StartOffset);
        spec.EndOffset = Vector(t, "endOffset", spec.EndOffset);
        spec.Tint = Tint(t, "tint", spec.Tint);
        DynValue impact = t.Get("impact");
        // A non-blank string replaces the impact effect, and a blank string or false removes it.
        // true or any other type keeps the default.
        if (impact.Type == DataType.String) spec.Impact = string.IsNullOrWhiteSpace(impact.String) ? null : impact.String;
        else if (impact.Type == DataType.Boolean && !impact.Boolean) spec.Impact = null;
        return spec;
    }

    public static BattleEffectSpec ReadEffect(string id, DynValue opts)
    {
        BattleEffectSpec spec = BattleEffectSpec.For(id);
        if (opts == null || opts.Type != DataType.Table) return spec;
        Table t = opts.Table;
        spec.Scale *= Mathf.Max(.01f, Number(t, "scale", 1f));
        spec.Offset = Vector(t, "offset", spec.Offset);
        spec.Tint = Tint(t, "tint", spec.Tint);
        // The value is rounded and kept at 1 or more; for example 2.6 gives 3, and 0 gives 1.
        spec.Loops = Mathf.Max(1, Mathf.RoundToInt(Number(t, "loops", spec.Loops)));
        spec.FlipX = Bool(t, "flip", spec.FlipX);
        return spec;
    }

    /// <summary>
    /// Array tables are read in order from 1 to Length; tables with only keyed entries are read
    /// through Values. Userdata may be one unit or a collection of units. Nil, strings and numbers
    /// yield an empty list.
    /// </summary>
    public static List<BattleUnit> ReadUnits(DynValue value)
    {
        var result = new List<BattleUnit>();
        if (value == null) return result;
        if (value.Type == DataType.Table)
        {
            Table table = value.Table;
            int length = table.Length;
            if (length > 0)
                for (int i = 1; i <= length; i++) Add(result, table.Get(i).ToObject());
            else
                foreach (DynValue entry in table.Values) Add(result, entry.ToObject());
            return result;
        }
        if (value.Type == DataType.UserData)
        {
            object single = value.ToObject();
            if (single is System.Collections.IEnumerable many && !(single is string))
                foreach (object item in many) Add(result, item);
            else Add(result, single);
        }
        return result;
    }

    /// <summary>
    /// Accepts a wrapper, a raw unit, or a DynValue holding either. It maps preview units to their
    /// real units and skips nulls and units already in the list.
    /// </summary>
    static void Add(List<BattleUnit> units, object item)
    {
        BattleUnit unit = (item as BattleUnitLua)?.Source ?? item as BattleUnit;
        if (unit == null && item is DynValue dyn && dyn.Type == DataType.UserData)
            unit = (dyn.ToObject() as BattleUnit) ?? (dyn.ToObject() as BattleUnitLua)?.Source;
        unit = Resolve(unit);
        if (unit != null && !units.Contains(unit)) units.Add(unit);
    }

    static BattleUnit Resolve(BattleUnit unit) => unit?.UnpreviewedUnit ?? unit;
    /// <summary>
    /// Only real numbers count; a numeric string falls back to the default.
    /// </summary>
    static float Number(Table t, string key, float fallback) { DynValue v = t.Get(key); return v.Type == DataType.Number ? (float)v.Number : fallback; }
    static bool Bool(Table t, string key, bool fallback) { DynValue v = t.Get(key); return v.Type == DataType.Boolean ? v.Boolean : fallback; }
    static Vector2 Vector(Table t, string key, Vector2 fallback) {
        DynValue value = t.Get(key);
        if (value.Type != DataType.Table) return fallback;
        // Accepts {1, 2} or {x = 1, y = 2}, with array slots taking priority. A missing part
        // becomes 0 instead of the default, so {x = 3} gives (3, 0).
        Table point = value.Table; DynValue x = point.Get(1).Type == DataType.Number ? point.Get(1) : point.Get("x"), y = point.Get(2).Type == DataType.Number ? point.Get(2) : point.Get("y");
        return new Vector2(x.Type == DataType.Number ? (float)x.Number : 0f, y.Type == DataType.Number ? (float)y.Number : 0f);
    }
    static Color Tint(Table t, string key, Color fallback) {
        DynValue value = t.Get(key);
        if (value.Type != DataType.Table) return fallback;
        Table color = value.Table;
        // Reads array slots only; missing channels default to 1, so {1, 0} gives opaque magenta
        // (1, 0, 1, 1).
        float Channel(int i, float d) => color.Get(i).Type == DataType.Number ? (float)color.Get(i).Number : d;
        return new Color(Channel(1, 1f), Channel(2, 1f), Channel(3, 1f), Channel(4, 1f));
    }
}
