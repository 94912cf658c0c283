/*
 * Builds the event screen and the recruit screen entirely in code and wires each part into its
 * controller by field name. RegisterUiResources builds the event screen once and registers it
 * under a Resources path. Each screen builder first builds its row templates, then lays out a
 * scaled overlay canvas and hands panels and templates to the controllers. The recruit card
 * builder splits the card into a member card, two side-by-side list panels and a button, and
 * returns the RecruitSlayMenu that the scene controller keeps as its template. Anchors is the
 * shared helper that makes a rect fill a fractional box.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Program
{
    /// <summary>What the UI code loads through Resources: the event screen.</summary>
    static void RegisterUiResources()
    {
        // The prefab is built right here, during registration, and stored under the same path the
        // UI code loads it by.
        Resources.Register("Prefabs/EventScreen", BuildEventScreenPrefab());
    }

    /// <summary>
    /// The event screen (Prefabs/EventScreen): an overlay canvas with the controller, and the
    /// panels it animates, all on one slide layer: the artwork, the flavor text and the options
    /// band, whose rows are clones of the option row template. The controller builds the rest
    /// of its chrome (title, emblem, scroll viewport, detail card, map plate) around these.
    /// </summary>
    static GameObject BuildEventScreenPrefab()
    {
        // The row template is built as a prefab of its own, outside the screen's callback, so the
        // controller can receive its EventOptionEntry as the template it clones rows from.
        GameObject optionRow = BuildEventOptionPrefab();
        return StandIn.CreateUIPrefab("EventScreen", root =>
        {
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A higher sorting order draws on top, so this 1100 canvas covers the recruit screen's
            // 500 canvas when both are open.
            canvas.sortingOrder = 1100;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = CodeUIBuilder.ReferenceResolution;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Shrink;
            // Without a GraphicRaycaster this canvas's buttons and hover blocker would get no
            // pointer events.
            root.AddComponent<GraphicRaycaster>();

            // The backdrop is created before the slide layer, and later siblings draw on top, so
            // the dimming stays behind the artwork, text and options.
            Image backdrop = CodeUIBuilder.CreatePanel(root.transform, "Backdrop", new Color(0f, 0f, 0f, 0.75f), true, true);
            CodeUIBuilder.AddHoverBlocker(backdrop);

            RectTransform slide = CodeUIBuilder.CreateRect(root.transform, "SlideLayer");
            CodeUIBuilder.Stretch(slide);
            // The controller receives this group, so one alpha or interactable change applies to
            // the artwork, the flavor text and the options together.
            var slideGroup = slide.gameObject.AddComponent<CanvasGroup>();

            Image art = CodeUIBuilder.CreatePanel(slide, "Artwork", Color.white, false, false);
            art.preserveAspect = true;
            // The artwork fills the middle 42% of the width and the band from 36% to 76% of the
            // height, and preserveAspect fits the sprite inside that box without stretching it.
            Anchors(art.rectTransform, new Vector2(0.29f, 0.36f), new Vector2(0.71f, 0.76f));

            TextMeshProUGUI flavor = CodeUIBuilder.CreateText(slide, "Flavor Text", string.Empty, 34f, Color.white,
                TextAlignmentOptions.Center);
            flavor.textWrappingMode = TextWrappingModes.Normal;
            flavor.richText = true;
            Anchors(flavor.rectTransform, new Vector2(0.1f, 0.78f), new Vector2(0.9f, 0.895f));

            RectTransform options = CodeUIBuilder.CreateRect(slide, "Options");
            // The options band spans 5% to 33% of the height, below the artwork's 36% start, so
            // the rows never overlap the picture.
            Anchors(options, new Vector2(0.25f, 0.05f), new Vector2(0.75f, 0.33f));
            VerticalLayoutGroup rows = options.gameObject.AddComponent<VerticalLayoutGroup>();
            rows.spacing = 14f;
            // The group sets each row's width but leaves heights alone, so every row keeps its own
            // 60 units; for example, four rows take 4×60 + 3×14 = 282 units.
            rows.childControlWidth = true;
            rows.childForceExpandWidth = true;
            rows.childControlHeight = false;
            rows.childForceExpandHeight = false;

            var controller = root.AddComponent<EventScreenController>();
            // Set assigns by field name, so each string must match a field on
            // EventScreenController exactly.
            Set(controller, "slideLayer", slide);
            Set(controller, "slideCanvasGroup", slideGroup);
            Set(controller, "flavorText", flavor);
            Set(controller, "artworkImage", art);
            Set(controller, "optionsContainer", options);
            Set(controller, "optionEntryPrefab", optionRow.GetComponent<EventOptionEntry>());
        });
    }

    /// <summary>One choice row: a 60-unit line with its label, an icon spot before it and a tag spot after it.</summary>
    static GameObject BuildEventOptionPrefab()
    {
        return StandIn.CreateUIPrefab("EventOption", root =>
        {
            var rect = (RectTransform)root.transform;
            // Only the height matters here, because the options layout group overrides the row's
            // width.
            rect.sizeDelta = new Vector2(0f, 60f);
            root.AddComponent<CanvasRenderer>();
            // A fully transparent image makes the whole row a click target, not just the label's
            // glyphs.
            Image hit = root.AddComponent<Image>();
            hit.color = new Color(0f, 0f, 0f, 0f);
            hit.raycastTarget = true;
            LayoutElement layout = root.AddComponent<LayoutElement>();
            layout.preferredHeight = 60f;
            layout.minHeight = 60f;

            TextMeshProUGUI label = CodeUIBuilder.CreateText(root.transform, "Label", string.Empty, 36f, Color.white,
                TextAlignmentOptions.Center);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // Auto-sizing shrinks a long single-line label from 36 down to 22 instead of letting
            // it wrap.
            label.enableAutoSizing = true;
            label.fontSizeMax = 36f;
            label.fontSizeMin = 22f;
            label.richText = true;
            CodeUIBuilder.Stretch(label.rectTransform);

            Image icon = CodeUIBuilder.CreatePanel(root.transform, "Icon", Color.white, false, false);
            icon.preserveAspect = true;
            CodeUIBuilder.Place(icon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(24f, 0f), new Vector2(48f, 48f));
            // The icon starts inactive, so a row shows no icon until this object is turned on.
            icon.gameObject.SetActive(false);

            TextMeshProUGUI tag = CodeUIBuilder.CreateText(root.transform, "Tag", string.Empty, 26f, Color.white,
                TextAlignmentOptions.Right);
            tag.textWrappingMode = TextWrappingModes.NoWrap;
            tag.rectTransform.anchorMin = new Vector2(0.5f, 0f);
            tag.rectTransform.anchorMax = Vector2.one;
            tag.rectTransform.offsetMin = Vector2.zero;
            tag.rectTransform.offsetMax = new Vector2(-24f, 0f);
            // The tag also starts inactive; while it is shown, it covers the right half of the row
            // and is inset 24 units from the right edge.
            tag.gameObject.SetActive(false);

            var button = root.AddComponent<NoRightClickButton>();
            // With no transition, the button applies no tint of its own on hover or press, and
            // navigation mode None keeps keyboard and gamepad selection from moving between rows.
            button.transition = Selectable.Transition.None;
            Navigation navigation = button.navigation;
            navigation.mode = Navigation.Mode.None;
            button.navigation = navigation;

            var entry = root.AddComponent<EventOptionEntry>();
            Set(entry, "button", button);
            Set(entry, "label", label);
            Set(entry, "icon", icon);
            Set(entry, "tag", tag);
        });
    }

    /// <summary>
    /// Makes rect fill the box between the fractional anchors min and max, with zero offsets so no
    /// margin remains; for example, min (0.25, 0.05) and max (0.75, 0.33) on a parent 1000 units
    /// tall give a band from 50 to 330 units up.
    /// </summary>
    static void Anchors(RectTransform rect, Vector2 min, Vector2 max)
    {
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// The recruit screen: an overlay canvas with the scene controller, the info box the cards
    /// talk through, and one recruit card (RecruitSlayMenu with its controller). The controller
    /// clones the card for a second offer. A card is the recruit's member card, their core stats
    /// and their sigils, in a window, with a RECRUIT button.
    /// </summary>
    static GameObject BuildRecruitPrefab()
    {
        // All four templates are built before the canvas, and readOnlyRow serves both the stats
        // panel and the sigils panel's inspect rows.
        GameObject statRow = BuildStatEntryPrefab();
        GameObject readOnlyRow = BuildReadOnlyRowPrefab();
        GameObject passiveRow = BuildPassiveEntryPrefab();
        GameObject abilityRow = BuildAbilityEntryPrefab();
        return StandIn.CreateUIPrefab("RecruitScreen", root =>
        {
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 500;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = CodeUIBuilder.ReferenceResolution;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Shrink;
            root.AddComponent<GraphicRaycaster>();
            // The recruit backdrop dims at 60% and, unlike the event screen's, gets no hover
            // blocker.
            CodeUIBuilder.CreatePanel(root.transform, "Backdrop", new Color(0f, 0f, 0f, 0.6f), true, false);

            // The info box the cards write their tooltips to, where the cards look for it.
            RectTransform container = CodeUIBuilder.CreateRect(root.transform, "ScreenUIContainer");
            CodeUIBuilder.Stretch(container);
            RectTransform upper = CodeUIBuilder.CreateRect(container, "Upper UI");
            CodeUIBuilder.Stretch(upper);
            Image infoBox = NesWindow.Create(upper, "InfoBox");
            CodeUIBuilder.Place(infoBox.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -24f), new Vector2(1400f, 150f));
            TextMeshProUGUI infoText = CodeUIBuilder.CreateText(infoBox.transform, "Text", string.Empty, 30f, Color.white,
                TextAlignmentOptions.TopLeft);
            infoText.textWrappingMode = TextWrappingModes.Normal;
            infoText.richText = true;
            CodeUIBuilder.Stretch(infoText.rectTransform);
            // TextMeshPro margins run left, top, right, bottom, so the text sits 24 units in from
            // the window's sides and 18 from its top and bottom.
            infoText.margin = new Vector4(24f, 18f, 24f, 18f);
            var displayer = infoText.gameObject.AddComponent<AdvancedTextDisplayer>();
            // The displayer's text component is a field assigned directly here, not through Set.
            displayer.textComponent = infoText;
            infoBox.gameObject.AddComponent<SmoothScaler>();
            var info = infoBox.gameObject.AddComponent<InfoBoxController>();
            Set(info, "textDisplayer", displayer);

            RecruitSlayMenu card = BuildRecruitCard(root.transform, statRow, readOnlyRow, passiveRow, abilityRow);
            // The controller sits above the card, not on it: the scene clones the card for the
            // second offer and gives the clone a controller of its own.
            var cardController = root.AddComponent<RecruitSlayMenuController>();
            Set(cardController, "recruitMenu", card);

            var scene = root.AddComponent<SlayRecruitSceneController>();
            Set(scene, "menuTemplate", card);
            Set(scene, "primaryController", cardController);
        });
    }

    /// <summary>One recruit card: Main (the member card), Panels (Core Stats, Sigils) and the RECRUIT button.</summary>
    static RecruitSlayMenu BuildRecruitCard(Transform parent, GameObject statRow, GameObject readOnlyRow,
        GameObject passiveRow, GameObject abilityRow)
    {
        RectTransform card = CodeUIBuilder.CreateRect(parent, "RecruitMenu");
        // The card is 780 by 760 and sits 90 units below the centre, which leaves the top of the
        // screen for the info box.
        CodeUIBuilder.Place(card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -90f), new Vector2(780f, 760f));
        card.gameObject.AddComponent<CanvasGroup>();
        card.gameObject.AddComponent<SmoothScaler>();
        Image background = CodeUIBuilder.CreatePanel(card, "Background", NesWindow.Fill, true, true);
        // Moving the background to the first sibling draws it behind Main, Panels and the button,
        // which are all created after it.
        background.transform.SetAsFirstSibling();

        RectTransform main = CodeUIBuilder.CreateRect(card, "Main");
        // Main is 730 wide inside the 780-wide card, which leaves 25 units on each side, and the
        // member card is then stretched to fill it.
        CodeUIBuilder.Place(main, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -24f), new Vector2(730f, 150f));
        FieldMenuPartyEntry entry = BuildMemberCard(main, "Recruit Entry", new Vector2(730f, 150f));
        CodeUIBuilder.Stretch((RectTransform)entry.transform);

        RectTransform panels = CodeUIBuilder.CreateRect(card, "Panels");
        panels.anchorMin = Vector2.zero;
        panels.anchorMax = Vector2.one;
        // The panels are inset 24 units from each side, 110 from the bottom and 190 from the top,
        // so on the 760-unit card they are 760 − 110 − 190 = 460 units tall and sit 16 units below
        // Main's 24 + 150 = 174.
        panels.offsetMin = new Vector2(24f, 110f);
        panels.offsetMax = new Vector2(-24f, -190f);

        // Core stats on the left half.
        RectTransform statsArea = CodeUIBuilder.CreateRect(panels, "Core Stats");
        // Stats take 0–48% of the panels' width and sigils 52–100%; on the 732-unit width that is
        // about 351 units each, with a gap of about 29 units.
        Anchors(statsArea, Vector2.zero, new Vector2(0.48f, 1f));
        statsArea.gameObject.AddComponent<CanvasRenderer>();
        // A transparent image makes the whole stats area a raycast target, since Image defaults to
        // receiving raycasts.
        statsArea.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        TextMeshProUGUI statsHeader = MenuText(statsArea, "CoreStatsHeader", "STATS", 30f, TextAlignmentOptions.Left,
            new Vector2(0f, 1f), new Vector2(1f, 1f));
        // The header's bottom edge is moved 44 units below its top anchor, and the list below
        // begins at 48, leaving a 4-unit gap.
        statsHeader.rectTransform.offsetMin = new Vector2(0f, -44f);
        statsHeader.color = EventDetailCard.Gold();
        RectTransform statsList = CodeUIBuilder.CreateRect(statsArea, "CoreStatsList");
        statsList.anchorMin = Vector2.zero;
        statsList.anchorMax = Vector2.one;
        statsList.offsetMin = Vector2.zero;
        statsList.offsetMax = new Vector2(0f, -48f);
        // Only the content root is kept; the panel fills rows into it from the templates it is
        // given.
        RectTransform statRows = MenuList(statsList, "List", out _);
        var stats = statsArea.gameObject.AddComponent<CoreStatsPanel>();
        Set(stats, "contentRoot", statRows);
        Set(stats, "statEntryPrefab", statRow);
        Set(stats, "readOnlyStatEntryPrefab", readOnlyRow);

        // Sigils on the right half.
        RectTransform sigilsArea = CodeUIBuilder.CreateRect(panels, "Sigils");
        Anchors(sigilsArea, new Vector2(0.52f, 0f), Vector2.one);
        sigilsArea.gameObject.AddComponent<CanvasRenderer>();
        sigilsArea.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        TextMeshProUGUI sigilsHeader = MenuText(sigilsArea, "JobPassiveHeader", "SIGILS", 30f, TextAlignmentOptions.Left,
            new Vector2(0f, 1f), new Vector2(1f, 1f));
        sigilsHeader.rectTransform.offsetMin = new Vector2(0f, -44f);
        sigilsHeader.color = EventDetailCard.Gold();
        RectTransform sigilsList = CodeUIBuilder.CreateRect(sigilsArea, "SigilsList");
        sigilsList.anchorMin = Vector2.zero;
        sigilsList.anchorMax = Vector2.one;
        sigilsList.offsetMin = Vector2.zero;
        sigilsList.offsetMax = new Vector2(0f, -48f);
        RectTransform sigilRows = MenuList(sigilsList, "List", out _);
        var sigils = sigilsArea.gameObject.AddComponent<RecruitSigilsPanel>();
        Set(sigils, "contentRoot", sigilRows);
        Set(sigils, "passiveEntryPrefab", passiveRow);
        // The read-only row doubles as the template for inspected passives.
        Set(sigils, "inspectPassiveEntryPrefab", readOnlyRow);
        Set(sigils, "abilityEntryPrefab", abilityRow);

        CodeUIButton recruit = CodeUIBuilder.CreateButton(card, "RecruitButton", "RECRUIT", new Vector2(300f, 64f), 34f,
            new Color(0f, 0f, 0f, 0f), new Color(1f, 1f, 1f, 0.12f), Color.white, null);
        // The button is anchored to the bottom centre, 28 units up, inside the 110-unit space that
        // the panels leave free at the bottom.
        CodeUIBuilder.Place((RectTransform)recruit.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 28f), new Vector2(300f, 64f));

        var menu = card.gameObject.AddComponent<RecruitSlayMenu>();
        Set(menu, "recruitEntry", entry);
        Set(menu, "coreStatsPanel", stats);
        Set(menu, "sigilsPanel", sigils);
        // Passing true includes inactive children, so the tooltip is found inside the member card
        // even while it is hidden.
        Set(menu, "personalityTooltip", entry.GetComponentInChildren<PartyMemberPersonalityTooltip>(true));
        // The menu receives the HoverButton component on the button's object, not the
        // CodeUIButton.
        Set(menu, "recruitButton", recruit.GetComponent<HoverButton>());
        return menu;
    }
}
