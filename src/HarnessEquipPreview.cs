/*
 * Two coroutine scenarios drive the field menu's equip screen through the harness and check what
 * the lead's party card and the equipment panel show. Both start a new run from the same seed,
 * edit the expedition state directly (relic slot, inventory, party), then press keys and click
 * through HarnessFlows, waiting on menu state before checking. Scenario reads the card's private
 * text and color fields by reflection to compare the hover preview against the real stats.
 * DoubleConfirm samples menu.IsAnimating right after its presses to show that input lands
 * mid-slide and is ignored. A failed wait or precondition ends the coroutine with yield break.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Equip-screen goldens. Scenario hovers Omni Orb in the relic slot's list
/// and expects the lead's card to preview higher HP and MP in green. Backing
/// out with Cancel must drop the preview and the colors, leave the orb
/// unequipped, and show the real numbers again.
/// DoubleConfirm presses Confirm, clicks and presses Cancel while the page
/// slides into EQUIP: the first press opens EQUIP, and nothing else lands
/// mid-slide. Confirm after the slide picks the weapon slot. Switching to the
/// next member behaves the same way, and their page shows their own weapon.
/// </summary>
public static class HarnessEquipPreview {
    /// <summary>
    /// Both scenarios pass this seed to StartNewRun.
    /// </summary>
    private const string Seed = "harness-seed-1";
    /// <summary>
    /// Scoped id used only for the inventory; OrbEntry finds the row by its display label instead.
    /// </summary>
    private const string Orb = "relic:omni_orb";

    // The orb's entry in the equipment submenu, found by its label.
    private static UnequippedEquipmentEntry OrbEntry()
    {
        // Returns null while no submenu panel exists, so the wait for the orb row can poll this
        // every frame.
        EquipmentSubmenuPanel panel = EquipmentSubmenuPanel.Instance;
        if (panel == null) return null;
        // Scans every entry's TMP_Text children for an exact label match; the first matching entry
        // wins, and null means the orb isn't listed yet.
        return panel.GetComponentsInChildren<UnequippedEquipmentEntry>()
            .FirstOrDefault(r => r.GetComponentsInChildren<TMP_Text>()
                .Any(t => t.text == "Omni Orb"));
    }

    // The card's stat text and original colors - private fields, hence reflection.
    private static readonly FieldInfo HpTextField = typeof(FieldMenuBaseMemberEntry).GetField(
        "hpText", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly FieldInfo MpTextField = typeof(FieldMenuBaseMemberEntry).GetField(
        "mpText", BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// Color is a struct, so reading these gives a copy that stays fixed once a preview recolors
    /// the text.
    /// </summary>
    private static readonly FieldInfo HpColorField = typeof(FieldMenuBaseMemberEntry).GetField(
        "originalHPColor", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly FieldInfo MpColorField = typeof(FieldMenuBaseMemberEntry).GetField(
        "originalMPColor", BindingFlags.NonPublic | BindingFlags.Instance);

    public static IEnumerator Scenario(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        // StartNewRun reports failure through ctx.Passed rather than by stopping this coroutine.
        if (!ctx.Passed) yield break;

        ExpeditionState state = ExpeditionState.Instance;
        // The lead is always the first party member, and its card is found by this same object.
        PartyMember lead = state.party.PartyMembers[0];
        // Put back any relic the lead wears, so the slot starts empty; the orb
        // then goes into the inventory.
        if (!string.IsNullOrEmpty(lead.RelicA)) state.Inventory.Add(lead.RelicA, 1);
        lead.RelicA = null;
        state.Inventory.Add(Orb, 1);

        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu, 3);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "menu key opens the field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);

        FieldMenu menu = FieldMenu.Instance;
        // Matched by reference to the member object, not by name.
        FieldMenuPartyEntry entry = menu.partyList.GetEntries().FirstOrDefault(e => e.partyMember == lead);
        if (!ctx.Check(entry != null, "the lead has a card")) yield break;
        // hp and mp are the live text components, so every later check sees their current text and
        // color.
        TMP_Text hp = (TMP_Text)HpTextField.GetValue(entry);
        TMP_Text mp = (TMP_Text)MpTextField.GetValue(entry);
        // Captured before any hover, these colors are the baseline the back-out check compares
        // against.
        Color hpColor = (Color)HpColorField.GetValue(entry);
        Color mpColor = (Color)MpColorField.GetValue(entry);

        // The card's text for a stat when no preview is shown.
        string RealText(string stat, float current) =>
            $"{Mathf.FloorToInt(current)} / {Mathf.FloorToInt(lead.GetFinalStat(stat))}";
        // Formats both texts and colors for failure messages.
        string Detail() => $"HP '{hp.text}' {hp.color}, MP '{mp.text}' {mp.color}";

        // Matched by name and by its parent's name, searching inactive children too; Click then
        // gets null if no button matches.
        HarnessFlows.Click(menu.GetComponentsInChildren<HoverButton>(true)
            .FirstOrDefault(b => b.name == "Equip" && b.transform.parent.name == "FieldMenuMainButtons")?.gameObject);
        yield return ctx.Frames(3);
        // Clicking the lead's card after Equip chooses whose equipment page opens.
        HarnessFlows.Click(entry.gameObject);
        yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Equipment, 3f,
            "Equip then the lead opens EQUIP");
        if (!ctx.Passed) yield break;
        // Lets the page finish sliding before slots are clicked.
        yield return ctx.Wait(0.8f);

        // Opening the empty relic slot fills the submenu with candidates, including the orb added
        // above.
        HarnessFlows.Click(EquipmentPanel.Instance.relicADisplay.gameObject);
        yield return ctx.WaitUntil(() => OrbEntry() != null, 3f, "the relic slot lists Omni Orb");
        if (!ctx.Passed) yield break;
        yield return ctx.Frames(3);

        // Hover is forced on the row's hover target rather than simulated with the mouse; the
        // preview follows hover alone.
        MonoBehaviour orb = HoverTargetUtils.GetHoverTarget(OrbEntry().gameObject);
        FieldCursorNavigator.Instance.ForceHover(orb, true);
        yield return ctx.Frames(3);

        // Green marks a raised stat, so both must be green for the orb's preview.
        ctx.Check(hp.color == Color.green && mp.color == Color.green,
            "hovering Omni Orb previews higher HP and MP in green", Detail());
        // Only inequality with the real text is checked, not the exact previewed values.
        ctx.Check(hp.text != RealText("maxhp", lead.CurrHP) && mp.text != RealText("maxmp", lead.CurrMP),
            "the preview shows the raised maximums", Detail());
        yield return ctx.Screenshot("orb_hovered");

        // Back out: the preview and the colors go and the orb stays
        // unequipped, so the card reads the real numbers again.
        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 3);
        yield return ctx.WaitUntil(() => menu.currentState == FieldMenu.FieldMenuState.Main,
            3f, "Cancel returns to the main screen");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);
        // Hovering must not have equipped the orb.
        ctx.Check(string.IsNullOrEmpty(lead.RelicA), "Omni Orb isn't equipped", lead.RelicA);
        ctx.Check(hp.text == RealText("maxhp", lead.CurrHP) && mp.text == RealText("maxmp", lead.CurrMP),
            "the card shows the real HP and MP again", Detail());
        // Compared with the colors captured before hovering.
        ctx.Check(hp.color == hpColor && mp.color == mpColor, "the card's HP and MP aren't colored anymore",
            Detail());
        yield return ctx.Screenshot("main_after_back_out");
    }

    public static IEnumerator DoubleConfirm(HarnessContext ctx)
    {
        yield return HarnessFlows.StartNewRun(ctx, Seed);
        if (!ctx.Passed) yield break;

        ExpeditionState state = ExpeditionState.Instance;
        // The run's party is replaced wholesale; lead and next member are both read from this new
        // party.
        state.party = PartyProgressionSimulator.CreatePartyThroughFloor(1, 4);
        PartyMember lead = state.party.PartyMembers[0];
        string weapon = lead.Mainhand;
        // With no job, the job check is treated as passing and only the passive hook decides.
        JobJson leadJob = lead.currentJob?.GetHeader();

        // A weapon the lead can wield other than the one already held.
        WeaponJson spare = GameDatabase.Instance.GetAll<WeaponJson>()
            .FirstOrDefault(w => w.GetScopedId() != weapon
                && LuaPassiveHooks.CanEquip(lead, w, leadJob == null || leadJob.CanEquip(w)));
        // Without a second wieldable weapon the mid-slide equip click has nothing to test, so the
        // scenario stops.
        if (!ctx.Check(spare != null, "a weapon the lead can wield exists")) yield break;
        // Adding it to the inventory is what makes it show in the weapon slot's list.
        state.Inventory.Add(spare.GetScopedId(), 1);

        yield return ctx.Press(KeyBindingManager.GameAction.FieldMenu, 3);
        yield return ctx.WaitUntil(HarnessFlows.FieldMenuOpen, 5f, "menu key opens the field menu");
        if (!ctx.Passed) yield break;
        yield return ctx.Wait(0.6f);

        FieldMenu menu = FieldMenu.Instance;
        CursorModeService.RequestKeyboardMode(true);
        GameObject equipButton = HarnessFlows.MainButton(menu, "Equip");
        // Focus EQUIP without clicking it.
        FieldCursorNavigator.Instance.ForceHover(HoverTargetUtils.GetHoverTarget(equipButton), false);
        yield return ctx.Frames(2);
        // Confirm acts on the hovered button, so the scenario stops unless EQUIP holds the cursor.
        if (!ctx.Check(HarnessFlows.HoverName() == "Equip", "the cursor is on EQUIP", HarnessFlows.HoverName()))
            yield break;

        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 1);
        // Sampled right after the first press; if the slide already ended, the later presses
        // wouldn't test mid-slide input.
        bool slidingAfterFirst = menu.IsAnimating;
        // Two more presses while the page is still sliding.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 1);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 1);
        bool slidingDuringPresses = menu.IsAnimating;
        // The state changes with the first press even while sliding; later presses must not go
        // deeper.
        ctx.Check(menu.currentState == FieldMenu.FieldMenuState.Equipment, "the first Confirm opens EQUIP",
            menu.currentState.ToString());
        ctx.Check(slidingAfterFirst && slidingDuringPresses, "the later presses land while the page slides",
            $"{slidingAfterFirst}/{slidingDuringPresses}");

        // Mouse clicks mid-slide must neither pick a slot nor equip anything.
        EquipmentPanel panel = EquipmentPanel.Instance;
        // No yield between the click and the check, so both happen in the same frame, still
        // mid-slide.
        HarnessFlows.Click(panel.rhandDisplay.gameObject);
        ctx.Check(panel.SelectedSlotScope == null, "a mouse click on the weapon slot mid-slide picks nothing",
            panel.SelectedSlotScope);

        // Entries are matched by reference to the spare weapon's data object.
        UnequippedEquipmentEntry sparedEntry = panel.submenuPanel.GetComponentsInChildren<UnequippedEquipmentEntry>()
            .FirstOrDefault(r => ReferenceEquals(r.Equipment, spare));
        // If the row isn't listed yet, only this click is skipped; the rest of the scenario still
        // runs.
        if (ctx.Check(sparedEntry != null, $"the hovered weapon slot already lists {spare.displayName} mid-slide"))
        {
            HarnessFlows.Click(sparedEntry.gameObject);
            ctx.Check(lead.Mainhand == weapon, $"a mouse click on {spare.displayName} mid-slide equips nothing",
                $"{weapon ?? "none"} -> {lead.Mainhand ?? "none"}");
        }

        yield return ctx.Press(KeyBindingManager.GameAction.Cancel, 1);
        // The back-out press also has to land during the slide to count.
        bool slidingDuringBack = menu.IsAnimating;
        ctx.Check(slidingDuringBack, "Cancel lands while the page slides");
        yield return ctx.Screenshot("equip_mid_slide");

        // Once the slide ends, the state must still be Equipment, showing Cancel was ignored.
        yield return ctx.WaitUntil(() => !menu.IsAnimating, 3f, "the page finishes sliding");
        if (!ctx.Passed) yield break;
        ctx.Check(menu.currentState == FieldMenu.FieldMenuState.Equipment, "Cancel mid-slide didn't back out",
            menu.currentState.ToString());
        ctx.Check(panel.SelectedSlotScope == null, "no slot was picked mid-slide", panel.SelectedSlotScope);
        ctx.Check(lead.Mainhand == weapon, "the weapon is unchanged", $"{weapon} -> {lead.Mainhand}");

        yield return ctx.Frames(3);
        // The pauses around this press put it after the slide; it should pick the weapon slot,
        // whose scope string is "weapon".
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.Frames(3);
        ctx.Check(panel.SelectedSlotScope == "weapon", "Confirm after the slide picks the weapon slot",
            panel.SelectedSlotScope ?? "none");
        // Picking a slot only opens its list; Mainhand must still match.
        ctx.Check(lead.Mainhand == weapon, "and equips nothing yet", lead.Mainhand);
        yield return ctx.Screenshot("equip_slot_picked");

        // Switching members slides the page the same way.
        PartyMember next = state.party.PartyMembers.Count > 1 ? state.party.PartyMembers[1] : null;
        // Without a second member the switch steps can't run, so the scenario stops.
        if (!ctx.Check(next != null, "the party has a second member")) yield break;

        yield return ctx.Press(KeyBindingManager.GameAction.NextMember, 1);
        // Sampled right after NextMember, as with the first Confirm.
        bool slidingOnSwitch = menu.IsAnimating;
        ctx.Check(slidingOnSwitch, "Next Member slides the page");
        // Same mouse and keyboard inputs as before, now during the member switch.
        HarnessFlows.Click(panel.rhandDisplay.gameObject);
        ctx.Check(panel.SelectedSlotScope == null, "a mouse click on the weapon slot mid-switch picks nothing",
            panel.SelectedSlotScope);
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 1);
        ctx.Check(panel.SelectedSlotScope == null, "Confirm mid-switch picks nothing", panel.SelectedSlotScope);

        yield return ctx.WaitUntil(() => !menu.IsAnimating, 3f, "the next member's page finishes sliding");
        if (!ctx.Passed) yield break;
        // The selected entry must hold the second member object, not just any card.
        ctx.Check(menu.selectedEntry != null && menu.selectedEntry.partyMember == next,
            "the page shows the second member", menu.selectedEntry?.partyMember?.Name ?? "nobody");
        // Null when the slot is empty; an empty slot and no weapon count as a match.
        string shown = panel.rhandDisplay.equipmentData?.GetScopedId();
        ctx.Check(shown == next.Mainhand, "with their weapon in the slot",
            $"shows {shown ?? "empty"}, has {next.Mainhand ?? "none"}");
        ctx.Check(panel.SelectedSlotScope == null, "and no slot picked", panel.SelectedSlotScope);

        yield return ctx.Frames(3);
        // Same settle, press and settle as after the first slide.
        yield return ctx.Press(KeyBindingManager.GameAction.Confirm, 3);
        yield return ctx.Frames(3);
        ctx.Check(panel.SelectedSlotScope == "weapon", "Confirm after the switch picks their weapon slot",
            panel.SelectedSlotScope ?? "none");
        yield return ctx.Screenshot("next_member_slot_picked");
    }
}
