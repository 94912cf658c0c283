using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Map;

/// <summary>
/// The teaching moment for loot you cannot wear yet: instead of a plain tip,
/// guide the player through equipping it, right where it is needed.
///
/// This walks the whole chore: open the field menu, pick EQUIP, pick who can
/// wear it, pick the slot, take it off. Every control is pointed at, and the
/// field menu stays on the pages of the chore while it is open. The lesson is
/// not over until the item is worn.
///
/// It plants its own arrows on top of the menu it points into rather than
/// holding a popup across it, because the things worth pointing at sit inside
/// that menu.
///
///   * After a win (<see cref="OnLootWon"/>): the fight's loot has an item that
///     someone in the party can equip. Remembered until <see cref="CanTeach"/>
///     confirms it is still true.
///   * Later (<see cref="CanTeach"/>): the remembered item is still in the bag.
///     An item that has left the bag is forgotten rather than asked for later.
/// </summary>
public static class EquipLesson
{
    public const string TipId = "equip";

    /// <summary>
    /// Shares none of the other lessons' flags: the player may already have been
    /// shown equipping back in town, in which case the next item that goes
    /// unworn is exactly the moment to teach it in the field.
    /// </summary>
    public const string DoneTipId = "equip_done";

    /// <summary>
    /// The loot item to teach with, from the win just left, held only while it is
    /// still true.
    /// </summary>
    private static string pendingItemId;

    /// <summary>
    /// The run the running lesson belongs to. Losing, fleeing, or being sent back
    /// to the world map in any other way rebuilds the team, so <see cref="StillOn"/>
    /// also checks this is still the same one.
    /// </summary>
    private static ExpeditionState run;

    /// <summary>
    /// The item the lesson is about, once the lesson has begun —
    /// scoped exactly as the equip screen wants it. Null when no
    /// lesson is running.
    /// </summary>
    private static string itemId;

    /// <summary>
    /// Who can wear it, claimed when the lesson begins and fixed for the whole
    /// lesson. It is what the member row is locked to.
    /// </summary>
    private static readonly List<PartyMember> wearers = new List<PartyMember>();

    /// <summary>The item's name, for the guide's text.</summary>
    private static string itemName;

    /// <summary>
    /// The member expected to wear it, or who did wear it, for the guide's text.
    /// </summary>
    private static string wearerName;

    /// <summary>
    /// True while the lesson runs: the field menu may not be left meanwhile.
    /// </summary>
    public static bool Locks
    {
        get
        {
            if (itemId == null)
            {
                return false;
            }

            // The run is gone, the map is gone, or the item has left the bag —
            // there is nothing left to point at. Stand down rather than trap input.
            if (!StillOn())
            {
                Abandon();
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Finds the first of a victory's items someone in the party could wear, and
    /// remembers it for <see cref="CanTeach"/>.
    /// Keyed on the item id rather than the slot, because a second relic or
    /// weapon is exactly the duplicate that goes unworn.
    /// </summary>
    public static void OnLootWon(IEnumerable<string> loot)
    {
        // Only one pending item at a time, and none is recorded while a lesson runs, so a second
        // win cannot replace the item already being taught.
        if (loot == null || pendingItemId != null || itemId != null)
        {
            return;
        }

        List<PartyMember> party = Party();
        // Takes the first item in loot order that any member can wear; null when none qualifies,
        // which leaves nothing pending.
        pendingItemId = loot.FirstOrDefault(id =>
        {
            EquipmentJson gear = Gear(id);
            return gear != null && party.Any(m => CanWear(m, gear));
        });
    }

    /// <summary>
    /// True while no lesson is running, the item <see cref="OnLootWon"/> recorded
    /// is still in the bag, and someone in the party can wear it. An item that has
    /// left the bag is forgotten.
    /// </summary>
    public static bool CanTeach()
    {
        if (pendingItemId == null || itemId != null || ExpeditionState.Instance == null)
        {
            return false;
        }

        // A sold, used or dropped item clears the pending id for good, so a later win can record a
        // fresh one.
        if (!InBag(pendingItemId))
        {
            pendingItemId = null;
            return false;
        }

        // Nobody in the party can wear it right now.
        PartyMember wearer = Wearer(pendingItemId);
        // The pending id is kept here, so a party change that brings in a wearer can still make it
        // teachable later.
        if (wearer == null)
        {
            return false;
        }

        // Names are cached only on success, so the guide text reflects the wearer chosen at this
        // check.
        itemName = Gear(pendingItemId).displayName;
        wearerName = wearer.Name;
        return true;
    }

    /// <summary>
    /// Called by <see cref="TutorialTips.Flush"/>. Re-checks rather than trusting
    /// the schedule, since what happened before it may have changed the bag.
    ///
    /// Opens no tip of its own: the first thing it shows is the field menu button
    /// being pointed at.
    /// </summary>
    internal static void Begin()
    {
        // Re-checked because the bag or party may have changed since the tip was scheduled; a
        // failed check drops the tip rather than leaving it queued.
        if (!CanTeach())
        {
            TutorialTips.Forget(TipId);
            return;
        }

        run = ExpeditionState.Instance;
        // The pending id moves to the running one, so OnLootWon and CanTeach both refuse until the
        // lesson stops.
        itemId = pendingItemId;
        pendingItemId = null;

        EquipmentJson gear = Gear(itemId);
        wearers.Clear();
        // Wearers are captured once here; later job or passive changes do not widen or narrow the
        // member lock.
        wearers.AddRange(Party().Where(m => CanWear(m, gear)));

        // Not counted as shown until the item is actually worn.
        TutorialTips.UnmarkShown(TipId);
        LessonGuide.Show(GuideStep);
    }

    /// <summary>
    /// Ends the lesson when the item is actually worn, by anyone — equipping is
    /// the lesson, and the player may go looking for a better wearer.
    /// </summary>
    public static void OnEquipped(PartyMember member, string scopedId)
    {
        // Matched on the scoped id, so equipping a different copy or item does not end the lesson.
        if (itemId == null || member == null || scopedId != itemId)
        {
            return;
        }

        wearerName = member.Name;
        TutorialTips.MarkShown(TipId);
        // Stop clears itemId, so the Locks read inside any callback after this already reports
        // false.
        Stop();

        TutorialTips.OnEquipLessonDone();
    }

    /// <summary>Fills the names into a line of lesson copy.</summary>
    public static string Fill(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        return text
            .Replace("{item}", itemName ?? "the new gear")
            .Replace("{member}", wearerName ?? "your adventurer");
    }

    /// <summary>
    /// Whether the field menu should stay open against a Cancel: true while the
    /// lesson runs, except on an inspect copy of the menu.
    /// </summary>
    public static bool HoldsOpen(FieldMenu menu)
    {
        return menu != null && !menu.IsInspectCopy && Locks;
    }

    /// <summary>
    /// Which pages the field menu may be on. While the lesson runs, only the main
    /// page, the equipment page and exit.
    /// </summary>
    public static bool AllowsPage(FieldMenu menu, FieldMenu.FieldMenuState state)
    {
        if (menu == null || menu.IsInspectCopy || !Locks)
        {
            return true;
        }

        return state == FieldMenu.FieldMenuState.Main
            || state == FieldMenu.FieldMenuState.Equipment
            || state == FieldMenu.FieldMenuState.Exit;
    }

    /// <summary>
    /// The member to have selected when the equip screen opens. Moved to someone
    /// who can wear the item while a lesson runs, since that is the whole point;
    /// free the moment the lock lifts.
    /// </summary>
    public static PartyMember PreferredMember(PartyMember member)
    {
        // A null or non-wearer member is swapped for the lead wearer; if the wearer list is empty
        // the caller's member stands.
        if (Locks && !wearers.Contains(member))
        {
            return LeadWearer() ?? member;
        }

        return member;
    }

    /// <summary>
    /// What the guide should point at right now.
    ///
    ///   * Closed: the menu button.
    ///   * Main page: EQUIP.
    ///   * On the equip screen with a member who cannot wear the item: the line
    ///     asks for another member instead.
    ///   * On a member who can: their slot, then the item among the row that opens.
    /// </summary>
    private static string GuideStep()
    {
        if (!Locks)
        {
            return null;
        }

        // A non-null result overrides the menu walk; an empty string means point at nothing at
        // all.
        string unavailable = UiGame.PackLessonStep(itemId, wearers, LeadWearer());
        if (unavailable != null)
        {
            return unavailable.Length > 0 ? unavailable : null;
        }

        FieldMenu menu = FieldMenu.Instance;
        if (menu == null || !menu.gameObject.activeInHierarchy)
        {
            return "field_menu_button";
        }

        if (menu.currentState == FieldMenu.FieldMenuState.Main)
        {
            return "menu_equip@left";
        }

        // Any page other than Main or Equipment, such as Exit, gets no arrow.
        if (menu.currentState != FieldMenu.FieldMenuState.Equipment)
        {
            return null;
        }

        PartyMember selected = menu.GetSelectedEntry()?.partyMember;
        if (selected == null)
        {
            return null;
        }

        if (!wearers.Contains(selected))
        {
            return "equip_lesson_wearer";
        }

        EquipmentPanel panel = EquipmentPanel.Instance;
        // The slot arrow stays until both a slot is chosen and the item's row is drawn in the list
        // that opens.
        if (panel == null || string.IsNullOrEmpty(panel.SelectedSlotScope) || ItemRow() == null)
        {
            return "equip_lesson_slot@left";
        }

        return "equip_lesson_item@left";
    }

    /// <summary>
    /// The row the list is currently drawn for the item being taught, or null.
    /// </summary>
    public static UnequippedEquipmentEntry ItemRow()
    {
        EquipmentSubmenuPanel list = EquipmentSubmenuPanel.Instance;
        if (itemId == null || list == null || !list.isActiveAndEnabled)
        {
            return null;
        }

        return list.GetComponentsInChildren<UnequippedEquipmentEntry>()
            .FirstOrDefault(row => row.Equipment != null && row.Equipment.GetScopedId() == itemId);
    }

    /// <summary>
    /// The slot row the item would be worn in, on whichever member the equip
    /// screen is showing. A relic goes to the second relic slot only when the
    /// first is taken and the second is free. Null when there is no lesson or the
    /// item's kind has no slot here.
    /// </summary>
    public static EquippedEquipmentEntry SlotDisplay()
    {
        EquipmentPanel panel = EquipmentPanel.Instance;
        PartyMember selected = FieldMenu.Instance?.GetSelectedEntry()?.partyMember;
        if (itemId == null || panel == null || selected == null)
        {
            return null;
        }

        // The type is the text before the first ':'; with no ':' IndexOf gives -1, clamped to 0,
        // so the type is empty and the switch falls to default.
        string type = itemId.Substring(0, Mathf.Max(0, itemId.IndexOf(':')));
        switch (type)
        {
            case "weapon": return panel.rhandDisplay;
            case "offhand": return panel.lhandDisplay;
            case "chest": return panel.chestDisplay;
            case "relic":
                // With both relic slots full, relic A is pointed at, so the item replaces the
                // first relic.
                if (!string.IsNullOrEmpty(selected.RelicA) && string.IsNullOrEmpty(selected.RelicB))
                {
                    return panel.relicBDisplay;
                }
                return panel.relicADisplay;
            default: return null;
        }
    }

    /// <summary>
    /// The lead wearer's card on the field menu's own member switcher — the same
    /// object the player taps to change character. Null when there is no lesson,
    /// no switcher, or no card for that member.
    /// </summary>
    public static RectTransform WearerCard()
    {
        FieldMenu menu = FieldMenu.Instance;
        FieldMenuMemberSwitcher switcher = menu != null ? menu.MemberSwitcher : null;
        PartyMember member = itemId != null ? LeadWearer() : null;

        GameObject slot = switcher != null && member != null ? switcher.SlotFor(member) : null;
        return slot != null ? slot.transform as RectTransform : null;
    }

    /// <summary>
    /// The run is still this one, the map is still up, and the item is still in
    /// the bag.
    /// </summary>
    private static bool StillOn()
    {
        // Reference equality on the run: a rebuilt ExpeditionState after a loss or flight counts
        // as a different run.
        return run != null
            && run == ExpeditionState.Instance
            && MapPlayerTracker.Instance != null
            && InBag(itemId);
    }

    /// <summary>Drops the lesson without marking it shown or flagging it done.</summary>
    private static void Abandon()
    {
        Stop();
        TutorialTips.Forget(TipId);
    }

    /// <summary>
    /// Ends the lesson, takes down its arrows and gives the field menu its
    /// buttons back.
    /// </summary>
    private static void Stop()
    {
        run = null;
        itemId = null;
        wearers.Clear();
        // Hide only acts if this lesson's delegate is still the one shown.
        LessonGuide.Hide(GuideStep);
        FieldMenu.Instance?.RestoreLessonButtons();
    }

    private static List<PartyMember> Party()
    {
        return ExpeditionState.Instance?.party?.PartyMembers ?? new List<PartyMember>();
    }

    private static PartyMember Wearer(string id)
    {
        EquipmentJson gear = Gear(id);
        if (gear == null)
        {
            return null;
        }

        List<PartyMember> wearers = Party().Where(m => CanWear(m, gear)).ToList();
        // Prefers a member with the matching slot free; otherwise the first who can wear it, or
        // null.
        return wearers.FirstOrDefault(m => SlotEmpty(m, id)) ?? wearers.FirstOrDefault();
    }

    private static PartyMember LeadWearer()
    {
        return wearers.FirstOrDefault(m => SlotEmpty(m, itemId)) ?? wearers.FirstOrDefault();
    }

    private static bool SlotEmpty(PartyMember member, string id)
    {
        string type = id.Substring(0, Mathf.Max(0, id.IndexOf(':')));
        switch (type)
        {
            case "weapon": return string.IsNullOrEmpty(member.Mainhand);
            case "offhand": return string.IsNullOrEmpty(member.Offhand);
            case "chest": return string.IsNullOrEmpty(member.Chest);
            // A relic counts as having room if either of its two slots is free.
            case "relic": return string.IsNullOrEmpty(member.RelicA) || string.IsNullOrEmpty(member.RelicB);
            default: return false;
        }
    }

    private static bool CanWear(PartyMember member, EquipmentJson gear)
    {
        if (member == null || gear == null)
        {
            return false;
        }

        JobJson job = member.currentJob?.GetHeader();
        // A member with no job header is treated as fitting; passive hooks then get the final say.
        bool fits = job == null || job.CanEquip(gear);
        return LuaPassiveHooks.CanEquip(member, gear, fits);
    }

    private static EquipmentJson Gear(string id)
    {
        return string.IsNullOrEmpty(id)
            ? null
            : GameDatabase.Instance.Get(id) as EquipmentJson;
    }

    private static bool InBag(string id)
    {
        return id != null
            && ExpeditionState.Instance?.Inventory != null
            && ExpeditionState.Instance.Inventory.GetAll().Any(slot => slot.itemId == id && slot.count > 0);
    }
}
