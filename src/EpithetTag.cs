using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws the shown epithet's suffix as a small tag trailing a member's name
/// label, shrunk step by step until it fits the room left before a neighbouring
/// label, and keeps the field-menu epithet button in sync with it.
///
/// Created at runtime by For(), one per name label, so scene prefabs never need
/// editing.
/// </summary>
public class EpithetTag : MonoBehaviour
{
    /// <summary>Gap kept between the tag's room and the neighbouring label's ink.</summary>
    private const float Clearance = 24f;

    /// <summary>Progressively smaller candidates, as fractions of the name's own size.</summary>
    private static readonly float[] SizeSteps = { 0.75f, 0.66f, 0.58f, 0.5f, 0.44f, 0.38f };

    /// <summary>
    /// The laid* fields record the inputs of the last layout, so LateUpdate can tell when a new
    /// layout is needed.
    /// </summary>
    private TMP_Text nameLabel;
    private TMP_Text avoid;
    private TMP_Text label;
    private BaseMember member;
    private string laidName;
    private float laidNameSize;
    private string laidEpithet;
    private string laidAvoid;
    private bool dirty = true;

    /// <summary>
    /// The tag's text, font size and position as the epithet button was last
    /// fitted to them.
    /// </summary>
    private string buttonFittedTo;

    /// <summary>
    /// The tag for a name label, creating it when the label doesn't have one yet.
    /// An existing tag is rebound to the given name and neighbour labels.
    /// </summary>
    public static EpithetTag For(TMP_Text nameLabel, TMP_Text avoid)
    {
        if (nameLabel == null)
            return null;

        // Inactive children are included so a disabled tag is reused rather than duplicated.
        EpithetTag found = nameLabel.GetComponentInChildren<EpithetTag>(true);
        if (found != null)
        {
            found.nameLabel = nameLabel;
            found.avoid     = avoid;
            return found;
        }

        var tagGo = new GameObject("Epithet", typeof(RectTransform));
        // worldPositionStays is false so the tag's local coordinates start relative to the name
        // label.
        tagGo.transform.SetParent(nameLabel.transform, false);

        // Use the name label's font so the tag matches it.
        var tagLabel = tagGo.AddComponent<TextMeshProUGUI>();
        tagLabel.font                = nameLabel.font;
        tagLabel.fontSharedMaterial  = nameLabel.fontSharedMaterial;
        // Layout sets the size itself. The tag takes no pointer raycasts, and rich text is off so
        // the suffix is shown literally.
        tagLabel.enableAutoSizing    = false;
        tagLabel.textWrappingMode    = TextWrappingModes.NoWrap;
        tagLabel.overflowMode        = TextOverflowModes.Ellipsis;
        tagLabel.alignment           = TextAlignmentOptions.Left;
        tagLabel.raycastTarget       = false;
        tagLabel.richText            = false;
        tagLabel.text                = string.Empty;

        var tag = tagGo.AddComponent<EpithetTag>();
        tag.nameLabel = nameLabel;
        tag.avoid     = avoid;
        tag.label     = tagLabel;
        return tag;
    }

    /// <summary>The tag's TMP label.</summary>
    public TMP_Text Label => label;

    /// <summary>
    /// Binds a member and lays out at once; LateUpdate then re-lays out only when
    /// the name, its font size, the shown epithet or the neighbour's text changes.
    /// </summary>
    public void Show(BaseMember newMember)
    {
        member = newMember;
        dirty = true;
        Layout();
    }

    /// <summary>
    /// Forces a fresh layout, e.g. after the name text was rewritten.
    /// </summary>
    public void Refresh()
    {
        dirty = true;
        Layout();
    }

    private void LateUpdate()
    {
        // A dirty tag retries every frame until the labels are active and have text info.
        if (dirty || nameLabel == null)
            Layout();
        else
        {
            // Re-lay out when anything the last layout depended on changed.
            string shown = Epithets.Shown(member)?.id;

            if (nameLabel.text != laidName
                || !Mathf.Approximately(nameLabel.fontSize, laidNameSize)
                || shown != laidEpithet
                || (avoid != null ? avoid.text : null) != laidAvoid)
                Layout();
        }
        SyncButton();
    }

    /// <summary>
    /// Shows or hides the field-menu epithet button to match the tag, and re-fits
    /// a shown button whenever the tag's text, size or position changed. Called
    /// every frame from LateUpdate.
    /// </summary>
    public void SyncButton()
    {
        bool viable = FieldMenuEpithetButton.Belongs(this);
        FieldMenuEpithetButton button = FieldMenuEpithetButton.For(this, viable);
        if (button == null)
            return;

        // The fit key joins text, size and position. Fit runs only when the key changes while the
        // button stays shown. A visibility change goes through SetShown instead.
        string fittedTo = viable
            ? label.text + "|" + label.fontSize + "|" + label.rectTransform.anchoredPosition
            : null;
        if (viable != button.gameObject.activeSelf)
            button.SetShown(viable);
        else if (viable && fittedTo != buttonFittedTo)
            button.Fit();
        buttonFittedTo = fittedTo;
    }

    private void Layout()
    {
        if (label == null)
            label = GetComponent<TMP_Text>();

        if (label == null || nameLabel == null)
            return;

        Epithets.Def def = Epithets.Shown(member);
        laidEpithet = def != null ? def.id : null;

        // The laid values are still recorded, so an empty tag does not re-lay out every frame.
        if (def == null || string.IsNullOrEmpty(nameLabel.text))
        {
            label.text = string.Empty;
            laidName = nameLabel.text;
            laidAvoid = avoid != null ? avoid.text : null;
            dirty = false;
            return;
        }

        // An inactive tag or name label yields no text info yet; try again later.
        if (!isActiveAndEnabled || !nameLabel.isActiveAndEnabled)
        {
            dirty = true;
            return;
        }

        // Forces current text info and bounds for this frame. Without it, textInfo may describe
        // the previous text.
        nameLabel.ForceMeshUpdate();
        TMP_TextInfo info = nameLabel.textInfo;

        if (info == null || info.characterCount == 0 || info.lineCount == 0)
        {
            dirty = true;
            return;
        }

        float nameSize     = nameLabel.fontSize;
        float nameRight    = nameLabel.textBounds.max.x;
        float firstBaseline = info.lineInfo[0].baseline;
        // Room runs to the neighbouring label's ink when it shares the name's
        // parent, otherwise to the name rect's right edge.
        float limit        = RightLimit(nameRight);
        // A limit left of the name's ink gives zero room, not negative room.
        float available    = Mathf.Max(0f, limit - nameRight);

        // An unparseable Epithets.Color keeps the label's current colour.
        label.color = ParseColor(Epithets.Color, label.color);
        string suffix = def.Suffix;
        label.text = suffix;

        // Shrink until the suffix fits the room left, or the smallest step is reached.
        foreach (float step in SizeSteps)
        {
            // Example: a name size of 36 tries 27, 24, 21, 18, 16, then 14. If nothing fits, the
            // smallest size is kept.
            label.fontSize = Mathf.Max(1f, Mathf.Round(nameSize * step));
            if (label.GetPreferredValues(suffix, float.PositiveInfinity, float.PositiveInfinity).x <= available)
                break;
        }

        // Sit right after the name's ink, with the width floored at one, then
        // align the tag's first baseline with the name's.
        RectTransform tag  = label.rectTransform;
        RectTransform sRt  = nameLabel.rectTransform;
        // Anchors sit at the name's pivot, so anchoredPosition uses the same pivot-origin local
        // space as textBounds and rect.
        tag.anchorMin = tag.anchorMax = sRt.pivot;
        // A left pivot makes the x position the tag's left edge.
        tag.pivot     = new Vector2(0f, 0.5f);
        tag.sizeDelta = new Vector2(Mathf.Max(1f, available), sRt.rect.height);
        tag.anchoredPosition = new Vector2(nameRight, 0f);

        // The tag's mesh is refreshed at its final size so its own baseline can be read.
        label.ForceMeshUpdate();
        if (label.textInfo.lineCount > 0)
            tag.anchoredPosition = new Vector2(nameRight, firstBaseline - label.textInfo.lineInfo[0].baseline);

        laidName = nameLabel.text;
        laidNameSize = nameSize;
        laidAvoid = avoid != null ? avoid.text : null;
        dirty = false;
    }

    /// <summary>
    /// The x the tag may extend to: just left of the neighbouring label's ink when
    /// that label shares the name's parent, is active, has text and starts right
    /// of the name; the name rect's right edge otherwise.
    /// </summary>
    private float RightLimit(float nameRight)
    {
        RectTransform ownRt = nameLabel.rectTransform;
        float ownerRight = ownRt.rect.xMax;

        // Local positions are only comparable when both labels share a parent, so other neighbours
        // are ignored.
        if (avoid == null || avoid.transform.parent != nameLabel.transform.parent
            || !avoid.isActiveAndEnabled || string.IsNullOrEmpty(avoid.text))
            return ownerRight;

        // The neighbour needs a fresh mesh to report its ink.
        avoid.ForceMeshUpdate();
        if (avoid.textInfo == null || avoid.textInfo.characterCount == 0)
            return ownerRight;

        // The neighbour's ink left edge, converted into the name label's space.
        RectTransform avoidRt = avoid.rectTransform;
        // The neighbour's ink left edge in the shared parent's space. Rotation is not accounted
        // for.
        float avoidInkLeft = avoidRt.localPosition.x
            + avoid.textBounds.min.x * avoidRt.localScale.x;
        // Converted into the name's space, then Clearance is subtracted. Example: ink at 300, name
        // at x 100 with scale 1 gives 200 - 24 = 176. The Max guards against a zero scale.
        float slotLeft = (avoidInkLeft
            - ownRt.localPosition.x) / Mathf.Max(0.0001f, ownRt.localScale.x) - Clearance;
        // A neighbour starting at or left of the name's ink gives no usable room, so the name
        // rect's edge is used.
        if (slotLeft > nameRight)
            return slotLeft;

        return ownerRight;
    }

    private static Color ParseColor(string html, Color fallback)
    {
        return ColorUtility.TryParseHtmlString(html, out Color color) ? color : fallback;
    }
}
