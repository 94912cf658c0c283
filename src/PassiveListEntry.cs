/*
 * Shows one passive of a member and lets a left click switch it on or off, then refreshes the
 * derived stats panel. Equipment-granted and permanent passives are locked, and read-only rows
 * ignore clicks. Hovering claims the stats preview guard and, after a short delay, shows the stats
 * of a copy of the member with the passive flipped, mirroring the copy's HP and MP onto the
 * selected entry. Unhover, when this row is still the owner, restores the real stats and vitals.
 * The static Toggle, Instance and Row helpers work from a member and a header without needing a
 * row.
 */
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(HoverSelectable))]
public class PassiveListEntry : MonoBehaviour, IHoverTarget, IPointerClickHandler
{
    [Header("UI References")]
    [SerializeField] private Image background;
    [SerializeField] private TextMeshProUGUI nameText;
    [SerializeField] private FieldMenuTooltipTarget tooltipTarget;

    private PassiveInstance passive;
    private PartyMember target;

    private bool isEquipmentPassive;
    private bool isPermanentPassive;
    private bool isReadOnly;
    /// <summary>
    /// Locked rows can't be toggled or previewed; on hover they only show their tooltip and stats.
    /// </summary>
    private bool IsLocked => isEquipmentPassive || isPermanentPassive;
    private Coroutine previewRoutine;
    /// <summary>
    /// Set only for unlocked rows while hovered; the delayed preview checks it, and UpdateVisual
    /// relights the name when it is set.
    /// </summary>
    private bool isHovered;

    public void Initialize(PassiveInstance instance, PartyMember member, bool isEquipment, bool allowInteraction, bool isPermanent = false)
    {
        passive = instance;
        target = member;
        isEquipmentPassive = isEquipment;
        isPermanentPassive = isPermanent;
        isReadOnly = !allowInteraction;

        // Without a passive the row shows a placeholder and an empty tooltip; clicks and the hover
        // preview then do nothing, since both check the passive first.
        if (passive == null)
        {
            if (nameText != null)
                nameText.text = "[missing passive]";

            if (tooltipTarget != null)
                tooltipTarget.tooltipDescription = string.Empty;

            UpdateVisual();
            return;
        }

        var header = passive.GetHeader();

        if (nameText != null)
            nameText.text = header?.Json.displayName ?? $"[{passive.passiveId}]";

        if (tooltipTarget != null)
            tooltipTarget.tooltipDescription = header?.GetDescription(new PassiveLua(instance)) ?? string.Empty;

        UpdateVisual();
    }

    private void UpdateVisual()
    {
        if (background == null || nameText == null)
            return;

        // Lighting is cleared before colouring and put back at the end for a hovered row. Branch
        // order sets precedence: equipment over permanent over learned state. A passive that is
        // none of these and not learned matches no branch and keeps its current colours.
        NesWindow.Light(nameText, false);

        if (passive == null)
        {
            background.color = Color.clear;
            nameText.color = Color.white;
        }
        else if (isEquipmentPassive)
        {
            background.color = new Color(0.2f, 0.2f, 0.2f);
            nameText.color = Color.gray;
        }
        else if (isPermanentPassive)
        {
            background.color = new Color(0.3f, 0.15f, 0.35f);
            nameText.color = new Color(0.85f, 0.7f, 1f);
        }
        else if (passive.learned && passive.isActive)
        {
            background.color = new Color(0.1f, 0.4f, 0.1f);
            nameText.color = new Color(0.6f, 1f, 0.6f);
        }
        else if (passive.learned && !passive.isActive)
        {
            background.color = new Color(0.4f, 0.1f, 0.1f);
            nameText.color = new Color(1f, 0.6f, 0.6f);
        }

        if (isHovered)
            NesWindow.Light(nameText, true);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // A click needs a member and a passive, an interactive row, the left button and an
        // unlocked passive; a refused Toggle leaves the visuals and stats untouched.
        if (target == null || passive == null)
            return;

        if (isReadOnly)
            return;

        if (eventData.button != PointerEventData.InputButton.Left)
            return;

        if (IsLocked)
            return;

        if (!Toggle(target, passive))
            return;

        UpdateVisual();

        var fieldMenu = FieldMenu.For(this);
        var statsPanel = fieldMenu?.GetPanel<DerivedStatsPanel>(FieldMenu.FieldMenuState.Passives);
        statsPanel?.DisplayDerivedStats(target);
    }

    /// <summary>
    /// Flips a learned passive on or off for a member. A passive that the
    /// member's equipment also grants can't be switched off. The derived
    /// stats are recalculated afterwards. Returns whether anything changed.
    /// </summary>
    /// <summary>Toggles the member's own instance of the passive <paramref name="header"/> describes.</summary>
    public static bool Toggle(PartyMember target, PassiveHeader header)
    {
        return Toggle(target, Instance(target, header));
    }

    /// <summary>The member's instance of a passive, or null when they do not know it.</summary>
    private static PassiveInstance Instance(PartyMember member, PassiveHeader header)
    {
        // Null when the member, its known passives or the header are null; otherwise the match is
        // by header reference, and null is returned when the member doesn't know the passive.
        if (member?.AllKnownPassives == null || header == null) return null;
        return member.AllKnownPassives.Values.FirstOrDefault(p => p.GetHeader() == header);
    }

    /// <summary>
    /// One of the member's passives as a pack row: its id, name and words, whether it is learned
    /// and on, and whether the member's gear holds it on.
    /// </summary>
    public static MoonSharp.Interpreter.Table Row(MoonSharp.Interpreter.Script s, PartyMember member, PassiveHeader header)
    {
        PassiveInstance passive = Instance(member, header);
        string id = header.Json.id;
        // Keys read by scripts: description is empty when the member doesn't know the passive,
        // locked is true when the member's equipment grants the same passive id, and icon and
        // tooltip both use the "sigil:" prefix plus the id.
        var row = new MoonSharp.Interpreter.Table(s);
        row["id"] = id;
        row["name"] = string.IsNullOrEmpty(header.Json.displayName) ? id : header.Json.displayName;
        row["description"] = passive != null
            ? KeywordGlossary.Highlight(LuaJsonOverrides.GetDescription(header, new PassiveLua(passive)) ?? "") : "";
        row["learned"] = passive != null && passive.learned;
        row["active"] = passive != null && passive.isActive;
        row["locked"] = passive != null && member.GetEquipmentPassiveInstances().Any(p => p.passiveId == passive.passiveId);
        row["icon"] = "sigil:" + id;
        row["tooltip"] = "sigil:" + id;
        return row;
    }

    public static bool Toggle(PartyMember target, PassiveInstance passive)
    {
        // Unlearned passives never change. Example: switching off an active passive that the
        // member's gear also grants is refused, returning false with no change, while an inactive
        // one can still be switched on.
        if (target == null || passive == null || !passive.learned)
            return false;

        var wasActive = passive.isActive;
        var wantActive = !passive.isActive;
        if (!wantActive && target.GetEquipmentPassiveInstances().Any(p => p.passiveId == passive.passiveId))
            return false;

        passive.isActive = wantActive;

        // The unapply or equip hook runs only on a real change of state, and the derived stats are
        // recomputed after the hook.
        if (wasActive && !passive.isActive)
            target.OnPassiveUnapply(passive);
        else if (!wasActive && passive.isActive)
            target.OnPassiveEquip(passive);

        target.RecalculateDerivedStats();
        return true;
    }

    public void OnHovered()
    {
        // The guard is claimed and the pointer shown even for rows without data and for locked
        // rows, so the matching unhover can release them.
        DerivedStatsPreviewGuard.Claim(this);
        FieldMenuPointerManager.Instance?.ShowPointer(transform as RectTransform);

        if (target == null || passive == null)
            return;

        if (IsLocked)
        {
            if (tooltipTarget != null && !string.IsNullOrEmpty(tooltipTarget.tooltipDescription))
                ShowTooltipOnActiveHost(tooltipTarget.tooltipDescription);

            // Locked passives (equipment-fixed / permanent) are not eligible to
            // toggle, so no hover-preview animation — just refresh the stats panel.
            var statsPanel = FieldMenu.For(this)?.GetPanel<DerivedStatsPanel>(FieldMenu.FieldMenuState.Status);
            statsPanel?.DisplayDerivedStats(target);
            return;
        }

        isHovered = true;
        NesWindow.Light(nameText, true);

        // Restarting keeps at most one pending preview per row.
        if (previewRoutine != null)
            StopCoroutine(previewRoutine);

        previewRoutine = StartCoroutine(PreviewAfterDelay());

        if (tooltipTarget != null && !string.IsNullOrEmpty(tooltipTarget.tooltipDescription))
            ShowTooltipOnActiveHost(tooltipTarget.tooltipDescription);
    }

    private void ShowTooltipOnActiveHost(string description)
    {
        var fieldMenu = FieldMenu.For(this);
        if (fieldMenu != null)
        {
            fieldMenu.ShowTooltip(description);
            return;
        }
        if (RecruitMenu.Instance != null)
        {
            RecruitMenu.Instance.ShowTooltip(description);
            return;
        }
        // Fallback order: field menu, then the recruit menu singleton, then a RecruitSlayMenu
        // parent, searched including inactive objects.
        var slayMenu = GetComponentInParent<RecruitSlayMenu>(true);
        slayMenu?.ShowTooltip(description);
    }

    private IEnumerator PreviewAfterDelay()
    {
        // The wait uses unscaled time, so the preview still appears when the time scale is zero; a
        // row left within 0.05 s never previews.
        yield return new WaitForSecondsRealtime(0.05f);

        if (!isHovered)
        {
            previewRoutine = null;
            yield break;
        }

        if (target == null || passive == null)
        {
            previewRoutine = null;
            yield break;
        }

        // Preview from a COPY of the member so hovering never flips the real passive.
        PartyMember previewMember = new PartyMember();
        target.CopyTo(previewMember);

        bool equippedSource = target.GetEquipmentPassiveInstances()
            .Any(p => p.passiveId == passive.passiveId);

        // Mirrors Toggle's refusal: if the flip would switch off a gear-granted passive, the copy
        // keeps the current state and the preview shows unchanged stats.
        bool nextState = !passive.isActive;
        if (!nextState && equippedSource)
            nextState = passive.isActive;

        previewMember.AllKnownPassives[passive.passiveId].isActive = nextState;
        previewMember.RecalculateDerivedStats();

        var fieldMenu = FieldMenu.For(this);
        var statsPanel = fieldMenu?.GetPanel<DerivedStatsPanel>(FieldMenu.FieldMenuState.Status);
        statsPanel?.DisplayPreviewStats(previewMember, target);

        // Mirror the copy's HP/MP onto the selected entry so its bars
        // preview the change.
        var previewEntry = fieldMenu?.selectedEntry;
        if (previewEntry != null)
        {
            previewEntry.SetHPDisplay(previewMember.GetFinalStat("maxhp"), previewMember.CurrHP);
            previewEntry.SetMPDisplay(previewMember.GetFinalStat("maxmp"), previewMember.CurrMP);
        }

        previewRoutine = null;
    }

    public void OnUnhovered()
    {
        // Only the current guard owner clears the pointer and restores the stats, vitals and meta
        // data, so an entry hovered later keeps its preview; the coroutine is stopped and the
        // visuals reset either way.
        bool currentOwner = DerivedStatsPreviewGuard.Release(this);
        if (currentOwner)
            FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);

        isHovered = false;
        UpdateVisual();

        if (previewRoutine != null)
        {
            StopCoroutine(previewRoutine);
            previewRoutine = null;
        }

        // Restore stats to the real (unmodified) character
        var fieldMenu = FieldMenu.For(this);
        if (currentOwner)
        {
            var statsPanel = fieldMenu?.GetPanel<DerivedStatsPanel>(FieldMenu.FieldMenuState.Passives);
            statsPanel?.DisplayDerivedStats(target);

            // Snap the vitals back to the real character
            fieldMenu?.selectedEntry?.RefreshVitals();
            ShowMetaDataOnActiveHost();
        }
    }

    private void ShowMetaDataOnActiveHost()
    {
        var fieldMenu = FieldMenu.For(this);
        if (fieldMenu != null)
        {
            fieldMenu.ShowMetaData();
            return;
        }
        if (RecruitMenu.Instance != null)
        {
            RecruitMenu.Instance.ShowMetaData();
            return;
        }
        var slayMenu = GetComponentInParent<RecruitSlayMenu>(true);
        slayMenu?.ShowMetaData();
    }
}
