/*
 * Builds the party menu's whole UI in code. BuildFieldMenuInput makes the input handler and hands
 * it a menu from BuildFieldMenu, which wraps a canvas around BuildFieldMenuBody. The body lays out
 * the fixed windows, then builds each page with its row prefabs and gives each component its
 * references through Set by field name. Last, it maps each FieldMenu state to the pages it shows,
 * as StatePanelBinding entries for FieldMenuPanelManager. The helpers below each make one kind of
 * area, page, list, grid or row prefab and return the part the caller wires. Set takes field names
 * as strings, so a renamed field on any of these components is not caught at compile time.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The party (field) menu, as the map and battle screens hold it: its own canvas, and under it
/// the FieldMenu (off until opened) with the party list in Main, the command column
/// (FieldMenuMainButtons), the metadata, tooltip and victory prompts (LowerRight), and the pages
/// the panel manager slides in per state: LeftRight Panels (Core Stats, Derived Stats, Passives,
/// Equipment with its slot list, Sigils), Bottom Panels (Jobs, Abilities) and Fullscreen Panels
/// (Items, Config). Names follow what FieldMenu and FieldMenuStyle look up.
/// </summary>
public static partial class Program
{
    /// <summary>
    /// Main's rectangle is centred at -210 and 1460 by 1040, so it spans x from -940 to 520 and y
    /// from -520 to 520. The command and LowerRight windows are placed against these edges, and the
    /// Fullscreen pages reuse this rectangle.
    /// </summary>
    static readonly Vector2 FieldMenuMainPos = new Vector2(-210f, 0f);
    static readonly Vector2 FieldMenuMainSize = new Vector2(1460f, 1040f);
    /// <summary>
    /// The side and bottom pages are as wide as Main but their top stops at 330 (-95 + 425), which
    /// leaves Main's top 190 units uncovered. Their bottom edge is Main's, at -520.
    /// </summary>
    static readonly Vector2 FieldMenuPagesPos = new Vector2(-210f, -95f);
    static readonly Vector2 FieldMenuPagesSize = new Vector2(1460f, 850f);
    /// <summary>
    /// Each side page is 700 by 820. At x ±379 the pages span -729 to -29 and 29 to 729, inside the
    /// 1460-wide page area, with 58 between them.
    /// </summary>
    static readonly Vector2 FieldMenuSideSize = new Vector2(700f, 820f);

    /// <summary>
    /// The input side of the field: a FieldInputHandler under <paramref name="parent"/> that opens
    /// and closes its own field menu on the menu key.
    /// </summary>
    static FieldInputHandler BuildFieldMenuInput(Transform parent)
    {
        // The handler and the menu are siblings under the same parent. The handler only reaches
        // the menu through its fieldMenu field.
        var input = new GameObject("FieldInput");
        input.transform.SetParent(parent, false);
        var handler = input.AddComponent<FieldInputHandler>();
        // BuildFieldMenu is called without victoryPanels, so this menu carries no level-up or
        // continue prompts.
        Set(handler, "fieldMenu", BuildFieldMenu(parent));
        return handler;
    }

    /// <summary>
    /// Builds the field menu under <paramref name="parent"/> and returns it, closed. It is built
    /// as a prefab part, so its button wiring travels with every copy of the screen that holds
    /// it and nothing in it wakes before the screen is opened. Only the battle's copy carries the
    /// victory prompts (<paramref name="victoryPanels"/>): a field menu answers Back itself only
    /// when it has no level-up panel, as the map's and the rooms' do.
    /// </summary>
    static FieldMenu BuildFieldMenu(Transform parent, bool victoryPanels = false)
    {
        // The callback assigns this. It is only non-null on return if CreateUIPrefab runs the
        // callback before it returns.
        FieldMenu menu = null;
        GameObject canvasRoot = StandIn.CreateUIPrefab("FieldMenuCanvas", root =>
        {
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // With overrideSorting and order 500, this canvas draws above canvases with lower
            // sorting orders wherever it is nested.
            canvas.overrideSorting = true;
            canvas.sortingOrder = 500;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = CodeUIBuilder.ReferenceResolution;
            // Shrink keeps the canvas area no larger than the reference resolution in either axis.
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Shrink;
            // Without the GraphicRaycaster, no button on this canvas would receive pointer clicks.
            root.AddComponent<GraphicRaycaster>();
            menu = BuildFieldMenuBody((RectTransform)root.transform, canvas, victoryPanels);
        });
        canvasRoot.transform.SetParent(parent, false);
        return menu;
    }

    static FieldMenu BuildFieldMenuBody(RectTransform canvas, Canvas rootCanvas, bool victoryPanels)
    {
        RectTransform menuRect = CodeUIBuilder.CreateRect(canvas, "FieldMenu");
        CodeUIBuilder.Stretch(menuRect);
        GameObject menuObject = menuRect.gameObject;
        // Closed until FieldMenu.Open; FieldInputHandler reads activeInHierarchy as "open".
        menuObject.SetActive(false);
        menuObject.AddComponent<CanvasGroup>();
        menuObject.AddComponent<SmoothScaler>();

        // The background is created first and moved to the first child again before returning, so
        // the 75% black dim draws beneath every window.
        Image background = CodeUIBuilder.CreatePanel(menuRect, "Background", new Color(0f, 0f, 0f, 0.75f), true, true);

        // ---- Main: the party list ----
        RectTransform main = CodeUIBuilder.CreateRect(menuRect, "Main");
        // Main's top edge is at 520; the command column is placed so that its own top meets this
        // height.
        CodeUIBuilder.Place(main, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), FieldMenuMainPos, FieldMenuMainSize);
        main.gameObject.AddComponent<CanvasRenderer>();
        main.gameObject.AddComponent<Image>().color = NesWindow.Fill;
        TextMeshProUGUI partyHeader = MenuText(main, "Party Header", "PARTY", 34f, TextAlignmentOptions.Left,
            new Vector2(0f, 1f), new Vector2(1f, 1f), 24f);
        // The header band is anchored to Main's top: it runs from 8 to 56 units below the top and
        // starts 24 units in from the left.
        partyHeader.rectTransform.offsetMin = new Vector2(24f, -56f);
        partyHeader.rectTransform.offsetMax = new Vector2(0f, -8f);
        partyHeader.color = NesWindow.Grey;
        RectTransform partyArea = CodeUIBuilder.CreateRect(main, "Party");
        partyArea.anchorMin = Vector2.zero;
        partyArea.anchorMax = Vector2.one;
        partyArea.offsetMin = new Vector2(20f, 20f);
        // The party area stops 64 below Main's top to clear the header and 20 from the other
        // edges, so it is 1420 by 1040 - 84 = 956. The rows' minHeight just below repeats that 84,
        // so changing these offsets or FieldMenuMainSize means keeping the two in step.
        partyArea.offsetMax = new Vector2(-20f, -64f);
        RectTransform partyRows = MenuList(partyArea, "List", out ScrollRect partyScroll);
        partyRows.GetComponent<VerticalLayoutGroup>().spacing = 12f;
        // The rows keep at least the window's height, so hiding the other members for a member
        // page leaves the raised card (and the party strip laid on it) where it is.
        partyRows.gameObject.AddComponent<LayoutElement>().minHeight = FieldMenuMainSize.y - 84f;
        MenuScrollbar(partyScroll);
        var partyList = partyArea.gameObject.AddComponent<FieldMenuPartyList>();
        // The entry prefab is built once per menu and the rows are made from it. contentArea is
        // the scroll's rows root, not the party area itself.
        Set(partyList, "partyEntryPrefab", BuildFieldMenuPartyEntryPrefab());
        partyList.contentArea = partyRows;
        partyList.rootCanvas = rootCanvas;

        // ---- the command column ----
        RectTransform commands = CodeUIBuilder.CreateRect(menuRect, "FieldMenuMainButtons");
        // Centred at 740 and 400 wide, the column spans 540 to 940, 20 to the right of Main's edge
        // at 520. Its top, 230 + 290 = 520, lines up with Main's top.
        CodeUIBuilder.Place(commands, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(740f, 230f), new Vector2(400f, 580f));
        commands.gameObject.AddComponent<CanvasRenderer>();
        commands.gameObject.AddComponent<Image>().color = NesWindow.Fill;
        var commandStack = commands.gameObject.AddComponent<VerticalLayoutGroup>();
        commandStack.padding = new RectOffset(24, 24, 20, 20);
        commandStack.childControlWidth = true;
        commandStack.childForceExpandWidth = true;
        // Width is forced to the column but each child keeps its own height, so every command
        // stays the 64 set in BuildFieldMenuCommand. Eight commands need 512 plus 40 of padding,
        // inside 580.
        commandStack.childControlHeight = false;
        commandStack.childForceExpandHeight = false;
        // The order of this list is the order of the commands down the column. name becomes the
        // object's name and label its visible text.
        var pages = new List<(string name, string label, string tip, System.Action<FieldMenu> click)>
        {
            ("Items", "Items", "Use consumables and look over the party's gear and key items.", m => m.OnItemsClicked()),
            ("Status", "Status", "A member's stats; spend stat points here.", m => m.OnStatusClicked()),
            ("Equip", "Equip", "Change a member's weapons, armour and relics.", m => m.OnEquipmentClicked()),
            ("Passives", "Passives", "The passive sigils a member has learned or wears.", m => m.OnPassivesClicked()),
            ("Actives", "Actives", "The abilities a member can use in battle.", m => m.OnAbilitiesClicked()),
            ("Jobs", "Jobs", "Job levels and the sigils each job teaches.", m => m.OnJobsClicked()),
            ("Config", "Config", "Audio, gameplay, graphics and controls.", m => m.OnConfigClicked()),
            // Exit's click is FieldMenu's own (return to title), wired when it wakes.
            ("Exit", "Exit", "Save and return to the title.", null),
        };
        foreach (var page in pages)
            BuildFieldMenuCommand(commands, page.name, page.label, page.tip, page.click);

        // ---- LowerRight: metadata, tooltip, victory prompts ----
        RectTransform lowerRight = CodeUIBuilder.CreateRect(menuRect, "LowerRight");
        // LowerRight's top at -300 + 220 = -80 leaves 20 below the command column's bottom at 230
        // - 290 = -60. Its bottom at -520 lines up with Main's.
        CodeUIBuilder.Place(lowerRight, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(740f, -300f), new Vector2(400f, 440f));
        lowerRight.gameObject.AddComponent<CanvasRenderer>();
        lowerRight.gameObject.AddComponent<Image>().color = NesWindow.Fill;

        RectTransform metaData = CodeUIBuilder.CreateRect(lowerRight, "MetaData");
        // The metadata stack and the tooltip panel both fill LowerRight. The tooltip starts
        // inactive, so the gold row is what shows first.
        CodeUIBuilder.Stretch(metaData);
        var metaStack = metaData.gameObject.AddComponent<VerticalLayoutGroup>();
        metaStack.padding = new RectOffset(24, 24, 20, 20);
        metaStack.spacing = 12f;
        metaStack.childControlWidth = true;
        metaStack.childForceExpandWidth = true;
        metaStack.childControlHeight = false;
        metaStack.childForceExpandHeight = false;
        // The row's value text is handed to GoldCounterUI as its label field. The row keeps its 48
        // height because the stack does not control child heights.
        RectTransform goldRow = FieldMenuMetaRow(metaData, "Gold", "GOLD", out TextMeshProUGUI goldValue);
        Set(goldRow.gameObject.AddComponent<GoldCounterUI>(), "label", goldValue);

        Image tooltipPanel = CodeUIBuilder.CreatePanel(lowerRight, "TooltipPanel", NesWindow.Fill, true, false);
        TextMeshProUGUI tooltipText = CodeUIBuilder.CreateText(tooltipPanel.transform, "Text", string.Empty, 28f, Color.white,
            TextAlignmentOptions.TopLeft);
        CodeUIBuilder.Stretch(tooltipText.rectTransform);
        tooltipText.textWrappingMode = TextWrappingModes.Normal;
        tooltipText.richText = true;
        tooltipText.margin = new Vector4(24f, 20f, 24f, 20f);
        // The AdvancedTextDisplayer drives the same text component, and it is what FieldMenu
        // receives as its tooltipTextDisplayer.
        var tooltipDisplayer = tooltipText.gameObject.AddComponent<AdvancedTextDisplayer>();
        tooltipDisplayer.textComponent = tooltipText;
        tooltipPanel.gameObject.SetActive(false);

        // Without victoryPanels all four stay null, and FieldMenu is given null for each of its
        // level-up and continue references.
        GameObject levelUp = null, jobLevelUp = null, continuePanel = null, continueButton = null;
        if (victoryPanels)
        {
            levelUp = FieldMenuPrompt(lowerRight, "LevelUp Panel", "LEVEL UP!", "Spend the stat points on the Status page.");
            jobLevelUp = FieldMenuPrompt(lowerRight, "JobLevelUp Panel", "JOB LEVEL UP!", "Pick a sigil to learn.");
            continuePanel = FieldMenuPrompt(lowerRight, "Continue Panel", "ALL SET", string.Empty);
            Image continuePlate = CodeUIBuilder.CreatePanel(continuePanel.transform, "ContinueButton", new Color(1f, 1f, 1f, 0f), false, true);
            // The CONTINUE plate is anchored to the bottom centre of its prompt: 300 by 64,
            // centred 60 units up.
            CodeUIBuilder.Place(continuePlate.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 60f), new Vector2(300f, 64f));
            TextMeshProUGUI continueLabel = CodeUIBuilder.CreateText(continuePlate.transform, "Label", "CONTINUE", 34f, Color.white);
            CodeUIBuilder.Stretch(continueLabel.rectTransform);
            continuePlate.gameObject.AddComponent<HoverSelectable>();
            // The plate is transparent (alpha 0), so only its label shows. HoverSelectable and
            // PostVictoryContinueButton share this object, and FieldMenu gets it as
            // postVictoryContinueButton.
            continuePlate.gameObject.AddComponent<PostVictoryContinueButton>();
            continueButton = continuePlate.gameObject;
        }

        // ---- the pages ----
        var bindings = new List<StatePanelBinding>();
        // Each Bind call adds one state with its panels copied into a new list. The same panel may
        // appear under several states.
        void Bind(FieldMenu.FieldMenuState state, params FieldMenuSubPanel[] panels) =>
            bindings.Add(new StatePanelBinding { state = state, panels = new List<FieldMenuSubPanel>(panels) });

        RectTransform side = FieldMenuPageArea(menuRect, "LeftRight Panels", FieldMenuPagesPos, FieldMenuPagesSize);
        RectTransform bottom = FieldMenuPageArea(menuRect, "Bottom Panels", FieldMenuPagesPos, FieldMenuPagesSize);
        // Side and bottom pages share one rectangle. Fullscreen pages take Main's rectangle, so
        // they cover the party list as well.
        RectTransform fullscreen = FieldMenuPageArea(menuRect, "Fullscreen Panels", FieldMenuMainPos, FieldMenuMainSize);

        // These row prefabs are built once and reused. readOnlyRow serves both Core Stats and the
        // Passives inspect menu.
        GameObject statRow = BuildStatEntryPrefab();
        GameObject readOnlyRow = BuildReadOnlyRowPrefab();
        GameObject passiveRow = BuildPassiveEntryPrefab();
        GameObject abilityRow = BuildAbilityEntryPrefab();

        // Core Stats (left) and Derived Stats (right).
        CoreStatsPanel coreStats = FieldMenuSidePage<CoreStatsPanel>(side, "Core Stats", -379f);
        RectTransform points = CodeUIBuilder.CreateRect(coreStats.transform, "PointsRemaining");
        points.anchorMin = new Vector2(0f, 0f);
        points.anchorMax = new Vector2(1f, 0f);
        points.offsetMin = new Vector2(0f, 12f);
        // The points row is 60 tall, running from 12 to 72 above the page bottom.
        points.offsetMax = new Vector2(0f, 72f);
        MenuText(points, "Header", "Points left", MenuFontSize, TextAlignmentOptions.Left, Vector2.zero, new Vector2(0.7f, 1f), 16f);
        TextMeshProUGUI pointsValue = MenuText(points, "Value", "0", MenuFontSize, TextAlignmentOptions.Right,
            new Vector2(0.7f, 0f), Vector2.one, 0f, 16f);
        // A bottom of 80 lifts the list box to 16 + 80 = 96 above the page bottom, which clears
        // the points row's top at 72 with 24 to spare.
        Set(coreStats, "contentRoot", FieldMenuPageList(coreStats.transform, "CoreStatsList", "STATS", 80f));
        Set(coreStats, "statEntryPrefab", statRow);
        Set(coreStats, "readOnlyStatEntryPrefab", readOnlyRow);
        Set(coreStats, "pointsRemainingText", pointsValue);

        // This one DerivedStatsPanel instance is bound below to Status, Equipment, Passives and
        // PickSigil, so it stands beside each of those left pages.
        DerivedStatsPanel derived = FieldMenuSidePage<DerivedStatsPanel>(side, "Derived Stats", 379f);
        Set(derived, "contentRoot", FieldMenuPageList(derived.transform, "DerivedStatsList", "BATTLE STATS", 0f));
        Set(derived, "statEntryPrefab", BuildDerivedStatEntryPrefab());

        // Passives (left): learned, from gear, permanent.
        PassivesPanel passives = FieldMenuSidePage<PassivesPanel>(side, "Passives", -379f);
        RectTransform passiveRows = FieldMenuPageList(passives.transform, "PassiveList", "JOB SIGILS", 0f, "JobPassiveHeader");
        Set(passives, "learnedContentRoot", passiveRows);
        // All three passive roots point at the same rows, so learned, gear and permanent passives
        // land in one list under the JobPassiveHeader header.
        Set(passives, "equipmentContentRoot", passiveRows);
        Set(passives, "permanentContentRoot", passiveRows);
        Set(passives, "passiveEntryPrefab", passiveRow);
        Set(passives, "inspectMenuEntryPrefab", readOnlyRow);

        // Equipment (left): the five slots, the item's tooltip, and the slot's item list beside it.
        EquipmentPanel equipment = FieldMenuSidePage<EquipmentPanel>(side, "Equipment", -379f);
        RectTransform current = CodeUIBuilder.CreateRect(equipment.transform, "Current Equipment");
        // The slots take the top 65% of the page (anchors 0.35 to 1) and the tooltip the bottom
        // 35%. The submenu box below is sized from this split.
        current.anchorMin = new Vector2(0f, 0.35f);
        current.anchorMax = Vector2.one;
        current.offsetMin = new Vector2(16f, 0f);
        current.offsetMax = new Vector2(-16f, -16f);
        var slotStack = current.gameObject.AddComponent<VerticalLayoutGroup>();
        slotStack.spacing = 8f;
        slotStack.childControlWidth = true;
        slotStack.childForceExpandWidth = true;
        slotStack.childControlHeight = false;
        slotStack.childForceExpandHeight = false;
        equipment.rhandDisplay = FieldMenuEquippedSlot(current, "RHand");
        equipment.lhandDisplay = FieldMenuEquippedSlot(current, "LHand");
        equipment.chestDisplay = FieldMenuEquippedSlot(current, "Chest");
        equipment.relicADisplay = FieldMenuEquippedSlot(current, "RelicA");
        // Five 64-tall slots with 8 spacing need 352 units. The slot area is 0.65 of 820, about
        // 533, less 16 at the top.
        equipment.relicBDisplay = FieldMenuEquippedSlot(current, "RelicB");
        Image equipTooltip = CodeUIBuilder.CreatePanel(equipment.transform, "Equipment Tooltip", new Color(1f, 1f, 1f, 0.04f), false, false);
        equipTooltip.rectTransform.anchorMin = new Vector2(0f, 0f);
        equipTooltip.rectTransform.anchorMax = new Vector2(1f, 0.35f);
        equipTooltip.rectTransform.offsetMin = new Vector2(16f, 16f);
        equipTooltip.rectTransform.offsetMax = new Vector2(-16f, -8f);
        TextMeshProUGUI equipTooltipText = CodeUIBuilder.CreateText(equipTooltip.transform, "Text", string.Empty, 26f, Color.white,
            TextAlignmentOptions.TopLeft);
        CodeUIBuilder.Stretch(equipTooltipText.rectTransform);
        equipTooltipText.textWrappingMode = TextWrappingModes.Normal;
        equipTooltipText.richText = true;
        equipTooltipText.margin = new Vector4(16f, 12f, 16f, 12f);
        var equipDisplayer = equipTooltipText.gameObject.AddComponent<AdvancedTextDisplayer>();
        equipDisplayer.textComponent = equipTooltipText;
        Set(equipment, "tooltipTextDisplayer", equipDisplayer);

        RectTransform subMenu = CodeUIBuilder.CreateRect(side, "EquipmentSubMenu");
        // The submenu object stretches over the whole side area. It is added after the pages, so
        // it draws above them. EquipmentSubmenuPanel sits on this stretched object, while the list
        // itself is the SubBox child.
        CodeUIBuilder.Stretch(subMenu);
        RectTransform subBox = CodeUIBuilder.CreateRect(subMenu, "SubBox");
        // Over the slots only (the page's top 65%), so the hovered item's tooltip below stays in view.
        Vector2 subSize = new Vector2(FieldMenuSideSize.x, FieldMenuSideSize.y * 0.65f);
        // subSize is 700 by 533. Centring it at y = (820 - 533) / 2 = 143.5 puts its top at 410,
        // the page's top. Its bottom lands at -123, the top of the equipment tooltip (-410 + 0.35
        // × 820).
        CodeUIBuilder.Place(subBox, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            new Vector2(-379f, (FieldMenuSideSize.y - subSize.y) / 2f), subSize);
        subBox.gameObject.AddComponent<CanvasRenderer>();
        subBox.gameObject.AddComponent<Image>().color = NesWindow.Fill;
        var submenu = subMenu.gameObject.AddComponent<EquipmentSubmenuPanel>();
        Set(submenu, "panel", subBox);
        Set(submenu, "entriesRoot", FieldMenuPageList(subBox, "ItemList", "BAG", 0f));
        Set(submenu, "entryPrefab", BuildItemRowPrefab<UnequippedEquipmentEntry>("UnequippedEquipmentEntry", true));
        // The item list box starts inactive; EquipmentSubmenuPanel holds it as its panel field.
        subBox.gameObject.SetActive(false);
        equipment.submenuPanel = submenu;

        // Sigils (left): the job level's sigil choices.
        SigilPanel sigils = FieldMenuSidePage<SigilPanel>(side, "Sigils", -379f);
        RectTransform sigilRows = FieldMenuPageList(sigils.transform, "SigilList", "Pick a sigil", 0f, "SigilHeader");
        Set(sigils, "contentRoot", sigilRows);
        // SigilEntry rows get no references through Set. Their parts are only the child objects
        // named Name, Type, Cost and Charge Time.
        Set(sigils, "sigilEntryPrefab", BuildSigilEntryPrefab());

        // Jobs (bottom): the job grid on the left, the chosen job's sigils on the right.
        JobsPanel jobs = FieldMenuBottomPage<JobsPanel>(bottom, "Jobs");
        RectTransform jobsLeft = CodeUIBuilder.CreateRect(jobs.transform, "Left");
        jobsLeft.anchorMin = Vector2.zero;
        jobsLeft.anchorMax = new Vector2(0.5f, 1f);
        jobsLeft.offsetMin = new Vector2(16f, 16f);
        // The left half keeps 16 on its outer edges and 8 toward the middle, matching the right
        // half's 8, so the two columns are 16 apart.
        jobsLeft.offsetMax = new Vector2(-8f, -16f);
        RectTransform jobsList = CodeUIBuilder.CreateRect(jobsLeft, "JobsList");
        CodeUIBuilder.Stretch(jobsList);
        RectTransform jobCells = FieldMenuGrid(jobsList, "Jobs", new Vector2(400f, 60f));
        // A list of rows, one job to a row.
        var jobGrid = jobCells.GetComponent<GridLayoutGroup>();
        jobGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        // One fixed column makes each cell a row of its own. The cells stay 400 by 60 whatever the
        // column's width.
        jobGrid.constraintCount = 1;
        RectTransform jobsRight = CodeUIBuilder.CreateRect(jobs.transform, "Right");
        jobsRight.anchorMin = new Vector2(0.5f, 0f);
        jobsRight.anchorMax = Vector2.one;
        jobsRight.offsetMin = new Vector2(8f, 16f);
        jobsRight.offsetMax = new Vector2(-16f, -16f);
        RectTransform jobSigils = CodeUIBuilder.CreateRect(jobsRight, "Sigils");
        CodeUIBuilder.Stretch(jobSigils);
        Set(jobs, "jobContentRoot", jobCells);
        // The sigil list's ScrollRect is discarded; only its rows root is wired.
        Set(jobs, "sigilContentRoot", MenuList(jobSigils, "SigilList", out _));
        Set(jobs, "jobEntryPrefab", BuildJobEntryPrefab());
        Set(jobs, "sigilEntryPrefab", BuildJobSigilEntryPrefab());

        // Abilities (bottom): a grid of the member's abilities.
        AbilitiesPanel abilities = FieldMenuBottomPage<AbilitiesPanel>(bottom, "Abilities");
        RectTransform abilityList = CodeUIBuilder.CreateRect(abilities.transform, "AbilityList");
        abilityList.anchorMin = Vector2.zero;
        abilityList.anchorMax = Vector2.one;
        abilityList.offsetMin = new Vector2(16f, 16f);
        abilityList.offsetMax = new Vector2(-16f, -16f);
        // Cells are 450 wide with 16 spacing. If the grid is 1428 wide (1460 less 16 on each
        // side), three cells fit (3 × 450 + 2 × 16 = 1382) and a fourth would need 1848.
        Set(abilities, "contentRoot", FieldMenuGrid(abilityList, "Abilities", new Vector2(450f, MenuRowHeight)));
        Set(abilities, "abilityEntryPrefab", abilityRow);

        // Items (fullscreen): consumables, equipment and key items on tabs.
        ItemsPanel items = BuildFieldMenuItems(fullscreen);

        // Config (fullscreen): builds its categories itself under a header.
        ConfigPanel config = FieldMenuFullPage<ConfigPanel>(fullscreen, "Config");
        RectTransform configHeader = CodeUIBuilder.CreateRect(config.transform, "Header");
        configHeader.anchorMin = new Vector2(0f, 1f);
        configHeader.anchorMax = Vector2.one;
        configHeader.offsetMin = new Vector2(0f, -110f);
        configHeader.offsetMax = new Vector2(0f, -30f);
        // The CONFIG title band runs from 30 to 110 below the page top. The rest of the page is
        // left to ConfigPanel.
        CodeUIBuilder.Stretch(CodeUIBuilder.CreateText(configHeader, "Title", "CONFIG", 48f, Color.white).rectTransform);

        // Items, Jobs, Abilities and Config each show one page. The member pages pair a left page
        // with the shared derived stats. A state with no Bind call gets no entry in the list.
        Bind(FieldMenu.FieldMenuState.Items, items);
        Bind(FieldMenu.FieldMenuState.Status, coreStats, derived);
        Bind(FieldMenu.FieldMenuState.Equipment, equipment, derived);
        Bind(FieldMenu.FieldMenuState.Passives, passives, derived);
        Bind(FieldMenu.FieldMenuState.Jobs, jobs);
        Bind(FieldMenu.FieldMenuState.Abilities, abilities);
        Bind(FieldMenu.FieldMenuState.PickSigil, sigils, derived);
        Bind(FieldMenu.FieldMenuState.Config, config);

        // The manager and FieldMenu are added only once every page and prompt exists, and onto the
        // object made inactive above. Their Awake therefore waits until the menu is first
        // activated, after all their fields are set.
        var panelManager = menuObject.AddComponent<FieldMenuPanelManager>();
        Set(panelManager, "panelBindings", bindings);

        FieldMenu fieldMenu = menuObject.AddComponent<FieldMenu>();
        Set(fieldMenu, "tooltipPanel", tooltipPanel.gameObject);
        Set(fieldMenu, "metaDataPanel", metaData.gameObject);
        Set(fieldMenu, "tooltipTextDisplayer", tooltipDisplayer);
        Set(fieldMenu, "panelManager", panelManager);
        // partyList is assigned directly as a field; the other references go through Set by name.
        fieldMenu.partyList = partyList;
        Set(fieldMenu, "partyScrollRect", partyScroll);
        Set(fieldMenu, "levelUpPanel", levelUp);
        Set(fieldMenu, "jobLevelUpPanel", jobLevelUp);
        Set(fieldMenu, "postVictoryContinuePanel", continuePanel);
        Set(fieldMenu, "postVictoryContinueButton", continueButton);
        background.transform.SetAsFirstSibling();
        return fieldMenu;
    }

    /// <summary>A command: a clear plate with its label, a tooltip, and the page it opens.</summary>
    static void BuildFieldMenuCommand(RectTransform column, string name, string label, string tip,
        System.Action<FieldMenu> click)
    {
        // The plate is clear (alpha 0) and 64 tall. Its width comes from the column, which forces
        // child width.
        Image plate = CodeUIBuilder.CreatePanel(column, name, new Color(1f, 1f, 1f, 0f), false, true);
        plate.rectTransform.sizeDelta = new Vector2(0f, 64f);
        TextMeshProUGUI text = MenuText(plate.transform, "Label", label, 40f, TextAlignmentOptions.Left,
            Vector2.zero, Vector2.one, 56f);
        text.color = Color.white;
        // The main button comes before the tooltip, so it is the button's hover target.
        var button = plate.gameObject.AddComponent<HoverButton>();
        var main = plate.gameObject.AddComponent<FieldMenuMainButton>();
        // The tooltip target is created on the plate itself and carries tip as its
        // tooltipDescription.
        main.tooltipTarget = plate.gameObject.AddComponent<FieldMenuTooltipTarget>();
        main.tooltipTarget.tooltipDescription = tip;
        if (click != null)
        {
            // Finds the menu the copy of this button belongs to when it is pressed.
            Component self = button;
            button.onClick.AddListener(() =>
            {
                // The lookup runs on every click. If no menu is found, the click is dropped
                // without calling the page action.
                FieldMenu menu = FieldMenu.For(self);
                if (menu != null) click(menu);
            });
        }
    }

    /// <summary>
    /// The 48-tall row is split in half: the grey label on the left half and the right-aligned
    /// value, starting at "0", on the right. The value is returned through the out parameter.
    /// </summary>
    static RectTransform FieldMenuMetaRow(RectTransform stack, string name, string label, out TextMeshProUGUI value)
    {
        RectTransform row = CodeUIBuilder.CreateRect(stack, name);
        row.sizeDelta = new Vector2(0f, 48f);
        TextMeshProUGUI header = MenuText(row, "Header", label, 32f, TextAlignmentOptions.Left, Vector2.zero, new Vector2(0.5f, 1f));
        header.color = NesWindow.Grey;
        value = MenuText(row, "Value", "0", 32f, TextAlignmentOptions.Right, new Vector2(0.5f, 0f), Vector2.one);
        return row;
    }

    /// <summary>A victory prompt over the metadata: a header and a line, off until the flow shows it.</summary>
    static GameObject FieldMenuPrompt(RectTransform parent, string name, string header, string line)
    {
        // The header sits in the top 40% of the prompt (anchors 0.6 to 1) and the line between 20%
        // and 60%. The bottom 20% holds no text.
        Image panel = CodeUIBuilder.CreatePanel(parent, name, NesWindow.Fill, true, false);
        TextMeshProUGUI title = MenuText(panel.transform, "Header", header, 38f, TextAlignmentOptions.Top,
            new Vector2(0f, 0.6f), Vector2.one);
        title.color = NesWindow.CursorText;
        TextMeshProUGUI body = MenuText(panel.transform, "Text", line, 28f, TextAlignmentOptions.Top,
            new Vector2(0f, 0.2f), new Vector2(1f, 0.6f), 16f, 16f);
        body.textWrappingMode = TextWrappingModes.Normal;
        panel.gameObject.SetActive(false);
        return panel.gameObject;
    }

    /// <summary>
    /// The area is an empty rectangle centred on the menu. It holds the pages of one layout kind.
    /// </summary>
    static RectTransform FieldMenuPageArea(RectTransform menu, string name, Vector2 position, Vector2 size)
    {
        RectTransform area = CodeUIBuilder.CreateRect(menu, name);
        CodeUIBuilder.Place(area, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position, size);
        return area;
    }

    /// <summary>
    /// A side page is centred at (x, 0) in its area with FieldMenuSideSize; the sign of x picks the
    /// left or right half.
    /// </summary>
    static T FieldMenuSidePage<T>(RectTransform area, string name, float x) where T : FieldMenuSubPanel
    {
        Image page = CodeUIBuilder.CreatePanel(area, name, NesWindow.Fill, false, true);
        CodeUIBuilder.Place(page.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(x, 0f), FieldMenuSideSize);
        return page.gameObject.AddComponent<T>();
    }

    /// <summary>
    /// Bottom and fullscreen pages are built the same way. Neither calls Place, so their size comes
    /// from CreatePanel's arguments and their area.
    /// </summary>
    static T FieldMenuBottomPage<T>(RectTransform area, string name) where T : FieldMenuSubPanel
    {
        Image page = CodeUIBuilder.CreatePanel(area, name, NesWindow.Fill, true, true);
        return page.gameObject.AddComponent<T>();
    }

    static T FieldMenuFullPage<T>(RectTransform area, string name) where T : FieldMenuSubPanel
    {
        Image page = CodeUIBuilder.CreatePanel(area, name, NesWindow.Fill, true, true);
        return page.gameObject.AddComponent<T>();
    }

    /// <summary>
    /// A titled list filling a page above <paramref name="bottom"/>: a Header, then the list's
    /// scroll with its ViewPort and Entries. Returns the rows' root.
    /// </summary>
    static RectTransform FieldMenuPageList(Transform page, string name, string title, float bottom,
        string headerName = "Header")
    {
        // The box insets 16 on every side, plus bottom on the lower edge. Callers use bottom to
        // leave room for content under the list.
        RectTransform box = CodeUIBuilder.CreateRect(page, name);
        box.anchorMin = Vector2.zero;
        box.anchorMax = Vector2.one;
        box.offsetMin = new Vector2(16f, 16f + bottom);
        box.offsetMax = new Vector2(-16f, -16f);
        TextMeshProUGUI header = MenuText(box, headerName, title, 34f, TextAlignmentOptions.Left,
            new Vector2(0f, 1f), Vector2.one);
        // The header runs 48 down from the box's top. The scroll area starts 56 down, leaving 8
        // between them.
        header.rectTransform.offsetMin = new Vector2(0f, -48f);
        header.color = NesWindow.Grey;
        RectTransform listArea = CodeUIBuilder.CreateRect(box, "Scroll");
        listArea.anchorMin = Vector2.zero;
        listArea.anchorMax = Vector2.one;
        listArea.offsetMin = Vector2.zero;
        listArea.offsetMax = new Vector2(0f, -56f);
        return MenuList(listArea, "List", out _);
    }

    /// <summary>A scrolling grid: Name/ViewPort/Entries with a GridLayoutGroup of the cell size.</summary>
    static RectTransform FieldMenuGrid(RectTransform parent, string name, Vector2 cell)
    {
        RectTransform list = CodeUIBuilder.CreateRect(parent, name);
        CodeUIBuilder.Stretch(list);
        RectTransform viewport = CodeUIBuilder.CreateRect(list, "ViewPort");
        CodeUIBuilder.Stretch(viewport);
        viewport.gameObject.AddComponent<RectMask2D>();
        RectTransform entries = CodeUIBuilder.CreateRect(viewport, "Entries");
        // Entries is pinned to the viewport's top with a top pivot. As the ContentSizeFitter grows
        // it to the rows' preferred height, it grows downward.
        entries.anchorMin = new Vector2(0f, 1f);
        entries.anchorMax = new Vector2(1f, 1f);
        entries.pivot = new Vector2(0.5f, 1f);
        entries.offsetMin = entries.offsetMax = Vector2.zero;
        var grid = entries.gameObject.AddComponent<GridLayoutGroup>();
        grid.cellSize = cell;
        grid.spacing = new Vector2(16f, 8f);
        grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
        // Cells fill left to right and then wrap down, with 16 between columns and 8 between rows.
        grid.startAxis = GridLayoutGroup.Axis.Horizontal;
        entries.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        ScrollRect scroll = list.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = entries;
        scroll.horizontal = false;
        scroll.vertical = true;
        // Clamped movement stops the content at its ends. A grid no taller than the viewport has
        // no room to scroll.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        return entries;
    }

    /// <summary>One equipped slot (EquippedEquipmentEntry): the slot's icon and item name.</summary>
    static EquippedEquipmentEntry FieldMenuEquippedSlot(RectTransform parent, string name)
    {
        GameObject row = MenuRow(CodeUIBuilder.CreateRect(parent, name).gameObject, 64f);
        Image icon = CodeUIBuilder.CreatePanel(row.transform, "Icon", Color.white, false, false);
        // The icon is 48 square, centred 40 in from the left, so it spans 16 to 64.
        CodeUIBuilder.Place(icon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(40f, 0f), new Vector2(48f, 48f));
        icon.preserveAspect = true;
        TextMeshProUGUI text = MenuText(row.transform, "Name", string.Empty, MenuFontSize, TextAlignmentOptions.Left,
            Vector2.zero, Vector2.one, 80f, 16f);
        row.AddComponent<HoverSelectable>();
        // The slot is the row's hover target, ahead of the tooltip target it fills.
        var entry = row.AddComponent<EquippedEquipmentEntry>();
        row.AddComponent<FieldMenuTooltipTarget>();
        Set(entry, "nameText", text);
        Set(entry, "iconImage", icon);
        return entry;
    }

    /// <summary>
    /// The party list's row: the member card with the Background and Button children the battle
    /// readout switches off.
    /// </summary>
    static GameObject BuildFieldMenuPartyEntryPrefab()
    {
        return StandIn.CreateUIPrefab("FieldMenuPartyEntry", root =>
        {
            // The background is moved to first child so the card built after it draws on top. It
            // starts fully transparent.
            Image background = CodeUIBuilder.CreatePanel(root.transform, "Background", new Color(1f, 1f, 1f, 0f), true, false);
            background.transform.SetAsFirstSibling();
            RectTransform button = CodeUIBuilder.CreateRect(root.transform, "Button");
            CodeUIBuilder.Stretch(button);
            // The Button stretches over the whole entry. With transition None, pressing it changes
            // no colours.
            button.gameObject.AddComponent<Button>().transition = Selectable.Transition.None;
            // The 1400 by 160 card fits inside the party area's 1420 width (1460 less 20 on each
            // side).
            BuildMemberCardOn((RectTransform)root.transform, new Vector2(1400f, 160f));
            // Pivoted at its top-left corner: the list slides its rows to (0, -row * pitch).
            ((RectTransform)root.transform).pivot = new Vector2(0f, 1f);
        });
    }

    /// <summary>
    /// A derived stat row (DerivedStatEntry): Name and Value under a tooltip, tall enough for a
    /// line at the detail size the entry fixes its labels to.
    /// </summary>
    static GameObject BuildDerivedStatEntryPrefab()
    {
        return StandIn.CreateUIPrefab("DerivedStatEntry", root =>
        {
            // NameValueRow returns the background, name, value and tooltip. All four are wired
            // into DerivedStatEntry, and the row is 62 tall.
            var (background, name, value, tooltip) = NameValueRow(root, 62f, "Value");
            var entry = root.AddComponent<DerivedStatEntry>();
            Set(entry, "statNameText", name);
            Set(entry, "valueText", value);
            Set(entry, "tooltipTarget", tooltip);
            Set(entry, "backgroundImage", background);
        });
    }

    /// <summary>A job cell (JobEntry): the job's name and its level.</summary>
    static GameObject BuildJobEntryPrefab()
    {
        return StandIn.CreateUIPrefab("JobEntry", root =>
        {
            // The tuple's fourth element is discarded, so JobEntry is given no tooltip target.
            var (background, name, level, _) = NameValueRow(root, 60f, "Level", false);
            var entry = root.AddComponent<JobEntry>();
            Set(entry, "jobNameText", name);
            Set(entry, "levelText", level);
            Set(entry, "backgroundImage", background);
        });
    }

    /// <summary>A job's sigil row (JobSigilEntry): Name, Type, Cost and Charge.</summary>
    static GameObject BuildJobSigilEntryPrefab()
    {
        return StandIn.CreateUIPrefab("JobSigilEntry", root =>
        {
            MenuRow(root, MenuRowHeight);
            Image background = CodeUIBuilder.CreatePanel(root.transform, "Background", new Color(1f, 1f, 1f, 0f), true, false);
            // Columns split the row by anchors: Name from 0 to 0.55, Type from 0.55 to 0.75 at 80%
            // font size, Cost from 0.75 to 0.87 and Charge Time from 0.87 to 1. The last two are
            // right-aligned.
            TextMeshProUGUI name = MenuText(root.transform, "Name", string.Empty, MenuFontSize, TextAlignmentOptions.Left,
                Vector2.zero, new Vector2(0.55f, 1f), 16f);
            TextMeshProUGUI type = MenuText(root.transform, "Type", string.Empty, MenuFontSize * 0.8f, TextAlignmentOptions.Left,
                new Vector2(0.55f, 0f), new Vector2(0.75f, 1f));
            TextMeshProUGUI cost = MenuText(root.transform, "Cost", string.Empty, MenuFontSize, TextAlignmentOptions.Right,
                new Vector2(0.75f, 0f), new Vector2(0.87f, 1f), 0f, 16f);
            TextMeshProUGUI charge = MenuText(root.transform, "Charge Time", string.Empty, MenuFontSize, TextAlignmentOptions.Right,
                new Vector2(0.87f, 0f), Vector2.one, 0f, 16f);
            root.AddComponent<HoverSelectable>();
            FieldMenuTooltipTarget tooltip = root.AddComponent<FieldMenuTooltipTarget>();
            // Here the components go on in the order HoverSelectable, FieldMenuTooltipTarget,
            // JobSigilEntry. The tooltip comes ahead of the entry, the reverse of the equipped
            // slot's order.
            var entry = root.AddComponent<JobSigilEntry>();
            Set(entry, "sigilNameText", name);
            Set(entry, "backgroundImage", background);
            Set(entry, "tooltipTarget", tooltip);
            Set(entry, "costValue", cost);
            Set(entry, "chargeValue", charge);
            Set(entry, "type", type);
        });
    }

    /// <summary>A sigil choice (SigilEntry): Name, Type, Cost and Charge Time on its background.</summary>
    static GameObject BuildSigilEntryPrefab()
    {
        return StandIn.CreateUIPrefab("SigilEntry", root =>
        {
            MenuRow(root, MenuRowHeight);
            // This uses the same column layout as the job sigil row, but with no background panel,
            // no tooltip target and no wiring.
            MenuText(root.transform, "Name", string.Empty, MenuFontSize, TextAlignmentOptions.Left,
                Vector2.zero, new Vector2(0.55f, 1f), 16f);
            MenuText(root.transform, "Type", string.Empty, MenuFontSize * 0.8f, TextAlignmentOptions.Left,
                new Vector2(0.55f, 0f), new Vector2(0.75f, 1f));
            MenuText(root.transform, "Cost", string.Empty, MenuFontSize, TextAlignmentOptions.Right,
                new Vector2(0.75f, 0f), new Vector2(0.87f, 1f), 0f, 16f);
            MenuText(root.transform, "Charge Time", string.Empty, MenuFontSize, TextAlignmentOptions.Right,
                new Vector2(0.87f, 0f), Vector2.one, 0f, 16f);
            root.AddComponent<HoverSelectable>();
            root.AddComponent<SigilEntry>();
        });
    }

    /// <summary>
    /// An item row: an Icon, the Name and a Count, its script finding them by name
    /// (UnequippedEquipmentEntry, ConsumableListEntry).
    /// </summary>
    static GameObject BuildItemRowPrefab<T>(string name, bool hover) where T : MonoBehaviour
    {
        return StandIn.CreateUIPrefab(name, root =>
        {
            MenuRow(root, MenuRowHeight);
            Image icon = CodeUIBuilder.CreatePanel(root.transform, "Icon", Color.white, false, false);
            // The icon is 40 square, centred 36 in, so it spans 16 to 56. Name takes 0 to 0.8 of
            // the width and Count the rest, right-aligned.
            CodeUIBuilder.Place(icon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(36f, 0f), new Vector2(40f, 40f));
            icon.preserveAspect = true;
            MenuText(root.transform, "Name", string.Empty, MenuFontSize, TextAlignmentOptions.Left,
                Vector2.zero, new Vector2(0.8f, 1f), 72f);
            MenuText(root.transform, "Count", string.Empty, MenuFontSize, TextAlignmentOptions.Right,
                new Vector2(0.8f, 0f), Vector2.one, 0f, 16f);
            // With hover true the row gets a HoverSelectable, as the equipment submenu's bag rows
            // do. Consumable rows pass false and get none.
            if (hover) root.AddComponent<HoverSelectable>();
            // T is added last, after the named children it is meant to find already exist.
            root.AddComponent<T>();
        });
    }

    /// <summary>The Items page: the tab bar and the three tab bodies.</summary>
    static ItemsPanel BuildFieldMenuItems(RectTransform fullscreen)
    {
        ItemsPanel items = FieldMenuFullPage<ItemsPanel>(fullscreen, "Items");
        Transform page = items.transform;

        RectTransform header = CodeUIBuilder.CreateRect(page, "Header");
        header.anchorMin = new Vector2(0f, 1f);
        header.anchorMax = Vector2.one;
        // The tab header spans 10 to 130 below the page top, inset 24 from the sides. The tab
        // bodies start at 140, 10 below it.
        header.offsetMin = new Vector2(24f, -130f);
        header.offsetMax = new Vector2(-24f, -10f);
        RectTransform buttons = CodeUIBuilder.CreateRect(header, "Buttons");
        CodeUIBuilder.Stretch(buttons);
        var tabRow = buttons.gameObject.AddComponent<HorizontalLayoutGroup>();
        tabRow.childControlWidth = true;
        tabRow.childForceExpandWidth = true;
        tabRow.childControlHeight = true;
        // The row forces both width and height on each tab, so the three tabs share the header
        // evenly.
        tabRow.childForceExpandHeight = true;
        Button consumablesButton = FieldMenuItemTab(buttons, "Consumables", "CONSUMABLES");
        Button equipmentButton = FieldMenuItemTab(buttons, "Equipment", "EQUIPMENT");
        Button keyItemsButton = FieldMenuItemTab(buttons, "Key Items", "KEY ITEMS");

        RectTransform tabs = CodeUIBuilder.CreateRect(page, "ItemTabs");
        tabs.anchorMin = Vector2.zero;
        tabs.anchorMax = Vector2.one;
        tabs.offsetMin = new Vector2(24f, 24f);
        tabs.offsetMax = new Vector2(-24f, -140f);

        // Consumables: the bag on the left, the party to use them on to the right.
        RectTransform consumables = CodeUIBuilder.CreateRect(tabs, "Consumables");
        CodeUIBuilder.Stretch(consumables);
        RectTransform consumableList = CodeUIBuilder.CreateRect(consumables, "ConsumableList");
        consumableList.anchorMin = Vector2.zero;
        consumableList.anchorMax = new Vector2(0.5f, 1f);
        consumableList.offsetMin = Vector2.zero;
        // The list takes the left half, ending 12 short of the middle, and the party box takes the
        // right half from 12 past it, leaving a 24 gap.
        consumableList.offsetMax = new Vector2(-12f, 0f);
        RectTransform consumableRows = MenuList(consumableList, "List", out ScrollRect consumableScroll);
        MenuScrollbar(consumableScroll);
        RectTransform memberBox = CodeUIBuilder.CreateRect(consumables, "PartyMemberBox");
        memberBox.anchorMin = new Vector2(0.5f, 0f);
        memberBox.anchorMax = Vector2.one;
        memberBox.offsetMin = new Vector2(12f, 0f);
        memberBox.offsetMax = Vector2.zero;
        var memberStack = memberBox.gameObject.AddComponent<VerticalLayoutGroup>();
        memberStack.spacing = 8f;
        memberStack.childControlWidth = true;
        memberStack.childForceExpandWidth = true;
        memberStack.childControlHeight = false;
        // Member rows keep the heights they are built with, because the stack does not control
        // child heights, and sit 8 apart.
        memberStack.childForceExpandHeight = false;

        // Equipment: the bag's gear, and the hovered piece's modifiers beside it.
        RectTransform equipment = CodeUIBuilder.CreateRect(tabs, "Equipment");
        CodeUIBuilder.Stretch(equipment);
        RectTransform equipmentList = CodeUIBuilder.CreateRect(equipment, "ExampleScrollList(screenspace)");
        equipmentList.anchorMin = Vector2.zero;
        equipmentList.anchorMax = new Vector2(0.5f, 1f);
        equipmentList.offsetMin = Vector2.zero;
        equipmentList.offsetMax = new Vector2(-12f, 0f);
        RectTransform equipmentRows = MenuList(equipmentList, "List", out ScrollRect equipmentScroll);
        MenuScrollbar(equipmentScroll);
        // The modifier box takes the right half the way the party box does on the consumables tab.
        // It is a faint white panel holding a wrapping rich-text label at size 28.
        Image modifierBox = CodeUIBuilder.CreatePanel(equipment, "ModifierTooltipBox", new Color(1f, 1f, 1f, 0.04f), false, false);
        modifierBox.rectTransform.anchorMin = new Vector2(0.5f, 0f);
        modifierBox.rectTransform.anchorMax = Vector2.one;
        modifierBox.rectTransform.offsetMin = new Vector2(12f, 0f);
        modifierBox.rectTransform.offsetMax = Vector2.zero;
        TextMeshProUGUI modifierText = CodeUIBuilder.CreateText(modifierBox.transform, "Text", string.Empty, 28f, Color.white,
            TextAlignmentOptions.TopLeft);
        CodeUIBuilder.Stretch(modifierText.rectTransform);
        modifierText.textWrappingMode = TextWrappingModes.Normal;
        modifierText.richText = true;
        modifierText.margin = new Vector4(20f, 16f, 20f, 16f);
        var modifierDisplayer = modifierText.gameObject.AddComponent<AdvancedTextDisplayer>();
        modifierDisplayer.textComponent = modifierText;

        // Key items: one list.
        RectTransform keyItems = CodeUIBuilder.CreateRect(tabs, "Key Items");
        CodeUIBuilder.Stretch(keyItems);
        // The key item list fills the whole tab.
        RectTransform keyItemRows = MenuList(keyItems, "KeyItemList", out ScrollRect keyItemScroll);
        MenuScrollbar(keyItemScroll);

        // The three tab bodies all fill the same ItemTabs rectangle, and none of them is hidden
        // here.
        Set(items, "consumablesTab", consumables.gameObject);
        Set(items, "equipmentTab", equipment.gameObject);
        Set(items, "keyItemsTab", keyItems.gameObject);
        Set(items, "consumablesTabButton", consumablesButton);
        Set(items, "equipmentTabButton", equipmentButton);
        Set(items, "keyItemsTabButton", keyItemsButton);
        Set(items, "consumableScrollRect", consumableScroll);
        Set(items, "consumableListRoot", consumableRows);
        // Consumable rows are item rows without a HoverSelectable. Equipment rows are listed-item
        // rows with a count, and key item rows are listed-item rows without one.
        Set(items, "consumableListEntryPrefab", BuildItemRowPrefab<ConsumableListEntry>("ConsumableListEntry", false));
        Set(items, "partyMemberRoot", memberBox);
        Set(items, "consumablePartyEntryPrefab", BuildConsumablePartyEntryPrefab());
        Set(items, "equipmentScrollRect", equipmentScroll);
        Set(items, "equipmentListRoot", equipmentRows);
        Set(items, "equipmentListEntryPrefab", BuildListedItemPrefab<EquipmentListEntry>("EquipmentListEntry", true));
        Set(items, "equipmentModifierTooltipPanel", modifierBox.gameObject);
        Set(items, "equipmentModifierTooltipDisplayer", modifierDisplayer);
        Set(items, "keyItemScrollRect", keyItemScroll);
        Set(items, "keyItemListRoot", keyItemRows);
        Set(items, "keyItemListEntryPrefab", BuildListedItemPrefab<KeyItemListEntry>("KeyItemListEntry", false));
        return items;
    }

    /// <summary>
    /// A tab of the Items header: its Background plate (the Button) with the Label beside it, as
    /// FieldMenuStyle.ShowItemTab looks for the label from the button's parent.
    /// </summary>
    static Button FieldMenuItemTab(RectTransform bar, string name, string label)
    {
        RectTransform tab = CodeUIBuilder.CreateRect(bar, name);
        // The Background stretches over the tab and is fully clear, and the Button uses it as
        // target graphic. The Label is created after it as a sibling, so the label draws on top.
        Image plate = CodeUIBuilder.CreatePanel(tab, "Background", Color.clear, true, true);
        Button button = plate.gameObject.AddComponent<Button>();
        button.targetGraphic = plate;
        // The cursor's face goes on before the selectable that gathers it as it wakes.
        plate.gameObject.AddComponent<ItemTabButton>();
        plate.gameObject.AddComponent<HoverSelectable>();
        TextMeshProUGUI text = CodeUIBuilder.CreateText(tab, "Label", label, 34f, Color.white);
        CodeUIBuilder.Stretch(text.rectTransform);
        return button;
    }

    /// <summary>A party member row of the consumables tab (ConsumablePartyEntry): Name, HP and MP, and where the finger points.</summary>
    static GameObject BuildConsumablePartyEntryPrefab()
    {
        return StandIn.CreateUIPrefab("ConsumablePartyEntry", root =>
        {
            MenuRow(root, 110f);
            RectTransform finger = CodeUIBuilder.CreateRect(root.transform, "FingerAnchor");
            // FingerAnchor is a 10 by 10 rectangle centred 8 in from the left edge at mid-height.
            CodeUIBuilder.Place(finger, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(8f, 0f), new Vector2(10f, 10f));
            // Name fills the top half of the 110-tall row; HP and MP split the bottom half left
            // and right.
            MenuText(root.transform, "Name", string.Empty, 34f, TextAlignmentOptions.Left,
                new Vector2(0f, 0.5f), Vector2.one, 40f, 16f);
            MenuText(root.transform, "HP", string.Empty, 28f, TextAlignmentOptions.Left,
                Vector2.zero, new Vector2(0.5f, 0.5f), 40f);
            MenuText(root.transform, "MP", string.Empty, 28f, TextAlignmentOptions.Left,
                new Vector2(0.5f, 0f), new Vector2(1f, 0.5f), 0f, 16f);
            root.AddComponent<ConsumablePartyEntry>();
        });
    }

    /// <summary>A listed item with its parts wired (EquipmentListEntry, KeyItemListEntry).</summary>
    static GameObject BuildListedItemPrefab<T>(string name, bool withCount) where T : MonoBehaviour
    {
        return StandIn.CreateUIPrefab(name, root =>
        {
            MenuRow(root, MenuRowHeight);
            // The background is whatever Image the root carries after MenuRow; if it has none, the
            // entry gets null.
            Image background = root.GetComponent<Image>();
            Image icon = CodeUIBuilder.CreatePanel(root.transform, "Icon", Color.white, false, false);
            CodeUIBuilder.Place(icon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(36f, 0f), new Vector2(40f, 40f));
            icon.preserveAspect = true;
            // Name ends at 0.8 when a Count column follows and runs the full width otherwise.
            TextMeshProUGUI text = MenuText(root.transform, "Name", string.Empty, MenuFontSize, TextAlignmentOptions.Left,
                Vector2.zero, new Vector2(withCount ? 0.8f : 1f, 1f), 72f);
            root.AddComponent<HoverSelectable>();
            FieldMenuTooltipTarget tooltip = root.AddComponent<FieldMenuTooltipTarget>();
            T entry = root.AddComponent<T>();
            Set(entry, "nameText", text);
            Set(entry, "iconImage", icon);
            Set(entry, "tooltipTarget", tooltip);
            Set(entry, "background", background);
            if (withCount)
            {
                // Count is only created and wired when withCount is set, so KeyItemListEntry rows
                // get no countText.
                TextMeshProUGUI count = MenuText(root.transform, "Count", string.Empty, MenuFontSize, TextAlignmentOptions.Right,
                    new Vector2(0.8f, 0f), Vector2.one, 0f, 16f);
                Set(entry, "countText", count);
            }
        });
    }
}
