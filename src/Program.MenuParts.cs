using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Pieces the party screens share (the recruit card, the event screen's rows): member cards,
/// stat rows, sigil rows and ability rows, built the way the menus' own code looks them up.
/// </summary>
public static partial class Program
{
    const float MenuRowHeight = 52f;
    const float MenuFontSize = 30f;

    /// <summary>A text filling its parent, inset from the left and right.</summary>
    static TextMeshProUGUI MenuText(Transform parent, string name, string text, float size, TextAlignmentOptions align,
        Vector2 anchorMin, Vector2 anchorMax, float left = 0f, float right = 0f)
    {
        TextMeshProUGUI label = CodeUIBuilder.CreateText(parent, name, text, size, Color.white, align);
        label.textWrappingMode = TextWrappingModes.NoWrap;
        RectTransform rect = label.rectTransform;
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.offsetMin = new Vector2(left, 0f);
        rect.offsetMax = new Vector2(-right, 0f);
        return label;
    }

    /// <summary>
    /// A two-column row: a clear Background that takes the pointer, Name on the left and the value
    /// text (named valueName) on the right, hoverable, with a tooltip target unless the row is its
    /// own hover target.
    /// </summary>
    static (Image background, TextMeshProUGUI name, TextMeshProUGUI value, FieldMenuTooltipTarget tooltip)
        NameValueRow(GameObject root, float height, string valueName, bool tooltip = true)
    {
        MenuRow(root, height);
        Image background = CodeUIBuilder.CreatePanel(root.transform, "Background", new Color(1f, 1f, 1f, 0f), true, false);
        TextMeshProUGUI name = MenuText(root.transform, "Name", string.Empty, MenuFontSize, TextAlignmentOptions.Left,
            Vector2.zero, new Vector2(0.7f, 1f), 16f);
        TextMeshProUGUI value = MenuText(root.transform, valueName, string.Empty, MenuFontSize, TextAlignmentOptions.Right,
            new Vector2(0.7f, 0f), Vector2.one, 0f, 16f);
        root.AddComponent<HoverSelectable>();
        return (background, name, value, tooltip ? root.AddComponent<FieldMenuTooltipTarget>() : null);
    }

    /// <summary>A row's root: its height for the layout, a clear background that takes the pointer.</summary>
    static GameObject MenuRow(GameObject root, float height)
    {
        var rect = (RectTransform)root.transform;
        rect.sizeDelta = new Vector2(0f, height);
        root.AddComponent<CanvasRenderer>();
        Image background = root.AddComponent<Image>();
        background.color = new Color(1f, 1f, 1f, 0f);
        background.raycastTarget = true;
        LayoutElement layout = root.AddComponent<LayoutElement>();
        layout.preferredHeight = height;
        layout.minHeight = height;
        return root;
    }

    /// <summary>
    /// A core stat row (CoreStatEntry): Background, Name and Value, a tooltip for the stat's
    /// description; the stats panel fills it.
    /// </summary>
    static GameObject BuildStatEntryPrefab()
    {
        return StandIn.CreateUIPrefab("CoreStatEntry", root =>
        {
            var (background, name, value, _) = NameValueRow(root, MenuRowHeight, "Value");
            // The value spans the row, right-aligned, so the finger's gutter still leaves it room.
            value.rectTransform.anchorMin = Vector2.zero;
            var entry = root.AddComponent<CoreStatEntry>();
            Set(entry, "statNameText", name);
            Set(entry, "valueText", value);
            Set(entry, "backgroundImage", background);
        });
    }

    /// <summary>
    /// A read-only row: Background, Name and Value under a tooltip, with no script of its own;
    /// panels fill it by its children's names (an inspected stat or sigil).
    /// </summary>
    static GameObject BuildReadOnlyRowPrefab()
    {
        return StandIn.CreateUIPrefab("ReadOnlyRow", root =>
        {
            TextMeshProUGUI name = NameValueRow(root, MenuRowHeight, "Value").name;
            name.enableAutoSizing = true;
            name.fontSizeMin = MenuFontSize * 0.6f;
            name.fontSizeMax = MenuFontSize;
        });
    }

    /// <summary>A passive sigil row (PassiveListEntry): its name on a background, with the passive's tooltip.</summary>
    static GameObject BuildPassiveEntryPrefab()
    {
        return StandIn.CreateUIPrefab("PassiveEntry", root =>
        {
            MenuRow(root, MenuRowHeight);
            Image background = CodeUIBuilder.CreatePanel(root.transform, "Background", new Color(1f, 1f, 1f, 0f), true, false);
            TextMeshProUGUI name = MenuText(root.transform, "Name", string.Empty, MenuFontSize, TextAlignmentOptions.Left,
                Vector2.zero, Vector2.one, 16f, 16f);
            root.AddComponent<HoverSelectable>();
            FieldMenuTooltipTarget tooltip = root.AddComponent<FieldMenuTooltipTarget>();
            var entry = root.AddComponent<PassiveListEntry>();
            Set(entry, "background", background);
            Set(entry, "nameText", name);
            Set(entry, "tooltipTarget", tooltip);
        });
    }

    /// <summary>An ability row (AbilityEntry): Name, then Type, Cost and Charge to its right.</summary>
    static GameObject BuildAbilityEntryPrefab()
    {
        return StandIn.CreateUIPrefab("AbilityEntry", root =>
        {
            MenuRow(root, MenuRowHeight);
            MenuText(root.transform, "Name", string.Empty, MenuFontSize, TextAlignmentOptions.Left,
                Vector2.zero, new Vector2(0.55f, 1f), 16f);
            MenuText(root.transform, "Type", string.Empty, MenuFontSize * 0.8f, TextAlignmentOptions.Left,
                new Vector2(0.55f, 0f), new Vector2(0.75f, 1f));
            MenuText(root.transform, "Cost", string.Empty, MenuFontSize, TextAlignmentOptions.Right,
                new Vector2(0.75f, 0f), new Vector2(0.87f, 1f), 0f, 16f);
            MenuText(root.transform, "Charge Time", string.Empty, MenuFontSize, TextAlignmentOptions.Right,
                new Vector2(0.87f, 0f), Vector2.one, 0f, 16f);
            root.AddComponent<HoverSelectable>();
            root.AddComponent<AbilityEntry>();
        });
    }

    /// <summary>
    /// A vertical list that scrolls: a masked viewport and the rows' content root, which the
    /// owning panel fills. Returns the content root.
    /// </summary>
    static RectTransform MenuList(Transform parent, string name, out ScrollRect scroll)
    {
        RectTransform list = CodeUIBuilder.CreateRect(parent, name);
        CodeUIBuilder.Stretch(list);
        RectTransform viewport = CodeUIBuilder.CreateRect(list, "ViewPort");
        CodeUIBuilder.Stretch(viewport);
        viewport.gameObject.AddComponent<RectMask2D>();
        RectTransform content = CodeUIBuilder.CreateRect(viewport, "Entries");
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.offsetMin = content.offsetMax = Vector2.zero;
        VerticalLayoutGroup rows = content.gameObject.AddComponent<VerticalLayoutGroup>();
        rows.childControlWidth = true;
        rows.childForceExpandWidth = true;
        rows.childControlHeight = false;
        rows.childForceExpandHeight = false;
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        scroll = list.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        return content;
    }

    /// <summary>
    /// A vertical scrollbar (Sliding Area/Handle) on a list's right edge: the field menu's style
    /// slims it and shows it only while the rows overflow.
    /// </summary>
    static void MenuScrollbar(ScrollRect scroll)
    {
        Image track = CodeUIBuilder.CreatePanel(scroll.transform, "Scrollbar", NesWindow.ScrollTrack, false, true);
        track.rectTransform.anchorMin = new Vector2(1f, 0f);
        track.rectTransform.anchorMax = Vector2.one;
        track.rectTransform.pivot = new Vector2(1f, 0.5f);
        track.rectTransform.sizeDelta = new Vector2(8f, 0f);
        RectTransform area = CodeUIBuilder.CreateRect(track.rectTransform, "Sliding Area");
        CodeUIBuilder.Stretch(area);
        Image handle = CodeUIBuilder.CreatePanel(area, "Handle", Color.white, false, true);
        CodeUIBuilder.Stretch(handle.rectTransform);
        var bar = track.gameObject.AddComponent<Scrollbar>();
        bar.handleRect = handle.rectTransform;
        bar.direction = Scrollbar.Direction.BottomToTop;
        scroll.verticalScrollbar = bar;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
    }

    /// <summary>
    /// A member card (FieldMenuPartyEntry): the figure, name, job, level and job level, HP and MP
    /// and personality, laid out on one row the way the party screens read them, the personality
    /// right of the name (the epithet tag fits between them); the last 30% is left clear for the
    /// party strip (five members wide) that member pages lay along its lower right.
    /// </summary>
    static FieldMenuPartyEntry BuildMemberCard(Transform parent, string name, Vector2 size)
    {
        RectTransform card = CodeUIBuilder.CreateRect(parent, name);
        return BuildMemberCardOn(card, size);
    }

    /// <summary>The member card's parts and script on an existing rect (a prefab's root).</summary>
    static FieldMenuPartyEntry BuildMemberCardOn(RectTransform card, Vector2 size)
    {
        card.sizeDelta = size;
        card.gameObject.AddComponent<CanvasRenderer>();
        Image background = card.gameObject.AddComponent<Image>();
        background.color = new Color(1f, 1f, 1f, 0f);
        background.raycastTarget = true;

        RectTransform portrait = CodeUIBuilder.CreateRect(card, "Portrait");
        CodeUIBuilder.Place(portrait, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(16f, 0f), new Vector2(size.y - 16f, size.y - 16f));
        RectTransform sprite = CodeUIBuilder.CreateRect(portrait, "Sprite");
        CodeUIBuilder.Stretch(sprite);
        sprite.gameObject.AddComponent<CanvasRenderer>();
        Image figure = sprite.gameObject.AddComponent<Image>();
        figure.preserveAspect = true;
        figure.raycastTarget = false;

        float textLeft = size.y + 16f;
        TextMeshProUGUI nameText = MenuText(card, "Name", string.Empty, 36f, TextAlignmentOptions.Left,
            new Vector2(0f, 0.66f), new Vector2(0.42f, 1f), textLeft);
        TextMeshProUGUI job = MenuText(card, "JobTitle", string.Empty, 28f, TextAlignmentOptions.Left,
            new Vector2(0f, 0.33f), new Vector2(0.42f, 0.66f), textLeft);
        TextMeshProUGUI personality = MenuText(card, "Personality", string.Empty, 26f, TextAlignmentOptions.Right,
            new Vector2(0.27f, 0.66f), new Vector2(0.42f, 1f), 0f, 12f);
        // The personality takes the pointer, through its selectable, for its tooltip.
        personality.raycastTarget = true;
        personality.gameObject.AddComponent<PartyMemberPersonalityTooltip>();
        personality.gameObject.AddComponent<HoverSelectable>();

        TextMeshProUGUI lvlHeader = MenuText(card, "Lvl Header", "LV", 26f, TextAlignmentOptions.Right,
            new Vector2(0.42f, 0.66f), new Vector2(0.49f, 1f));
        TextMeshProUGUI level = MenuText(card, "Lvl", string.Empty, 28f, TextAlignmentOptions.Left,
            new Vector2(0.49f, 0.66f), new Vector2(0.56f, 1f), 6f);
        TextMeshProUGUI jlHeader = MenuText(card, "JL Header", "JL", 26f, TextAlignmentOptions.Right,
            new Vector2(0.56f, 0.66f), new Vector2(0.63f, 1f));
        TextMeshProUGUI jobLevel = MenuText(card, "JL", string.Empty, 28f, TextAlignmentOptions.Left,
            new Vector2(0.63f, 0.66f), new Vector2(0.7f, 1f), 6f, 12f);
        lvlHeader.color = jlHeader.color = NesWindow.Grey;
        // The job title in the blue the jobs list marks the equipped job with.
        job.color = new Color(0.6f, 0.8f, 1f, 1f);
        TextMeshProUGUI hp = MenuText(card, "HP", string.Empty, 28f, TextAlignmentOptions.Right,
            new Vector2(0.42f, 0.33f), new Vector2(0.7f, 0.66f), 0f, 12f);
        TextMeshProUGUI mp = MenuText(card, "MP", string.Empty, 28f, TextAlignmentOptions.Right,
            new Vector2(0.42f, 0f), new Vector2(0.7f, 0.33f), 0f, 12f);

        var entry = card.gameObject.AddComponent<FieldMenuPartyEntry>();
        Set(entry, "portraitButtonTransform", portrait);
        Set(entry, "spriteTransform", sprite);
        Set(entry, "nameText", nameText);
        Set(entry, "jobText", job);
        Set(entry, "hpText", hp);
        Set(entry, "mpText", mp);
        Set(entry, "levelText", level);
        Set(entry, "jobLevelText", jobLevel);
        Set(entry, "personalityText", personality);
        LayoutElement layout = card.GetComponent<LayoutElement>();
        layout.preferredHeight = size.y;
        layout.minHeight = size.y;
        return entry;
    }
}
