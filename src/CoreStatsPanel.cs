/*
 * Builds the left-hand stat list by destroying every row under contentRoot and instantiating one
 * prefab row per stat each time a member or battle unit is shown. DisplayCoreStats creates
 * editable core rows and registers them in coreHoverTargets. DisplayBattleStats creates read-only
 * rows, for core stats (party members only) and visible derived stats, and registers them in
 * readOnlyHoverTargets. Both paths first empty statEntries and both target lists, then refresh the
 * remaining-points readout and pass a copy of the new targets to the cursor navigator. Both finish
 * by taking the enclosing ScrollRect's scrollbars out of navigation, attaching a snapper and
 * scrolling to the top.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System.Linq;

public class CoreStatsPanel : FieldMenuSubPanelLeft
{
    [SerializeField] private Transform contentRoot;
    [SerializeField] private GameObject statEntryPrefab;
    [SerializeField] private GameObject readOnlyStatEntryPrefab;
    [SerializeField] private TextMeshProUGUI pointsRemainingText;
    [Header("Layout Overrides")]
    [SerializeField] private float entryHeightOverride = 0f;

    /// <summary>
    /// Keyed by lowercased stat id and emptied by each Display call, so a later row with the same
    /// lowercased id replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, CoreStatEntry> statEntries = new();
    /// <summary>
    /// Holds core rows in CoreStatDb.All order, which is also the navigation order and decides the
    /// row FocusFirstEntry picks.
    /// </summary>
    private readonly List<MonoBehaviour> coreHoverTargets = new();
    /// <summary>
    /// Filled only through CreateReadOnlyEntry during DisplayBattleStats.
    /// </summary>
    private readonly List<MonoBehaviour> readOnlyHoverTargets = new();

    /// <summary>
    /// Returns only the core rows, never the read-only ones, as a new list with destroyed Unity
    /// objects filtered out by the overloaded null check.
    /// </summary>
    public List<MonoBehaviour> GetHoverTargets()
    {
        return coreHoverTargets
            .Where(target => target != null)
            .ToList();
    }

    public void FocusFirstEntry()
    {
        // After DisplayBattleStats, statEntries can be non-empty while coreHoverTargets is empty;
        // FirstOrDefault then yields null and nothing is hovered.
        if (statEntries.Count == 0)
        {
            return;
        }

        FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
        if (navigator == null)
        {
            return;
        }

        MonoBehaviour first = coreHoverTargets.FirstOrDefault();
        if (first != null)
        {
            navigator.ForceHover(first, true);
        }
    }

    private void ApplyEntryHeightOverride(GameObject entry)
    {
        // An override of zero or less keeps the prefab's own height.
        if (entryHeightOverride <= 0f || entry == null)
        {
            return;
        }

        // Sets both the preferred height and the rect height, so the override holds whether the
        // parent layout reads the LayoutElement or the row's own size.
        var layout = entry.GetComponent<LayoutElement>();
        if (layout != null)
        {
            layout.preferredHeight = entryHeightOverride;
        }

        if (entry.transform is RectTransform rt)
        {
            Vector2 size = rt.sizeDelta;
            rt.sizeDelta = new Vector2(size.x, entryHeightOverride);
        }
    }

    public void SetRemainingPoints(int value)
    {
        if (pointsRemainingText != null)
        {
            pointsRemainingText.text = value.ToString();
            // Green while points remain unspent; white at zero or below.
            pointsRemainingText.color = value > 0 ? Color.green : Color.white;
        }
        var fieldMenu = FieldMenu.For(this);
        fieldMenu?.RefreshStatAllocationBackButton();
        // With the level-up panel open the menu is told whether allocation is finished, e.g. 0
        // calls OnAllStatsPutIn and 3 calls OnNotAllStatsPutIn.
        if (fieldMenu != null && fieldMenu.IsLevelUpPanelActive)
        {
            if (value <= 0) fieldMenu.OnAllStatsPutIn();
            else fieldMenu.OnNotAllStatsPutIn();
        }
    }

    public void DisplayCoreStats(PartyMember member, string focusStatKey = null)
    {
        var navigator = FieldCursorNavigator.Instance;
        // Captures the highlighted stat's key before its row is destroyed, so the cursor can
        // return to the same stat after the rebuild; an explicit focusStatKey takes priority.
        string hoveredStatKey = focusStatKey ?? (navigator?.CurrentHighlight as CoreStatEntry)?.BaseStatKey;

        member.InitializeStats();
        SetRemainingPoints(member.UnspentStatPoints);

        // Destroy is deferred to the end of the frame, so the old rows stay under contentRoot
        // until then.
        foreach (Transform child in contentRoot)
            Destroy(child.gameObject);

        statEntries.Clear();
        coreHoverTargets.Clear();
        readOnlyHoverTargets.Clear();

        foreach (var stat in GameDatabase.Instance.CoreStatDb.All)
        {
            // The lowercased id is used for the lookup key and stat reads, while Initialize
            // receives the id as stored.
            string id = stat.id.ToLowerInvariant();

            float value = member.GetBaseStat(id);

            GameObject entryObj = Instantiate(statEntryPrefab, contentRoot);
            ApplyEntryHeightOverride(entryObj);
            CoreStatEntry entry = entryObj.GetComponent<CoreStatEntry>();

            statEntries[id] = entry;
            coreHoverTargets.Add(entry);
            // Falls back to displayName only when longName is null, not when it is empty.
            entry.Initialize(member, stat.id, stat.longName ?? stat.displayName);
            entry.SetValue(value);

            var tooltipTarget = entryObj.GetComponent<FieldMenuTooltipTarget>();
            // A missing tooltip component is logged, but the row is still kept and navigable.
            if (tooltipTarget == null)
            {
                Debug.LogError($"Missing FieldMenuTooltipTarget on core stat entry prefab for stat: {stat.id}");
            }
            else
            {
                tooltipTarget.tooltipDescription = stat.description;
            }
        }

        var fieldMenu = FieldMenu.For(this);
        if (fieldMenu != null && statEntries.Count > 0 && navigator != null)
        {
            // Passes a copy, so the next Clear on coreHoverTargets does not empty the navigator's
            // list.
            List<MonoBehaviour> coreTargets = coreHoverTargets.ToList();
            navigator.SetHoverTargets(coreTargets);

            // The cursor is placed only while points remain; with none left the menu is told
            // allocation is complete.
            if (member.UnspentStatPoints > 0)
            {
                MonoBehaviour desiredInitialHover = null;
                if (!string.IsNullOrEmpty(hoveredStatKey))
                {
                    desiredInitialHover = coreTargets.FirstOrDefault(t =>
                        t is CoreStatEntry entry &&
                        entry.BaseStatKey == hoveredStatKey);
                }

                // In keyboard mode the remembered stat is hovered, or else the first row. In
                // pointer mode only a remembered stat claims hover, and without one nothing is
                // hovered.
                bool shouldForceHoverMove = CursorModeService.IsKeyboardMode || FieldCursorNavigator.UsingKeyboard;

                if (shouldForceHoverMove)
                {
                    if (desiredInitialHover == null)
                        desiredInitialHover = coreTargets.FirstOrDefault();

                    if (desiredInitialHover != null)
                        navigator.ForceHover(desiredInitialHover, false);
                }
                else if (desiredInitialHover != null)
                {
                    desiredInitialHover.GetComponent<HoverSelectable>()?.ClaimPointerHover();
                }
            }
            else
            {
                fieldMenu.OnAllStatsPutIn();
            }
        }

        // Runs even when the navigator block was skipped.
        fieldMenu?.RefreshStatusNavigationTargets();

        DisableScrollbars();
        AttachSnapper();
        ResetScrollPosition();
    }

    public void DisplayBattleStats(BattleUnit battleUnit)
    {
        var member = battleUnit?.member;
        // A null unit or member leaves the previous rows on screen.
        if (member == null)
        {
            return;
        }

        member.InitializeStats();
        // Zero points shows white text and, if the level-up panel is open, signals
        // OnAllStatsPutIn.
        SetRemainingPoints(0);

        foreach (Transform child in contentRoot)
            Destroy(child.gameObject);

        statEntries.Clear();
        coreHoverTargets.Clear();
        readOnlyHoverTargets.Clear();

        // Non-party units show only derived stats.
        if (member is PartyMember)
        {
            foreach (var stat in GameDatabase.Instance.CoreStatDb.All)
            {
                string id = stat.id.ToLowerInvariant();
                float battleValue = battleUnit.GetFinalStat(id);
                float battleStartValue = battleUnit.GetBattleStartStat(id);
                CreateReadOnlyEntry(stat.id, stat.longName ?? stat.displayName, stat.description, battleValue, GetBattleDeltaColor(battleValue, battleStartValue));
            }
        }

        // Sorted by display name; the same filter as DerivedStatsPanel hides a value equal to
        // hideValue or to zero, e.g. hideValue 1 and value 1.0 is skipped.
        foreach (var stat in GameDatabase.Instance.DerivedStatDb.All.OrderBy(s => s.longName ?? s.displayName))
        {
            if (!stat.showOnStatusScreen)
                continue;

            string id = stat.id.ToLowerInvariant();
            float value = battleUnit.GetFinalStat(id);

            if (Mathf.Approximately(value, stat.hideValue) || Mathf.Approximately(value, 0f))
                continue;

            float battleStartValue = battleUnit.GetBattleStartStat(id);
            CreateReadOnlyEntry(stat.id, stat.longName ?? stat.displayName, stat.description, value, GetBattleDeltaColor(value, battleStartValue));
        }

        var navigator = FieldCursorNavigator.Instance;
        if (navigator != null)
        {
            List<MonoBehaviour> readOnlyTargets = readOnlyHoverTargets.ToList();
            navigator.SetHoverTargets(readOnlyTargets);

            // In battle the first row is hovered whatever the input mode.
            MonoBehaviour firstHover = readOnlyTargets.FirstOrDefault();
            if (firstHover != null)
            {
                navigator.ForceHover(firstHover, false);
            }
        }

        DisableScrollbars();
        AttachSnapper();
        ResetScrollPosition();
    }

    private void CreateReadOnlyEntry(string statId, string displayName, string description, float value, Color? valueColor = null)
    {
        // Uses the editable prefab when no read-only prefab is assigned.
        GameObject prefabToUse = readOnlyStatEntryPrefab != null ? readOnlyStatEntryPrefab : statEntryPrefab;
        string normalizedStatId = statId.ToLowerInvariant();
        GameObject entryObj = Instantiate(prefabToUse, contentRoot);
        ApplyEntryHeightOverride(entryObj);
        CoreStatEntry entry = entryObj.GetComponent<CoreStatEntry>();
        FieldMenuTooltipTarget tooltipTarget;

        // Only rows with a CoreStatEntry go into statEntries. Other prefabs are filled through
        // their "Name" and "Value" children and are only registered as hover targets.
        if (entry != null)
        {
            statEntries[normalizedStatId] = entry;
            entry.InitializeReadOnly(statId, displayName);
            entry.SetValue(value, valueColor ?? Color.white);
            readOnlyHoverTargets.Add(entry);
        }
        else
        {
            var nameText = entryObj.transform.Find("Name")?.GetComponent<TextMeshProUGUI>();
            var valueText = entryObj.transform.Find("Value")?.GetComponent<TextMeshProUGUI>();

            if (nameText != null)
            {
                nameText.text = displayName;
            }

            if (valueText != null)
            {
                // "0.##" trims trailing zeros: 7 shows "7", 12.5 shows "12.5" and 3.456 shows
                // "3.46".
                valueText.text = value.ToString("0.##");
                valueText.color = valueColor ?? Color.white;
            }

            var fallbackEntry = HoverTargetUtils.GetHoverTarget(entryObj);
            if (fallbackEntry != null)
            {
                readOnlyHoverTargets.Add(fallbackEntry);
            }
        }

        tooltipTarget = entryObj.GetComponent<FieldMenuTooltipTarget>();
        if (tooltipTarget != null)
        {
            tooltipTarget.tooltipDescription = description;

            Image bg = entryObj.transform.Find("Background")?.GetComponent<Image>();
            if (bg != null)
            {
                // The Background image's current colour is passed as its resting colour, with
                // white as the second colour.
                tooltipTarget.ConfigureHoverBackground(bg, bg.color, Color.white);
            }
        }
    }

    private static Color GetBattleDeltaColor(float currentValue, float baselineValue)
    {
        // Approximately keeps float noise from colouring a value as changed; e.g. 12 against a
        // baseline of 10 is green and 8 is red.
        if (Mathf.Approximately(currentValue, baselineValue))
            return Color.white;

        return currentValue > baselineValue ? Color.green : Color.red;
    }

    private void DisableScrollbars()
    {
        // Scrollbars are removed from explicit navigation so directional input moves only between
        // rows.
        var scrollRect = contentRoot.GetComponentInParent<ScrollRect>();
        if (scrollRect == null) return;

        if (scrollRect.verticalScrollbar != null)
        {
            var navigation = scrollRect.verticalScrollbar.navigation;
            navigation.mode = Navigation.Mode.None;
            scrollRect.verticalScrollbar.navigation = navigation;
        }

        if (scrollRect.horizontalScrollbar != null)
        {
            var navigation = scrollRect.horizontalScrollbar.navigation;
            navigation.mode = Navigation.Mode.None;
            scrollRect.horizontalScrollbar.navigation = navigation;
        }
    }

    private void AttachSnapper()
    {
        var scrollRect = contentRoot.GetComponentInParent<ScrollRect>();
        ScrollRectSnapToSelection.GetOrAdd(scrollRect);
    }

    private void ResetScrollPosition()
    {
        var scrollRect = contentRoot != null ? contentRoot.GetComponentInParent<ScrollRect>() : null;
        if (scrollRect == null)
        {
            return;
        }

        // Forces a layout pass so the new rows have their sizes before the scroll position is set.
        Canvas.ForceUpdateCanvases();

        ScrollRectTop.ScrollToTop(scrollRect);
        scrollRect.horizontalNormalizedPosition = 0f;

        if (scrollRect.content != null)
        {
            Vector2 anchoredPos = scrollRect.content.anchoredPosition;
            // Pins the content's x position to 0 and keeps the vertical position just set.
            scrollRect.content.anchoredPosition = new Vector2(0f, anchoredPos.y);
        }
    }
}
