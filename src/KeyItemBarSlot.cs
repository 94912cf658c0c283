/*
 * Each slot shows one key item's icon with an optional charge badge and builds its tooltip text
 * when initialized; shards also get a held-count line and can take a shine. Hover and unhover,
 * whether from the pointer or from the bar's keyboard focus, claim and release a shared hover
 * scope, show or hide the singleton tooltip, and swap the background tint.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A single iconic slot within the relic bar.
/// Displays an item's icon and shows its tooltip while hovered or focused.
/// </summary>
[RequireComponent(typeof(HoverSelectable))]
public class KeyItemBarSlot : MonoBehaviour, IHoverTarget
{
    /// <summary>
    /// All bar slots use this scope key when claiming and releasing hover.
    /// </summary>
    private const string HoverScope = "keyitembar";

    [SerializeField] private Image background;
    [SerializeField] private Image icon;
    [SerializeField] private Color normalColor = new Color(1f, 1f, 1f, 0.15f);
    [SerializeField] private Color hoverColor = new Color(1f, 1f, 1f, 0.85f);

    private string tooltipText;
    public string TooltipText => tooltipText;

    public void Initialize(KeyItemJson keyItem)
    {
        if (keyItem == null) return;

        if (icon != null)
        {
            // Falls back to a generic icon when the item's own is missing; the icon is disabled if
            // both are null.
            icon.sprite = ItemIconLibrary.GetIcon(keyItem.iconId) ?? FieldObjectIconLibrary.GetIcon(null);
            icon.enabled = icon.sprite != null;
            KeyItemChargeBadge.Apply(icon.rectTransform, keyItem);
        }

        tooltipText = $"<b>{keyItem.displayName}</b>\n{keyItem.description}";
        if (Rift.IsShard(keyItem.id))
        {
            // For example, with 2 of 5 shards held the line reads "Shards held: 2 of 5".
            tooltipText += $"\n\nShards held: {Rift.ShardCount(ExpeditionState.Instance)} of {Rift.ShardIds.Length}";
        }
        UpdateBackgroundColor(false);
    }

    /// <summary>Adds a sequenced shine to a shard icon (see KeyItemShine).</summary>
    public void AddShine(int order, int count)
    {
        if (icon != null && icon.enabled)
        {
            // Skipped for disabled icons; the last flag is true when the bar holds at least as
            // many shards as the full set.
            KeyItemShine.Apply(icon, order, count, count >= Rift.ShardIds.Length);
        }
    }

    public void OnHovered()
    {
        HoverStateOwnerGuard.Claim(HoverScope, this);
        KeyItemBarTooltip.Instance?.Show(tooltipText, transform as RectTransform);
        UpdateBackgroundColor(true);
    }

    public void OnUnhovered()
    {
        // The tooltip is hidden only when Release returns true for this slot; the background is
        // reset either way.
        if (HoverStateOwnerGuard.Release(HoverScope, this))
        {
            KeyItemBarTooltip.Instance?.Hide();
        }
        UpdateBackgroundColor(false);
    }

    private void UpdateBackgroundColor(bool hovered)
    {
        if (background == null) return;
        background.color = hovered ? hoverColor : normalColor;
    }
}
