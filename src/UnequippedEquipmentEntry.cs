using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// One line of the equip page's slot list: a piece of gear from the bag that fits the slot,
/// with how many the party carries, or the line that takes off what the slot holds. The cursor
/// on a piece previews the member wearing it (their HP and MP on the card, the stats panel)
/// and shows what it does; Confirm or a click puts it on. The row's parts are its child texts
/// named Name and Count and its Icon image.
/// </summary>
[RequireComponent(typeof(HoverSelectable))]
public class UnequippedEquipmentEntry : MonoBehaviour, IHoverTarget, IPointerClickHandler
{
    private const string RemoveLabel = "Remove";

    private TextMeshProUGUI nameText;
    private TextMeshProUGUI countText;
    private Image icon;
    private string slotType;
    private bool removes;
    private bool hovered;

    /// <summary>The gear this line puts on; null on the Remove line.</summary>
    public EquipmentJson Equipment { get; private set; }

    private RectTransform Rect => (RectTransform)transform;

    public void Initialize(EquipmentJson equipment, int count, string slot)
    {
        FindParts();
        Equipment = equipment;
        slotType = slot;
        removes = false;
        if (nameText != null) nameText.text = equipment?.displayName ?? string.Empty;
        if (countText != null) countText.text = count > 1 ? "x" + count : string.Empty;
        if (icon != null) ItemIconLibrary.Apply(icon, equipment?.iconId);
    }

    /// <summary>The line that empties the slot, returning what it holds to the bag.</summary>
    public void InitializeRemoveButton(string slot)
    {
        FindParts();
        Equipment = null;
        slotType = slot;
        removes = true;
        if (nameText != null) nameText.text = RemoveLabel;
        if (countText != null) countText.text = string.Empty;
        if (icon != null) ItemIconLibrary.Apply(icon, null);
    }

    private void FindParts()
    {
        if (nameText != null) return;
        foreach (TextMeshProUGUI text in GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            if (text.name == "Name") nameText ??= text;
            else if (text.name == "Count") countText ??= text;
        }
        if (nameText == null) nameText = GetComponentInChildren<TextMeshProUGUI>(true);
        foreach (Image image in GetComponentsInChildren<Image>(true))
            if (image.name == "Icon") icon ??= image;
    }

    /// <summary>
    /// Puts <paramref name="item"/> in the member's <paramref name="slot"/> (mainhand or weapon,
    /// offhand, chest, relica, relicb), taking it from the bag and returning what the slot held;
    /// a null item empties the slot into the bag. False when the slot is unknown, the bag holds
    /// no such item, or there is nothing to take off.
    /// </summary>
    public static bool Apply(PartyMember member, string slot, EquipmentJson item)
    {
        if (member == null) return false;
        Inventory bag = ExpeditionState.Instance?.Inventory;
        if (bag == null || !TryGetSlot(member, slot, out string held)) return false;

        if (item == null)
        {
            if (string.IsNullOrEmpty(held)) return false;
            SetSlot(member, slot, null);
            bag.Add(held, 1);
            return true;
        }

        string id = item.GetScopedId();
        int carried = 0;
        foreach (InventorySlot stack in bag.GetAll())
            if (string.Equals(stack.itemId, id, System.StringComparison.OrdinalIgnoreCase)) carried += stack.count;
        if (carried <= 0) return false;

        bag.Remove(id, 1);
        if (!string.IsNullOrEmpty(held)) bag.Add(held, 1);
        SetSlot(member, slot, id);
        return true;
    }

    private static bool TryGetSlot(PartyMember member, string slot, out string held)
    {
        switch ((slot ?? string.Empty).ToLowerInvariant())
        {
            case "mainhand": case "weapon": held = member.Mainhand; return true;
            case "offhand": held = member.Offhand; return true;
            case "chest": held = member.Chest; return true;
            case "relica": held = member.RelicA; return true;
            case "relicb": held = member.RelicB; return true;
            default: held = null; return false;
        }
    }

    private static void SetSlot(PartyMember member, string slot, string id)
    {
        switch ((slot ?? string.Empty).ToLowerInvariant())
        {
            case "mainhand": case "weapon": member.Mainhand = id; break;
            case "offhand": member.Offhand = id; break;
            case "chest": member.Chest = id; break;
            case "relica": member.RelicA = id; break;
            case "relicb": member.RelicB = id; break;
        }
    }

    private PartyMember Member => FieldMenu.For(this)?.GetSelectedEntry()?.partyMember;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
        // A line sliding in is not yet taking picks.
        EquipmentSubmenuPanel list = GetComponentInParent<EquipmentSubmenuPanel>();
        if (list != null && list.IsSliding) return;

        PartyMember member = Member;
        if (member == null) return;
        if (!Apply(member, slotType, removes ? null : Equipment))
        {
            UiSounds.Error();
            return;
        }
        member.RecalculateDerivedStats();
        if (!removes && Equipment != null) EquipLesson.OnEquipped(member, Equipment.GetScopedId());

        FieldMenu fieldMenu = FieldMenu.For(this);
        fieldMenu?.selectedEntry?.RefreshVitals();
        fieldMenu?.GetPanel<DerivedStatsPanel>(FieldMenu.FieldMenuState.Equipment)?.DisplayDerivedStats(member);
        // The slots redraw with what is worn now, and the cursor goes back to them.
        EquipmentPanel.Instance?.ShowEquipmentFor(member);
    }

    public void OnHovered()
    {
        if (hovered) return;
        hovered = true;
        NesWindow.Light(nameText, true);
        FieldMenuPointerManager.Instance?.ShowPointer(Rect, false);
        if (Equipment != null) EquipmentPanel.Instance?.ShowModifiers(Equipment, true);
        Preview();
    }

    public void OnUnhovered()
    {
        if (!hovered) return;
        hovered = false;
        NesWindow.Light(nameText, false);
        FieldMenuPointerManager.Instance?.ClearPointer(Rect);
        EquipmentPanel.Instance?.HideModifiers();

        PartyMember member = Member;
        FieldMenu fieldMenu = FieldMenu.For(this);
        if (member != null)
            fieldMenu?.GetPanel<DerivedStatsPanel>(FieldMenu.FieldMenuState.Equipment)?.DisplayDerivedStats(member);
        fieldMenu?.selectedEntry?.RefreshVitals();
    }

    /// <summary>The member as they would be with this line applied, on a copy: the real one is untouched.</summary>
    private void Preview()
    {
        PartyMember member = Member;
        if (member == null) return;
        var preview = new PartyMember();
        member.CopyTo(preview);
        SetSlot(preview, slotType, removes ? null : Equipment?.GetScopedId());
        preview.RecalculateDerivedStats();

        FieldMenu fieldMenu = FieldMenu.For(this);
        fieldMenu?.GetPanel<DerivedStatsPanel>(FieldMenu.FieldMenuState.Equipment)?.DisplayPreviewStats(preview, member);
        FieldMenuPartyEntry card = fieldMenu?.selectedEntry;
        if (card != null)
        {
            card.SetHPDisplay(preview.GetFinalStat("maxhp"), preview.CurrHP);
            card.SetMPDisplay(preview.GetFinalStat("maxmp"), preview.CurrMP);
        }
    }

    private void OnDisable()
    {
        if (hovered) OnUnhovered();
    }
}
