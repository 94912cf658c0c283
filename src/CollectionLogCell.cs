using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One grid cell of the Collection Log. The cell tints its background and
/// name label between a normal and a highlighted colour on hover, and
/// reports the hovered entry to the grid through HoverChanged.
/// </summary>
[RequireComponent(typeof(RectTransform), typeof(HoverSelectable))]
public class CollectionLogCell : MonoBehaviour, IHoverTarget
{
    public CollectionCensus.Entry Entry;
    /// <summary>Raised with this cell's entry when the cell is hovered.</summary>
    public System.Action<CollectionCensus.Entry> HoverChanged;

    private Image background;
    private Color normalColor;
    private Color highlightColor;
    private HoverSelectable hoverSelectable;

    // Name label styling: its normal / highlighted colour pair.
    private TMP_Text label;
    private Color    labelNormalColor;
    private Color    labelHighlightColor;

    // Sets the background and its colours. The background may be null, so
    // nothing here expects it to exist.
    public void Configure(Image background, Color normal, Color highlight)
    {
        this.background = background;
        normalColor = normal;
        highlightColor = highlight;
        // The background takes the normal colour straight away, so a reused cell never starts
        // highlighted.
        if (this.background != null) this.background.color = normal;
        hoverSelectable = GetComponent<HoverSelectable>();
        // Culled cells take no hovers: follow the background's cull state.
        if (this.background != null && hoverSelectable != null)
            this.background.onCullStateChanged.AddListener(OnBackgroundCullChanged);
    }

    /// <summary>
    /// Sets the name label and its normal / highlighted colours; the label
    /// takes the normal colour at once.
    /// </summary>
    public void SetLabel(TMP_Text label, Color normal, Color highlighted)
    {
        this.label = label;
        labelNormalColor = normal;
        labelHighlightColor = highlighted;
        if (this.label != null) this.label.color = normal;
    }

    // Mirror the background's cull state onto the HoverSelectable's enabled flag.
    private void OnBackgroundCullChanged(bool culled)
    {
        // A culled cell turns off its HoverSelectable so off-screen cells cannot raise hovers.
        if (hoverSelectable != null) hoverSelectable.enabled = !culled;
    }

    public void OnHovered()
    {
        if (background != null) background.color = highlightColor;
        if (label != null) label.color = labelHighlightColor;
        // The grid is told about every hover, including locked entries, so it can show the "???"
        // footer.
        HoverChanged?.Invoke(Entry);
    }

    /// <summary>
    /// Unhovering only restores colours; HoverChanged is not raised, so the grid keeps the last
    /// hovered entry.
    /// </summary>
    public void OnUnhovered()
    {
        if (background != null) background.color = normalColor;
        if (label != null) label.color = labelNormalColor;
    }
}
