using System;
using MoonSharp.Interpreter;
/// <summary>
/// Wraps an action definition together with its script table. Each hook property reads one named
/// entry from the table and returns null when there is no table.
/// </summary>
public class ActionHeader : BaseHeader<ActionJson>, IActionSource
{
    private ActionType type;
    private TargetingRule targeting;
    private TargetingRule? defaultTargeting;
    public DynValue OnExecute => Table?.Get("onExecute"); // doLogic to be run when performing action
    public DynValue GetChargeTime => Table?.Get("getChargeTime");   // returns the charge time as an integer
    public DynValue BeforeCharge => Table?.Get("beforeCharge");
    public DynValue OnCanCast => Table?.Get("canCast");
    public DynValue OnCanTarget => Table?.Get("canTarget");
    public DynValue GetCost => Table?.Get("getCost");
    public DynValue GetCostType => Table?.Get("getCostType");
    public DynValue ResolveAction => Table?.Get("resolveAction");
    public DynValue LiveTargets => Table?.Get("liveTargets");
    public DynValue StrikesRow => Table?.Get("strikesRow"); // whether a single action should be broken up so it can hit everyone within the row
    public DynValue Sounds => Table?.Get("sounds");         // sound to play when action is taken
    public ActionType Type => type;
    public TargetingRule Targeting => targeting;
    public TargetingRule? DefaultTargeting => defaultTargeting;
    public DynValue GetDefaultTargeting => Table?.Get("getDefaultTargeting"); // optional
    public ActionHeader(ActionJson json, Script script, Table table)
        : base(json, script, table)
    {
        // Rejected with an exception before parsing, so 'Item' can never become an action type.
        if (string.Equals(json.type, "Item", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"[ActionHeader] Invalid type 'Item' in ActionJson '{json.id}' — Items must use ConsumableJson."
            );
        }
        // A failed parse leaves the enum at its default value without any error, which means an
        // unknown or missing type string is silently accepted.
        Enum.TryParse(json.type, true, out type);
        Enum.TryParse(json.targeting, true, out targeting);

        // optional default targeting
        if (!string.IsNullOrEmpty(json.defaultTargeting) &&
            Enum.TryParse(json.defaultTargeting, true, out TargetingRule dt))
        {
            defaultTargeting = dt;
        }
    }
}
