using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The NES treatment for the fight's menus: window frames around the turn list,
/// info box, command window and inspect sheet, and restyling in place for the
/// victory screen and the command buttons.
/// </summary>
public static class BattleHudStyle
{
    private const float TurnsMargin = 8f;
    private const float FlushClear = 28f;
    private const float InspectStatGap = 20f;
    private const float ListMargin = 20f;

    /// <summary>
    /// Styles the fight's windows. The fight windows themselves are left alone
    /// while the SMASH or pack battle HUD is on; the inspect sheet, the victory
    /// screen and every scrollbar under the HUD are styled either way.
    /// </summary>
    public static void Apply(Transform screenUI, Transform lowerEnemy,
                             Transform lowerParty, Transform commandMenu, Transform commandList)
    {
        // Under the SMASH or pack HUD the fight windows are left as they are, while the inspect
        // sheet, victory screen and scrollbars are styled either way.
        if (!SmashHud.On && !PackBattleHud.On)
            ApplyFightWindows(screenUI, lowerEnemy, lowerParty, commandMenu, commandList);

        StyleInspect(screenUI != null && screenUI.parent != null
            ? screenUI.parent.Find("InspectMenu") : null);
        StyleVictory(screenUI != null && screenUI.parent != null
            ? screenUI.parent.Find("Victory Screen") as RectTransform : null);

        // Every scrollbar under the HUD, inactive ones included.
        if (screenUI != null && screenUI.parent != null)
            foreach (Scrollbar scrollbar in
                     screenUI.parent.GetComponentsInChildren<Scrollbar>(true))
                NesWindow.StyleScrollbar(scrollbar);
    }

    private static void ApplyFightWindows(Transform screenUI, Transform lowerEnemy,
                                          Transform lowerParty, Transform commandMenu,
                                          Transform commandList)
    {
        // The turn strip: the list's padding widens a little on both sides and
        // the entry container gives up the window margin, which the plate then
        // fits around.
        Image turns = Wrap(screenUI, "Left UI/TurnsList");
        if (turns != null)
        {
            var turnsParent = (RectTransform)turns.transform.parent;
            var turnEntries = turnsParent.Find("TurnEntryContainer") as RectTransform;

            // The list's padding grows by 4 on the left and the right, and its top and bottom
            // padding stay as they were.
            if (turnsParent.TryGetComponent(out VerticalLayoutGroup layout))
                layout.padding = new RectOffset(layout.padding.left + 4, layout.padding.right + 4,
                    layout.padding.top, layout.padding.bottom);

            if (turnEntries != null)
                turnEntries.sizeDelta -= new Vector2(0f, TurnsMargin);

            NesWindowFit.Attach(turns.rectTransform, turnsParent, turnEntries, TurnsMargin);
        }
        Wrap(screenUI, "Upper UI/InfoBox");

        NesWindow.WrapBeside(lowerEnemy as RectTransform);
        NesWindow.WrapBeside(lowerParty as RectTransform);

        // The command list: its background becomes the window, the header strip
        // is cleared, and the window fits its scrolling entries.
        if (commandList != null)
        {
            Image list = commandList.Find("Background")
                ?.GetComponent<Image>();
            NesWindow.Restyle(list, 12f);

            // The header strip's image is only made transparent, not removed, so its layout and
            // children are kept.
            ClearImage(commandList, "Header/Image");

            RectTransform entries = commandList
                .GetComponentInChildren<ScrollRect>(true)?.content;
            // The fit is attached only when the background, the scroll content and a RectTransform
            // list all exist; otherwise the list keeps the restyled background alone.
            if (list != null && entries != null && commandList is RectTransform listRect)
                NesWindowFit.Attach(list.rectTransform, listRect, entries,
                    ListMargin);
        }

        if (commandMenu is RectTransform menu)
        {
            NesWindow.Wrap(menu, 12f);

            foreach (CommandButton command in menu.GetComponentsInChildren<CommandButton>(true))
                StyleCommand(command);
        }
    }

    // Colours the label and appends the amount inside one text.
    public static string RewardsTotal(string label, int amount, Color colour) =>
        $"<color=#{ColorUtility.ToHtmlStringRGB(colour)}>{label}</color> +{amount}";

    public static readonly Color RewardsExp = new Color32(88, 216, 84, 255);
    public static readonly Color RewardsJp = new Color32(248, 184, 0, 255);
    public static readonly Color RewardsGold = new Color32(252, 224, 168, 255);

    /// <summary>
    /// Fixes the size of every text beneath it: names, labels and (with AllBody)
    /// everything at the body size, the rest at the small size. Re-applied
    /// whenever it is enabled or its children change.
    /// </summary>
    private sealed class RewardsType : MonoBehaviour
    {
        /// <summary>
        /// Starts true so the texts are sized in the first LateUpdate, even before any enable or
        /// child change has marked it dirty.
        /// </summary>
        private bool dirty = true;

        public bool AllBody;

        private void OnEnable() => dirty = true;

        private void OnTransformChildrenChanged() => dirty = true;

        /// <summary>
        /// Sizing waits until LateUpdate, so reward entries added during the frame are included in
        /// a single pass.
        /// </summary>
        private void LateUpdate()
        {
            if (!dirty) return;
            dirty = false;

            foreach (TMP_Text t in transform.GetComponentsInChildren<TMP_Text>(true))
                FixSize(t, AllBody || t.name == "Name" || t.name == "Label"
                    ? RewardsBody : RewardsSmall);
        }
    }

    public const float RewardsBody = 40f;
    public const float RewardsSmall = 28f;

    public const float RewardsInset = 20f;

    /// <summary>
    /// The victory screen is restyled in place rather than wrapped: its backdrop
    /// and panel frames are cleared, its windows built, and its rewards texts sized.
    /// </summary>
    private static void StyleVictory(RectTransform victory)
    {
        if (victory == null) return;

        if (victory.TryGetComponent(out Image backdrop))
        {
            // Clearing the material as well as the colour keeps any custom backdrop shader from
            // still drawing behind the restyled screen.
            backdrop.material = null;
            backdrop.color = Color.clear;
        }

        foreach (string frame in new[]
        {
            "Party panel", "Item Panel", "Bottom Panel", "Bottom Panel/Continue Button",
        })
            ClearImage(victory, frame);

        VictoryWindows.Build(victory);

        Transform entries = victory
            .Find("Item Panel/ItemList/ViewPort/Entries");
        if (entries != null)
            entries.gameObject.AddComponent<RewardsType>();

        // Everything in the bottom panel at the body size.
        var panel = victory.Find("Bottom Panel") as RectTransform;
        if (panel != null)
            panel.gameObject.AddComponent<RewardsType>().AllBody = true;
    }

    public static void FixSize(TMP_Text text, float size)
    {
        if (text == null) return;
        // Auto-sizing is turned off first, or TextMeshPro would override the fixed size.
        text.enableAutoSizing = false;
        text.fontSize = size;
    }

    private static void StyleInspect(Transform inspect)
    {
        if (inspect == null)
            return;

        NesWindow.Restyle(inspect.Find("Main/Inspect Entry/Background")?.GetComponent<Image>(),
            0f);

        var personality = inspect.Find("Main/Inspect Entry/Personality") as RectTransform;
        // Indent is given the Personality lookup even when it may be null; the anchored position
        // below is changed only after a null check.
        NesWindow.Indent(personality, left: 0f, right: 28f);
        if (personality != null)
            personality.anchoredPosition -= new Vector2(0f, 24f);

        if (inspect.Find("Main/Inspect Entry/Name") is RectTransform name)
            name.anchoredPosition -= new Vector2(0f, 8f);

        foreach (string path in new[] { "Stats", "Passives", "Statuses" })
            NesWindow.Wrap(inspect.Find(path) as RectTransform, outset: 0f);

        // Headers indented like the section lists and moved down from the border.
        foreach (string path in new[]
        {
            "Stats/CoreStatsHeader", "Passives/JobPassiveHeader",
            "Statuses/StatusList/StatusHeader",
        })
            if (inspect.Find(path)?.GetComponent<TMP_Text>() is TMP_Text header)
                header.margin += new Vector4(28f, 16f, 0f, 0f);

        foreach (string path in new[]
                 { "Stats/StatsList", "Passives/JobPassiveList", "Statuses/StatusList/Statuses" })
        {
            if (inspect.Find(path) is RectTransform list)
            {
                list.offsetMax -= new Vector2(12f, 0f);
                // Each list loses 12 units on the right and 16 at the bottom inside its new
                // window.
                list.offsetMin += new Vector2(0f, 16f);
            }
            if (inspect.Find(path + "/ViewPort/Entries")
                ?.GetComponent<HorizontalOrVerticalLayoutGroup>() is
                { } entries)
                entries.padding = new RectOffset(
                    Mathf.Max(entries.padding.left, 28), entries.padding.right,
                    entries.padding.top, entries.padding.bottom);
        }

        if (inspect.Find("Stats/StatsList/ViewPort/Entries")
            ?.GetComponent<VerticalLayoutGroup>() is { } statEntries)
            statEntries.spacing = Mathf.Min(statEntries.spacing, InspectStatGap);

        // The right column's two blocks, separated and framed as windows.
        var fieldMenus = inspect.Find("RightPanel/FieldMenuMainButtons") as RectTransform;
        var lowerRight = inspect.Find("RightPanel/LowerRight") as RectTransform;
        if (fieldMenus != null && lowerRight != null)
        {
            // The two blocks pull 12 units apart, leaving room for both window frames; neither is
            // moved unless both exist.
            fieldMenus.offsetMin += new Vector2(0f, 12f);
            lowerRight.offsetMax -= new Vector2(0f, 12f);
        }
        NesWindow.Wrap(fieldMenus, outset: 0f);
        NesWindow.Wrap(lowerRight, outset: 0f);
        if (fieldMenus != null)
            foreach (FieldMenuMainButton button in fieldMenus.GetComponentsInChildren<FieldMenuMainButton>(true))
            {
                var buttonAsComponent = (Component)button;
                if (buttonAsComponent.TryGetComponent(out Image backdrop))
                    backdrop.color = Color.clear;
                NesWindow.Indent(buttonAsComponent.transform.Find("Text"), left: 8f, right: 0f);
            }
    }

    private static void StyleCommand(CommandButton command)
    {
        if (!command.TryGetComponent(out Button button))
            return;

        TMP_Text label = command.GetComponentInChildren<TMP_Text>(true);
        if (label == null)
            return;

        // Clear the previous transition graphic and repoint the transition at the label.
        if (button.targetGraphic != null && button.targetGraphic != label)
        {
            button.targetGraphic.color = Color.clear;
            button.targetGraphic.canvasRenderer.SetColor(Color.white);
        }
        button.targetGraphic = label;
        button.transition = Selectable.Transition.ColorTint;

        // Flat text: white normally, the cursor colour when highlighted, selected or pressed.
        ColorBlock colors = button.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = NesWindow.CursorText;
        colors.selectedColor = NesWindow.CursorText;
        colors.pressedColor = NesWindow.CursorText;
        // Disabled commands also stay white, so the cursor colour is the only state that shows.
        colors.disabledColor = Color.white;
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.05f;
        button.colors = colors;
    }

    private static Image Wrap(Transform root, string path)
    {
        if (root != null && root.Find(path) is RectTransform rect)
            return NesWindow.Wrap(rect, 12f);

        // A missing panel is logged and skipped, so one renamed path does not stop the rest of the
        // styling.
        Debug.LogWarning($"[BattleHudStyle] No panel at {path}");
        return null;
    }

    private static void ClearImage(Transform root, string path)
    {
        // Path lookups are resolved from root without a null check, so callers must pass a
        // non-null root.
        if (root.Find(path)?.GetComponent<Image>() is Image image)
            image.color = Color.clear;
    }
}
