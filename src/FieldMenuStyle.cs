/*
 * Restyles an already built field menu hierarchy in place. Apply finds each panel by name, breadth
 * first through FindDeep, then wraps, clears, indents, resizes and recapitalises it through
 * NesWindow and the local helpers. Every lookup tolerates a missing object, so an absent panel is
 * skipped. Two helper components are attached during Apply and do their work later in LateUpdate:
 * WholeRows trims the ability viewport once layout has sized it, and CommandsUnderKeywordBoxes
 * hides command bars frame by frame. Most adjustments add to or subtract from current values, so
 * each further Apply on the same menu shifts them again.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Restyles the field menu in the battle HUD's NES style.
public static class FieldMenuStyle
{
    /// <summary>
    /// Page names are looked up directly under "LeftRight Panels"; each page's own Image is cleared
    /// so only the window frame shows.
    /// </summary>
    static readonly string[] SidePages = { "Core Stats", "Derived Stats", "Passives", "Equipment", "EquipmentSubMenu", "Sigils" };
    /// <summary>
    /// Page names are looked up directly under "Bottom Panels" and cleared the same way.
    /// </summary>
    static readonly string[] BottomPages = { "Jobs", "Abilities" };

    // The ability list is a three-column grid.
    const int AbilityColumns = 3;
    /// <summary>
    /// Upper bound only: StyleAbilityGrid leaves cells that are already narrower at their width.
    /// </summary>
    const float AbilityCellWidth = 450f;

    /// <summary>
    /// Horizontal spacing between ability columns; it replaces the grid's own value, while vertical
    /// spacing is kept.
    /// </summary>
    const float AbilityGap = 50f;
    /// <summary>
    /// Extra right margin for an ability name, added only when the cell has a "Cost" child.
    /// </summary>
    const float AbilityNameClear = 24f;

    /// <summary>
    /// Shared inset used for prompt text margins, header indents, the ability list floor and the
    /// item divider.
    /// </summary>
    const float PromptMargin = 16f;

    /// <summary>
    /// Font size that BattleHudStyle.FixSize applies to every PointsRemaining label; it is public,
    /// so other code can read it.
    /// </summary>
    public const float DetailSize = 53.333332f;

    const float FingerRoom = 40f;
    public static void Apply(FieldMenu menu)
    {
        Transform root = menu.transform;
        // Main is wrapped first and is read again later, for the fullscreen right edge and as the
        // viewbox reference.
        RectTransform main = FindDeep(root, "Main") as RectTransform;
        NesWindow.Wrap(main, 12f);

        Clear(FindDeep(root, "Party Header"));

        RectTransform commands = FindDeep(root, "FieldMenuMainButtons") as RectTransform;
        RectTransform metaData = FindDeep(root, "LowerRight") as RectTransform;
        // The two halves are moved apart before either is wrapped, each giving up 12 units at its
        // facing edge, which adds 24 units between them.
        SplitColumn(commands, metaData);
        NesWindow.Wrap(commands, 12f);
        NesWindow.Wrap(metaData, 12f);

        // The wrapped column loses height, so the metadata rows give up the difference in spacing.
        if (metaData != null)
        {
            VerticalLayoutGroup metaStack = metaData.Find("MetaData")?.GetComponent<VerticalLayoutGroup>();
            if (metaStack != null)
            {
                // The 12 units are spread over the gaps between rows: with 4 rows there are 3
                // gaps, so each shrinks by 4. A single row still divides by 1.
                metaStack.spacing -= 12f / Mathf.Max(1, metaStack.transform.childCount - 1);
            }
        }

        // The command bars fade out while the tooltip keyword boxes cover them.
        if (commands != null)
        {
            // The column and every button under it, inactive ones included, lose their own Image
            // colour.
            Clear(commands);

            foreach (FieldMenuMainButton button in commands.GetComponentsInChildren<FieldMenuMainButton>(true))
            {
                Clear(button.transform);
            }

            // An existing component is reused so repeated styling does not stack copies; Menu is
            // reassigned either way.
            if (!commands.TryGetComponent<CommandsUnderKeywordBoxes>(out CommandsUnderKeywordBoxes dodge))
            {
                dodge = commands.gameObject.AddComponent<CommandsUnderKeywordBoxes>();
            }

            dodge.Menu = menu;
        }

        Transform party = FindDeep(root, "LeftRight Panels");
        foreach (string page in SidePages)
        {
            Clear(party != null ? party.Find(page) : null);
        }

        // Current Equipment is nested inside the Equipment page, so it needs its own Clear.
        Clear(party != null ? party.Find("Equipment/Current Equipment") : null);

        Transform lists = FindDeep(root, "Bottom Panels");
        foreach (string page in BottomPages)
        {
            Clear(lists != null ? lists.Find(page) : null);
        }

        Clear(lists != null ? lists.Find("Jobs/Right/Sigils") : null);
        Clear(party != null ? party.Find("Equipment/Current Equipment/Equipment Tooltip") : null);
        Clear(party != null ? party.Find("EquipmentSubMenu/SubBox") : null);

        // Section headers and the five equipment slot rows all get the same PromptMargin through
        // NesWindow.Indent.
        NesWindow.Indent(party != null ? party.Find("Core Stats/PointsRemaining/Header") : null, PromptMargin, 0f);
        foreach (string slot in new[] { "RHand", "LHand", "Chest", "RelicA", "RelicB" })
        {
            NesWindow.Indent(party != null ? party.Find("Equipment/Current Equipment/" + slot) : null, PromptMargin, 0f);
        }

        foreach (string header in new[] { "JobPassiveHeader", "EquipmentPassivesHeader", "PermanentPassivesHeader" })
        {
            NesWindow.Indent(party != null ? party.Find("Passives/" + header) : null, PromptMargin, 0f);
        }

        NesWindow.Indent(party != null ? party.Find("Sigils/SigilHeader") : null, PromptMargin, 0f);

        // Every text under PointsRemaining, inactive ones included, is fixed to DetailSize.
        Transform pointsRemaining = party != null ? party.Find("Core Stats/PointsRemaining") : null;
        if (pointsRemaining != null)
        {
            foreach (TMP_Text label in pointsRemaining.GetComponentsInChildren<TMP_Text>(true))
            {
                BattleHudStyle.FixSize(label, DetailSize);
            }
        }

        Capitalise(party != null ? party.Find("Sigils/SigilHeader") : null);

        // Every scrollbar anywhere under the menu, active or not, is restyled.
        foreach (Scrollbar bar in root.GetComponentsInChildren<Scrollbar>(true))
        {
            NesWindow.StyleScrollbar(bar);
        }

        GridLayoutGroup jobEntries = lists != null ? lists.Find("Jobs/Left/JobsList/Jobs/ViewPort/Entries")?.GetComponent<GridLayoutGroup>() : null;
        if (jobEntries != null)
        {
            // Only the width shrinks: a 400 by 60 cell becomes 324 by 60. A second Apply would
            // shrink it again.
            jobEntries.cellSize = new Vector2(jobEntries.cellSize.x - 76f, jobEntries.cellSize.y);
        }

        // The grid is found first so it can be handed to WholeRows, which needs its cell size,
        // spacing and padding.
        GridLayoutGroup abilityEntries = lists != null ? lists.Find("Abilities/AbilityList/Abilities/ViewPort/Entries")?.GetComponent<GridLayoutGroup>() : null;
        if (lists != null)
        {
            RectTransform rows = lists.Find("Abilities/AbilityList/Abilities") as RectTransform;
            if (rows != null)
            {
                // Raises the list's bottom edge by PromptMargin before WholeRows measures the
                // height that is left.
                rows.offsetMin += new Vector2(0f, PromptMargin);

                // Only one WholeRows is added per list, and the grid is set only when it is
                // created.
                if (abilityEntries != null && !rows.TryGetComponent<WholeRows>(out _))
                {
                    rows.gameObject.AddComponent<WholeRows>().Grid = abilityEntries;
                }
            }
        }

        StyleAbilityGrid(abilityEntries);

        RectTransform fullscreen = FindDeep(root, "Fullscreen Panels") as RectTransform;
        if (fullscreen != null && main != null)
        {
            // Only the right-edge offset is copied from Main; the top offset is kept.
            fullscreen.offsetMax = new Vector2(main.offsetMax.x, fullscreen.offsetMax.y);
        }

        // Items and Config get the window frame and lose their underlay.
        foreach (string tab in new[] { "Items", "Config" })
        {
            RectTransform page = fullscreen != null ? fullscreen.Find(tab) as RectTransform : null;
            if (page == null)
            {
                continue;
            }

            // Each page that is found gets the frame, and its UnderBackground child loses its
            // colour.
            NesWindow.Wrap(page, 12f);
            Clear(page.Find("UnderBackground"));
        }

        // Runs after the Items page is wrapped; a missing Items page makes StyleItemTabs return at
        // once.
        StyleItemTabs(fullscreen != null ? fullscreen.Find("Items") : null);

        // Each pair is a list and the well beside it; Divide adds a divider to the well and may
        // re-anchor the list under the same parent.
        foreach ((string list, string box) pairs in new[]
        {
            ("Items/ItemTabs/Consumables/ConsumableList", "Items/ItemTabs/Consumables/PartyMemberBox"),
            ("Items/ItemTabs/Equipment/ExampleScrollList(screenspace)", "Items/ItemTabs/Equipment/ModifierTooltipBox"),
        })
        {
            Divide(fullscreen != null ? fullscreen.Find(pairs.list) as RectTransform : null, fullscreen != null ? fullscreen.Find(pairs.box) as RectTransform : null);
        }

        // Level up and continue prompts drop their flashing wash for the window frame.
        foreach (string prompt in new[] { "LevelUp Panel", "JobLevelUp Panel", "Continue Panel" })
        {
            Transform reward = metaData != null ? metaData.Find(prompt) : null;
            // A prompt without an Image on its root is skipped entirely, so its flasher, margins
            // and header stay as they were.
            if (reward == null || !reward.TryGetComponent<Image>(out Image panel))
            {
                continue;
            }

            if (reward.TryGetComponent<ImageFlasher>(out ImageFlasher blink))
            {
                blink.enabled = false;
            }

            NesWindow.Restyle(panel, 12f);

            // TMP margins are left, top, right, bottom, so this value lands in the right margin:
            // 56 for the continue prompt and PromptMargin for the others.
            float low = prompt == "Continue Panel" ? 56f : PromptMargin;
            foreach (TMP_Text label in reward.GetComponentsInChildren<TMP_Text>(true))
            {
                // Margins are added to, not set, so every text under the prompt keeps its own base
                // margin plus the inset.
                label.margin += new Vector4(PromptMargin, PromptMargin, low, PromptMargin);
            }

            Capitalise(reward.Find("Header"));
        }

        NesViewbox.Attach(party as RectTransform, main, 0f, twoCard: true);
        NesViewbox.Attach(lists as RectTransform, main, 0f, twoCard: true);
        NesViewbox.Attach(fullscreen, main, 12f, twoCard: false);

        HorizontalLayoutGroup memberBox = fullscreen != null ? fullscreen.Find("Items/ItemTabs/Consumables/PartyMemberBox")?.GetComponent<HorizontalLayoutGroup>() : null;
        if (memberBox != null)
        {
            RectOffset memberPadding = memberBox.padding;
            // Adds 16 to the left and right padding; top and bottom stay as they are.
            memberBox.padding = new RectOffset(memberPadding.left + 16, memberPadding.right + 16, memberPadding.top, memberPadding.bottom);
        }
    }

    // The item tab buttons share the header bar evenly and drop their stock transitions.
    static void StyleItemTabs(Transform items)
    {
        if (items == null)
        {
            return;
        }

        RectTransform header = items.Find("Header/Buttons") as RectTransform;
        if (header != null && header.childCount > 0)
        {
            // The bar's width is split evenly; before layout gives a positive width, 1507 is used
            // instead, so with three tabs each gets about 502.3.
            float each = (header.rect.width > 0f ? header.rect.width : 1507f) / header.childCount;
            // Every child of the bar is read as a RectTransform, and each tab's height is kept.
            foreach (RectTransform tab in header)
            {
                tab.sizeDelta = new Vector2(each, tab.sizeDelta.y);

                Transform background = tab.Find("Background");
                if (background != null)
                {
                    // Transitions are turned off only on Selectables sitting directly on the
                    // Background object.
                    foreach (Selectable immediate in background.GetComponents<Selectable>())
                    {
                        immediate.transition = Selectable.Transition.None;
                    }
                }
            }
        }

        Transform bars = items.Find("ItemTabs");
        if (bars != null)
        {
            foreach (Transform tab in bars)
            {
                // Each child page of ItemTabs loses its Background colour.
                Clear(tab.Find("Background"));
            }
        }
    }

    // The open tab shows a white plate with a black label; closed tabs are clear with a white label.
    public static void ShowItemTab(Button tabButton, bool open)
    {
        // Returns early when the button is null or has no Image of its own to act as the plate.
        if (tabButton == null || !tabButton.TryGetComponent<Image>(out Image frame))
        {
            return;
        }

        frame.sprite = NesWindow.PlateSprite;
        frame.type = Image.Type.Sliced;
        frame.pixelsPerUnitMultiplier = 1f;
        // Closed tabs keep the plate sprite but draw it fully transparent.
        frame.color = open ? Color.white : Color.clear;

        RectTransform rt = frame.rectTransform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // Stretches the plate to the button and insets it 28 units on every side.
        rt.offsetMin = new Vector2(28f, 28f);
        rt.offsetMax = new Vector2(-28f, -28f);

        // The label is the first text anywhere under the button's parent, inactive objects
        // included.
        TMP_Text label = tabButton.transform.parent != null ? tabButton.transform.parent.GetComponentInChildren<TMP_Text>(true) : null;
        if (label != null)
        {
            label.color = open ? Color.black : Color.white;
        }
    }

    // Abilities list: capped cell width, fixed column count and a small left inset.
    static void StyleAbilityGrid(GridLayoutGroup grid)
    {
        if (grid == null)
        {
            return;
        }

        // A 600-wide cell becomes 450, while a 300-wide cell stays 300; the cell height is kept.
        grid.cellSize = new Vector2(Mathf.Min(grid.cellSize.x, AbilityCellWidth), grid.cellSize.y);
        grid.spacing = new Vector2(AbilityGap, grid.spacing.y);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = AbilityColumns;

        RectOffset inset = grid.padding;
        // Only the left padding grows, by 16.
        grid.padding = new RectOffset(inset.left + 16, inset.right, inset.top, inset.bottom);
    }

    // Cells with a cost label keep their name clear of it.
    public static void StyleAbilityCell(Transform cell)
    {
        TMP_Text label = cell != null ? cell.Find("Name")?.GetComponent<TMP_Text>() : null;
        // Both a TMP_Text on "Name" and a sibling "Cost" child are required.
        if (label != null && cell.Find("Cost") != null)
        {
            // This is added to the right margin each time, so calling it twice on one cell adds
            // 48.
            label.margin += new Vector4(0f, 0f, AbilityNameClear, 0f);
        }
    }

    // Adds a divider to the well and places the list directly below it.
    static void Divide(RectTransform list, RectTransform well)
    {
        // Returns if there is no well, if the well already has a child named "Divider", or if its
        // top anchor is not on the parent's top edge.
        if (well == null || well.Find("Divider") != null || !Mathf.Approximately(well.anchorMax.y, 1f))
        {
            return;
        }

        Clear(well);
        NesWindow.AddDivider(well, PromptMargin);

        // The list is moved only if it shares the well's parent and is also anchored to the top.
        if (list == null || list.parent != well.parent || !Mathf.Approximately(list.anchorMax.y, 1f))
        {
            return;
        }

        // Hold the list's top edge and anchor its floor below the well.
        float top = list.offsetMax.y;
        list.anchorMin = new Vector2(list.anchorMin.x, 1f);
        list.offsetMin = new Vector2(list.offsetMin.x, well.offsetMax.y + 8f);
        list.offsetMax = new Vector2(list.offsetMax.x, top);
    }

    // Opens a gap between the upper and lower halves of the command column.
    static void SplitColumn(RectTransform upper, RectTransform lower)
    {
        // Both halves must exist; otherwise neither is moved.
        if (upper == null || lower == null)
        {
            return;
        }

        upper.offsetMin += new Vector2(0f, 12f);
        lower.offsetMax -= new Vector2(0f, 12f);
    }

    // Hides a panel's own sprite so only the window frame shows.
    static void Clear(Transform panel)
    {
        // Only the colour goes to clear; the Image stays enabled and its sprite is kept.
        if (panel != null && panel.TryGetComponent<Image>(out Image sprite))
        {
            sprite.color = Color.clear;
        }
    }

    // Section headers read in the battle HUD's all caps language.
    static void Capitalise(Transform label)
    {
        // Empty or missing text is left alone; the conversion uses invariant culture rules.
        if (label != null && label.TryGetComponent<TMP_Text>(out TMP_Text text) && !string.IsNullOrEmpty(text.text))
        {
            text.text = text.text.ToUpperInvariant();
        }
    }

    // Breadth first, so the shallowest match wins when names repeat.
    static Transform FindDeep(Transform root, string name)
    {
        // The root itself is checked first, so a root with the given name returns itself; with no
        // match the result is null.
        if (root == null)
        {
            return null;
        }

        Queue<Transform> pending = new Queue<Transform>();
        pending.Enqueue(root);

        while (pending.Count > 0)
        {
            Transform next = pending.Dequeue();
            if (next.name == name)
            {
                return next;
            }

            // Enumerating a Transform includes inactive children, so hidden panels are found too.
            foreach (Transform child in next)
            {
                pending.Enqueue(child);
            }
        }

        return null;
    }

    // Shrinks the viewport once so it shows whole rows only.
    class WholeRows : MonoBehaviour
    {
        /// <summary>
        /// Set by Apply just after the component is added.
        /// </summary>
        public GridLayoutGroup Grid;

        void LateUpdate()
        {
            RectTransform viewport = (RectTransform)transform;
            float height = viewport.rect.height;
            // While layout has not sized the viewport yet (height 1 or less), it waits and tries
            // again next frame.
            if (Grid == null || height <= 1f)
            {
                return;
            }

            // It is turned off before the measurement, so it runs at most once, even when no whole
            // row fits.
            enabled = false;

            float span = Grid.cellSize.y + Grid.spacing.y;
            // Gaps come only between rows: with height 500, top padding 10, cell 60 and spacing
            // 10, the span is 70 and (500 − 10 + 10) / 70 gives 7 rows.
            int rows = Mathf.FloorToInt((height - Grid.padding.top + Grid.spacing.y) / span);
            if (span <= 0f || rows < 1)
            {
                return;
            }

            // Continuing that example: 10 + 7 × 70 − 10 = 490, so the 10 units left over raise the
            // viewport's bottom edge.
            float excess = height - (Grid.padding.top + rows * span - Grid.spacing.y);
            if (excess > 0.5f)
            {
                viewport.offsetMin += new Vector2(0f, excess);
            }
        }
    }

    // Hides command bars while the tooltip keyword boxes cover their labels,
    // keeping them hidden briefly after the boxes move away.
    class CommandsUnderKeywordBoxes : MonoBehaviour
    {
        /// <summary>
        /// Assigned by Apply and read each frame for its tooltip's keyword boxes.
        /// </summary>
        public FieldMenu Menu;

        /// <summary>
        /// The three arrays run in parallel, one slot per button, in the order
        /// GetComponentsInChildren returned them.
        /// </summary>
        FieldMenuMainButton[] buttons;
        CanvasGroup[] groups;
        float[] hiddenUntil;

        /// <summary>
        /// A label counts as covered once more than 20% of its height lies under the boxes.
        /// </summary>
        const float CoverShare = 0.2f;
        /// <summary>
        /// In seconds of unscaled time, so the delay still runs out while the game's time scale is
        /// zero.
        /// </summary>
        const float Linger = 0.2f;

        void LateUpdate()
        {
            if (buttons == null)
            {
                // The button list is gathered on the first frame only, so buttons added later are
                // not tracked.
                buttons = GetComponentsInChildren<FieldMenuMainButton>(true);
                groups = new CanvasGroup[buttons.Length];
                hiddenUntil = new float[buttons.Length];
            }

            KeywordBoxStack stack = Menu != null && Menu.TooltipDisplayer != null ? Menu.TooltipDisplayer.KeywordBoxes : null;
            bool covered = stack != null && stack.IsShowing && stack.Container != null;
            // When the boxes are hidden no rect is taken, and bars whose delay has run out come
            // back.
            Rect boxes = covered ? WorldRect(stack.Container) : default;
            float now = Time.unscaledTime;

            for (int i = 0; i < buttons.Length; i++)
            {
                FieldMenuMainButton button = buttons[i];
                if (button == null)
                {
                    continue;
                }

                if (covered)
                {
                    if (Covered(button, boxes))
                    {
                        // Each frame a bar stays covered pushes its deadline forward, so it
                        // reappears 0.2 s after the last covered frame.
                        hiddenUntil[i] = now + Linger;
                    }
                }

                float alpha = now < hiddenUntil[i] ? 0f : 1f;

                // A CanvasGroup is found or added only the first time a bar must hide, so bars
                // that are never covered get none.
                if (groups[i] == null)
                {
                    if (alpha >= 1f)
                    {
                        continue;
                    }

                    if (!button.TryGetComponent(out groups[i]))
                    {
                        groups[i] = button.gameObject.AddComponent<CanvasGroup>();
                    }
                }

                // Alpha is written only when it changes.
                if (!Mathf.Approximately(groups[i].alpha, alpha))
                {
                    groups[i].alpha = alpha;
                }
            }
        }

        // A bar counts as covered when the boxes overlap its label horizontally
        // and over more than a share of its height.
        static bool Covered(FieldMenuMainButton button, Rect boxes)
        {
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            // Uses the first text under the button, or the button's own rect when it has none.
            Rect castle = WorldRect(label != null ? label.rectTransform : (RectTransform)button.transform);

            float overlap = Mathf.Min(castle.yMax, boxes.yMax) - Mathf.Max(castle.yMin, boxes.yMin);
            // Horizontal overlap is a strict edge test; vertically, a label 50 tall must overlap
            // by more than 10.
            return castle.xMax > boxes.xMin && castle.xMin < boxes.xMax && overlap > castle.height * CoverShare;
        }

        static Rect WorldRect(RectTransform rt)
        {
            rt.GetWorldCorners(Corners);
            // GetWorldCorners fills bottom-left first and top-right third, which gives the min and
            // max corners.
            return Rect.MinMaxRect(Corners[0].x, Corners[0].y, Corners[2].x, Corners[2].y);
        }

        /// <summary>
        /// One shared buffer means no new array is made on each call.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];
    }

}
