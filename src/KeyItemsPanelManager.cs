/*
 * Lists the key items the expedition owns as spawned rows and hands them, after any header
 * targets, to the keyboard navigator. Configure must supply the scroll rect, list root and prefab
 * before ShowItems or Enable, each of which does a full rebuild. A rebuild destroys the old rows,
 * spawns new ones, attaches the snap-to-selection helper and re-registers navigation. With no
 * root, prefab or owned list no rows are spawned, but the headers are still registered.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class KeyItemsPanelManager : MonoBehaviour
{
    private readonly List<KeyItemListEntry> keyItemEntries = new List<KeyItemListEntry>();
    private ScrollRect keyItemScrollRect;
    private Transform keyItemListRoot;
    private GameObject keyItemListEntryPrefab;
    private List<MonoBehaviour> headerTargets = new List<MonoBehaviour>();

    public void Configure(ScrollRect keyItemScrollRect, Transform keyItemListRoot, GameObject keyItemListEntryPrefab)
    {
        this.keyItemScrollRect = keyItemScrollRect;
        this.keyItemListRoot = keyItemListRoot;
        this.keyItemListEntryPrefab = keyItemListEntryPrefab;
    }

    public void SetHeaderTargets(IEnumerable<MonoBehaviour> targets)
    {
        // A null input gives an empty list and null targets are dropped. Navigation is refreshed
        // at once, so new headers take effect without a rebuild.
        headerTargets = targets?.Where(target => target != null).ToList() ?? new List<MonoBehaviour>();
        UpdateListNavigationTargets();
    }

    public void ShowItems()
    {
        Refresh();
    }

    public void Enable()
    {
        Refresh();
    }

    public void Disable()
    {
    }

    private void Refresh()
    {
        ClearEntries();
        PopulateKeyItems();
        AttachSnapper();
        UpdateListNavigationTargets();
    }

    private void ClearEntries()
    {
        foreach (KeyItemListEntry entry in keyItemEntries)
        {
            if (entry != null)
            {
                Destroy(entry.gameObject);
            }
        }
        keyItemEntries.Clear();
    }

    private void PopulateKeyItems()
    {
        if (keyItemListRoot == null || keyItemListEntryPrefab == null)
        {
            return;
        }

        if (keyItemScrollRect != null)
        {
            // Resets the scroll to the top, since 1 is the top in Unity's normalized vertical
            // position.
            keyItemScrollRect.verticalNormalizedPosition = 1f;
        }

        IEnumerable<KeyItemJson> owned = ExpeditionState.Instance?.GetOwnedKeyItems();
        if (owned == null)
        {
            return;
        }

        foreach (KeyItemJson keyItem in owned)
        {
            GameObject entryObject = Instantiate(keyItemListEntryPrefab, keyItemListRoot);
            KeyItemListEntry entry = entryObject.GetComponent<KeyItemListEntry>();
            if (entry == null)
            {
                entry = entryObject.AddComponent<KeyItemListEntry>();
            }

            entry.Initialize(keyItem);
            keyItemEntries.Add(entry);
        }
    }

    private void AttachSnapper()
    {
        if (keyItemScrollRect != null)
        {
            ScrollRectSnapToSelection.GetOrAdd(keyItemScrollRect);
        }
    }

    private void UpdateListNavigationTargets()
    {
        FieldCursorNavigator nav = FieldCursorNavigator.Instance;
        if (nav == null)
        {
            return;
        }

        // Destroyed rows are pruned first, so no dead object reaches the navigator.
        keyItemEntries.RemoveAll(entry => entry == null);
        List<MonoBehaviour> targets = headerTargets
            .Concat(keyItemEntries.Select(entry => HoverTargetUtils.GetHoverTarget(entry.gameObject)))
            .Where(mb => mb != null)
            .ToList();
        // Replaces the navigator's targets with headers first and then rows. It forces hover onto
        // the first of them, which is a header when one is set.
        nav.SetHoverTargets(targets);
        MonoBehaviour first = targets.FirstOrDefault();
        if (first != null) nav.ForceHover(first, false);
    }
}
