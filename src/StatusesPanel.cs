/*
 * Rebuilds a list of status entries for one member each time DisplayStatuses is called: it
 * destroys the entries it spawned earlier, then instantiates the entry prefab under the content
 * root for each shown status. Each entry's name, remaining turns and tooltip are filled in through
 * child lookups by name. It then attaches a snap helper to the enclosing ScrollRect and resets the
 * scroll position.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Added to a pawn's <see cref="UnitStatusDisplay"/> UI.
/// Populated <see cref="StatusEntry"/> elements.
/// </summary>
public class StatusesPanel : MonoBehaviour {
    [SerializeField] private Transform statusContentRoot;
    [SerializeField] private GameObject statusEntryPrefab;
    /// <summary>
    /// Holds only the entries this panel instantiated, so clearing leaves other children of the
    /// content root alone.
    /// </summary>
    private readonly List<GameObject> spawnedEntries = new();

    public void DisplayStatuses(BaseMember member, BattleUnit unit = null) {
        // Clearing runs before the null checks, so a null member or a missing root or prefab
        // leaves the panel empty.
        ClearEntries();

        if (member == null || statusContentRoot == null || statusEntryPrefab == null) {
            return;
        }

        IEnumerable<StatusInstance> statuses = member.GetAllActiveStatuses();
        StatusInstance onHitMarker = unit?.OnHitEffectsMarker;
        if (onHitMarker != null) {
            // The unit's on-hit marker is placed ahead of the member's statuses, so it is shown as
            // the first entry.
            statuses = statuses.Prepend(onHitMarker);
        }
        foreach (StatusInstance status in statuses) {
            // Statuses with no header JSON, or with their hidden flag set, get no entry.
            if (status?.Header?.Json == null || status.Header.Json.hidden) {
                continue;
            }

            GameObject entry = Instantiate(statusEntryPrefab, statusContentRoot);
            spawnedEntries.Add(entry);

            TextMeshProUGUI nameText = entry.transform.Find("Name")?.GetComponent<TextMeshProUGUI>();
            TextMeshProUGUI valueText = entry.transform.Find("Value")?.GetComponent<TextMeshProUGUI>();

            FieldMenuTooltipTarget tooltipTarget = entry.GetComponent<FieldMenuTooltipTarget>();

            if (nameText != null) {
                nameText.text = status.Header.Json.displayName;
            }

            if (valueText != null) {
                // A null remaining count becomes 0. For example, 2.7 rounds to 3 and 0.3 rounds to
                // 0, and a result of 0 or less leaves the label blank.
                int turns = Mathf.RoundToInt(status.RemainingTurns ?? 0f);
                valueText.text = turns > 0 ? turns.ToString() : "";
            }

            if (tooltipTarget != null) {
                tooltipTarget.tooltipDescription = LuaJsonOverrides.GetDescription(
                    status.Header, new StatusLua(status));

                Image bg = entry.transform.Find("Background")?.GetComponent<Image>();
                if (bg != null) {
                    // The background's current color is used as its resting color, and white as
                    // its hover color.
                    tooltipTarget.ConfigureHoverBackground(bg, bg.color, Color.white);
                }
            }
        }

        AttachSnapper();
        ResetScrollPosition();
    }

    private void AttachSnapper() {
        ScrollRect scroll = statusContentRoot != null
            ? statusContentRoot.GetComponentInParent<ScrollRect>() : null;
        ScrollRectSnapToSelection.GetOrAdd(scroll);
    }

    // Spawned entries are children of the shared content; destroy them before repopulating.
    private void ClearEntries() {
        foreach (GameObject entry in spawnedEntries) {
            if (entry != null) {
                Destroy(entry);
            }
        }
        spawnedEntries.Clear();
    }

    // Statuses are appended, so a freshly-populated panel keeps whatever scroll offset it had
    // across units. Always reopen at the top, where its first entry is visible.
    private void ResetScrollPosition() {
        ScrollRect scroll = statusContentRoot != null
            ? statusContentRoot.GetComponentInParent<ScrollRect>() : null;
        if (scroll == null) {
            return;
        }

        // Layout is rebuilt first so the scroll reset works on the content's new size.
        Canvas.ForceUpdateCanvases();
        ScrollRectTop.ScrollToTop(scroll);
        scroll.horizontalNormalizedPosition = 0f;
    }
}
