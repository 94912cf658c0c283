/*
 * Keeps the right-hand derived-stat list in sync with a member, reusing existing rows instead of
 * rebuilding them. Each Display call records the ids it shows in a set, creates rows only for ids
 * missing from statEntries, moves each shown row to the end to keep name order, and destroys rows
 * whose ids were not shown. DisplayPreviewStats overlays a coloured preview value on a baseline.
 * HighlightDifferencesOnly only recolours rows that already exist, and ClearAllPreviews strips
 * previews. While the recruit menu is visible, every call except HighlightDifferencesOnly clears
 * the list instead, and changes end with a refresh of the field menu's navigation targets.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System.Linq;

public class DerivedStatsPanel : FieldMenuSubPanelRight
{
    [SerializeField] private Transform contentRoot;
    [SerializeField] private GameObject statEntryPrefab;

    /// <summary>
    /// Keyed by lowercased stat id; it can keep references to rows Unity has already destroyed.
    /// </summary>
    private Dictionary<string, DerivedStatEntry> statEntries = new Dictionary<string, DerivedStatEntry>();

    private void OnDisable()
    {
        // Destroying scene-level child objects on panel disable can be fatal on some builds.
        // Only do this automatically while editing; otherwise keep entries and let explicit
        // Display/Battle flows refresh or clear content.
        CleanupEntries(!Application.isPlaying);
    }

    /// <summary>
    /// On destruction, rows are removed with DestroyImmediate instead of being deferred.
    /// </summary>
    private void OnDestroy()
    {
        CleanupEntries(true);
    }

    private static bool IsRecruitMenuShowing()
    {
        var recruit = RecruitMenu.Instance;
        // All three checks must pass, so an instance that exists but is disabled or hidden does
        // not count.
        return recruit != null && recruit.isActiveAndEnabled && recruit.gameObject.activeInHierarchy;
    }

    public List<MonoBehaviour> GetHoverTargets()
    {
        return statEntries.Values
            .Where(entry => entry != null)
            .Select(entry => (MonoBehaviour)entry)
            .ToList();
    }

    public void DisplayDerivedStats(PartyMember member)
    {
        if (IsRecruitMenuShowing())
        {
            CleanupEntries(false);
            return;
        }

        // Recalculated first so GetFinalStat returns current values.
        member.RecalculateDerivedStats();

        HashSet<string> updatedStats = new();

        foreach (var stat in GameDatabase.Instance.DerivedStatDb.All.OrderBy(s => s.longName ?? s.displayName))
        {
            if (!stat.showOnStatusScreen)
                continue;
            string id = stat.id.ToLowerInvariant();
            float value = member.GetFinalStat(id);

            if (Mathf.Approximately(value, stat.hideValue) || Mathf.Approximately(value, 0f))
                continue;

            updatedStats.Add(id);

            // The null check also catches rows Unity has destroyed while the key remained, and
            // those are recreated.
            if (!statEntries.TryGetValue(id, out DerivedStatEntry entry) || entry == null)
            {
                entry = Instantiate(statEntryPrefab, contentRoot).GetComponent<DerivedStatEntry>();
                entry.Initialize(id, stat.longName ?? stat.displayName);
                // Every row built here is marked as a base stat, so ClearAllPreviews keeps it.
                entry.MarkAsBaseStat();
                statEntries[id] = entry;
            }

            entry.SetValue(value, false);
            entry.SetDescription(stat.description);

            // Moving each shown row to the end in loop order leaves the children sorted by name,
            // reused rows included.
            entry.transform.SetAsLastSibling();
        }

        // Iterates a copy because removing from the dictionary while enumerating it would throw.
        foreach (var kvp in statEntries.ToList())
        {
            if (!updatedStats.Contains(kvp.Key))
            {
                if (kvp.Value != null)
                    Destroy(kvp.Value.gameObject);

                statEntries.Remove(kvp.Key);
            }
        }

        AttachSnapper();

        FieldMenu.For(this)?.RefreshStatusNavigationTargets();
    }

    public void DisplayPreviewStats(PartyMember preview, PartyMember baseline, Color? previewColorOverride = null)
    {
        if (IsRecruitMenuShowing())
        {
            CleanupEntries(false);
            return;
        }

        preview.RecalculateDerivedStats();
        baseline.RecalculateDerivedStats();

        HashSet<string> updatedStats = new();

        foreach (var stat in GameDatabase.Instance.DerivedStatDb.All.OrderBy(s => s.longName ?? s.displayName))
        {
            if (!stat.showOnStatusScreen)
                continue;

            string id = stat.id.ToLowerInvariant();
            float previewValue = preview.GetFinalStat(id);
            float baselineValue = baseline.GetFinalStat(id);

            // Filter out undisplayable stats for consistency
            if (Mathf.Approximately(previewValue, stat.hideValue) && Mathf.Approximately(baselineValue, stat.hideValue))
                continue;

            // A row is skipped only when both sides are zero, so preview 5 against baseline 0
            // still gets a row, but it is not marked as a base stat.
            if (Mathf.Approximately(previewValue, 0f) && Mathf.Approximately(baselineValue, 0f))
                continue;

            updatedStats.Add(id);

            if (!statEntries.TryGetValue(id, out var entry) || entry == null)
            {
                entry = Instantiate(statEntryPrefab, contentRoot).GetComponent<DerivedStatEntry>();
                entry.Initialize(id, stat.longName ?? stat.displayName);
                // Rows are marked as base only when the baseline is nonzero and are never unmarked
                // here.
                if (!Mathf.Approximately(baselineValue, 0f))
                {
                    entry.MarkAsBaseStat();
                }
                statEntries[id] = entry;
            }
            else if (!Mathf.Approximately(baselineValue, 0f))
            {
                entry.MarkAsBaseStat();
            }

            entry.SetDescription(stat.description);
            // The baseline is written first. The preview is overlaid in green when higher, red
            // when lower or the override colour, and an equal preview is written as a plain value.
            entry.SetValue(baselineValue, false);

            Color previewColor = previewColorOverride ??
                (previewValue > baselineValue ? Color.green : Color.red);

            if (Mathf.Approximately(previewValue, baselineValue))
                entry.SetValue(previewValue, false);
            else
                entry.SetPreview(previewValue, previewColor);

            entry.transform.SetAsLastSibling();
        }

        foreach (var kvp in statEntries.ToList())
        {
            if (!updatedStats.Contains(kvp.Key))
            {
                if (kvp.Value != null)
                    Destroy(kvp.Value.gameObject);

                statEntries.Remove(kvp.Key);
            }
        }

        AttachSnapper();

        FieldMenu.For(this)?.RefreshStatusNavigationTargets();
    }

    public void HighlightDifferencesOnly(PartyMember simulated, PartyMember baseline, Color color)
    {
        if (IsRecruitMenuShowing())
        {
            return;
        }

        simulated.RecalculateDerivedStats();
        baseline.RecalculateDerivedStats();

        // Unsorted, because rows are only looked up by id; stats without an existing row are
        // ignored.
        foreach (var stat in GameDatabase.Instance.DerivedStatDb.All)
        {
            if (!stat.showOnStatusScreen)
                continue;

            string id = stat.id.ToLowerInvariant();
            float simulatedValue = simulated.GetFinalStat(id);
            float baselineValue = baseline.GetFinalStat(id);

            if (!Mathf.Approximately(simulatedValue, baselineValue) &&
                statEntries.TryGetValue(id, out var entry))
            {
                entry.HighlightOnly(color);
            }
        }
    }

    public void ClearAllPreviews()
    {
        if (IsRecruitMenuShowing())
        {
            CleanupEntries(false);
            return;
        }

        List<string> toRemove = new();

        foreach (var kvp in statEntries)
        {
            DerivedStatEntry entry = kvp.Value;
            // Preview-only rows whose current value is about zero are destroyed. Their keys are
            // collected and removed after the loop, since the dictionary cannot change during
            // enumeration.
            if (!entry.IsBaseStat())
            {
                if (Mathf.Approximately(entry.CurrentValue, 0f))
                {
                    Destroy(entry.gameObject);
                    toRemove.Add(kvp.Key);
                    continue;
                }
            }

            // Rows that stay keep their entry and only drop the preview.
            entry.ClearPreview();
        }

        foreach (var key in toRemove)
        {
            statEntries.Remove(key);
        }

        FieldMenu.For(this)?.RefreshStatusNavigationTargets();
    }

    private void AttachSnapper()
    {
        if (contentRoot == null)
        {
            return;
        }

        var scrollRect = contentRoot.GetComponentInParent<ScrollRect>();
        if (scrollRect == null) return;
        ScrollRectSnapToSelection.GetOrAdd(scrollRect);
    }

    /// <param name="immediate">
    /// If true, use DestroyImmediate so the cleanup cannot be deferred until the next frame.
    /// Pass true when the panel is being destroyed.
    /// </param>
    private void CleanupEntries(bool immediate = false)
    {
        if (statEntries.Count == 0)
        {
            return;
        }

        // Work out whether we are tearing the scene down (Play-mode exit, scene unload, etc.).
        bool isSceneUnloading = immediate || !Application.isPlaying;

        // Iterates a copy so that the Clear after the loop is the only change made to the
        // dictionary.
        foreach (var kvp in statEntries.ToList())
        {
            DerivedStatEntry entry = kvp.Value;
            if (entry == null)
            {
                continue;
            }

            if (isSceneUnloading)
            {
                // DestroyImmediate removes the GameObject right away
                // instead of waiting until the end of the frame.
                DestroyImmediate(entry.gameObject);
            }
            else
            {
                Destroy(entry.gameObject);
            }
        }

        statEntries.Clear();
        // Navigation targets are refreshed only when there were rows to remove.
        FieldMenu.For(this)?.RefreshStatusNavigationTargets();
    }
}
