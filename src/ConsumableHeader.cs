/*
 * Gives a consumable item's script hooks and targeting to the action system. Each hook is read
 * from the item's script table by key on every access, and targeting comes from the JSON. Default
 * targeting is parsed once, when the object is built.
 */
using System;
using MoonSharp.Interpreter;
using UnityEngine;

public class ConsumableHeader : BaseHeader<ConsumableJson>, IActionSource
{
    private TargetingRule? defaultTargeting;
    
    public DynValue FieldEffect => Table?.Get("fieldEffect");
    public DynValue FieldValidate => Table?.Get("fieldValidate");
    public DynValue BattleEffect => Table?.Get("battleEffect");

    public bool HasFieldEffect => FieldEffect != null && FieldEffect.Type != DataType.Nil;
    public bool HasBattleEffect => BattleEffect != null && BattleEffect.Type != DataType.Nil;

    public ActionType Type => ActionType.Item;

    /// <summary>
    /// Parsing ignores case, and a null or unrecognised string falls back to Any.
    /// </summary>
    public TargetingRule Targeting => Enum.TryParse(Json.targeting, ignoreCase: true, out TargetingRule rule) ? rule : TargetingRule.Any;

    public TargetingRule? DefaultTargeting => defaultTargeting;

    public DynValue GetDefaultTargeting => Table?.Get("getDefaultTargeting");
    /// <summary>
    /// Reads the same battleEffect key as BattleEffect, so the item's battle effect is what runs
    /// when it executes as an action.
    /// </summary>
    public DynValue OnExecute => Table?.Get("battleEffect");
    public DynValue GetChargeTime => Table?.Get("getChargeTime");
    public DynValue BeforeCharge => Table?.Get("beforeCharge");
    public DynValue Sounds => Table?.Get("sounds");
    public DynValue OnCanCast => Table?.Get("canCast");
    public DynValue OnCanTarget => Table?.Get("canTarget");

    public DynValue GetCost => Table?.Get("getCost");
    public DynValue GetCostType => Table?.Get("getCostType");

    public ConsumableHeader(ConsumableJson json, Script script, Table table) : base(json, script, table)
    {
        // Leaves defaultTargeting null when the string is empty or unparsable, so DefaultTargeting
        // reports that no default is set instead of falling back.
        if (!string.IsNullOrEmpty(json.defaultTargeting) && Enum.TryParse(json.defaultTargeting, true, out TargetingRule r))
        {
            defaultTargeting = r;
        }
    }
}
