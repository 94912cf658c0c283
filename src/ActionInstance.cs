using MoonSharp.Interpreter;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ActionInstance
{
    /// <summary>
    /// When set, cost and cost type are read from this action instead, and the display name gets
    /// its name as a prefix.
    /// </summary>
    public ActionInstance StandInFor;

    // The member this instance refers to. For party abilities this is the owner's
    // persistent member (keeps per-member variables); for enemies it is the
    // action's own member.
    public ActionMember member;

    // The unit performing this action in the current battle.
    public BattleUnit caster;

    // Runtime-only battlefield source item when this instance represents a consumable.
    public string SourceItemId;
    public bool ConsumeItemOnUse;

    public int currentCooldown = 0;
    public bool usedThisBattle = false;
    public int castsThisBattle = 0;

    public bool IsMultiTargetToggled { get; set; } = false;
    // When set, replaces the source's targeting rule for this instance.
    public TargetingRule? TargetingOverride { get; set; }

    public int Power => GetPowerSafe();
    public int Rpcost => GetRpcostSafe();
    public IActionSource Source => member?.Source;
    public BaseMember Owner => member?.Owner;

    public float GetCost()
    {
        // Stand-ins are costed as the action they stand in for.
        ActionInstance source = StandInFor ?? this;
        float cost = LuaCombatRules.GetCost(source);
        return NormalizeCostForResource(LuaCombatRules.GetCostType(source), cost);
    }

    public float ModifiedCost()
    {
        float baseCost = GetCost();
        if (caster == null) return baseCost;
        float modified = LuaPassiveHooks.ModifyCost(caster, this, baseCost);
        return NormalizeCostForResource(CostType(), modified);
    }

    private static float NormalizeCostForResource(ResourceType type, float cost)
    {
        // Zero and negative costs pass through unchanged. Positive RP costs are floored, so 2.7
        // becomes 2; other resources stay fractional.
        if (cost <= 0f) return cost;
        if (type == ResourceType.Rp) return (float)Math.Floor(cost);
        return cost;
    }

    public ResourceType CostType()
    {
        ResourceType costType = LuaCombatRules.GetCostType(StandInFor ?? this);
        return caster == null ? costType : LuaPassiveHooks.ModifyCostType(caster, this, costType);
    }

    /// <summary>
    /// Base cooldown plus per-cast growth times casts so far. Example: base 2, per cast 1, after 3
    /// casts gives 5. Non-ability sources give 0.
    /// </summary>
    public int Cooldown => (Source as ActionHeader)?.Json.cooldown + (Source as ActionHeader)?.Json.cooldownPerCast * castsThisBattle ?? 0;
    public int CooldownPerCast => (Source as ActionHeader)?.Json.cooldownPerCast ?? 0;
    public bool OncePerBattle => (Source as ActionHeader)?.Json.oncePerBattle ?? false;
    public bool StepForward => ((Source as ActionHeader)?.Json.stepForward ?? false) || ((Source as ConsumableHeader)?.Json.stepForward ?? false);
    public bool StopDefend => ((Source as ActionHeader)?.Json.stopDefend ?? false) || ((Source as ConsumableHeader)?.Json.stopDefend ?? false);
    public bool DelayedEffect => (Source as ActionHeader)?.Json.delayedEffect ?? false;

    public bool IsImmediate { get; set; }

    public string Id => (Source as ActionHeader)?.Json.id ?? (Source as ConsumableHeader)?.Json.id;
    public bool IsAbility => Source is ActionHeader;

    public ActionType Type => Source.Type;
    /// <summary>
    /// Note that this reads Source.Targeting, while TargetingRule below parses the JSON string; the
    /// two can differ.
    /// </summary>
    public TargetingRule Targeting => TargetingOverride ?? Source.Targeting;

    public DynValue OnExecute => Source.OnExecute;
    public DynValue GetChargeTime => Source.GetChargeTime;
    public DynValue BeforeCharge => Source.BeforeCharge;
    public DynValue OnCanCast => Source.OnCanCast;

    public TargetingRule TargetingRule
    {
        get
        {
            if (TargetingOverride.HasValue) return TargetingOverride.Value;
            string targeting = (Source as ActionHeader)?.Json.targeting ?? (Source as ConsumableHeader)?.Json.targeting ?? "Single";
            // A missing targeting string means "Single". An unparseable string becomes Any.
            return Enum.TryParse(targeting, true, out TargetingRule rule) ? rule : TargetingRule.Any;
        }
    }

    // Current targets for this cast.
    public List<BattleUnit> targets = new List<BattleUnit>();

    // Per-battle script scratch for this instance.
    public Dictionary<string, DynValue> battleVariables = new Dictionary<string, DynValue>();
    // Copied from the owning member's persistent variables on creation.
    public Dictionary<string, DynValue> persistentVariables = new Dictionary<string, DynValue>();

    public readonly HashSet<BattleUnit> HiddenMissShown = new HashSet<BattleUnit>();
    /// <summary>Units that strikes of this action did not reach.</summary>
    public readonly HashSet<BattleUnit> missedTargets = new HashSet<BattleUnit>();

    public string GetDisplayName()
    {
        // A non-empty string override in battleVariables wins over the JSON display name.
        string baseName = battleVariables.TryGetValue("displayNameOverride", out DynValue displayNameOverride) && displayNameOverride.Type == DataType.String && !string.IsNullOrEmpty(displayNameOverride.String) ? displayNameOverride.String : ((Source as ActionHeader)?.Json.displayName ?? (Source as ConsumableHeader)?.Json.displayName ?? "Undefined");
        return StandInFor == null ? baseName : StandInFor.GetDisplayName() + ": " + baseName;
    }

    // Description lines. Preview hovers pass `previewTargets`; stand-ins with
    // targeting fall back to this.targets and list them after the description.
    public string GetDescription(IEnumerable<BattleUnit> previewTargets = null)
    {
        bool showTargets = StandInFor != null && Targeting != TargetingRule.None && Targeting != TargetingRule.Self;
        // The description preview falls back to the current targets, but the "Targets:" list below
        // always uses this.targets, not previewTargets.
        if (showTargets && previewTargets == null) previewTargets = targets;

        string baseDesc;
        if (Source is ActionHeader actionHeader)
            baseDesc = LuaJsonOverrides.GetDescription<ActionJson>(actionHeader, ActionLua.ForPreview(this, previewTargets));
        else if (Source is ConsumableHeader consumableHeader)
            baseDesc = LuaJsonOverrides.GetDescription<ConsumableJson>(consumableHeader, ActionLua.ForPreview(this, previewTargets));
        else
            baseDesc = null;

        // Display targets for stand-in plus actions that have targeting
        if (showTargets)
        {
            string targetNames = targets.Count > 0
                ? string.Join(", ", targets.Select(t => t.UnitName))
                : "no valid target";

            return $"{baseDesc} Targets: {targetNames}.";
        }

        return baseDesc;
    }

    // Per-target hover explanation: the cancelled-cast line when there is one,
    // else the source's target tooltip.
    public string GetTargetTooltip(BattleUnit previewTarget = null)
    {
        string cancelBlocked = CancelledCastLine(previewTarget);
        if (cancelBlocked != null) return cancelBlocked;
        BattleUnit[] previewTargets = previewTarget != null ? new[] { previewTarget } : null;
        if (Source is ActionHeader actionHeader)
            return LuaJsonOverrides.GetTargetTooltip<ActionJson>(actionHeader, ActionLua.ForPreview(this, previewTargets));
        if (Source is ConsumableHeader consumableHeader)
            return LuaJsonOverrides.GetTargetTooltip<ConsumableJson>(consumableHeader, ActionLua.ForPreview(this, previewTargets));
        return null;
    }

    // Uses the current targets when previewTarget is among them (else just that
    // unit) and asks the passive hooks for a pre-execute preview line.
    public string CancelledCastLine(BattleUnit previewTarget)
    {
        if (previewTarget == null || caster == null) return null;
        // If the hovered unit is among the chosen targets, the whole target set is previewed, so
        // hooks can judge the full sweep.
        IEnumerable<BattleUnit> sweep = targets != null && targets.Contains(previewTarget)
            ? targets
            : new[] { previewTarget };
        return LuaPassiveHooks.PreviewPreExecute(this, sweep);
    }

    /// <summary>
    /// Explicit target list. A null set becomes EMPTY, never null.
    /// </summary>
    public void SetTargets(IEnumerable<BattleUnit> units)
    {
        targets = units != null ? units.ToList() : new List<BattleUnit>();
    }

    public void SetTargets(params BattleUnit[] units) => SetTargets((IEnumerable<BattleUnit>)units);

    // An undeclared or negative rpCost falls back to 100.
    private int GetPowerSafe() => (Source as ActionHeader)?.Json.power ?? 0;
    /// <summary>
    /// Power falls back to 0 when there is no ability header. The rpCost fallback of 100 also
    /// applies to non-ability sources.
    /// </summary>
    private int GetRpcostSafe() { int c = (Source as ActionHeader)?.Json.rpCost ?? 100; return c >= 0 ? c : 100; }

    public static ActionInstance FromAbility(ActionHeader header, BaseMember member)
    {
        if (header == null || member == null) return null;
        string id = header.Json.id;

        // Reuse the owner's persistent member when known; otherwise use a
        // temporary member (so lookups without a learned action still work).
        if (!member.AllKnownActions.TryGetValue(id, out ActionMember m))
        {
            m = new ActionMember
            {
                actionId = id,
                Source = header,
                Owner = member,
                learned = true,
                isActive = true
            };
        }

        ActionInstance inst = new ActionInstance { member = m };
        // Only the dictionary is copied. The DynValue entries are shared with the member.
        foreach (KeyValuePair<string, DynValue> kv in m.persistentVariables)
            inst.persistentVariables[kv.Key] = kv.Value;
        return inst;
    }

    public static ActionInstance FromAbilityForDescription(ActionHeader header, BaseMember member = null)
    {
        if (header == null) return null;
        if (member != null) return FromAbility(header, member);
        // This member has no Owner, so anything that reads Owner from the instance gets null.
        ActionMember m = new ActionMember { actionId = header.Json.id, Source = header, learned = true, isActive = true };
        return new ActionInstance { member = m };
    }

    public static ActionInstance FromAbility(ActionHeader header, BattleUnit caster)
    {
        if (header == null || caster == null || caster.member == null) return null;
        ActionInstance inst = FromAbility(header, caster.member);
        if (inst != null) inst.caster = caster;
        return inst;
    }

    // Battle-only ability on a fresh temporary member; it never reads or writes the
    // caster's learned actions.
    public static ActionInstance FromTemporaryAbility(ActionHeader header, BattleUnit caster)
    {
        if (header == null || caster == null) return null;
        ActionMember m = new ActionMember
        {
            actionId = header.Json.id,
            Source = header,
            Owner = caster.member,
            learned = true,
            isActive = true,
            isTemporary = true
        };
        return new ActionInstance { member = m, caster = caster };
    }

    // A consumable action owned by the caster's member. Without an explicit itemId
    // the consumable's scoped id is used as the source item id.
    public static ActionInstance FromConsumable(ConsumableHeader header, BattleUnit caster, string itemId = null)
    {
        // No null checks here, unlike the other factories: a null header or caster throws.
        ActionMember m = new ActionMember { actionId = header.Json.id, Source = header, Owner = caster.member, learned = true, isActive = true };
        // Without an explicit itemId, the scoped consumable id is the key used to consume the item
        // on use.
        string bucketKey = string.IsNullOrEmpty(itemId) ? header.Json.GetScopedId() : itemId;
        return new ActionInstance { member = m, caster = caster, SourceItemId = bucketKey, ConsumeItemOnUse = true };
    }
}
