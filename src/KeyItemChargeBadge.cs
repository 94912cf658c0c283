using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Displays a charge counter on a relic icon. The counter is keyed to an expedition var (the relic is
/// "charged" while its counter is above zero) and the value is re-read whenever that var changes, so
/// the icon updates live.
/// </summary>
public class KeyItemChargeBadge : MonoBehaviour
{
	private static readonly Color BackdropColor = new Color(0f, 0f, 0f, 0.8f);
	private static readonly Color ChargedColor = Color.white;
	private static readonly Color SpentColor = new Color(0.55f, 0.55f, 0.55f);

	private TextMeshProUGUI text;
	private RectTransform rect;
	private float iconHeight;
	private string counterKey;

	/// <summary>The currently displayed counter, or null when no badge is attached.</summary>
	public string Shown => text != null ? text.text : null;

	/// <summary>
	/// Attaches (or updates) a charge badge on the given icon when the item has a charge counter, or
	/// removes any existing badge when it doesn't.
	/// </summary>
	public static void Apply(RectTransform icon, KeyItemJson keyItem)
	{
		if (icon == null)
		{
			return;
		}

		// Includes inactive children, so a hidden badge is reused rather than duplicated.
		KeyItemChargeBadge existing = icon.GetComponentInChildren<KeyItemChargeBadge>(true);
		string counter = keyItem != null ? keyItem.chargeCounter : null;
		// A blank counter means no badge, so any existing one is removed.
		if (string.IsNullOrWhiteSpace(counter))
		{
			if (existing != null)
			{
				Destroy(existing.gameObject);
			}
			return;
		}

		if (existing == null)
		{
			existing = Create(icon);
		}
		// AddComponent in Create already ran OnEnable before the key was set, and that Refresh
		// returned early, so Refresh runs again here.
		existing.counterKey = counter;
		existing.Refresh();
	}

	private static KeyItemChargeBadge Create(RectTransform icon)
	{
		// At least 16 so an icon that is not laid out yet still gives a readable badge; a 56-tall
		// icon gives a 22.4 font.
		float iconHeight = Mathf.Max(icon.rect.height, 16f);

		Image panel = CodeUIBuilder.CreatePanel(icon, "ChargeBadge", BackdropColor, false, false);
		TextMeshProUGUI label = CodeUIBuilder.CreateText(panel.transform, "Count", "", iconHeight * 0.4f, ChargedColor,
			TextAlignmentOptions.Center);
		// Overflow outside the badge, never wrap onto a second line.
		label.overflowMode = TextOverflowModes.Overflow;
		label.textWrappingMode = TextWrappingModes.NoWrap;
		CodeUIBuilder.Stretch((RectTransform)label.transform);

		KeyItemChargeBadge badge = panel.gameObject.AddComponent<KeyItemChargeBadge>();
		badge.text = label;
		badge.rect = (RectTransform)panel.transform;
		badge.iconHeight = iconHeight;
		return badge;
	}

	private void OnEnable()
	{
		// A disabled badge misses changes, so OnEnable also refreshes.
		ExpeditionState.ExpeditionVarChanged += OnExpeditionVarChanged;
		Refresh();
	}

	private void OnDisable()
	{
		ExpeditionState.ExpeditionVarChanged -= OnExpeditionVarChanged;
	}

	private void OnExpeditionVarChanged(string key)
	{
		if (key == counterKey)
		{
			Refresh();
		}
	}

	private void Refresh()
	{
		if (text == null || string.IsNullOrEmpty(counterKey))
		{
			return;
		}

		// With no expedition state, the badge shows 0 in the spent colour.
		int count = ExpeditionState.Instance != null ? ExpeditionState.Instance.GetCounter(counterKey) : 0;
		text.text = count.ToString();
		text.color = count > 0 ? ChargedColor : SpentColor;

		// Wider for two/three digits so it never clips.
		float height = iconHeight * 0.45f;
		// With a 56 icon the height is 25.2: "7" is 22.68 wide and "12" is 32.76 wide.
		float width = height * (0.5f + 0.4f * text.text.Length);
		// Anchored at the icon's bottom-right with a right-middle pivot, offset 10% of the icon
		// height right and 5% down.
		CodeUIBuilder.Place(rect, new Vector2(1f, 0f), new Vector2(1f, 0.5f),
			new Vector2(iconHeight * 0.1f, -iconHeight * 0.05f), new Vector2(width, height));
	}
}
