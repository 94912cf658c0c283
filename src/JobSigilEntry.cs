/*
 * Builds one sigil row from either an action or a passive looked up in the game database. It
 * colours the row by skill, spell or passive, shows cost and charge for actions, and fades
 * unlearned or locked sigils. The tooltip text is kept here. On hover it is shown through the
 * field menu along with the pointer, while ownership of that feedback is claimed under HoverScope
 * with HoverStateOwnerGuard. On unhover, only the entry that still owns the scope and actually
 * showed the feedback restores the menu's meta data and clears the pointer.
 */
using System;
using MoonSharp.Interpreter;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(HoverSelectable))]
public class JobSigilEntry : MonoBehaviour, IHoverTarget
{
    /// <summary>
    /// Scope key shared by every instance of this class, so hover ownership is tracked among them
    /// under one name.
    /// </summary>
    public const string HoverScope = "field_menu.job_sigils";

    [Header("UI References")]
    [SerializeField] private TextMeshProUGUI sigilNameText;
    [SerializeField] private Image backgroundImage;
    [SerializeField] private FieldMenuTooltipTarget tooltipTarget;
    [SerializeField] private TextMeshProUGUI costValue;
    [SerializeField] private TextMeshProUGUI chargeValue;
    [SerializeField] private TextMeshProUGUI type;

    private PartyMember target;
    private Sigil sigil;
    private string tooltipDescription;
    private Color baseColor;
    /// <summary>
    /// True only while this entry has shown the pointer and tooltip; OnUnhovered uses it to decide
    /// whether there is anything to undo.
    /// </summary>
    private bool hoverFeedbackActive;

    public string SigilId => sigil?.SigilId;
    public bool Learned { get; private set; }

    private static readonly Color LockedColor = new(0.36f, 0.36f, 0.36f, 1f);

    public void Initialize(PartyMember member, Sigil sigil, bool learned, bool locked = false)
    {
        target = member;
        this.sigil = sigil;
        Learned = learned;
        // Reset first because a reused entry may still carry the faded colour from an earlier
        // unlearned setup.
        sigilNameText.color = Color.white;
        string name;
        string description;
        if (sigil.Type == SigilType.Action)
        {
            var action = GameDatabase.Instance.GetAction(sigil.SigilId);
            name = action.Json.displayName;
            // A temporary action instance built from the action and this member feeds the
            // description, cost and charge below.
            var instance = ActionInstance.FromAbility(action, member);
            description = action.GetDescription(new ActionLua(instance));
            
            if (action.Type == ActionType.Skill)
            {
                backgroundImage.color = baseColor = MasterSettings.Instance.colorSettings.skillBarColor;
                type.text = "Skill";
                type.color = MasterSettings.Instance.colorSettings.skillTextColor;
            }
            else
            {
                backgroundImage.color = baseColor = MasterSettings.Instance.colorSettings.spellBarColor;
                type.text = "Spell";
                type.color = MasterSettings.Instance.colorSettings.spellTextColor;
            }
            
            // Cost is truncated to an int, and zero or less leaves the text empty. The cost colour
            // is only set when a cost is shown: HP costs get the HP colour and any other resource
            // the MP colour.
            int cost = (int)LuaCombatRules.GetCost(instance);
            costValue.text = cost > 0 ? cost.ToString() : "";

if (cost > 0)
{
    var res = instance.CostType();
    costValue.color = (res == ResourceType.HP)
        ? MasterSettings.Instance.colorSettings.hpTextColor
        : MasterSettings.Instance.colorSettings.mpTextColor;
}

            if (chargeValue != null)
            {
                // Charge is shown only when positive, in the opaque RP colour.
                int charge = LuaCombatRules.GetChargeDisplay(member, instance);
                chargeValue.text = charge > 0 ? charge.ToString() : "";
                chargeValue.color = MasterSettings.Instance.colorSettings.rpTextColorOpaque;
            }
        }
        else
        {
            var passiveHeader = GameDatabase.Instance.GetPassive(sigil.SigilId);
            name = passiveHeader.Json.displayName;
            // The passive gets a fresh instance holding only its id, so its description isn't
            // built from this member. Cost and charge are blanked.
            var luaInstance = new PassiveInstance { passiveId = sigil.SigilId };
            description = passiveHeader.GetDescription(new PassiveLua(luaInstance));
            backgroundImage.color = baseColor = MasterSettings.Instance.colorSettings.passiveFillColor;
            type.text = "Passive";
            type.color = MasterSettings.Instance.colorSettings.passiveTextColor;
            costValue.text = "";
            if (chargeValue != null) chargeValue.text = "";
        }

        sigilNameText.text = name;

        // A locked sigil gets a gold note in front of its description
        // saying what unlocks it.
        if (locked)
            description = LockedNote(sigil.SigilId) + "\n" + description;
        tooltipDescription = description;
        
        // Wire up the tooltip target for custom hover feedback
        if (tooltipTarget != null)
        {
            tooltipTarget.tooltipDescription = description;
            // The component keeps the description but is disabled, so hover feedback comes from
            // OnHovered and OnUnhovered here.
            tooltipTarget.enabled = false;
        }

        if (!learned)
        {
            // Unlearned overrides the type colours chosen above: the background goes clear, and a
            // locked sigil is faded to a darker grey than one that is merely unlearned.
            backgroundImage.color = baseColor = Color.clear;
            var faded = locked ? LockedColor : Color.gray;
            sigilNameText.color = faded;
            type.color = faded;
            costValue.color = faded;
            if (chargeValue != null)
                chargeValue.color = faded;
            // A locked sigil is greyed and marked rather than hidden.
            if (locked)
                type.text = "Locked";
        }
    }

    /// <summary>
    /// JobLocking gives the job that unlocks the sigil, with the renown needed as its out value;
    /// with no such job only a plain gold "Locked." is shown. Otherwise the wording depends on
    /// whether the sigil is already unlocked for later runs.
    /// </summary>
    private static string LockedNote(string sigilId)
    {
        var job = MetaProgression.JobLocking(sigilId, out var renown);
        if (job == null)
            return "<color=#E0B040>Locked.</color>";
        var source = MetaProgression.JobName(job);
        return MetaProgression.IsSigilUnlocked(sigilId)
            ? $"<color=#E0B040>Unlocked by {source} Renown {renown}:</color> yours from your next run."
            : $"<color=#E0B040>Locked:</color> {source} Renown {renown} unlocks it for future runs.";
    }

    public void OnHovered()
    {
        // Cleared first so that a hover failing the checks below leaves nothing for OnUnhovered to
        // undo; the claim is made either way.
        hoverFeedbackActive = false;
        HoverStateOwnerGuard.Claim(HoverScope, this);
        
        // Custom hover feedback: show pointer and tooltip
        var fieldMenu = FieldMenu.For(this);
        var pointerManager = FieldMenuPointerManager.Instance;
        
        // Full feedback needs a field menu, a pointer manager, a background and a non-empty
        // tooltip; missing any of these, only the background colour is set back to base.
        if (fieldMenu != null && pointerManager != null && 
            backgroundImage != null && !string.IsNullOrEmpty(tooltipDescription))
        {
            // Show pointer
            pointerManager.ShowPointer(transform as RectTransform, false);
            
            NesWindow.Light(sigilNameText, true);

            // Show tooltip
            fieldMenu.ShowTooltip(tooltipDescription);
            hoverFeedbackActive = true;
        }
        else
        {
            // Fallback to original hover behavior
            if (backgroundImage != null)
                backgroundImage.color = baseColor;
        }
    }

    public void OnUnhovered()
    {
        // Release reports whether this entry still held the scope. Colour and name lighting are
        // reset regardless, but the tooltip and pointer are only reset when this entry showed them
        // and was still the owner, so a newer entry's tooltip isn't replaced.
        bool currentOwner = HoverStateOwnerGuard.Release(HoverScope, this);

        // Restore original color
        if (backgroundImage != null)
            backgroundImage.color = baseColor;

        NesWindow.Light(sigilNameText, false);
        
        if (!hoverFeedbackActive || !currentOwner)
            return;

        // Reset tooltip to location description
        var fieldMenu = FieldMenu.For(this);
        fieldMenu?.ShowMetaData();

        // Clear pointer
        FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);

        hoverFeedbackActive = false;
    }
}
