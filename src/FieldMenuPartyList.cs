/*
 * Keeps an ordered list of party rows under contentArea and keeps that order in step with the
 * expedition's party data. Refresh destroys all rows, creates one row from the prefab for each
 * member in ExpeditionState, and registers each row. Registering hooks the row into the cursor
 * navigator and turns off Unity's built-in navigation. While a row is dragged, UpdateVisualOrder
 * works out the drop slot from the row's centre, moves the row within the list, and glides the
 * other rows to their slots. NotifyDropFinished, which SwapEntries also uses, writes the list
 * order back into sibling order, each member's Position.Column, and the expedition's PartyMembers
 * list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 
/// The class sets up the UI for the characters in the party. 
/// This picks from the Party member class and loads the appropriate UI.
/// 
/// </summary>
public class FieldMenuPartyList : MonoBehaviour
{
    /// <summary>
    /// The prefab should carry FieldMenuPartyEntry; in battle, Refresh also looks for a
    /// HoverSelectable and for children named "Button" and "Background".
    /// </summary>
    [SerializeField] private GameObject partyEntryPrefab;
    /// <summary>
    /// Slot offsets are measured from this rect, and ClearEntries destroys every
    /// FieldMenuPartyEntry beneath it, inactive ones included.
    /// </summary>
    public RectTransform contentArea;
    public Canvas rootCanvas;
    /// <summary>
    /// Gap between slots in canvas units: slot i sits at y = -i * (row height + entrySpacing).
    /// </summary>
    public float entrySpacing = 12f;
    /// <summary>
    /// List order is the display order; a row's index is its slot, and after a drop it is also its
    /// member's column.
    /// </summary>
    private readonly List<FieldMenuPartyEntry> entries = new();

    /// <summary>
    /// Uses the nearest Canvas among the parents and falls back to rootCanvas when none is found.
    /// </summary>
    public Canvas DragCanvas { get { return GetComponentInParent<Canvas>() ?? rootCanvas; } }
    /// <summary>
    /// When set, Refresh leaves rows interactive even while the battle screen is in front.
    /// </summary>
    public bool SuppressBattleReadoutStyling { get; set; }

    /// <summary>
    /// Returns the live list, so anything a caller changes in it changes the order used for layout.
    /// </summary>
    public List<FieldMenuPartyEntry> GetEntries()
    {
        return entries;
    }
    void Start()
    {
        // Picks up rows already placed under contentArea in the scene; rows that are already
        // listed are skipped.
        foreach (Transform child in contentArea)
        {
            var entry = child.GetComponent<FieldMenuPartyEntry>();
            if (entry != null && !entries.Contains(entry))
            {
                Register(entry);
            }
        }
    }

    private void AssignUniqueColumns(List<PartyMember> members)
    {
        var usedColumns = new HashSet<int>();

        foreach (var member in members)
        {
            // Each member keeps its column, or the next free column above it; for example, columns
            // 0, 0, 1 become 0, 1, 2.
            int col = member.Position.Column;
            while (usedColumns.Contains(col))
            {
                col++;
            }

            member.Position.Column = col;
            usedColumns.Add(col);
        }
    }

    public void Register(FieldMenuPartyEntry entry)
    {
        // Null and repeated registrations are ignored, so a row appears in the list at most once.
        if (entry == null || entries.Contains(entry)) return;
        entries.Add(entry);
        entry.Initialize(this);

        var navigator = FieldCursorNavigator.Instance;
        // The row becomes a hover target only when both a navigator and a target exist;
        // DestroyEntry removes that same target.
        var target = HoverTargetUtils.GetHoverTarget(entry.gameObject);
        if (navigator != null && target != null)
        {
            navigator.AddHoverTarget(target);
        }


        UpdateNavigation();
    }

    public void DebugPrintEntryHealth()
    {
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
        }
    }

    public void NotifyDragStart(FieldMenuPartyEntry draggingEntry)
    {
        UpdateVisualOrder(draggingEntry);
    }

    public void UpdateVisualOrder(FieldMenuPartyEntry draggingEntry)
    {
        // The index is taken against the full list. After Remove the count drops by one, so
        // clamping to Count lets the row go to the end.
        int newIndex = GetDropIndex(draggingEntry);
        entries.Remove(draggingEntry);
        newIndex = Mathf.Clamp(newIndex, 0, entries.Count);
        entries.Insert(newIndex, draggingEntry);

        for (int i = 0; i < entries.Count; i++)
        {
            // The dragged row is skipped because it follows the pointer; only the other rows glide
            // to their slots.
            if (entries[i] == draggingEntry) continue;
            entries[i].LerpToPosition(GetTargetPosition(i));
        }
    }

    public void ShowAllEntries()
    {
        for (int i = entries.Count - 1; i >= 0; i--) // Go backwards to remove safely
        {
            var entry = entries[i];
            // A destroyed Unity object compares equal to null, so rows destroyed elsewhere are
            // pruned here.
            if (entry == null || entry.gameObject == null)
            {
                entries.RemoveAt(i);
                continue;
            }

            entry.gameObject.SetActive(true);

            // Clearing ignoreLayout puts the row back under contentArea's layout before the forced
            // rebuild.
            var layoutElement = entry.GetComponent<LayoutElement>();
            if (layoutElement != null)
            {
                layoutElement.ignoreLayout = false;
            }
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(contentArea);
    }

    public void RebuildEntryOrderFromData()
    {
        // Sort entries based on their Position.Column
        entries.Sort((a, b) => a.partyMember.Position.Column.CompareTo(b.partyMember.Position.Column));

        // Unlike a finished drop, this snaps each row to its slot and leaves the columns
        // unchanged.
        for (int i = 0; i < entries.Count; i++)
        {
            entries[i].transform.SetSiblingIndex(i);
            entries[i].GetComponent<RectTransform>().anchoredPosition = GetTargetPosition(i);
        }

        // Force layout update
        LayoutRebuilder.ForceRebuildLayoutImmediate(contentArea);
    }

    public void SwapEntries(FieldMenuPartyEntry a, FieldMenuPartyEntry b)
    {
        int indexA = entries.IndexOf(a);
        int indexB = entries.IndexOf(b);

        // Rows that are not listed, or a row swapped with itself, leave everything as it was.
        if (indexA < 0 || indexB < 0 || indexA == indexB) return;

        var entryA = entries[indexA];
        entries[indexA] = entries[indexB];
        entries[indexB] = entryA;

        // Commits the swapped order through the same path a finished drag uses.
        NotifyDropFinished(null);
    }

    public void NotifyDropFinished(FieldMenuPartyEntry droppedEntry)
    {
        // Columns are renumbered from the list: if the third row is dropped at the top, the three
        // members get columns 0, 1 and 2 in the new order.
        for (int i = 0; i < entries.Count; i++)
        {
            entries[i].transform.SetSiblingIndex(i);
            entries[i].LerpToPosition(GetTargetPosition(i));

            // Sync with data model
            entries[i].partyMember.Position.Column = i;
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(contentArea);

        // Confirm new order persists in ExpeditionState
        var partyData = ExpeditionState.Instance.party;
        // PartyMembers is rebuilt purely from the registered rows, so its order matches the
        // screen.
        partyData.PartyMembers.Clear();
        foreach (var entry in entries)
        {
            partyData.PartyMembers.Add(entry.partyMember);
        }
    }

    private int GetDropIndex(FieldMenuPartyEntry draggingEntry)
    {
        if (entries.Count == 0) return 0;

        var draggingRect = draggingEntry.transform as RectTransform;
        var draggingCenterLocal = contentArea.InverseTransformPoint(
            draggingRect.TransformPoint(draggingRect.rect.center));
        float draggingCenterY = draggingCenterLocal.y;

        var contentRect = contentArea.rect;
        float entryHeight = GetEntryHeight();

        // Gives the Y of the dragged row's centre when it sits in slot 0, in contentArea space:
        // the content's bottom, plus the anchor's share of its height, plus slot 0's offset, then
        // shifted from the pivot to the centre.
        float originY = contentRect.yMin + draggingRect.anchorMax.y * contentRect.height + GetTargetPosition(0).y + (0.5f - draggingRect.pivot.y) * entryHeight;
        float entryStep = entryHeight + entrySpacing;
        // If both the row height and the spacing are zero, the step is zero, and returning early
        // avoids dividing by zero.
        if (entryStep <= 0f) return 0;

        // With height 100 and spacing 12 the step is 112, so a centre 230 below originY gives
        // round(2.05) = slot 2.
        int index = Mathf.RoundToInt((originY - draggingCenterY) / entryStep);
        return Mathf.Clamp(index, 0, entries.Count - 1);
    }

    private Vector2 GetTargetPosition(int index)
    {
        float entryHeight = GetEntryHeight();
        // For example, height 100, spacing 12 and index 2 give (0, -224).
        return new Vector2(0f, -index * (entryHeight + entrySpacing));
    }

    private float GetEntryHeight()
    {
        // Every slot uses the height of the first row.
        if (entries.Count == 0) return 0f;
        var rectTransform = entries[0].GetComponent<RectTransform>();
        return rectTransform.rect.height;
    }

    public void HideUnselectedEntries(FieldMenuPartyEntry selected)
    {
        foreach (var entry in entries)
        {
            if (entry == null || entry.gameObject == null)
                continue;

            // Only the selected row stays active; ShowAllEntries turns the others back on.
            entry.gameObject.SetActive(entry == selected);
        }
    }

    public Vector2 GetTargetPositionForEntry(FieldMenuPartyEntry entry)
    {
        int index = entries.IndexOf(entry);
        // A row that is not listed gets the origin.
        if (index < 0) return Vector2.zero;
        return GetTargetPosition(index);
    }

    private void ClearEntries()
    {
        // Registered rows are destroyed first, and their hover targets are released.
        foreach (var entry in entries)
            DestroyEntry(entry);

        entries.Clear();

        if (contentArea == null)
            return;

        // Unregistered entries can exist from the editor layout or an injected
        // status preview. Destroy whatever remains here before instantiating the
        // game rows so no stale duplicate can stack behind them.
        foreach (var entry in contentArea.GetComponentsInChildren<FieldMenuPartyEntry>(true))
            DestroyEntry(entry);
    }

    private void DestroyEntry(FieldMenuPartyEntry entry)
    {
        if (entry == null)
            return;

        var navigator = FieldCursorNavigator.Instance;
        var target = HoverTargetUtils.GetHoverTarget(entry.gameObject);
        if (navigator != null && target != null)
        {
            // The hover target is removed before the object is destroyed, so the navigator is not
            // left holding the row.
            navigator.RemoveHoverTarget(target);
        }

        Destroy(entry.gameObject);
    }

    public void Refresh()
    {
        // The old rows leave the list now; Unity only removes the destroyed objects at the end of
        // the frame.
        ClearEntries();

        var expedition = ExpeditionState.Instance;
        // If there is no expedition, no party or no member list, the method logs a warning and
        // leaves the list empty.
        var members = expedition?.party?.PartyMembers;
        if (members == null)
        {
            Debug.LogWarning("[FieldMenuPartyList] No party found.");
            return;
        }

        foreach (var character in members)
        {
            var entryGO = Instantiate(partyEntryPrefab, contentArea);
            var entryScript = entryGO.GetComponent<FieldMenuPartyEntry>();
            // While the battle screen is in front, rows become read-only: hover and the button are
            // turned off and the background is transparent.
            var inBattleContext = ScreenHost.IsFront(GameScreen.Battle) && !SuppressBattleReadoutStyling;
            if (inBattleContext)
            {
                entryGO.GetComponent<HoverSelectable>().enabled = false;
                entryGO.transform.Find("Button").GetComponent<Button>().enabled = false;
                entryGO.transform.Find("Background").GetComponent<Image>().color = Color.clear;
            }

            // A row without the script is left unregistered and is skipped.
            if (entryScript == null)
            {
                Debug.LogError("[FieldMenuPartyList] Missing FieldMenuPartyEntry on prefab.");
                continue;
            }

            entryScript.SetPartyMember(character);
            Register(entryScript);
        }

        UpdateNavigation();
    }

    public void RefreshVitals()
    {
        foreach (var entry in entries)
        {
            if (entry == null || entry.gameObject == null)
                continue;

            entry.RefreshVitals();
        }
    }

    private void UpdateNavigation()
    {
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i] == null) continue;

            // Only the Selectables on the row's root object are changed; mode None stops Unity's
            // automatic navigation from moving between rows.
            var selectables = entries[i].GetComponents<Selectable>();
            foreach (var sel in selectables)
            {
                var nav = sel.navigation;
                nav.mode = Navigation.Mode.None;
                sel.navigation = nav;
            }
        }
    }
}
