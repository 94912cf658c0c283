using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Linq;

public class SigilPanel : FieldMenuSubPanelLeft
{
    [Header("UI References")]
    [SerializeField] private Transform contentRoot; // The parent object inside the Viewport
    [SerializeField] private GameObject sigilEntryPrefab;

    /// <summary>Counter key set by the TransferPanel to grant sigil re-rolls.</summary>
    public const string RerollCounterKey = "sigil_reroll_charges";

    /// <summary>
    /// Entries are keyed by sigil id, so duplicate ids in choices keep only the last entry, while
    /// the earlier one stays on screen but is not navigable.
    /// </summary>
    private readonly Dictionary<string, SigilEntry> sigilEntries = new Dictionary<string, SigilEntry>();
    private SigilEntry rerollEntry;
    private GameObject firstEntry;

    public void DisplaySigilChoices(PartyMember member, List<Sigil> choices)
    {
        // Clear existing choices
        foreach (Transform child in contentRoot)
        {
            // Destroy is deferred to the end of the frame, so the old children still sit under
            // contentRoot until then.
            Object.Destroy(child.gameObject);
        }
        sigilEntries.Clear();
        // This drops the old re-roll reference along with the destroyed objects, so no stale entry
        // gets registered.
        rerollEntry = null;

        // Instantiate a button/panel for each choice
        foreach (Sigil choice in choices)
        {
            GameObject go = Instantiate(sigilEntryPrefab, contentRoot);
            SigilEntry entry = go.GetComponent<SigilEntry>();

            if (entry == null)
            {
                Debug.LogError("SigilEntry component missing on prefab.");
                continue;
            }

            // A prefab without SigilEntry is skipped, but its instance is left under contentRoot.
            sigilEntries[choice.SigilId] = entry;
            entry.Initialize(member, choice);
        }

        // Add a re-roll entry if any re-roll charges remain
        int charges = ExpeditionState.Instance != null ? ExpeditionState.Instance.GetCounter(RerollCounterKey) : 0;
        if (charges > 0)
        {
            GameObject rerollGo = Instantiate(sigilEntryPrefab, contentRoot);
            rerollEntry = rerollGo.GetComponent<SigilEntry>();
            if (rerollEntry != null)
                rerollEntry.InitializeAsReroll(charges, () => RerollChoices(member));
        }

        // Keep the enclosing scroll rect following the selection. Open at the top.
        var scroll = contentRoot.GetComponentInParent<ScrollRect>();
        if (scroll != null)
        {
            ScrollRectSnapToSelection.GetOrAdd(scroll);
            // A value of 1 is the top of a vertical scroll rect.
            scroll.verticalNormalizedPosition = 1f;
        }

        // Register sigil entries and the re-roll entry (if any) for gamepad/keyboard navigation
        FieldCursorNavigator nav = FieldCursorNavigator.Instance;

        // Find first entry - the first sigil, if any
        if (sigilEntries.Count > 0)
            firstEntry = sigilEntries.Values.First().gameObject;
        else
            firstEntry = null;

        if (nav != null)
        {
            var targets = sigilEntries.Values
                .Select(e => HoverTargetUtils.GetHoverTarget(e.gameObject))
                .Where(mb => mb != null)
                .ToList();

            if (rerollEntry != null)
            {
                var rerollTarget = HoverTargetUtils.GetHoverTarget(rerollEntry.gameObject);
                if (rerollTarget != null) targets.Add(rerollTarget);
            }

            nav.SetHoverTargets(targets);

            if (firstEntry != null)
                nav.ForceHover(HoverTargetUtils.GetHoverTarget(firstEntry));
        }

        // Re-test the pointer against the entries once the layout has settled
        if (sigilEntries.Count > 0)
            StartCoroutine(SyncPointerHoverAfterLayoutSettles());
    }

    /// <summary>
    /// Counter-granted re-roll: spends one charge, rebuilds the list from a fresh roll, and
    /// re-points the gamepad cursor at the new first entry.
    /// </summary>
    private void RerollChoices(PartyMember member)
    {
        ExpeditionState state = ExpeditionState.Instance;
        // A charge is spent before the roll, so a roll that yields no ids still costs a charge and
        // leaves the old choices.
        if (member == null || state == null || !state.TryConsumeCounter(RerollCounterKey)) return;

        List<string> ids = member.currentJob?.GetHeader()?.GetRandomSigils(member) ?? new List<string>();
        if (ids.Count == 0) return;

        DisplaySigilChoices(member, BattleController.BuildSigilsFromIds(ids));
    }

    private void OnEnable()
    {
        if (firstEntry != null)
        {
            FieldCursorNavigator nav = FieldCursorNavigator.Instance;
            if (nav != null)
            {
                // The wait of one frame lets the navigator's own enable-time setup run first, then
                // the first entry is forced.
                StartCoroutine(SelectFirstEntryNextFrame(nav, HoverTargetUtils.GetHoverTarget(firstEntry)));
            }
        }

        DisableScrollbars();
    }

    private void DisableScrollbars()
    {
        ScrollRect scroll = contentRoot.GetComponentInParent<ScrollRect>();
        if (scroll == null) return;

        if (scroll.verticalScrollbar != null)
        {
            var nav = scroll.verticalScrollbar.navigation;
            // With navigation off, gamepad input cannot land on the scrollbars, and focus stays on
            // the entries.
            nav.mode = Navigation.Mode.None;
            scroll.verticalScrollbar.navigation = nav;
        }

        if (scroll.horizontalScrollbar != null)
        {
            var nav = scroll.horizontalScrollbar.navigation;
            nav.mode = Navigation.Mode.None;
            scroll.horizontalScrollbar.navigation = nav;
        }
    }

    private IEnumerator SelectFirstEntryNextFrame(FieldCursorNavigator nav, MonoBehaviour target)
    {
        yield return null;
        if (nav != null && target != null)
            nav.ForceHover(target);
    }

    /// <summary>
    /// Layout positions aren't final on the first frames after instantiate, so pointer
    /// hit-testing can pick the wrong row. Re-test the actual pointer location over
    /// several frames until it settles.
    /// </summary>
    private IEnumerator SyncPointerHoverAfterLayoutSettles()
    {
        // Four frames is the settling window for layout after instantiation.
        for (int i = 0; i < 4; i++)
        {
            yield return null;
            RefreshPointerHoveredEntry();
        }
    }

    /// <summary>
    /// Re-tests the pointer position against sigil entry rects. If a row is under the
    /// pointer, dispatch a single PointerEnter - the entry's existing hover logic handles
    /// the rest. No-op if the pointer isn't over a sigil entry.
    /// </summary>
    private void RefreshPointerHoveredEntry()
    {
        if (!Input.mousePresent || EventSystem.current == null) return;

        Vector3 mousePos = Input.mousePosition;

        foreach (SigilEntry entry in sigilEntries.Values)
        {
            if (entry == null) continue;
            if (!(entry.transform is RectTransform rt)) continue;

            Canvas canvas = entry.GetComponentInParent<Canvas>();
            Camera cam = null;
            // Overlay canvases need a null camera for hit-testing, and other modes use their world
            // camera.
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                cam = canvas.worldCamera;

            if (RectTransformUtility.RectangleContainsScreenPoint(rt, mousePos, cam))
            {
                CursorModeService.RequestMouseMode();
                var data = new PointerEventData(EventSystem.current) { position = mousePos };
                ExecuteEvents.Execute(entry.gameObject, data, ExecuteEvents.pointerEnterHandler);
                // Only the first row under the pointer gets the enter event.
                break;
            }
        }
    }
}
