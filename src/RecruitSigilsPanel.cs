/*
 * Shows a party member's sigils as one list under a single content root, with learned passives
 * first and learned abilities after them. DisplaySigils clears earlier entries and spawns both
 * groups. Unless the panel sits inside a RecruitSlayMenu, it then registers their hover targets
 * with the FieldCursorNavigator and remembers the first one as firstEntry. Passive entries without
 * a PassiveListEntry are styled by hand with colors from MasterSettings, and ability entries get a
 * fixed preferred height. OnEnable hovers firstEntry again a frame later and resets scrolling on
 * the root's parent ScrollRect.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RecruitSigilsPanel : FieldMenuSubPanelLeft
{
	[Header("Sigils")]
	[SerializeField] private Transform contentRoot;
	[SerializeField] private GameObject passiveEntryPrefab;
	[SerializeField] private GameObject inspectPassiveEntryPrefab;
	[SerializeField] private GameObject abilityEntryPrefab;
	/// <summary>
	/// Preferred layout height applied to each ability entry that has a LayoutElement.
	/// </summary>
	[SerializeField] private float abilityPreferredHeight = 60f;
	/// <summary>
	/// Upper bound for the auto-sized passive name font in hand-styled entries.
	/// </summary>
	private const float PassiveNameFontSizeMax = 50f;

	/// <summary>
	/// Holds both passive and ability entries, passives first; ClearEntries destroys the entries
	/// and empties the list.
	/// </summary>
	private readonly List<GameObject> spawnedEntries = new List<GameObject>();
	private GameObject firstEntry;

	private void OnEnable()
	{
		// Inside a RecruitSlayMenu this panel never sets hover targets or hovers its first entry.
		if (!IsInsideSlayRecruitMenu() && firstEntry != null)
		{
			FieldCursorNavigator nav = FieldCursorNavigator.Instance;
			if (nav != null)
			{
				StartCoroutine(SelectFirstEntryNextFrame(nav, HoverTargetUtils.GetHoverTarget(firstEntry)));
			}
		}

		DisableScrollbars();
		AttachSnapper();
		ResetScrollPositions();
	}

	/// <summary>
	/// Read-only is the default, so only active passives are listed unless allowInteraction is
	/// true.
	/// </summary>
	public void DisplaySigils(PartyMember member, bool allowInteraction = false)
	{
		ClearEntries();

		// Returns after clearing, so a null member or root leaves the list empty and firstEntry
		// unchanged.
		if (member == null || contentRoot == null)
		{
			return;
		}

		DisplayPassives(member, allowInteraction);
		DisplayAbilities(member);

		FieldCursorNavigator navigator = FieldCursorNavigator.Instance;
		// Because passives spawn before abilities, the first target is the first passive that has
		// a hover target, or the first ability when no passive has one.
		if (!IsInsideSlayRecruitMenu() && navigator != null)
		{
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

	private bool IsInsideSlayRecruitMenu()
	{
		// Passing true includes inactive parents, so the check still finds the menu while its
		// object is disabled.
		return GetComponentInParent<RecruitSlayMenu>(true) != null;
	}

	private void DisplayPassives(PartyMember member, bool allowInteraction)
	{
		GameObject prefab = allowInteraction
			? passiveEntryPrefab
			: (inspectPassiveEntryPrefab != null
				? inspectPassiveEntryPrefab
				: passiveEntryPrefab);
		if (prefab == null)
		{
			return;
		}

		foreach (PassiveInstance instance in member.GetAllLearnedPassives())
		{
			// A passive is listed only if it is learned, not hidden by its header and, in
			// read-only mode, active.
			if (!instance.learned)
			{
				continue;
			}

			PassiveHeader header = instance.GetHeader();
			if (header?.Json.hidden == true)
			{
				continue;
			}

			if (!allowInteraction && !instance.isActive)
			{
				continue;
			}

			GameObject entryObject = Instantiate(prefab, contentRoot);
			InitializePassiveEntry(entryObject, instance, member, allowInteraction);
			spawnedEntries.Add(entryObject);
		}
	}

	private static void InitializePassiveEntry(GameObject entryObject, PassiveInstance instance, PartyMember member, bool allowInteraction)
	{
		PassiveListEntry listEntry = entryObject.GetComponent<PassiveListEntry>();
		if (listEntry != null)
		{
			// An entry with a PassiveListEntry is handed to it as a passive that is neither
			// equipment nor permanent.
			listEntry.Initialize(instance, member, false, allowInteraction, false);
			return;
		}

		PassiveHeader header = instance.GetHeader();
		string displayName = header?.Json.displayName ?? $"[{instance.passiveId}]";
		string description = LuaJsonOverrides.GetDescription(header, new PassiveLua(instance));

		TextMeshProUGUI nameText = entryObject.transform.Find("Name")?.GetComponent<TextMeshProUGUI>();
		TextMeshProUGUI valueText = entryObject.transform.Find("Value")?.GetComponent<TextMeshProUGUI>();
		FieldMenuTooltipTarget tooltipTarget = entryObject.GetComponent<FieldMenuTooltipTarget>();
		Image background = entryObject.transform.Find("Background")?.GetComponent<Image>();
		// Without MasterSettings or its color settings, hard-coded colors are used, with the fill
		// at half alpha and the text fully opaque.
		Color hoverFillColor = MasterSettings.Instance?.colorSettings != null
			? MasterSettings.Instance.colorSettings.passiveFillColor
			: new Color(1f, 0.5f, 0f, 0.5f);

		Color textColor = MasterSettings.Instance?.colorSettings != null
			? MasterSettings.Instance.colorSettings.passiveTextColor
			: new Color(1f, 0.5f, 0f, 1f);

		if (nameText != null)
		{
			nameText.text = displayName;
			nameText.color = textColor;
			// TextMeshPro applies this cap only when auto-sizing is enabled on the text.
			nameText.fontSizeMax = PassiveNameFontSizeMax;
		}

		if (valueText != null)
		{
			valueText.text = string.Empty;
			// The value field is hidden entirely, not just emptied.
			valueText.gameObject.SetActive(false);
		}

		// Keep entries transparent until hovered.
		if (background != null)
		{
			background.color = Color.clear;
		}

		if (tooltipTarget != null)
		{
			tooltipTarget.tooltipDescription = description;
			if (background != null)
			{
				// Passing clear and the hover fill color keeps the background transparent until
				// the entry is hovered.
				tooltipTarget.ConfigureHoverBackground(background, Color.clear, hoverFillColor);
			}
		}
	}

	private void DisplayAbilities(PartyMember member)
	{
		if (abilityEntryPrefab == null)
		{
			return;
		}

		foreach (ActionMember action in member.GetAllLearnedActions())
		{
			// Temporary actions and unlearned ones are not listed.
			if (!action.learned || action.isTemporary)
			{
				continue;
			}

			// Actions whose source is not an ActionHeader, or whose header hides them from the
			// action screen, are skipped.
			ActionHeader header = action.Source as ActionHeader;
			if (header == null || header.Json.hideFromActionScreen)
			{
				continue;
			}

			GameObject abilityEntry = Instantiate(abilityEntryPrefab, contentRoot);
			AbilityEntry entry = abilityEntry.GetComponent<AbilityEntry>();
			// A prefab without an AbilityEntry gets one added so Initialize can run.
			if (entry == null)
			{
				entry = abilityEntry.AddComponent<AbilityEntry>();
			}

			entry.Initialize(header, member);
			ApplyPreferredHeightOverride(abilityEntry);
			spawnedEntries.Add(abilityEntry);
		}
	}

	private void ApplyPreferredHeightOverride(GameObject entry)
	{
		LayoutElement layout = entry.GetComponent<LayoutElement>();
		if (layout != null)
		{
			layout.preferredHeight = abilityPreferredHeight;
		}
	}

	public void ClearDisplay()
	{
		ClearEntries();
		firstEntry = null;
	}

	/// <summary>
	/// Only tracked entries are destroyed; any other children of contentRoot stay in place.
	/// </summary>
	private void ClearEntries()
	{
		foreach (GameObject entry in spawnedEntries)
		{
			if (entry != null)
			{
				Destroy(entry);
			}
		}

		spawnedEntries.Clear();
	}

	private void DisableScrollbars()
	{
		if (contentRoot == null)
		{
			return;
		}

		ScrollRect scrollRect = contentRoot.GetComponentInParent<ScrollRect>();
		if (scrollRect == null)
		{
			return;
		}

		if (scrollRect.verticalScrollbar != null)
		{
			// Navigation is a struct, so it is copied, changed and assigned back; mode None takes
			// the scrollbar out of UI navigation.
			Navigation v = scrollRect.verticalScrollbar.navigation;
			v.mode = Navigation.Mode.None;
			scrollRect.verticalScrollbar.navigation = v;
		}

		if (scrollRect.horizontalScrollbar != null)
		{
			Navigation h = scrollRect.horizontalScrollbar.navigation;
			h.mode = Navigation.Mode.None;
			scrollRect.horizontalScrollbar.navigation = h;
		}
	}

	private System.Collections.IEnumerator SelectFirstEntryNextFrame(FieldCursorNavigator nav, MonoBehaviour target)
	{
		// Resumes on the next frame, and Unity's null check also catches objects destroyed during
		// the wait.
		yield return null; // wait a frame
		if (nav != null && target != null)
		{
			nav.ForceHover(target);
		}
	}

	private void AttachSnapper()
	{
		if (contentRoot == null)
		{
			return;
		}

		ScrollRect scroll = contentRoot.GetComponentInParent<ScrollRect>();
		ScrollRectSnapToSelection.GetOrAdd(scroll);
	}

	private void ResetScrollPositions()
	{
		ScrollRect scrollRect = contentRoot != null ? contentRoot.GetComponentInParent<ScrollRect>() : null;
		if (scrollRect == null)
		{
			return;
		}

		// Layout is rebuilt first so the positions apply to the current content. Vertical position
		// 1 is the top and horizontal 0 the left edge, and the content's x offset is also set to
		// zero directly.
		Canvas.ForceUpdateCanvases();
		scrollRect.verticalNormalizedPosition = 1f;
		scrollRect.horizontalNormalizedPosition = 0f;
		if (scrollRect.content != null)
		{
			Vector2 pos = scrollRect.content.anchoredPosition;
			pos.x = 0f;
			scrollRect.content.anchoredPosition = pos;
		}
	}
}
