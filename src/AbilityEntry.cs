/*
 * Fills one ability row from an action header and the member who knows it, then answers the
 * cursor. Initialize first finds the row's parts, then builds an ActionInstance for that member,
 * which supplies the description, the cost and the charge; colours come from MasterSettings when
 * it exists and are left alone otherwise. Hovering sends the description to the first owner found:
 * the field menu, else a RecruitSlayMenu above the row, else RecruitMenu. Unhovering restores the
 * metadata by the same route. The hovered flag turns a repeated hover or unhover into a no-op.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One learned ability in a member's ability list (the field menu's Actives page, a recruit's
/// sigils): its name, its cost in HP or MP, its charge and whether it is a skill or a spell,
/// read for that member. The cursor on it shows the ability's description. The row's parts
/// are its serialized texts, or its child texts named Name, Cost, Charge Time and Type.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class AbilityEntry : MonoBehaviour, IHoverTarget
{
    /// <summary>
    /// Texts set in the inspector win, because FindParts only fills the ones still null.
    /// </summary>
    [SerializeField] private TextMeshProUGUI nameText;
    [SerializeField] private TextMeshProUGUI costText;
    [SerializeField] private TextMeshProUGUI chargeText;
    [SerializeField] private TextMeshProUGUI typeText;
    [SerializeField] private Image backgroundImage;

    /// <summary>
    /// Cached by Initialize; when it is null or empty, hovering lights the row and shows the
    /// pointer but opens no tooltip.
    /// </summary>
    private string description;
    private bool hovered;

    public string ActionId { get; private set; }

    private RectTransform Rect => (RectTransform)transform;

    public void Initialize(ActionHeader header, PartyMember member)
    {
        FindParts();
        // With a null header ActionId becomes null and no text is touched, so the row keeps
        // whatever its texts already held.
        ActionId = header?.Id;
        if (header == null) return;

        ActionInstance instance = ActionInstance.FromAbility(header, member);
        description = header.GetDescription(new ActionLua(instance));
        var colors = MasterSettings.Instance != null ? MasterSettings.Instance.colorSettings : null;
        // Every type other than Skill, Ability and Item included, is labelled and coloured as a
        // Spell.
        bool skill = header.Type == ActionType.Skill;

        if (nameText != null) nameText.text = header.Json.displayName;
        if (typeText != null)
        {
            typeText.text = skill ? "Skill" : "Spell";
            if (colors != null) typeText.color = skill ? colors.skillTextColor : colors.spellTextColor;
        }
        if (backgroundImage != null && colors != null)
            backgroundImage.color = skill ? colors.skillBarColor : colors.spellBarColor;

        if (costText != null)
        {
            // The int cast drops any fraction, so a cost of 0.5 shows blank and is left
            // uncoloured.
            int cost = (int)LuaCombatRules.GetCost(instance);
            // No cost shows nothing; a cost is coloured for what it spends.
            costText.text = cost > 0 ? cost.ToString() : string.Empty;
            if (cost > 0 && colors != null)
                costText.color = instance.CostType() == ResourceType.HP ? colors.hpTextColor : colors.mpTextColor;
        }

        if (chargeText != null)
        {
            // A charge of zero or less shows blank, but the colour is still set.
            int charge = LuaCombatRules.GetChargeDisplay(member, instance);
            chargeText.text = charge > 0 ? charge.ToString() : string.Empty;
            if (colors != null) chargeText.color = colors.rpTextColorOpaque;
        }
    }

    private void FindParts()
    {
        // Inactive children count too; if two children share a name, the first one found keeps the
        // slot.
        foreach (TextMeshProUGUI text in GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            switch (text.name)
            {
                case "Name": nameText ??= text; break;
                case "Cost": costText ??= text; break;
                case "Charge Time": chargeText ??= text; break;
                case "Type": typeText ??= text; break;
            }
        }
        // With no child named Name, the first text found serves as the name and may be the same
        // object as another part.
        if (nameText == null) nameText = GetComponentInChildren<TextMeshProUGUI>(true);
        if (backgroundImage == null) backgroundImage = GetComponent<Image>();
    }

    public void OnHovered()
    {
        if (hovered) return;
        hovered = true;
        NesWindow.Light(nameText, true);
        FieldMenuPointerManager.Instance?.ShowPointer(Rect, false);
        if (string.IsNullOrEmpty(description)) return;
        FieldMenu fieldMenu = FieldMenu.For(this);
        if (fieldMenu != null)
        {
            // While the field menu blocks hover nothing is shown, and the recruit menus are not
            // tried either.
            if (!fieldMenu.IsHoverBlocked) fieldMenu.ShowTooltip(description);
            return;
        }
        RecruitSlayMenu recruit = GetComponentInParent<RecruitSlayMenu>(true);
        if (recruit != null) recruit.ShowTooltip(description);
        else RecruitMenu.Instance?.ShowTooltip(description);
    }

    public void OnUnhovered()
    {
        if (!hovered) return;
        hovered = false;
        NesWindow.Light(nameText, false);
        FieldMenuPointerManager.Instance?.ClearPointer(Rect);
        FieldMenu fieldMenu = FieldMenu.For(this);
        if (fieldMenu != null)
        {
            // Mirrors OnHovered: a blocked field menu keeps its tooltip, and the recruit menus are
            // not tried.
            if (!fieldMenu.IsHoverBlocked) fieldMenu.ShowMetaData();
            return;
        }
        RecruitSlayMenu recruit = GetComponentInParent<RecruitSlayMenu>(true);
        if (recruit != null) recruit.ShowMetaData();
        else RecruitMenu.Instance?.ShowMetaData();
    }
}
