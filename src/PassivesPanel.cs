/*
 * Fills a party member's passive panel with one spawned entry per passive, split across learned,
 * equipment and permanent content roots, and registers those entries as cursor hover targets.
 * DisplayPassives clears earlier entries, then instantiates and initializes new ones. It hands
 * their hover targets to the FieldCursorNavigator and remembers the first in firstEntry. OnEnable
 * uses firstEntry to hover it again a frame later, and both OnEnable and DisplayPassives apply
 * scroll settings to each root's parent ScrollRect. In read-only mode, a prefab without a
 * PassiveListEntry is filled by writing to its named child text objects.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PassivesPanel : FieldMenuSubPanelLeft
{
	[SerializeField] private Transform learnedContentRoot;
	[SerializeField] private Transform equipmentContentRoot;
	[SerializeField] private Transform permanentContentRoot;
	[SerializeField] private GameObject passiveEntryPrefab;
	[SerializeField] private GameObject inspectMenuEntryPrefab;
	/// <summary>
	/// Every entry instantiated by DisplayPassives, in spawn order; ClearEntries destroys the
	/// entries and empties the list.
	/// </summary>
	private readonly List<GameObject> spawnedEntries = new List<GameObject>();
	/// <summary>
	/// Game object of the first hover target from the last display that ran with a navigator
	/// present; OnEnable hovers it again and ClearDisplay resets it to null.
	/// </summary>
	private GameObject firstEntry;

	private void OnEnable()
	{
		// firstEntry is null before any display, so the first enable only sets up scrolling.
		if (firstEntry != null)
		{
				FieldCursorNavigator nav = FieldCursorNavigator.Instance;

				if (nav != null)
				{
					// The hover waits a frame inside the coroutine, which checks the navigator and
					// target again because either may be destroyed in the meantime.
					StartCoroutine(SelectFirstEntryNextFrame(nav, HoverTargetUtils.GetHoverTarget(firstEntry)));
				}
		}

		DisableScrollbars();
		AttachSnapper();
		ResetScrollPositions();
	}

	public void DisplayPassives(PartyMember member, bool allowInteraction = true)
	{
		ClearEntries();

		// Interactive lists always use passiveEntryPrefab; read-only lists prefer
		// inspectMenuEntryPrefab and fall back to passiveEntryPrefab when it is unassigned.
		GameObject prefab = allowInteraction
			? passiveEntryPrefab
			: (inspectMenuEntryPrefab != null
				? inspectMenuEntryPrefab
				: passiveEntryPrefab);

// With no prefab the panel stays empty after ClearEntries, and the navigator and firstEntry are
// left as they were.
if (prefab == null)
{
	return;
}

// Missing roots fall back in a chain: equipment uses the learned root and permanent uses the
// equipment root, so with only learnedContentRoot assigned all three groups land under it.
Transform equipmentRoot = equipmentContentRoot != null ? equipmentContentRoot : learnedContentRoot;

foreach (PassiveInstance instance in member.GetAllLearnedPassives())
{
	// Only learned passives go through the learned and hidden checks; equipment and permanent
	// passives below skip both and are filtered only by isActive in read-only mode.
	if (!instance.learned)
	{
		continue;
	}

	PassiveHeader header = instance.GetHeader();

	if (header?.Json.hidden == true)
	{
		continue;
	}

	// Read-only mode lists only active passives; interactive mode also shows inactive ones.
	if (!allowInteraction && !instance.isActive)
	{
		continue;
	}

	GameObject entryObject = Instantiate(prefab, learnedContentRoot);

	if (allowInteraction)
	{
		// The interactive path expects the prefab to carry a PassiveListEntry.
		PassiveListEntry entry = entryObject.GetComponent<PassiveListEntry>();
		entry.Initialize(instance, member, false, allowInteraction);
	}
	else
	{
		InitializeReadOnlyPassiveEntry(entryObject, instance, member, false);
	}

	spawnedEntries.Add(entryObject);
}

	foreach (PassiveInstance instance in member.GetEquipmentPassiveInstances())
	{
		if (!allowInteraction && !instance.isActive)
		{
			continue;
        }

        GameObject entryObject = Instantiate(prefab, equipmentRoot);

    if (allowInteraction)
    {
        PassiveListEntry entry = entryObject.GetComponent<PassiveListEntry>();
        entry.Initialize(instance, member, true, allowInteraction);
    }
    else
    {
    	InitializeReadOnlyPassiveEntry(entryObject, instance, member, true);
    }
    spawnedEntries.Add(entryObject);
}

Transform permanentRoot = permanentContentRoot != null ? permanentContentRoot : equipmentRoot;
foreach (PassiveInstance instance in member.GetPermanentPassiveInstances())
{
	if (!allowInteraction && !instance.isActive)
	{
		continue;
	}

	GameObject entryObject = Instantiate(prefab, permanentRoot);

	if (allowInteraction)
	{
		PassiveListEntry entry = entryObject.GetComponent<PassiveListEntry>();
		// The extra true marks the entry as a permanent passive, while equipment entries pass true
		// as the third argument instead.
		entry.Initialize(instance, member, false, allowInteraction, true);
	}
	else
	{
		InitializeReadOnlyPassiveEntry(entryObject, instance, member, false, true);
	}
	spawnedEntries.Add(entryObject);

}

FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
if (navigator != null)
{
	// Targets follow spawn order (learned, then equipment, then permanent), and entries without a
	// hover target are dropped, so the first one is the first focusable entry.
	List<MonoBehaviour> hoverTargets = spawnedEntries
		.Select(go => HoverTargetUtils.GetHoverTarget(go))
		.Where(mb => mb != null)
		.ToList();
	navigator.SetHoverTargets(hoverTargets);
	firstEntry = hoverTargets
		.FirstOrDefault()
		?.gameObject;

		if (firstEntry != null)
		{
			navigator.ForceHover(HoverTargetUtils.GetHoverTarget(firstEntry));
		}
	}

	AttachSnapper();
}

private static void InitializeReadOnlyPassiveEntry(GameObject entryObject, PassiveInstance instance, PartyMember member, bool isEquipmentPassive, bool isPermanentPassive = false)
{
    // A prefab with a PassiveListEntry is initialized with interaction off instead of being filled
    // by hand.
    PassiveListEntry liveEntry = entryObject.GetComponent<PassiveListEntry>();
    if (liveEntry != null)
    {
        liveEntry.Initialize(instance, member, isEquipmentPassive, false, isPermanentPassive);
        return;
    }

	PassiveHeader header = instance.GetHeader();
	// A missing header or display name shows the id in brackets, e.g. passive id 7 shows "[7]".
	string displayName = header?.Json.displayName ?? $"[{instance.passiveId}]";
    string description = LuaJsonOverrides.GetDescription(header, new PassiveLua(instance));
    // Read-only passives show no value, so the value field gets an empty string.
    InitializeReadOnlyEntry(entryObject, displayName, description, string.Empty);
}

private static void InitializeReadOnlyEntry(GameObject entryObject, string name, string description, string value)
	{
	PassiveListEntry passiveEntry = entryObject.GetComponent<PassiveListEntry>();
	if (passiveEntry != null)
	{
		passiveEntry.enabled = false;
	}

	// Children are found by the exact names Name, Value and Background; any child that is absent
	// or lacks the component is skipped.
	TextMeshProUGUI nameText = entryObject.transform.Find("Name")?.GetComponent<TextMeshProUGUI>();
	TextMeshProUGUI valueText = entryObject.transform.Find("Value")?.GetComponent<TextMeshProUGUI>();
	FieldMenuTooltipTarget tooltipTarget = entryObject.GetComponent<FieldMenuTooltipTarget>();
	Image background = entryObject.transform.Find("Background")?.GetComponent<Image>();

	if (nameText != null)
	{
		nameText.text = name;
	}

	if (valueText != null)
	{
		valueText.text = value;
	}

	if (tooltipTarget != null)
	{
	tooltipTarget.tooltipDescription = description;
	// The hover background is set up only when both the tooltip target and the background exist,
	// passing the background's current color and white.
	if (background != null)
	{
		tooltipTarget.ConfigureHoverBackground(background, background.color, Color.white);
		}
	}
}

public void ClearDisplay()
{
	ClearEntries();
	firstEntry = null;
}

private void ClearEntries()
{
	foreach (GameObject entry in spawnedEntries)
	{
		if (entry != null)
		{
			// Destroy is deferred to the end of the frame, so entries that DisplayPassives spawns
			// right after this call are not affected.
			Destroy(entry);
		}
	}

	spawnedEntries.Clear();

	// Every remaining child of each root is destroyed as well, including objects that were never
	// tracked, such as ones placed under the roots in the scene.
	DestroyUntrackedChildren(learnedContentRoot);
	DestroyUntrackedChildren(equipmentContentRoot);
	DestroyUntrackedChildren(permanentContentRoot);
}

private static void DestroyUntrackedChildren(Transform root)
{
	if (root == null)
	{
		return;
	}

	foreach (Transform child in root)
	{
		Destroy(child.gameObject);
	}
}

private void DisableScrollbars()
{
    void Disable(Transform root)
    {
        ScrollRect scrollRect = root.GetComponentInParent<ScrollRect>();
        if (scrollRect == null) return;
        if (scrollRect.verticalScrollbar != null)
        {
            // Navigation is a struct, so it must be copied, changed and assigned back for the new
            // mode to take effect.
            var v = scrollRect.verticalScrollbar.navigation;
            // Mode None takes the scrollbar out of Unity's UI navigation.
            v.mode = Navigation.Mode.None;
            scrollRect.verticalScrollbar.navigation = v;
        }
        if (scrollRect.horizontalScrollbar != null)
        {
            var h = scrollRect.horizontalScrollbar.navigation;
            h.mode = Navigation.Mode.None;
            scrollRect.horizontalScrollbar.navigation = h;
        }
    }

	if (learnedContentRoot != null)
	{
		Disable(learnedContentRoot);
	}

	if (equipmentContentRoot != null)
	{
		Disable(equipmentContentRoot);
	}

	if (permanentContentRoot != null)
	{
		Disable(permanentContentRoot);
	}
}

/// <summary>
/// Runs from OnEnable as a coroutine; yield return null resumes it on the next frame.
/// </summary>
private System.Collections.IEnumerator SelectFirstEntryNextFrame(FieldCursorNavigator nav, MonoBehaviour target)
{
	yield return null; // wait one frame
	// Unity's null check also catches objects destroyed during the wait.
	if (nav != null && target != null)
	{
		nav.ForceHover(target);
	}
}

/// <summary>
/// Called on every enable and after every display, for the nearest parent ScrollRect of each
/// assigned root.
/// </summary>
private void AttachSnapper()
{
	void Attach(Transform root)
	{
		var scroll = root.GetComponentInParent<ScrollRect>();
		ScrollRectSnapToSelection.GetOrAdd(scroll);
	}

	if (learnedContentRoot != null)
	{
		Attach(learnedContentRoot);
	}

	if (equipmentContentRoot != null)
	{
		Attach(equipmentContentRoot);
	}

	if (permanentContentRoot != null)
	{
		Attach(permanentContentRoot);
	}
}

private void ResetScrollPositions()
{
	void Reset(Transform root)
	{
		// A null root, or one with no ScrollRect above it, is skipped here, whereas the other
		// helpers check the root before calling.
		ScrollRect scrollRect = root != null ? root.GetComponentInParent<ScrollRect>() : null;
		if (scrollRect == null)
		{
			return;
		}

		// A forced layout pass comes first so the ScrollRect measures the current content before
		// scrolling.
		Canvas.ForceUpdateCanvases();
		ScrollRectTop.ScrollToTop(scrollRect);

		// Horizontal position 0 is the left edge; the content's x offset is then also set to zero
		// directly.
		scrollRect.horizontalNormalizedPosition = 0f;
		if (scrollRect.content != null)
		{
			Vector2 pos = scrollRect.content.anchoredPosition;
			pos.x = 0f;
			scrollRect.content.anchoredPosition = pos;
		}
	}

	Reset(learnedContentRoot);
	Reset(equipmentContentRoot);
	Reset(permanentContentRoot);
}
}
