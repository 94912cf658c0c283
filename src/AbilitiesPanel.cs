/*
 * Builds a scrollable list of ability entries for a party member. Learned, non-temporary actions
 * come first, then equipment-granted actions that are not already listed, and any action whose
 * header is marked hidden is skipped. Each rebuild destroys the old entries, gives the new
 * entries' hover targets to the shared cursor navigator and hovers the first one. On enable, the
 * remembered first entry is hovered again a frame later, and scrollbar navigation is switched off.
 * A snap-to-selection helper is requested on the enclosing ScrollRect both on enable and after
 * each rebuild.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class AbilitiesPanel : FieldMenuSubPanelBottom
{
    [SerializeField] private Transform contentRoot;
    [SerializeField] private GameObject abilityEntryPrefab;

    private readonly List<GameObject> spawnedEntries = new List<GameObject>();
    private GameObject firstEntry;
    private const float RecruitAbilityPreferredHeight = 60f;
    /// <summary>
    /// Null until IsRecruitMenuPanel first runs, then caches the parent lookup for the panel's
    /// lifetime.
    /// </summary>
    private bool? isRecruitMenuPanel;

    private void OnEnable()
    {
        // firstEntry is only set by DisplayAbilities, so an enable before any display hovers
        // nothing.
        if (firstEntry != null)
        {
            FieldCursorNavigator nav = FieldCursorNavigator.Instance;
            if (nav != null)
                StartCoroutine(SelectFirstEntryNextFrame(nav, HoverTargetUtils.GetHoverTarget(firstEntry)));
        }

        DisableScrollbars();
        AttachSnapper();
    }

    public void DisplayAbilities(PartyMember member)
    {
        ClearEntries();

        // A null member leaves the list empty and returns before the navigator or firstEntry are
        // touched.
        if (member == null) return;

        // Holds the ids shown by the first loop, so an action that is both learned and granted by
        // equipment appears once.
        HashSet<string> learnedIds = new HashSet<string>();

        foreach (ActionMember learnedAction in member.GetAllLearnedActions())
        {
            if (!learnedAction.learned || learnedAction.isTemporary) continue;
            if (learnedAction.Source is not ActionHeader header) continue;
            if (header.Json.hideFromActionScreen) continue;

            GameObject entry = Instantiate(abilityEntryPrefab, contentRoot);
            AbilityEntry abilityEntry = entry.GetComponent<AbilityEntry>();
            // Falls back to adding the component when the prefab lacks one.
            if (abilityEntry == null) abilityEntry = entry.AddComponent<AbilityEntry>();
            abilityEntry.Initialize(header, member);
            ApplyPreferredHeightOverride(entry);

            spawnedEntries.Add(entry);
            learnedIds.Add(learnedAction.actionId);
        }

        foreach (ActionMember equipAction in member.GetEquipmentActionMembers())
        {
            if (learnedIds.Contains(equipAction.actionId)) continue;
            if (equipAction.Source is not ActionHeader header) continue;
            if (header.Json.hideFromActionScreen) continue;

            GameObject entry = Instantiate(abilityEntryPrefab, contentRoot);
            AbilityEntry abilityEntry = entry.GetComponent<AbilityEntry>();
            if (abilityEntry == null) abilityEntry = entry.AddComponent<AbilityEntry>();
            abilityEntry.Initialize(header, member);
            ApplyPreferredHeightOverride(entry);

            spawnedEntries.Add(entry);
        }

        FieldCursorNavigator nav = FieldCursorNavigator.Instance;
        if (nav != null)
        {
            // Entries without a hover target are dropped, so this list can be shorter than
            // spawnedEntries.
            List<MonoBehaviour> targets = spawnedEntries
                .Select(go => HoverTargetUtils.GetHoverTarget(go))
                .Where(mb => mb != null)
                .ToList();
            nav.SetHoverTargets(targets);

            firstEntry = targets.FirstOrDefault()?.gameObject;
            if (firstEntry != null)
                nav.ForceHover(HoverTargetUtils.GetHoverTarget(firstEntry), false);
        }

        AttachSnapper();
    }

    private void ClearEntries()
    {
        // The second pass also removes any other children under contentRoot, not just the tracked
        // entries.
        foreach (GameObject entry in spawnedEntries)
            if (entry != null) Destroy(entry);
        spawnedEntries.Clear();

        if (contentRoot == null) return;

        foreach (Transform child in contentRoot)
            Destroy(child.gameObject);
    }

    private void DisableScrollbars()
    {
        ScrollRect scrollRect = contentRoot.GetComponentInParent<ScrollRect>();
        if (scrollRect == null) return;

        if (scrollRect.verticalScrollbar != null)
        {
            // Navigation is a struct, so it is copied, changed and assigned back; changing the
            // copy alone would do nothing.
            Navigation nav = scrollRect.verticalScrollbar.navigation;
            nav.mode = Navigation.Mode.None;
            scrollRect.verticalScrollbar.navigation = nav;
        }
        if (scrollRect.horizontalScrollbar != null)
        {
            Navigation nav = scrollRect.horizontalScrollbar.navigation;
            nav.mode = Navigation.Mode.None;
            scrollRect.horizontalScrollbar.navigation = nav;
        }
    }

    private IEnumerator SelectFirstEntryNextFrame(FieldCursorNavigator nav, MonoBehaviour target)
    {
        // Waits one frame so the hover happens after the rest of this enable has run.
        yield return null;
        if (nav != null && target != null)
            nav.ForceHover(target, false);
    }

    private void AttachSnapper()
    {
        ScrollRect sr = contentRoot.GetComponentInParent<ScrollRect>();
        ScrollRectSnapToSelection.GetOrAdd(sr);
    }

    private void ApplyPreferredHeightOverride(GameObject entry)
    {
        if (!IsRecruitMenuPanel() || entry == null)
            return;

        // Entries without a LayoutElement keep their prefab height.
        LayoutElement layout = entry.GetComponent<LayoutElement>();
        if (layout != null)
            layout.preferredHeight = RecruitAbilityPreferredHeight;
    }

    private bool IsRecruitMenuPanel()
    {
        if (isRecruitMenuPanel.HasValue)
            return isRecruitMenuPanel.Value;

        // The true argument lets the search include inactive parents.
        isRecruitMenuPanel = GetComponentInParent<RecruitMenu>(true) != null;

        return isRecruitMenuPanel.Value;
    }
}
