/*
 * Fills one offer row either from a sigil or as the re-roll line, and passes clicks and cursor
 * movement on to the field menu. Both set-up methods first look up the child texts, then hand the
 * strings and colours to Show. Whichever of the two ran last decides what a click does, through
 * the reroll delegate and the sigil field. The hovered flag keeps OnHovered and OnUnhovered
 * paired, so a row that is hidden while lit still clears its pointer and tooltip.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// One offer of the post-victory sigil pick: the sigil's name, whether it is a skill, a spell
/// or a passive, its cost and its charge; the cursor on it shows what it does, and Confirm or a click
/// learns it and goes on with the victory. The same row also serves as the re-roll line while
/// re-roll charges remain. The row's parts are its child texts named Name, Type, Cost and Charge Time.
/// </summary>
[RequireComponent(typeof(HoverSelectable))]
public class SigilEntry : MonoBehaviour, IHoverTarget, IPointerClickHandler
{
    private TextMeshProUGUI nameText;
    private TextMeshProUGUI typeText;
    private TextMeshProUGUI costText;
    private TextMeshProUGUI chargeText;
    private Image background;
    /// <summary>
    /// Starts as the background's colour when the parts are first found, and Show then overwrites
    /// it with every fill. The re-roll line and an offer that is not found therefore keep the fill
    /// of whatever this row showed last.
    /// </summary>
    private Color baseColor;

    private Sigil sigil;
    /// <summary>
    /// Set only by InitializeAsReroll. While it is non-null, OnPointerClick runs it instead of
    /// picking the sigil.
    /// </summary>
    private Action reroll;
    /// <summary>
    /// Tooltip text. Initialize sets it only when the database knows the sigil, so an offer it
    /// cannot find keeps the text this row showed before.
    /// </summary>
    private string description;
    private bool hovered;

    /// <summary>
    /// Null for the re-roll line, because InitializeAsReroll clears sigil.
    /// </summary>
    public string SigilId => sigil?.SigilId;

    private RectTransform Rect => (RectTransform)transform;

    /// <summary>
    /// The member matters only for skills and spells: the action instance built for it gives the
    /// cost, the charge shown and the colour of the cost's resource.
    /// </summary>
    public void Initialize(PartyMember member, Sigil offered)
    {
        FindParts();
        sigil = offered;
        reroll = null;
        // Without MasterSettings the row keeps its current fill, and the type text is white.
        var colors = MasterSettings.Instance != null ? MasterSettings.Instance.colorSettings : null;
        // When no display name is found, the raw id is shown, and a null offer shows an empty
        // name.
        string shown = offered?.SigilId ?? string.Empty;
        string kind = string.Empty;
        string cost = string.Empty;
        string charge = string.Empty;
        Color fill = baseColor;
        Color kindColor = Color.white;

        // Any type other than Passive is looked up as an action. A null offer skips both branches
        // and leaves the kind, cost and charge empty.
        if (offered != null && offered.Type == Sigil.SigilType.Passive)
        {
            PassiveHeader passive = GameDatabase.Instance.GetPassive(offered.SigilId);
            if (passive != null)
            {
                shown = passive.Json.displayName;
                description = passive.GetDescription(new PassiveLua(new PassiveInstance { passiveId = offered.SigilId }));
            }
            kind = "Passive";
            // Passive rows never show a cost or a charge.
            if (colors != null) { fill = colors.passiveFillColor; kindColor = colors.passiveTextColor; }
        }
        else if (offered != null)
        {
            ActionHeader action = GameDatabase.Instance.GetAction(offered.SigilId);
            if (action != null)
            {
                shown = action.Json.displayName;
                ActionInstance instance = ActionInstance.FromAbility(action, member);
                description = action.GetDescription(new ActionLua(instance));
                // The cost is truncated to an int, so 12.7 shows as 12. A cost of 0 or less leaves
                // the Cost text empty.
                int spend = (int)LuaCombatRules.GetCost(instance);
                cost = spend > 0 ? spend.ToString() : string.Empty;
                int speed = LuaCombatRules.GetChargeDisplay(member, instance);
                // A charge of 0 or less likewise shows nothing.
                charge = speed > 0 ? speed.ToString() : string.Empty;
                // Every action type other than Skill is labelled Spell.
                bool skill = action.Type == ActionType.Skill;
                kind = skill ? "Skill" : "Spell";
                if (colors != null)
                {
                    fill = skill ? colors.skillBarColor : colors.spellBarColor;
                    kindColor = skill ? colors.skillTextColor : colors.spellTextColor;
                    // The cost colour changes only when a cost is shown: HP costs take the HP
                    // colour and every other resource the MP colour. It is never reset, but rows
                    // without a cost have empty Cost text.
                    if (costText != null && spend > 0)
                        costText.color = instance.CostType() == ResourceType.HP ? colors.hpTextColor : colors.mpTextColor;
                }
            }
        }

        Show(shown, kind, kindColor, cost, charge, fill);
    }

    /// <summary>The re-roll line: spends a charge for a fresh set of offers.</summary>
    public void InitializeAsReroll(int charges, Action onReroll)
    {
        FindParts();
        sigil = null;
        reroll = onReroll;
        // One charge gives "1 re-roll left"; any other count, zero included, gives the plural,
        // such as "3 re-rolls left".
        description = $"Roll new choices. {charges} re-roll{(charges == 1 ? string.Empty : "s")} left.";
        // The charge count takes the Type column, and passing baseColor keeps the row's current
        // fill.
        Show("Re-roll", $"x{charges}", Color.white, string.Empty, string.Empty, baseColor);
    }

    private void Show(string shown, string kind, Color kindColor, string cost, string charge, Color fill)
    {
        if (nameText != null) nameText.text = shown;
        if (typeText != null)
        {
            typeText.text = kind;
            typeText.color = kindColor;
        }
        if (costText != null) costText.text = cost;
        if (chargeText != null) chargeText.text = charge;
        // Also storing the fill in baseColor makes it the colour a later re-roll or unknown offer
        // keeps.
        if (background != null) background.color = baseColor = fill;
    }

    private void FindParts()
    {
        // The parts are searched only once, as long as a Name text was found. If no text exists at
        // all, every call searches again and rereads the background colour.
        if (nameText != null) return;
        // Inactive children are included. The ??= assignments keep the first child of each name
        // when names repeat.
        foreach (TextMeshProUGUI text in GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            switch (text.name)
            {
                case "Name": nameText ??= text; break;
                case "Type": typeText ??= text; break;
                case "Cost": costText ??= text; break;
                case "Charge Time": chargeText ??= text; break;
            }
        }
        // Without a child named Name, the first text found of any name becomes the name, which can
        // be the same text already used for another part.
        if (nameText == null) nameText = GetComponentInChildren<TextMeshProUGUI>(true);
        background = GetComponent<Image>();
        if (background != null) baseColor = background.color;
    }

    /// <summary>A left click (or Confirm) learns the sigil, or re-rolls.</summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        // A null event is accepted like a left click, while right and middle clicks are ignored.
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
        if (reroll != null)
        {
            reroll();
            return;
        }
        // A row that was never initialized, or was given a null offer, ignores the click.
        if (sigil == null) return;
        // When FieldMenu.For gives null, the pick is dropped.
        FieldMenu.For(this)?.OnSigilSelected(sigil);
    }

    public void OnHovered()
    {
        // Repeated hover calls are ignored, so the name is lit and the pointer shown only once per
        // hover.
        if (hovered) return;
        hovered = true;
        NesWindow.Light(nameText, true);
        FieldMenuPointerManager.Instance?.ShowPointer(Rect, false);
        FieldMenu fieldMenu = FieldMenu.For(this);
        // The tooltip is skipped while the menu blocks hover or when there is no description, but
        // the name is still lit.
        if (fieldMenu != null && !fieldMenu.IsHoverBlocked && !string.IsNullOrEmpty(description))
            fieldMenu.ShowTooltip(description);
    }

    public void OnUnhovered()
    {
        if (!hovered) return;
        hovered = false;
        NesWindow.Light(nameText, false);
        FieldMenuPointerManager.Instance?.ClearPointer(Rect);
        FieldMenu fieldMenu = FieldMenu.For(this);
        // Leaving puts the menu's metadata back in place of the tooltip, except while hover is
        // blocked.
        if (fieldMenu != null && !fieldMenu.IsHoverBlocked) fieldMenu.ShowMetaData();
    }

    private void OnDisable()
    {
        // A row disabled under the cursor would otherwise keep its light and the menu pointer.
        if (hovered) OnUnhovered();
    }
}
