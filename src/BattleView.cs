/*
 * Builds and runs the battle HUD through one scene-wide instance. BuildHud creates a row for each
 * unit: party rows in roster order, and enemy rows filling a fixed grid with placeholders in empty
 * cells. Each row is recorded in lowerEntries and its bar bindings in bodyBars, which Update ticks
 * every frame. Turn events move a pointer and the turn markers. UpdateTurnList rewrites a fixed
 * pool of turn-strip slots and animates them by matching old forecast rows to new ones, helped by
 * the units that OnTurnEnd and OnActionBegin record as spent. OnVictory either hands the rewards
 * to a registered pack rewards screen or fills the built-in panel, which animates each member's
 * XP/JP gain and reveals loot rows one by one.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Battle HUD: unit rows, command menus, turn strip, combat numbers and the victory screen.
/// </summary>
public class BattleView : MonoBehaviour, IBattleHud
{
    #region Inspector

    /// <summary>
    /// The enemy-row methods below treat an enemy row's sibling index under lowerEnemyUI as its
    /// grid slot from BattleLayout.GetEnemyGridSlot, so the container must hold exactly one child
    /// per grid cell in slot order.
    /// </summary>
    [Header("Scene References")]
    [SerializeField] private Transform lowerEnemyUI;
    [SerializeField] private Transform lowerPartyUI;
    [SerializeField] private Transform commandMenu;
    [SerializeField] private Transform commandListMenu;
    [SerializeField] private Transform underEnemyContainer;
    [SerializeField] private BattleFingersManager battleFingers;
    /// <summary>
    /// A fixed pool of turn-strip slots that UpdateTurnList refills in place; it never creates or
    /// destroys them. UpdateTurnList and SlideTurnEntries call GetComponent&lt;TurnEntry&gt; on
    /// every slot without a null check.
    /// </summary>
    [SerializeField] private GameObject[] turnEntries;
    /// <summary>
    /// While active, LateUpdate keeps this pointer on pointerUnit's TurnPointer anchor.
    /// </summary>
    [SerializeField] private Transform pointer;
    /// <summary>
    /// Awake, HideScreenUIInstant and ShowScreenUI look for a SmoothScaler here; OnVictory and
    /// OpenPackRewards call Hide on it without a null check.
    /// </summary>
    [SerializeField] private Transform screenUIContainer;

    [Header("Prefabs")]
    [SerializeField] private GameObject lowerPartyEntry;
    [SerializeField] private GameObject lowerEnemyEntry;
    /// <summary>
    /// The placeholder row that fills an enemy grid cell with no unit in it, so the cell count
    /// stays constant.
    /// </summary>
    [SerializeField] private GameObject emptyEnemyEntry;

    /// <summary>
    /// Set by OnVictory or OpenPackRewards and cleared by OnVictoryContinueClicked. While it is
    /// true, ShowCommandMenu and OnPlayerTurnBegin return early, and Update keeps the Continue
    /// button selected.
    /// </summary>
    private bool _victoryScreenShowing;

    [Header("Victory UI")]
    [SerializeField] private Transform victoryPanel;
    [SerializeField] private Transform victoryPlayerEntryContainer;
    [SerializeField] private Transform victoryItemEntryContainer;
    [SerializeField] private VictoryPartyEntry victoryPlayerEntryPrefab;
    [SerializeField] private GameObject victoryItemEntryPrefab;
    [SerializeField] private TextMeshProUGUI headerExpText;
    [SerializeField] private TextMeshProUGUI headerJpText;
    [SerializeField] private TextMeshProUGUI headerGoldText;
    [SerializeField] private GameObject victoryContinueButton;
    [SerializeField] private Image victoryGradientImage;
    /// <summary>
    /// Kept so a later victory, or FinishVictoryReveal, can stop a reveal that is still running.
    /// </summary>
    private Coroutine _victoryRevealRoutine;
    /// <summary>
    /// The whole list handed to the reveal coroutine, including rows already shown;
    /// FinishVictoryReveal snaps each of them to full alpha and scale.
    /// </summary>
    private List<(GameObject go, CanvasGroup group, bool rare)> _victoryRevealPending;
    /// <summary>
    /// Reveal timing in seconds. Each row waits the stagger (plus RareRevealExtraDelay if rare),
    /// then fades and grows in over LootRevealPop. For a normal row followed by a rare one: 0.18 +
    /// 0.22, then 0.63 + 0.22, about 1.25 s in all.
    /// </summary>
    private const float LootRevealStagger = 0.18f;
    private const float LootRevealPop = 0.22f;
    private const float RareRevealExtraDelay = 0.45f;
    private const float BASE_CHUNK_DURATION = 1f;
    /// <summary>
    /// Fetched from victoryGradientImage in Awake; ApplyColors writes the top and bottom menu
    /// colors into its _TopColor and _BottomColor properties.
    /// </summary>
    private Material victoryGradientMat;

    #endregion

    #region Session State

    /// <summary>
    /// Zero when turnEntries is unassigned.
    /// </summary>
    public int TurnEntryCount => turnEntries?.Length ?? 0;

    public bool IsVictoryScreenShowing => _victoryScreenShowing;

    public BattleFingersManager BattleFingers => battleFingers;

    /// <summary>Controller-driven cursor when stick/D-pad navigation is enabled.</summary>
    public BattleCursorNavigator CursorNavigator => cursorNavigator;
    /// <summary>
    /// Filled in Awake with the navigator already on this object or a newly added one, so it is set
    /// after Awake.
    /// </summary>
    private BattleCursorNavigator cursorNavigator;

    /// <summary>Unit whose turn-strip entries are currently hover-tinted.</summary>
    private BattleUnit turnListTintUnit;

    /// <summary>Party member currently highlighted for a level-up.</summary>
    private BattlePlayer levelUpUnit;

    /// <summary>Open pack rewards screen, if the victory went through it.</summary>
    private static UiScreen packRewards;

    /// <summary>True if the command menu panel is currently visible.</summary>
    public bool IsCommandMenuShowing =>
        commandMenu != null
        && commandMenu.GetComponent<CanvasGroup>()?.interactable == true;

    /// <summary>True if the command-list (Skill/Item/Limit target picker) is currently visible.</summary>
    public bool IsCommandListMenuShowing =>
        commandListMenu != null
        && commandListMenu.GetComponent<CanvasGroup>()?.interactable == true;

    /// <summary>Root RectTransform of the open command menu.</summary>
    public Transform CommandMenuRoot => commandMenu;

    /// <summary>Pointer in the turn strip.</summary>
    public Transform TurnPointer => pointer;

    /// <summary>Root RectTransform of the open command-list target picker.</summary>
    public Transform CommandListMenuRoot => commandListMenu;

    /// <summary>
    /// Set in Awake by the first BattleView; any later one destroys its own GameObject. OnDestroy
    /// clears it only when the object being destroyed is the current instance.
    /// </summary>
    public static BattleView Instance { get; private set; }

    /// <summary>
    /// Shared layout preference for enemy HP/RP under-sprite bars vs HUD rows.
    /// </summary>
    public static bool SwapEnemyBars
    {
        // Lookup order: the value set this session through SetSwapEnemyBars, then the profile
        // setting, then the master gameplay option, then true. With no session or profile value
        // and the option set to false, the result is false.
        get
        {
            if (sessionSwapEnemyBars.HasValue)
                return sessionSwapEnemyBars.Value;
            return ProfileService.SwapEnemyBars
                ?? MasterSettings.Instance?.gameplayOptions?.swapEnemyHpRp
                ?? true;
        }
    }

    /// <summary>
    /// Static, so a choice made in one battle carries into later BattleView instances for the rest
    /// of the process.
    /// </summary>
    private static bool? sessionSwapEnemyBars;

    public static void SetSwapEnemyBars(bool enabled)
    {
        // The session value is set first so the getter sees it at once; the choice is then saved
        // to the profile.
        sessionSwapEnemyBars = enabled;
        ProfileService.SetSwapEnemyBars(enabled);
    }

    #endregion

    #region Unity Lifecycle

    /// <summary>
    /// Recolors only the victory gradient. It returns quietly when MasterSettings or its color
    /// settings are missing, and skips the gradient while no material has been fetched.
    /// </summary>
    public void ApplyColors()
    {
        if (MasterSettings.Instance == null || MasterSettings.Instance.colorSettings == null) return;
        var colors = MasterSettings.Instance.colorSettings;

        if (victoryGradientMat != null)
        {
            victoryGradientMat.SetColor("_TopColor", colors.topMenuColor);
            victoryGradientMat.SetColor("_BottomColor", colors.bottomMenuColor);
        }
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Awake()
    {
        // Duplicate guard: a second BattleView destroys itself before touching shared state such
        // as BattleStage.HudCamera.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        // The HUD camera is the world camera of the root canvas above the command menu. It is null
        // when commandMenu is unassigned or has no parent canvas.
        var hudCanvas = commandMenu != null ? commandMenu.GetComponentInParent<Canvas>()?.rootCanvas : null;
        BattleStage.HudCamera = hudCanvas != null ? hudCanvas.worldCamera : null;

        // Cursor: reuse a navigator on this object or add one.
        cursorNavigator = GetComponent<BattleCursorNavigator>();
        if (cursorNavigator == null)
            cursorNavigator = gameObject.AddComponent<BattleCursorNavigator>();

        // The material is read once so that ApplyColors keeps writing to the same instance
        // afterwards.
        if (victoryGradientImage != null) victoryGradientMat = victoryGradientImage.material;
        ApplyColors();

        // Latch runs before every SmashHud.On check in this method. The base BattleHudStyle goes
        // on first, then at most one of the Smash or Pack layouts; Pack state is cleared when
        // neither applies.
        SmashHud.Latch();
        BattleHudStyle.Apply(screenUIContainer, lowerEnemyUI, lowerPartyUI, commandMenu, commandListMenu);
        if (SmashHud.On)
        {
            SmashHud.Apply(screenUIContainer, lowerEnemyUI, lowerPartyUI, commandMenu, commandListMenu, turnEntries);
        }
        else if (PackBattleHud.On)
        {
            PackBattleHud.Apply(screenUIContainer, lowerEnemyUI, lowerPartyUI, commandMenu, commandListMenu, turnEntries);
        }
        else
        {
            PackBattleHud.Clear();
        }
        // Condensed bottom row, on in handheld play only.
        if (HandheldUi.Active && !SmashHud.On && !PackBattleHud.On)
        {
            // The handheld row is added only under the default layout, never on top of the Smash
            // or Pack HUDs.
            gameObject.AddComponent<HandheldBattleHud>()
                .Bind(screenUIContainer as RectTransform, lowerEnemyUI as RectTransform,
                    lowerPartyUI as RectTransform);
        }

        // Both components are added on every Awake, whatever layout is in use.
        gameObject.AddComponent<BattleIntentReadouts>();
        gameObject.AddComponent<BattleDialogue>();

        // The screen UI starts at zero scale and takes no input; ShowScreenUI brings it in later.
        HideScreenUIInstant();
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        // Bar animations are skipped entirely while Wait.Instant is set.
        if (!Wait.Instant)
        {
            for (int i = 0; i < bodyBars.Count; i++)
                bodyBars[i].Tick(dt);
        }

        // The Continue handling below runs only while the built-in victory panel is open, the
        // pause menu is not taking input, and no loot picker is active.
        if (!IsVictoryScreenShowing || victoryContinueButton == null) return;
        if (BattlePauseMenu.BlocksBattleInput) return;
        if (VictoryLootPicker.Active != null) return;

        // Keep Continue selected and let Confirm press it.
        var eventSystem = EventSystem.current;
        if (eventSystem != null && eventSystem.currentSelectedGameObject != victoryContinueButton)
            eventSystem.SetSelectedGameObject(victoryContinueButton);

        // Confirm invokes the button's onClick directly on any frame it reports pressed, apart
        // from EventSystem submission.
        if (KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm))
            victoryContinueButton.GetComponent<Button>()?.onClick.Invoke();
    }

    #endregion

    #region HUD Construction

    /// <summary>
    /// Adds rows without clearing existing ones. Party rows are created in roster order, then the
    /// enemy panel gets exactly EnemyGridCols × EnemyGridRows children, one per cell, whether or
    /// not an enemy stands there.
    /// </summary>
    public void BuildHud(IReadOnlyList<BattleUnit> roster)
    {
        var orderedUnits = roster;
        foreach (var unit in orderedUnits)
        {
            if (!unit.IsEnemy)
                CreateHudForUnit(unit);
        }
        // Party rows are fitted here, before any enemy rows exist, and only once.
        FitPartyRows();

        // Enemies fill the full grid column by column; absent slots get a placeholder.
        for (int col = 0; col < BattleLayout.EnemyGridCols; col++)
        {
            // Rows are walked from the highest index down, so within a column the highest row
            // index gets the lowest child index. With 2 rows and 3 columns, the children go
            // (c0,r1), (c0,r0), (c1,r1), (c1,r0), (c2,r1), (c2,r0).
            for (int row = BattleLayout.EnemyGridRows - 1; row >= 0; row--)
            {
                // Each cell scans the whole roster and takes the first enemy at that row and
                // column.
                var unit = orderedUnits.FirstOrDefault(e =>
                    e.IsEnemy && e.Position.Row == row && e.Position.Column == col);

                if (unit != null)
                    CreateHudForUnit(unit);
                else
                    Instantiate(emptyEnemyEntry, lowerEnemyUI);
            }
        }
    }

    /// <summary>
    /// Instantiates the row and works out where HP, MP and charge are drawn: a pack foe tag, the
    /// enemy's world bars, or the row's own children. It then tints them, registers a
    /// BattleUnitBars for per-frame ticking, applies the Smash or Pack style, and records the row's
    /// LowerEntryUI under the unit. It reads MasterSettings.Instance.colorSettings without a null
    /// check.
    /// </summary>
    private void CreateHudForUnit(BattleUnit unit)
    {
        bool isEnemy = unit.IsEnemy;
        GameObject prefab = isEnemy ? lowerEnemyEntry : lowerPartyEntry;
        Transform parent = isEnemy ? lowerEnemyUI : lowerPartyUI;

        GameObject go = Instantiate(prefab, parent);
        var colors = MasterSettings.Instance.colorSettings;

        // Looked up for every row but only colored for party rows; when the prefab has no MP
        // children they stay null and are passed to BattleUnitBars as null.
        var mpBar   = go.transform.Find("MP/Fill");
        var mpText  = go.transform.Find("MP/Value")?.GetComponent<TextMeshProUGUI>();

        // Pack foe tag for enemies when enabled.
        var foe = (isEnemy && PackBattleHud.FoeTags)
            ? PackBattleHud.BuildFoeTag(unit) : null;

        Transform fillTf, chargeFillTf, chargeCpFillTf;
        TMP_Text valueText, chargeText, actionText;
        // A pack foe tag supplies every HP and charge target itself, so the row's own bars are not
        // used for this enemy.
        if (foe != null) {
            fillTf = foe.HpFill; valueText = foe.Hp;
            chargeFillTf = foe.ChargeFill; chargeCpFillTf = foe.ChargeCpFill;
            chargeText = foe.Seconds; actionText = foe.Action;
        } else if (isEnemy) {
            // With SwapEnemyBars the enemy's world bars show HP and the row bar
            // shows the charge; otherwise the other way round.
            var rowBar = BattleBarWidget.Find(go.transform.Find("MainBar"));
            // The enemy's world-space bars from its stage view, or null when it has no view or no
            // such bars.
            var wall = BattleStage.ViewFor(unit)?.WorldBars;
            // Swapping needs both the option and a world bar. Without a world bar the row bar
            // shows HP and stackBars is null, so this enemy gets no charge readout.
            bool wallOwns = SwapEnemyBars && wall != null;
            var hpBars = wallOwns ? wall : rowBar;
            var stackBars = wallOwns ? rowBar : wall;
            // Smash HUD: the enemy actor's own charge bars take the charge readout when present.
            var owned = SmashHud.On ? (BattleStage.ViewFor(unit) as BattleActor)?.ChargeBars : null;
            // Borrowing needs a world bar plus actor charge bars that have a Fill. It overrides
            // the swap choice: the world bar shows HP, the actor's charge bars show the charge,
            // and the row bar goes unused.
            bool borrowed = wall != null && owned?.Fill != null;
            if (borrowed) { hpBars = wall; stackBars = owned; }
            if (hpBars != null)
            {
                // The HP bar never shows a watermark fill. Its label is shown only when borrowing,
                // and then it carries the unit's name.
                if (hpBars.CpFill != null) hpBars.CpFill.gameObject.SetActive(false);
                if (hpBars.Text != null)
                {
                    hpBars.Text.gameObject.SetActive(borrowed);
                    if (borrowed) hpBars.Text.text = unit.UnitName;
                }
            }
            if (borrowed) SmashHud.StyleFoeBars(hpBars, stackBars);
            // Any of these can end up null; TintBar and the null checks further down accept that,
            // and BattleUnitBars receives the nulls.
            fillTf = hpBars != null ? hpBars.Fill : null;
            valueText = hpBars != null ? hpBars.Value : null;
            chargeFillTf = stackBars != null ? stackBars.Fill : null;
            chargeCpFillTf = stackBars != null ? stackBars.CpFill : null;
            chargeText = stackBars != null ? stackBars.Value : null;
            actionText = stackBars != null ? stackBars.Text : null;
        } else {
            // Party rows need MP/Fill, HP/Fill, HP/Value, RP/Value and RP/Text children;
            // GetComponent is called straight on Find's result for these.
            mpBar.GetComponent<Image>().color = colors.mpBarColor;
            fillTf = go.transform.Find("HP/Fill");
            chargeFillTf = go.transform.Find("RP/Fill");
            chargeCpFillTf = go.transform.Find("RP/CpFill");
            valueText = go.transform.Find("HP/Value").GetComponent<TMP_Text>();
            chargeText = go.transform.Find("RP/Value").GetComponent<TMP_Text>();
            actionText = go.transform.Find("RP/Text").GetComponent<TMP_Text>();
        }
        // Fall back to the charge fill when there is no separate watermark fill.
        if (chargeCpFillTf == null)
            chargeCpFillTf = chargeFillTf;

        // Every row prefab needs a Name child with a TextMeshProUGUI.
        var name = go.transform.Find("Name").GetComponent<TextMeshProUGUI>();
        name.text = unit.UnitName;

        // Because of the fallback above, a row without RP/CpFill gets its charge fill tinted
        // rpBarColor and then skillBarColor, so the skill color is the one that shows.
        TintBar(fillTf, colors.hpBarColor);
        TintBar(chargeFillTf, colors.rpBarColor);
        TintBar(chargeCpFillTf, colors.skillBarColor);

        // Enemy HP values are white; party rows use the HP text color.
        if (valueText != null)
            valueText.color = isEnemy ? Color.white : colors.hpTextColor;

        // Under the Smash HUD the foe HP color replaces the white set just above.
        if (SmashHud.On && isEnemy && valueText != null)
            valueText.color = SmashHud.FoeHpColor;
        // Party rows need an MP/Value text here.
        if (!isEnemy)
            mpText.color = colors.mpTextColor;
        if (chargeText != null)
            chargeText.color = colors.rpTextColor;
        if (actionText != null)
            actionText.color = colors.skillTextColor;

        // Update ticks every registered BattleUnitBars each frame unless Wait.Instant is set.
        bodyBars.Add(new BattleUnitBars(unit, fillTf, mpBar, chargeFillTf, chargeCpFillTf,
            valueText, mpText, chargeText, actionText));

        // Row prefabs must carry a LowerEntryUI; Link binds it to this unit.
        var entry = go.GetComponent<LowerEntryUI>();
        entry.Link(unit);

        // The party index passed to StylePartyEntry is the count of party units already in
        // lowerEntries, which is this row's position among party rows: 0 for the first, 1 for the
        // second, because the unit is added only afterwards.
        if (SmashHud.On)
        {
            if (isEnemy)
                SmashHud.StyleEnemyEntry(go, unit);
            else
                SmashHud.StylePartyEntry(go, unit, lowerEntries.Keys.Count(u => !u.IsEnemy));
        }
        else if (PackBattleHud.On)
        {
            if (isEnemy)
                PackBattleHud.StyleEnemyEntry(go, unit);
            else
                PackBattleHud.StylePartyEntry(go, unit, lowerEntries.Keys.Count(u => !u.IsEnemy));
        }

        // Indexer assignment, so creating a row again for the same unit replaces the stored entry
        // instead of throwing.
        lowerEntries[unit] = entry;
    }

    /// <summary>Squashes the party rows to fit their panel, except under the Pack HUD.</summary>
    private void FitPartyRows() { if (!PackBattleHud.On) FitRowsInto(lowerPartyUI as RectTransform, lowerPartyUI as RectTransform); }

    /// <summary>
    /// Needs a VerticalLayoutGroup on list; window supplies only the height budget. Inactive rows
    /// are ignored both in the sum and in the squash.
    /// </summary>
    private static void FitRowsInto(RectTransform list, RectTransform window)
    {
        if (list == null || window == null || !list.TryGetComponent<VerticalLayoutGroup>(out var layout))
            return;

        var rows = list.Cast<Transform>().OfType<RectTransform>()
            .Where(r => r.gameObject.activeSelf).ToList();
        if (rows.Count == 0)
            return;

        // A row's height is its preferred layout height when the group controls child height, else
        // its rect height.
        float totalHeight = rows.Sum(r => layout.childControlHeight
            ? LayoutUtility.GetPreferredHeight(r) : r.rect.height);
        // A 300-high window with vertical padding 20 and spacing 10 over 4 rows leaves 300 − 20 −
        // 30 = 250 for the rows.
        float available = window.rect.height - layout.padding.vertical
            - layout.spacing * (rows.Count - 1);
        // Nothing changes when the rows already fit, or when padding and spacing leave no positive
        // height to fit into.
        if (totalHeight <= available || available <= 0f)
            return;

        // Continuing the example, rows totalling 320 get scale 250/320 ≈ 0.78, which brings their
        // sum down to the 250 available.
        float scale = available / totalHeight;
        foreach (var row in rows)
            SquashVertically(row, scale);
        // Rebuilding at once lets the layout place the squashed rows in this same frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(list);
    }

    /// <summary>
    /// Shrinks a row vertically: heights, child offsets, text sizes and
    /// layout-element heights all scale by the same factor.
    /// </summary>
    private static void SquashVertically(RectTransform row, float scale)
    {
        // Includes inactive children and the row itself. The row keeps its own anchored position
        // so the layout group still places it. Values are scaled from their current size, so
        // squashing the same row twice compounds.
        foreach (var rt in row.GetComponentsInChildren<RectTransform>(true))
        {
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, rt.sizeDelta.y * scale);
            if (rt != row)
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x,
                    rt.anchoredPosition.y * scale);
        }
        // Minimum and maximum sizes scale too, so auto-sized text shrinks by the same factor.
        foreach (var text in row.GetComponentsInChildren<TMP_Text>(true))
        {
            text.fontSize *= scale;
            text.fontSizeMin *= scale;
            text.fontSizeMax *= scale;
        }
        foreach (var layout in row.GetComponentsInChildren<LayoutElement>(true))
        {
            // Heights of zero or below are left untouched, so an unset height stays unset.
            if (layout.minHeight > 0f) layout.minHeight *= scale;
            if (layout.preferredHeight > 0f) layout.preferredHeight *= scale;
        }
    }

    /// <summary>Tints a bar fill, whether it is a UI image or a sprite.</summary>
    private static void TintBar(Transform fill, Color color)
    {
        // A fill with both an Image and a SpriteRenderer gets the color on both.
        if (fill == null) return;
        var image = fill.GetComponent<Image>();
        if (image != null) image.color = color;
        var sprite = fill.GetComponent<SpriteRenderer>();
        if (sprite != null) sprite.color = color;
    }

    /// <summary>
    /// Swaps only two distinct rows that are both direct children of the party panel. Preview
    /// clones resolve to their roster unit through GetLowerEntry.
    /// </summary>
    public void SwapPartyRows(BattleUnit a, BattleUnit b)
    {
        var aEntry = GetLowerEntry(a);
        var bEntry = GetLowerEntry(b);
        var aRect = aEntry != null ? aEntry.transform : null;
        var bRect = bEntry != null ? bEntry.transform : null;
        if (aRect == null || bRect == null || aRect == bRect) return;
        if (aRect.parent != lowerPartyUI || bRect.parent != lowerPartyUI) return;

        int aIndex = aRect.GetSiblingIndex();
        int bIndex = bRect.GetSiblingIndex();
        // The row at the lower index is moved first. With children x, a, x, b at 0..3, b goes to 1
        // (pushing a to 2), then a goes to 3, giving x, b, x, a.
        if (aIndex < bIndex) { bRect.SetSiblingIndex(aIndex); aRect.SetSiblingIndex(bIndex); }
        else { aRect.SetSiblingIndex(bIndex); bRect.SetSiblingIndex(aIndex); }
    }

    #endregion

    #region HUD Lookup

    /// <summary>
    /// Only roster units are keys in lowerEntries, so preview clones are mapped to their source
    /// through UnpreviewedUnit first.
    /// </summary>
    public LowerEntryUI GetLowerEntry(BattleUnit unit)
    {
        if (unit == null) return null;
        if (unit.UnpreviewedUnit != null) unit = unit.UnpreviewedUnit;
        return lowerEntries.TryGetValue(unit, out var e) ? e : null;
    }

    #endregion

    #region HUD Dynamic (enemy entry replace)

    /// <summary>
    /// Builds the HUD entry for a unit added mid-battle; an enemy's entry
    /// takes over its grid slot.
    /// </summary>
    public void AddUnitHud(BattleUnit unit)
    {
        // A value of -1 means no slot: party units, and enemies whose slot falls outside the
        // container, keep the appended position that Instantiate gives them.
        int enemySlot = -1;
        if (unit.IsEnemy)
        {
            enemySlot = BattleLayout.GetEnemyGridSlot(unit.Position);
            if (enemySlot >= 0 && enemySlot < lowerEnemyUI.childCount)
            {
                // The row or placeholder at the slot is detached at once, so the new row, appended
                // and then moved to enemySlot, lands exactly where it was.
                var existing = lowerEnemyUI.GetChild(enemySlot);
                if (existing != null)
                    DetachAndDestroy(existing);
            }
        }

        CreateHudForUnit(unit);
        var entry = GetLowerEntry(unit);
        if (unit.IsEnemy && enemySlot >= 0 && entry != null)
            entry.transform.SetSiblingIndex(enemySlot);
    }
    
    /// <summary>
    /// Hides a unit's HUD when it is removed from the battlefield. Enemies swap
    /// in a placeholder; party members hide in place.
    /// </summary>
    public void RemoveUnitHud(BattleUnit unit)
    {
        // Enemies give their slot back to a placeholder so the grid keeps one child per cell.
        if (unit.IsEnemy)
        {
            ReplaceEnemyEntryWithPlaceholder(unit);
            return;
        }

        var enemyEntry = GetLowerEntry(unit);
        // The party row stays in lowerEntries and in its place among the rows; it is only made
        // inactive, which also leaves it out of FitRowsInto.
        if (enemyEntry != null) enemyEntry.gameObject.SetActive(false);
    }

    /// <summary>
    /// Instantiates an empty placeholder enemy entry into the enemy container.
    /// </summary>
    /// <param name="index">Index to place the entry at (clamped to the container).</param>
    public void InsertEmptyEnemyEntry(int index)
    {
        // Does nothing when the container or the placeholder prefab is unassigned.
        if (lowerEnemyUI == null || emptyEnemyEntry == null) return;
        var go = Instantiate(emptyEnemyEntry, lowerEnemyUI);
        // childCount already includes the new row, so the clamp range is 0..count−1. With 5
        // children after instantiating, an index of 9 gives 4, the last place.
        int clamped = Mathf.Clamp(index, 0, lowerEnemyUI.childCount - 1);
        go.transform.SetSiblingIndex(clamped);
    }

    /// <summary>
    /// Replaces a specific enemy HUD entry with a placeholder.
    /// Detaches and frees the bound UI immediately before mounting the empty prefab.
    /// </summary>
    public void ReplaceEnemyEntryWithPlaceholder(BattleUnit unit)
    {
        // The slot is read before detaching, which shifts later siblings down by one; inserting
        // the placeholder at that index restores the original order.
        var entry = GetLowerEntry(unit);
        if (entry == null) return;

        var child = entry.transform;
        int slot = child.GetSiblingIndex();
        DetachAndDestroy(child);
        InsertEmptyEnemyEntry(slot);
    }

    /// <summary>
    /// Unparents from the container and destroys the GameObject —
    /// <c>Destroy</c> alone leaves the row in the list until end of frame.
    /// </summary>
    private static void DetachAndDestroy(Transform child)
    {
        // Callers then work with sibling indices and child counts that must already exclude this
        // row.
        child.SetParent(null, false);
        Destroy(child.gameObject);
    }

    /// <summary>
    /// Re-aligns an enemy HUD entry with the enemy's grid slot.
    /// </summary>
    public void UpdateEnemyEntryPosition(BattleUnit unit)
    {
        // Moves only this row; whatever sat at the target index and after it shifts by one.
        if (unit == null || !unit.IsEnemy) return;

        var entry = GetLowerEntry(unit);
        if (entry == null) return;

        int slot = BattleLayout.GetEnemyGridSlot(unit.Position);
        entry.transform.SetSiblingIndex(slot);
    }

    #endregion

    #region Screen UI, Pointer & Turn List

    public void HideScreenUIInstant()
    {
        // Without a SmoothScaler nothing is hidden. Otherwise the scaler is reset, the transform
        // goes to zero scale, and a CanvasGroup, if present, stops taking input and raycasts.
        var scaler = screenUIContainer.GetComponent<SmoothScaler>();
        if (scaler == null) return;

        scaler.ResetScale();
        screenUIContainer.localScale = Vector3.zero;

        if (screenUIContainer.TryGetComponent<CanvasGroup>(out var cg))
        {
            cg.interactable = false;
            cg.blocksRaycasts = false;
        }
    }

    public void ShowScreenUI()
    {
        var scaler = screenUIContainer.GetComponent<SmoothScaler>();
        // Shows through the scaler's own animation.
        scaler?.Show();
    }

    /// <summary>First turn-strip entry for this roster unit (clone → roster base).</summary>
    public TurnEntry GetFirstTurnEntryFor(BattleUnit unit)
    {
        // Matches by UnitID after folding both the argument and each forecast's unit back to their
        // roster source, so a preview clone and its source count as the same unit. Returns the
        // first hit in turnEntries order, and skips empty slots.
        if (unit == null)
            return null;
        if (unit.UnpreviewedUnit != null)
            unit = unit.UnpreviewedUnit;

        foreach (var go in turnEntries)
        {
            var te = go.GetComponent<TurnEntry>();
            if (te == null || te.Forecast == null || te.Forecast.Unit == null)
                continue;

            var forecastUnit = te.Forecast.Unit;
            if (forecastUnit.UnpreviewedUnit != null)
                forecastUnit = forecastUnit.UnpreviewedUnit;

            if (forecastUnit.UnitID == unit.UnitID)
                return te;
        }

        return null;
    }

    /// <summary>All turn-strip entries for this roster unit.</summary>
    public List<TurnEntry> GetTurnEntriesFor(BattleUnit unit)
    {
        // Uses the same matching as GetFirstTurnEntryFor but collects every hit; a null unit gives
        // an empty list.
        var results = new List<TurnEntry>();
        if (unit == null)
            return results;

        if (unit.UnpreviewedUnit != null)
            unit = unit.UnpreviewedUnit;

        foreach (var go in turnEntries)
        {
            var te = go.GetComponent<TurnEntry>();
            if (te == null || te.Forecast == null || te.Forecast.Unit == null)
                continue;

            var forecastUnit = te.Forecast.Unit;
            if (forecastUnit.UnpreviewedUnit != null)
                forecastUnit = forecastUnit.UnpreviewedUnit;

            if (forecastUnit.UnitID == unit.UnitID)
                results.Add(te);
        }

        return results;
    }

    // Roster unit behind a forecast event; clones fold back to their source.
    private static BattleUnit LiveUnit(ForecastEvent e) =>
        e?.Unit != null ? e.Unit.UnpreviewedUnit ?? e.Unit : null;

    // Units whose turn / charge resolved since the last strip update.
    private HashSet<BattleUnit> spentTurns = new();
    /// <summary>
    /// OnTurnEnd fills spentTurns and OnActionBegin fills spentCharges; SlideTurnEntries uses both
    /// and clears them on every strip update.
    /// </summary>
    private HashSet<BattleUnit> spentCharges = new();

    /// <summary>
    /// Hover-tints every strip entry of one unit, clearing any previous tint first.
    /// </summary>
    public void TintTurnEntriesFor(BattleUnit unit)
    {
        // Only one unit is tinted at a time. The unit is remembered so UpdateTurnList can put the
        // tint back after rewriting the entries.
        ClearAllTurnEntryHoverTints();
        turnListTintUnit = unit;
        foreach (var te in GetTurnEntriesFor(unit))
            te.EnableHoverTint();
    }

    /// <summary>
    /// Removes the hover tint from one unit's strip entries.
    /// </summary>
    public void UntintTurnEntriesFor(BattleUnit unit)
    {
        // Forgets the remembered unit only when it is the one being untinted, so untinting some
        // other unit leaves the restore target in place.
        if (unit != null && turnListTintUnit != null && turnListTintUnit.UnitID == unit.UnitID)
            turnListTintUnit = null;

        foreach (var te in GetTurnEntriesFor(unit))
            te.DisableHoverTint();
    }

    /// <summary>
    /// Removes the hover tint from every strip entry.
    /// </summary>
    public void ClearAllTurnEntryHoverTints()
    {
        // Cleared even when turnEntries is unassigned, so a later UpdateTurnList restores nothing.
        turnListTintUnit = null;
        if (turnEntries == null) return;
        foreach (var go in turnEntries)
            go.GetComponent<TurnEntry>()?.DisableHoverTint();
    }

    /// <summary>
    /// The pointer snaps to the unit's anchor now, and LateUpdate keeps it there. Every marker on
    /// the stage is cleared, then only a party unit gets its own.
    /// </summary>
    public void OnTurnBegin(BattleUnit unit)
    {
        pointerUnit = unit;
        pointer.gameObject.SetActive(true);
        pointer.position = GetPredictedPointerAnchorPosition(unit);
        HideAllTurnShadows();
        if (!unit.IsEnemy)
            BattleStage.ViewFor(unit)?.SetTurnMarker(true);
    }

    /// <summary>
    /// Hides the turn marker on every unit view on the stage.
    /// </summary>
    private void HideAllTurnShadows()
    {
        // With no current stage there are no views to clear.
        var stage = BattleStage.Current;
        if (stage == null) return;
        foreach (var view in stage.Views)
            view.SetTurnMarker(false);
    }

    /// <summary>
    /// Points at a party member who gained a level: shows the pointer and that
    /// unit's turn marker until <see cref="ClearLevelUpHighlight"/> is called.
    /// </summary>
    public void HighlightMemberForLevelUp(PartyMember member)
    {
        // Finds the battle unit whose partyMember is this member. It does nothing when there is no
        // controller, no such unit or no stage view for it.
        if (BattleController.Instance == null || member == null)
            return;

        var player = BattleController.Instance.playerUnits
            .FirstOrDefault(p => p.partyMember == member);
        if (player == null)
            return;

        var view = BattleStage.ViewFor(player);
        if (view == null)
            return;

        // levelUpUnit is kept for ClearLevelUpHighlight, and pointerUnit lets LateUpdate track
        // this unit.
        levelUpUnit = player;
        pointerUnit = player;
        pointer.gameObject.SetActive(true);
        pointer.position = GetPredictedPointerAnchorPosition(player);
        HideAllTurnShadows();
        view.SetTurnMarker(true);
    }

    /// <summary>
    /// Hides the level-up pointer and the highlighted unit's turn marker.
    /// </summary>
    public void ClearLevelUpHighlight()
    {
        // pointerUnit is left as it is; LateUpdate ignores it while the pointer is inactive.
        pointer.gameObject.SetActive(false);
        if (levelUpUnit != null)
            BattleStage.ViewFor(levelUpUnit)?.SetTurnMarker(false);
        levelUpUnit = null;
    }

    /// <summary>
    /// The panel is shown and the other menus hidden before the agent-mode exit, so agent runs
    /// still reach the victory state. Loot rows are built before VictoryWindows.Fit reads their
    /// count, and the picker starts last, once the row list is complete.
    /// </summary>
    public void OnVictory(
        List<(PartyMember member, int amount)> xpAllocations,
        List<(PartyMember member, int amount)> jpAllocations,
        int totalXp,
        int totalJp,
        int totalGold,
        List<string> loot)
    {
        // The pack rewards screen replaces the built-in panel when it is registered.
        if (!AgentMode.Active && UiHost.Replaces("rewards"))
        {
            OpenPackRewards(xpAllocations, jpAllocations, totalXp, totalJp, totalGold, loot);
            return;
        }

        var boxScaler = victoryPanel.GetComponent<SmoothScaler>();
        boxScaler.SetPlainShow(true);
        boxScaler.Show();
        _victoryScreenShowing = true;

        TutorialTips.OnVictoryScreen(loot);

        screenUIContainer.GetComponent<SmoothScaler>().Hide();
        commandMenu.GetComponent<CommandMenu>().Hide();
        commandListMenu.GetComponent<CommandListMenu>().Hide();

        // Agent runs skip the animated presentation.
        if (AgentMode.Active) return;

        // Stop any loot reveal still running from an earlier victory.
        if (_victoryRevealRoutine != null)
        {
            StopCoroutine(_victoryRevealRoutine);
            _victoryRevealRoutine = null;
        }

        // Rows from an earlier victory are destroyed and both loot lists cleared first, since
        // PopulateVictoryItems appends to them.
        foreach (var go in _victoryItemEntries)
            Destroy(go);

        _victoryItemEntries.Clear();
        _victoryLootRows.Clear();

        // Loot reveals on its own clock from this point.
        PopulateVictoryItems(loot);

        // Member rows from an earlier victory are cleared the same way before new ones are added.
        foreach (var entry in _victoryEntries)
            Destroy(entry.gameObject);

        _victoryEntries.Clear();

        headerExpText.text = ExpHeader(totalXp);
        headerJpText.text = JpHeader(totalJp);
        // When the gold header is unassigned, it is looked up once by the object name GoldValue
        // and kept in the field for later victories.
        if (headerGoldText == null)
        {
            var gold = GameObject.Find("GoldValue");
            if (gold != null)
                headerGoldText = gold.GetComponentInChildren<TextMeshProUGUI>();
        }
        if (headerGoldText != null)
            headerGoldText.text = BattleHudStyle.RewardsTotal("GOLD", totalGold,
                BattleHudStyle.RewardsGold);

        // Each member's XP and JP bars take 2 s in all, however many level-ups the gain splits
        // into.
        float totalDuration = 2.0f;

        foreach (var (member, xpGain) in xpAllocations)
        {
            // First throws when jpAllocations lacks a member from xpAllocations; OpenPackRewards
            // uses FirstOrDefault instead and treats a missing member as 0 JP.
            var (_, jpGain) = jpAllocations.First(x => x.member == member);

            // member.Exp already includes this battle's gain, so subtracting it gives the
            // pre-battle total. Exp 130 after a gain of 50 is 80 before; if that level starts at
            // 60, the bar opens at 20 of xpToNext.
            int totalExp = member.Exp - xpGain;
            int startLevel = LuaLevelingRules.GetLvlForExp(member, totalExp);
            int startLevelBaseExp = LuaLevelingRules.GetExpForLevel(member, startLevel);
            int startXpInLevel = totalExp - startLevelBaseExp;
            int xpToNext = LuaLevelingRules.GetExpForNextLevel(member, startLevel);

            // The JP start is rebuilt the same way from the current job's points, so it reflects
            // only the job held now.
            int jobPoints = member.currentJob.jobPoints - jpGain;
            int startJobLevel = LuaLevelingRules.GetJlvlForJp(member, jobPoints);
            int baseJpForLevel = LuaLevelingRules.GetJpForLevel(member, startJobLevel);
            int startJpInLevel = jobPoints - baseJpForLevel;
            int jpToNext = LuaLevelingRules.GetJpForNextLevel(member, startJobLevel);

            var newEntry = Instantiate(victoryPlayerEntryPrefab, victoryPlayerEntryContainer);
            newEntry.SetEpithet(Epithets.Shown(member, true));
            newEntry.Initialize(
                member.Name,
                member.currentJob.GetHeader().displayName,
                startLevel, startJobLevel,
                startXpInLevel, xpToNext,
                startJpInLevel, jpToNext
            );
            _victoryEntries.Add(newEntry);

            // One coroutine per member, all running side by side on this MonoBehaviour.
            StartCoroutine(PlayEntryGain(
                newEntry, member,
                xpGain, jpGain, totalDuration,
                startLevel, startXpInLevel, xpToNext,
                startJobLevel, startJpInLevel, jpToNext));
        }

        // The window fits its party and loot rows.
        if (victoryPanel.TryGetComponent<VictoryWindows>(out var wins))
            wins.Fit(_victoryEntries.Count, _victoryItemEntries.Count);

        // Squash the party rows if they overflow the panel.
        FitRowsInto(victoryPlayerEntryContainer as RectTransform,
            victoryPlayerEntryContainer.parent as RectTransform);

        // Party members play their victory poses.
        BattleStage.Current?.PlayVictoryPoses();

        // The continue request is held until every revealable loot row is clicked.
        if (victoryContinueButton != null)
        {
            // A single picker component is reused on the panel across victories. Begin receives
            // the item rows, the Continue button, and FinishVictoryReveal as its callback.
            var picker = victoryPanel.TryGetComponent<VictoryLootPicker>(out var existing)
                ? existing
                : victoryPanel.gameObject.AddComponent<VictoryLootPicker>();
            picker.Begin(_victoryLootRows,
                victoryContinueButton.GetComponent<PostVictoryContinueButton>(),
                FinishVictoryReveal);
        }

        if (victoryContinueButton != null)
        {
            var button = victoryContinueButton.GetComponent<Button>();
            if (button != null)
            {
                // Navigation is switched off on Continue, so directional input has no neighbour to
                // move to; Update also reselects it every frame.
                var nav = button.navigation;
                nav.mode = Navigation.Mode.None;
                button.navigation = nav;
            }
            // Selection waits a frame; see SelectVictoryButtonNextFrame.
            StartCoroutine(SelectVictoryButtonNextFrame());
        }
    }

    /// <summary>
    /// Hands the spoils to the pack rewards screen via <see cref="UiGame.LastSpoils"/>:
    /// totals, per-member progress and loot, with class advances listed as loot rows.
    /// </summary>
    private void OpenPackRewards(
        List<(PartyMember member, int amount)> xpAllocations,
        List<(PartyMember member, int amount)> jpAllocations,
        int totalXp,
        int totalJp,
        int totalGold,
        List<string> loot)
    {
        // Makes the same state changes as the built-in path (victory flag, tutorial hook, hidden
        // menus) but fills a UiGame.Spoils record instead of building rows.
        _victoryScreenShowing = true;

        TutorialTips.OnVictoryScreen(loot);

        screenUIContainer.GetComponent<SmoothScaler>().Hide();
        commandMenu.GetComponent<CommandMenu>().Hide();
        commandListMenu.GetComponent<CommandListMenu>().Hide();

        var spoils = new UiGame.Spoils { Exp = totalXp, Jp = totalJp, Gold = totalGold };

        foreach (var (member, xpGain) in xpAllocations)
        {
            // A member missing from jpAllocations yields the default tuple, so its JP gain is 0.
            int jpGain = jpAllocations.FirstOrDefault(x => x.member == member).amount;

            int totalExp = member.Exp - xpGain;
            int lvl = LuaLevelingRules.GetLvlForExp(member, totalExp);
            int fromLvl = LuaLevelingRules.GetExpForLevel(member, lvl);
            int xpTo = LuaLevelingRules.GetExpForNextLevel(member, lvl);

            int jobPoints = member.currentJob.jobPoints - jpGain;
            int jlvl = LuaLevelingRules.GetJlvlForJp(member, jobPoints);
            int jFrom = LuaLevelingRules.GetJpForLevel(member, jlvl);
            int jTo = LuaLevelingRules.GetJpForNextLevel(member, jlvl);

            // Each member tuple holds the gains, the pre-battle level and progress for base and
            // job level, and the shown epithet's text, which may be null.
            spoils.Members.Add((
                member, xpGain, jpGain,
                lvl, Progress(totalExp - fromLvl, xpTo, lvl + 1),
                jlvl, Progress(jobPoints - jFrom, jTo, jlvl + 1),
                (Epithets.Shown(member, true)?.text)));
        }

        // fraction is clamped to 0..1 and is 0 when need is 0 or less, so there is no division by
        // zero; cur 20 and need 80 give 0.25.
        static ProgressMath.LevelProgress Progress(int cur, int need, int next) => new ProgressMath.LevelProgress
        {
            current = cur,
            needed = need,
            fraction = need > 0 ? Mathf.Clamp01((float)cur / need) : 0f,
            nextLevel = next
        };

        // Item rows carry the id and no text line; a null loot list counts as empty.
        foreach (var id in loot ?? new List<string>())
            spoils.Loot.Add((id, null, LootRoller.IsRareItemId(id), ProfileService.WasDiscoveredThisBattle(id)));
        // Class advances go on the same list, through the same screen.
        var changes = MetaProgression.TakeAnnouncements().Concat(JobMastery.TakeAnnouncements());
        // Announcement rows carry no id, only a text line; the third slot, the rare flag for
        // items, is set true, and the discovery flag false.
        foreach (var (_, line) in changes)
            spoils.Loot.Add((null, line, true, false));

        UiGame.LastSpoils = spoils;
        BattleStage.Current?.PlayVictoryPoses();
        // A rewards screen still open from an earlier victory is closed before the new one opens.
        // The reference is static, so it outlives a BattleView.
        if (packRewards != null) packRewards.Close();
        packRewards = UiHost.Current.OpenScreen("rewards", null, 500);
    }

    /// <summary>
    /// Continue handler for the pack rewards screen. Refused (with an error sound)
    /// while loot is still unclaimed; otherwise resumes the post-victory flow.
    /// </summary>
    public static bool PackContinue()
    {
        // Static so the rewards screen can call it without an instance. Taken holds 1-based loot
        // indices, hence Range(1, Count) and Loot[i - 1]. With three rows where only row 2 has an
        // id and Taken holds 2, nothing is unclaimed and the flow continues. Rows with a null id,
        // the announcements, never block.
        if (BattlePauseMenu.BlocksBattleInput || BattleController.Instance == null)
            return false;
        var claimable = UiGame.LastSpoils;
        if (claimable != null && Enumerable.Range(1, claimable.Loot.Count)
            .Any(i => claimable.Loot[i - 1].Item1 != null && !claimable.Taken.Contains(i)))
        { UiSounds.Error(); return false; }
        UiSounds.Confirm();
        BattleController.Instance.PostVictoryFlow();
        return true;
    }

    public void OnVictoryContinueClicked()
    {
        // The static reference is cleared before Close, so packRewards is already null while the
        // screen closes.
        if (packRewards != null)
        {
            var screen = packRewards;
            packRewards = null;
            screen.Close();
            _victoryScreenShowing = false;
            return;
        }

        // The built-in path ends the loot picker before the panel scales out.
        if (victoryPanel.TryGetComponent<VictoryLootPicker>(out var picker))
            picker.End();

        victoryPanel.GetComponent<SmoothScaler>().Hide();
        _victoryScreenShowing = false;
    }

    /// <summary>
    /// Rebuilds the member's bars from the pre-battle numbers and plays XP and JP as two inner
    /// coroutines on this MonoBehaviour. It waits for both flags, then overwrites the display with
    /// values recomputed from the member's live totals, so the bars end on the true state whatever
    /// the chunking did.
    /// </summary>
    private IEnumerator PlayEntryGain(
        VictoryPartyEntry entry,
        PartyMember member,
        int xpGain,
        int jpGain,
        float totalDuration,
        int startLevel,
        int startXpInLevel,
        int xpToNext,
        int startJobLevel,
        int startJpInLevel,
        int jpToNext)
    {
        // XP and JP each fill in chunks split at level boundaries, run in parallel
        // over the same total duration.
        bool xpDone = false, jpDone = false;
        // Both inner coroutines share these cursors: a level-up redraw on one bar reads the other
        // bar's current cursor.
        int xpCursor = startXpInLevel, jpCursor = startJpInLevel;

        var xpChunks = new List<int>();
        {
            // Splits the gain at level boundaries. 50 XP at 70 of 100 splits into 30, up to the
            // level-up, then 20 into the next level, provided the next level needs more than 20.
            int remaining = xpGain, pos = startXpInLevel, next = xpToNext, lvl = startLevel;
            while (remaining > 0)
            {
                // A span of zero or less ends the split, and the rest of the gain is not animated.
                if (next - pos <= 0) break; // max level
                int give = Mathf.Min(next - pos, remaining);
                xpChunks.Add(give);
                remaining -= give; pos += give;
                if (pos >= next) { lvl++; pos = 0; next = LuaLevelingRules.GetExpForNextLevel(member, lvl); }
            }
        }

        var jpChunks = new List<int>();
        {
            int remaining = jpGain, pos = startJpInLevel, next = jpToNext, lvl = startJobLevel;
            while (remaining > 0)
            {
                int span = next - pos;
                if (span <= 0) break; // max job level
                int give = Mathf.Min(span, remaining);
                jpChunks.Add(give);
                remaining -= give; pos += give;
                if (pos >= next) { lvl++; pos = 0; next = LuaLevelingRules.GetJpForNextLevel(member, lvl); }
            }
        }

        // Each chunk gets an equal share of totalDuration whatever its size, so chunks of 30 and
        // 20 take 1 s each out of 2 s. With no chunks the duration is 0 and the loop below never
        // runs.
        float xpChunkDur = xpChunks.Count > 0 ? totalDuration / xpChunks.Count : 0f;
        float jpChunkDur = jpChunks.Count > 0 ? totalDuration / jpChunks.Count : 0f;

        IEnumerator RunXp()
        {
            int level = startLevel;
            int next = xpToNext;
            for (int i = 0; i < xpChunks.Count; i++)
            {
                int give = xpChunks[i];
                // Yielding the entry's IEnumerator runs that animation to its end before the
                // cursor moves on.
                yield return entry.AnimateXpGains(xpCursor, xpCursor + give, next, xpChunkDur);

                xpCursor += give;
                // Reaching the threshold resets the cursor and redraws the entry at the new level,
                // with the JP bar's current cursor and starting jpToNext.
                if (xpCursor >= next)
                {
                    level++;
                    xpCursor = 0;
                    next = LuaLevelingRules.GetExpForNextLevel(member, level);
                    entry.InitializeWithLV(member.Name, member.currentJob.GetHeader().displayName, level, 0, next, jpCursor, jpToNext);
                }
            }
            xpDone = true;
        }

        IEnumerator RunJp()
        {
            int level = startJobLevel;
            int next = jpToNext;
            for (int i = 0; i < jpChunks.Count; i++)
            {
                int give = jpChunks[i];
                // Mirrors RunXp; a job level-up redraws with the new job level plus the XP bar's
                // current cursor and starting xpToNext.
                yield return entry.AnimateJpGains(jpCursor, jpCursor + give, next, jpChunkDur);

                jpCursor += give;
                if (jpCursor >= next)
                {
                    level++;
                    jpCursor = 0;
                    next = LuaLevelingRules.GetJpForNextLevel(member, level);
                    entry.InitializeWithJL(member.Name, member.currentJob.GetHeader().displayName, level, xpCursor, xpToNext, 0, next);
                }
            }
            jpDone = true;
        }

        // Both bars run at once, each on its own coroutine.
        StartCoroutine(RunXp());
        StartCoroutine(RunJp());

        // The final sync below waits until both bars have finished.
        yield return new WaitUntil(() => xpDone && jpDone);

        // Sync to the final live state.
        int finalLevel = LuaLevelingRules.GetLvlForExp(member, member.Exp);
        int finalJobLevel = LuaLevelingRules.GetJlvlForJp(member, member.currentJob.jobPoints);
        entry.Initialize(
            member.Name,
            member.currentJob.GetHeader().displayName,
            finalLevel,
            finalJobLevel,
            member.Exp - LuaLevelingRules.GetExpForLevel(member, finalLevel),
            LuaLevelingRules.GetExpForNextLevel(member, finalLevel),
            member.currentJob.jobPoints - LuaLevelingRules.GetJpForLevel(member, finalJobLevel),
            LuaLevelingRules.GetJpForNextLevel(member, finalJobLevel));

        // An epithet earned in this fight is revealed only after both bars have settled.
        var fresh = Epithets.NewestThisFight(member);
        if (fresh != null)
            entry.RevealEpithet(fresh);
    }

    private int CountJpChunks(PartyMember member, int xpGain)
    {
        int chunks = 0;
        int level = member.Level;
        int cursor = member.Exp;
        int next = LuaLevelingRules.GetJpForNextLevel(member, level);
        int remaining = xpGain;
        while (remaining > 0)
        {
            chunks++;
            int span = next - cursor;
            int give = Mathf.Min(span, remaining);
            remaining -= give;
            if (give == span)
            {
                level++;
                cursor = 0;
                next = LuaLevelingRules.GetJpForNextLevel(member, level);
            }
            else
            {
                cursor += give;
            }
        }
        return chunks;
    }

    /// <summary>
    /// Waits one frame, then selects Continue, unless a loot picker has become active by then.
    /// </summary>
    private IEnumerator SelectVictoryButtonNextFrame()
    {
        yield return null;

        if (VictoryLootPicker.Active != null)
            yield break;

        if (victoryContinueButton != null)
        {
            EventSystem.current?.SetSelectedGameObject(victoryContinueButton);
            // A Confirm still held from the last battle input goes straight through.
            if (KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsHeld(KeyBindingManager.GameAction.Confirm))
                victoryContinueButton.GetComponent<Button>()?.onClick.Invoke();
        }
    }

    /// <summary>
    /// Keyed by roster unit and filled only by CreateHudForUnit; GetLowerEntry folds preview clones
    /// back before reading it.
    /// </summary>
    private readonly Dictionary<BattleUnit, LowerEntryUI> lowerEntries = new();
    /// <summary>
    /// Ticked in Update; each entry binds one unit to the bar transforms and texts chosen in
    /// CreateHudForUnit.
    /// </summary>
    private readonly List<BattleUnitBars> bodyBars = new();
    /// <summary>
    /// Every victory row, loot and announcements alike, destroyed at the next OnVictory;
    /// _victoryLootRows holds only the item rows.
    /// </summary>
    private List<GameObject> _victoryItemEntries = new();

    /// <summary>
    /// Loot rows paired with their item data, handed to the loot picker.
    /// </summary>
    private readonly List<(GameObject row, ItemJson item)> _victoryLootRows = new();
    /// <summary>
    /// One row per member from the last built-in victory, destroyed at the next one.
    /// </summary>
    private List<VictoryPartyEntry> _victoryEntries = new();

    /// <summary>
    /// Lets IBattleHud callers start coroutines on this MonoBehaviour.
    /// </summary>
    Coroutine IBattleHud.StartCoroutine(IEnumerator routine) => StartCoroutine(routine);

    /// <summary>Blocking wrapper for sequential call sites.</summary>
    public IEnumerator ShowCombatNumberBlocking(BattleUnit unit, int amount, BattleController.HitType type, bool isCrit = false)
    {
        // When the unit has no CombatText anchor, nothing is shown and the coroutine ends at once.
        var target = BattleStage.HudAnchor(unit, BattleAnchor.CombatText);
        if (target != null)
            yield return CombatNumberManager.Instance.ShowBlocking(target.position, amount, type, isCrit);
    }

    public void ShowCombatNumber(BattleUnit unit, int number, BattleController.HitType type, bool isCrit = false)
    {
        // Same anchor rule as the blocking version, but fire-and-forget.
        var target = BattleStage.HudAnchor(unit, BattleAnchor.CombatText);
        if (target == null) return;
        CombatNumberManager.Instance.Show(target.position, number, type, isCrit);
    }

    public void ShowCombatNumberText(BattleUnit unit, string message)
    {
        var target = BattleStage.HudAnchor(unit, BattleAnchor.CombatText);
        if (target == null) return;

        // Misses/statuses use the global "miss" color from MasterSettings.
        CombatNumberManager.Instance.ShowText(target.position, message, MasterSettings.Instance.colorSettings.combatNumberMissColor);
    }

    public IEnumerator ShowCombatNumberTextBlocking(BattleUnit unit, string message)
    {
        var target = BattleStage.HudAnchor(unit, BattleAnchor.CombatText);
        if (target == null)
            yield break;

        yield return CombatNumberManager.Instance.ShowTextBlocking(target.position, message, MasterSettings.Instance.colorSettings.combatNumberMissColor);
    }

    /// <summary>
    /// Same as the overload above but with the caller's color instead of the miss color.
    /// </summary>
    public IEnumerator ShowCombatNumberTextBlocking(BattleUnit unit, string message, Color color)
    {
        var target = BattleStage.HudAnchor(unit, BattleAnchor.CombatText);
        if (target == null)
            yield break;

        yield return CombatNumberManager.Instance.ShowTextBlocking(target.position, message, color);
    }

    public IEnumerator ShowFloatingTextBlocking(BattleUnit unit, string text, Color color, float duration)
    {
        // The duration is passed through to the text display; a missing anchor ends the coroutine
        // at once.
        var target = BattleStage.HudAnchor(unit, BattleAnchor.CombatText);
        if (target == null)
            yield break;

        yield return CombatNumberManager.Instance.ShowTextBlocking(target.position, text, color, duration);
    }

    /// <summary>
    /// Places the menu at the player's CommandMenu anchor, or at the fixed position from internal
    /// settings: only the x flag is checked, but both x and y are applied. It then clamps the menu
    /// to the screen, shows it, and gives the player the only turn marker. Does nothing while the
    /// victory screen is up.
    /// </summary>
    public void ShowCommandMenu(BattlePlayer player, bool forceFocus = false)
    {
        if (IsVictoryScreenShowing) return;
        commandMenu.position = BattleStage.HudAnchor(player, BattleAnchor.CommandMenu).position;
        var probe = MasterSettings.Instance?.internalSettings;
        if (probe != null && probe.useFixedCommandMenuX)
        {
            var p = commandMenu.position;
            p.x = probe.fixedCommandMenuX;
            p.y = probe.fixedCommandMenuY;
            commandMenu.position = p;
        }

        KeepCommandMenuOnScreen();
        commandMenu.GetComponent<CommandMenu>().Show(player, forceFocus);
        var view = BattleStage.ViewFor(player);
        if (view != null)
        {
            HideAllTurnShadows();
            view.SetTurnMarker(true);
        }
    }

    /// <summary>
    /// A right-hand margin as a fraction of screen height; on a 1080-high screen the menu's right
    /// edge stays about 41 px from the edge.
    /// </summary>
    private const float CommandFingerRoom = 0.038f;

    private void KeepCommandMenuOnScreen()
    {
        // Only a RectTransform menu can be measured, so anything else is left where it is.
        if (commandMenu is not RectTransform rect) return;

        var canvas = rect.GetComponentInParent<Canvas>();
        var cam = canvas != null && canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
        if (cam == null) return;

        // Width uses the scaler's ShownScale rather than the transform's current scale, times the
        // parent's world scale.
        float scale = rect.TryGetComponent<SmoothScaler>(out var scaler)
            ? Mathf.Abs(scaler.ShownScale.x)
            : 1f;
        float parentScale = rect.parent != null ? rect.parent.lossyScale.x : 1f;
        float width = rect.rect.width * scale * parentScale;
        // The right edge lies width × (1 − pivot.x) along the menu's right axis; a width of 200
        // with pivot 0.5 puts it 100 to the right of the position.
        var rightEdge = rect.position + rect.right * (width * (1f - rect.pivot.x));
        var screen = cam.WorldToScreenPoint(rightEdge);
        float maxRight = Screen.width - CommandFingerRoom * Screen.height;

        // Nothing moves when the edge is behind the camera or already inside the margin.
        if (screen.z <= 0f || screen.x <= maxRight) return;

        // The edge is moved to the margin at the same screen y and depth, and the whole menu
        // shifts by that world offset.
        var shifted = cam.ScreenToWorldPoint(new Vector3(maxRight, screen.y, screen.z));
        rect.position += shifted - rightEdge;
    }

    public void HideCommandMenu()
    {
        // Only a party unit acting now loses its turn marker; enemies never get one from this
        // class.
        commandMenu.GetComponent<CommandMenu>().Hide();
        var active = BattleController.Instance?.currentUnit;
        if (active != null && !active.IsEnemy)
            BattleStage.ViewFor(active)?.SetTurnMarker(false);
    }

    public void ShowCommandListMenu(
        BattlePlayer player,
        bool showItems = false,
        string preselectId = null)
    {
        commandListMenu.GetComponent<CommandListMenu>()
            .Show(player, showItems, preselectId);
    }

    public void HideCommandListMenu()
    {
        commandListMenu.GetComponent<CommandListMenu>().Hide();
    }

    /// <summary>
    /// Appends to _victoryItemEntries and _victoryLootRows, which OnVictory clears first. Drops
    /// that cannot be built are skipped and get no row.
    /// </summary>
    public void PopulateVictoryItems(List<string> loot)
    {
        if (loot == null) return;

        // Rows are created hidden and revealed one by one.
        var pending = new List<(GameObject go, CanvasGroup group, bool rare)>();

        foreach (string drop in loot)
        {
            bool isRare = LootRoller.IsRareItemId(drop);
            bool isDiscovery = ProfileService.WasDiscoveredThisBattle(drop);
            var go = CreateVictoryItemEntry(drop, isRare, isDiscovery, out var item);
            if (go == null) continue;

            _victoryItemEntries.Add(go);
            _victoryLootRows.Add((go, item));

            var group = go.GetComponent<CanvasGroup>();
            if (group == null) group = go.AddComponent<CanvasGroup>();
            // Rows start invisible at 80% scale; the reveal coroutine brings them to full alpha
            // and scale.
            group.alpha = 0f;
            go.transform.localScale = Vector3.one * 0.8f;
            pending.Add((go, group, isRare));
        }

        // Progression announcements join the same list.
        foreach (var (key, line) in MetaProgression.TakeAnnouncements()
                      .Concat(JobMastery.TakeAnnouncements()))
        {
            // Announcement rows go into _victoryItemEntries but not _victoryLootRows, so the loot
            // picker never receives them.
            var announcement = CreateAnnouncementEntry(key, line);
            if (announcement == null) continue;

            _victoryItemEntries.Add(announcement);
            var announcementGroup = announcement.GetComponent<CanvasGroup>();
            if (announcementGroup == null) announcementGroup = announcement.AddComponent<CanvasGroup>();
            announcementGroup.alpha = 0f;
            announcement.transform.localScale = Vector3.one * 0.8f;
            // Announcements reveal with the rare delay.
            pending.Add((announcement, announcementGroup, true));
        }

        // The reveal starts only when there is something to show; _victoryRevealPending keeps the
        // list so FinishVictoryReveal can complete it.
        if (pending.Count > 0)
        {
            _victoryRevealPending = pending;
            _victoryRevealRoutine = StartCoroutine(RevealVictoryItems(pending));
        }
    }

    /// <summary>
    /// Stops the reveal and shows every pending row at once.
    /// </summary>
    private void FinishVictoryReveal()
    {
        // Stopping first keeps the coroutine from altering rows after they are snapped to their
        // final state.
        if (_victoryRevealRoutine != null)
        {
            StopCoroutine(_victoryRevealRoutine);
            _victoryRevealRoutine = null;
        }
        if (_victoryRevealPending == null) return;
        foreach (var (go, group, _) in _victoryRevealPending)
        {
            // Rows destroyed since the reveal began are skipped.
            if (go == null || group == null) continue;
            group.alpha = 1f;
            go.transform.localScale = Vector3.one;
        }
        _victoryRevealPending = null;
    }

    /// <summary>
    /// Wraps the line in a TMP color tag using the pending-selection color, or a fixed fallback hex
    /// when that color is missing or fully transparent. The row object is named after the
    /// announcement key.
    /// </summary>
    private GameObject CreateAnnouncementEntry(string key, string line)
    {
        if (victoryItemEntryPrefab == null || victoryItemEntryContainer == null)
            return null;

        var go = Instantiate(victoryItemEntryPrefab, victoryItemEntryContainer);
        ClearRowBox(go);
        go.name = key;

        var nameText = go.transform.Find("Name")?.GetComponent<TMP_Text>();
        if (nameText != null)
        {
            var accent = MasterSettings.Instance?.colorSettings?.pendingSelectionColor;
            string hex = accent.HasValue && accent.Value.a > 0f
                ? ColorUtility.ToHtmlStringRGB(accent.Value)
                : "D9AD40";
            nameText.text = $"<color=#{hex}>{line}</color>";
        }

        // Announcements have no icon.
        var icon = go.transform.Find("Icon")?.GetComponent<Image>();
        if (icon != null) icon.enabled = false;

        return go;
    }

    /// <summary>
    /// Builds a loot row from a "type:id" drop id.
    /// </summary>
    private GameObject CreateVictoryItemEntry(string itemId, bool isRare, bool isNew, out ItemJson json)
    {
        // Set first so the out value is defined on every early return.
        json = null;
        if (string.IsNullOrEmpty(itemId)) return null;

        // Only the first two colon-separated parts are read: "a:b:c" gives type a and id b.
        string[] parts = itemId.Split(':');
        if (parts.Length < 2)
        {
            Debug.LogWarning($"Malformed drop id: {itemId}");
            return null;
        }

        string type = parts[0];
        string id = parts[1];

        switch (type)
        {
            // Consumables resolve through their Json; armor and chest share the chest lookup; any
            // other type logs a warning and yields no row.
            case "consumable":
                json = GameDatabase.Instance.GetConsumable(id)?.Json;
                break;
            case "weapon":
                json = GameDatabase.Instance.GetWeapon(id);
                break;
            case "armor":
            case "chest":
                json = GameDatabase.Instance.GetChest(id);
                break;
            case "offhand":
                json = GameDatabase.Instance.GetOffhand(id);
                break;
            case "relic":
                json = GameDatabase.Instance.GetRelic(id);
                break;
            case "keyitem":
                json = GameDatabase.Instance.GetKeyItem(id);
                break;
            default:
                Debug.LogWarning($"Unknown drop type: {type}");
                return null;
        }

        // An id the database does not know also yields no row.
        if (json == null)
        {
            Debug.LogWarning($"No header found for {itemId}");
            return null;
        }

        var go = Instantiate(victoryItemEntryPrefab, victoryItemEntryContainer);
        ClearRowBox(go);

        var nameText = go.transform.Find("Name")?.GetComponent<TMP_Text>();
        if (nameText != null)
        {
            nameText.text = json.displayName;

            // Rares use the JP text color; new items get a NEW tag.
            if (isRare)
            {
                // The rare color is used only when it exists and is not fully transparent.
                var rare = MasterSettings.Instance?.colorSettings?.jpTextColor;
                if (rare.HasValue && rare.Value.a > 0f)
                    nameText.color = rare.Value;
            }
            if (isNew)
            {
                var accent = MasterSettings.Instance?.colorSettings?.pendingSelectionColor;
                string hex = accent.HasValue && accent.Value.a > 0f
                    ? ColorUtility.ToHtmlStringRGB(accent.Value)
                    : "D9AD40";
                // The NEW tag follows two spaces at 80% size, in the same color as announcements.
                nameText.text += $"  <color=#{hex}><size=80%>NEW</size></color>";
            }
        }

        var icon = go.transform.Find("Icon")?.GetComponent<Image>();
        // The icon lookup uses the item's iconId.
        ItemIconLibrary.Apply(icon, json.iconId);

        return go;
    }

    // Rows pop in one after another; rare rows wait a little longer.
    private IEnumerator RevealVictoryItems(List<(GameObject go, CanvasGroup group, bool rare)> pending)
    {
        foreach (var (go, group, rare) in pending)
        {
            // Rows destroyed before their turn are skipped without waiting.
            if (go == null || group == null) continue;

            yield return new WaitForSeconds(rare ? LootRevealStagger + RareRevealExtraDelay : LootRevealStagger);
            // A row destroyed during its wait ends the coroutine.
            if (go == null || group == null) yield break;

            float t = 0f;
            while (t < LootRevealPop)
            {
                t += Time.deltaTime;
                // k goes from 0 to 1 over LootRevealPop; halfway through, the row is at alpha 0.5
                // and scale 0.9.
                float k = Mathf.Clamp01(t / LootRevealPop);
                group.alpha = k;
                go.transform.localScale = Vector3.one * Mathf.Lerp(0.8f, 1f, k);
                yield return null;
            }
            // Snapped to the exact end values, since the last frame's k may fall short of 1.
            group.alpha = 1f;
            go.transform.localScale = Vector3.one;

            // The picker is told about a row only once it is fully shown.
            if (victoryPanel.TryGetComponent<VictoryLootPicker>(out var picker)) picker.OnRowRevealed(go);
        }
        // Cleared at the natural end so FinishVictoryReveal has nothing left to stop.
        _victoryRevealRoutine = null;
        _victoryRevealPending = null;
    }

    private static void ClearRowBox(GameObject row)
    {
        // Loot rows have a transparent background.
        var bg = row != null ? row.transform.Find("Background")?.GetComponent<Image>() : null;
        // The Background child, when present, is made fully transparent.
        if (bg != null) bg.color = Color.clear;
    }

    private static string ExpHeader(int exp)
    {
        // Formats the EXP total with the shared rewards style.
        return BattleHudStyle.RewardsTotal("EXP", exp, BattleHudStyle.RewardsExp);
    }

    private static string JpHeader(int jp)
    {
        // Formats the JP total with the shared rewards style.
        return BattleHudStyle.RewardsTotal("JP", jp, BattleHudStyle.RewardsJp);
    }

    private IEnumerator AnimateHeaderTotals(int totalExp, int totalJp, float duration = 0.6f)
    {
        yield return new WaitForSeconds(1f);

        float t = 0f;
        while (t < duration)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / duration);
            float exp = Mathf.Lerp(totalExp, 0f, k);
            float jp = Mathf.Lerp(totalJp, 0f, k);

            headerExpText.text = ExpHeader(Mathf.CeilToInt(exp));
            headerJpText.text = JpHeader(Mathf.CeilToInt(jp));

            yield return null;
        }

        headerExpText.text = ExpHeader(0);
        headerJpText.text = JpHeader(0);
    }

    /// <summary>
    /// Records the unit for the next strip slide, parks the pointer on the unit's anchor and hides
    /// it, removes a party unit's marker, and hides the command menu.
    /// </summary>
    public void OnTurnEnd(BattleUnit unit)
    {
        if (unit != null)
            spentTurns.Add(unit);

        pointer.position = GetPredictedPointerAnchorPosition(unit);
        pointer.gameObject.SetActive(false);
        if (unit != null && !unit.IsEnemy)
            BattleStage.ViewFor(unit)?.SetTurnMarker(false);

        commandMenu.GetComponent<CommandMenu>().Hide();
    }

    /// <summary>
    /// The unit the pointer follows. It is set by OnTurnBegin and HighlightMemberForLevelUp and
    /// never cleared here; the pointer's active state alone gates LateUpdate.
    /// </summary>
    private BattleUnit pointerUnit;

    /// <summary>
    /// Keeps the pointer on the acting unit's anchor after layout updates.
    /// </summary>
    private void LateUpdate()
    {
        // Runs after layout and animation updates so the pointer follows an anchor that moved this
        // frame.
        if (pointer == null || pointerUnit == null || !pointer.gameObject.activeSelf) return;
        pointer.position = GetPredictedPointerAnchorPosition(pointerUnit);
    }

    /// <summary>Pointer anchor for a unit, or the pointer's current position when it has none.</summary>
    private Vector3 GetPredictedPointerAnchorPosition(BattleUnit unit)
    {
        // The Vector2 cast drops z, so the pointer sits at world z 0. With no anchor, the current
        // position is returned and the pointer stays put.
        var target = BattleStage.HudAnchor(unit, BattleAnchor.TurnPointer);
        return target != null ? (Vector3)(Vector2)target.position
            : (pointer != null ? pointer.position : Vector3.zero);
    }

    /// <summary>
    /// Records the unit's charge as spent for the next strip slide and hides the pointer.
    /// </summary>
    public void OnActionBegin(BattleUnit unit)
    {
        if (unit != null)
            spentCharges.Add(unit);

        pointer.gameObject.SetActive(false);

        // Clear any hover styling left on the strip.
        foreach (var go in turnEntries)
        {
            // Entries without a TurnEntry are skipped.
            var te = go.GetComponent<TurnEntry>();
            te?.OnUnhovered();
        }
    }

    public void OnPlayerTurnBegin(BattlePlayer player)
    {
        // Unit info locked open: the command menu stays closed until the lock drops.
        if (UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked) return;

        // Don't open commands over the victory UI.
        if (IsVictoryScreenShowing) return;

        // Auto-battle picks this turn itself.
        if (AutoBattle.WillPick(player)) return;

        // Focus is forced on the menu so input goes to it at turn start.
        ShowCommandMenu(player, forceFocus: true);

        // The tutorial hook runs only when the menu has actually opened.
        TutorialTips.OnBattleInputWindow();

        // Hover whatever enemy is under the mouse at turn start.
        StartCoroutine(ForceHoverAtTurnBegin());
    }

    private IEnumerator ForceHoverAtTurnBegin()
    {
        // Waits a frame, then skips the hover when the pointer is over UI.
        yield return null;

        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
            yield break;

        var cam = BattleStage.Current?.StageCamera;
        if (cam == null) yield break;

        // Casts a ray from the stage camera through the mouse; only a living enemy view (HP of 1
        // or more) is hovered.
        if (Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition), out var hit))
        {
            var view = hit.collider.GetComponentInParent<IBattleUnitView>();
            if (view != null && view.Unit.IsEnemy && view.Unit.CurrHP >= 1)
                view.OnHovered();
        }
    }

    #endregion
    
    /// <summary>
    /// Fills every slot in order, padding past the forecast's end with empty events. A slot is a
    /// continuation when it is a charge completion belonging to a clone of previewedUnit.
    /// </summary>
    public void UpdateTurnList(IReadOnlyList<ForecastEvent> forecastEvents, BattleUnit previewedUnit = null)
    {
        // Snapshot the current entries so the slide can compare before and after.
        var before = new ForecastEvent[turnEntries.Length];
        // The old forecasts are kept so SlideTurnEntries can compare them with the new ones.
        for (int i = 0; i < turnEntries.Length; i++)
            before[i] = turnEntries[i].GetComponent<TurnEntry>().Forecast;

        for (int i = 0; i < turnEntries.Length; i++)
        {
            var forecast = (forecastEvents != null && i < forecastEvents.Count)
                ? forecastEvents[i]
                : new ForecastEvent { Unit = null, Action = null, IsChargeCompletion = false };

            bool isContinuation = previewedUnit != null
                && forecast.Unit != null
                && forecast.Unit.UnpreviewedUnit == previewedUnit
                && forecast.IsChargeCompletion;

            turnEntries[i].GetComponent<TurnEntry>().UpdateTurnEntry(forecast, isContinuation);
        }

        // Re-apply the hover tint the update washed out.
        if (turnListTintUnit != null)
            foreach (var te in GetTurnEntriesFor(turnListTintUnit))
                te.EnableHoverTint();

        // Runs after the tint is restored, with the snapshot taken before the rewrite.
        SlideTurnEntries(before);
    }

    // Same unit (clones folded to their source) and same kind of event.
    private static bool SameEvent(ForecastEvent a, ForecastEvent b)
    {
        // Null or unit-less events never match anything, including each other.
        return a != null && b != null && LiveUnit(a) != null
            && LiveUnit(a) == LiveUnit(b)
            && a.IsChargeCompletion == b.IsChargeCompletion;
    }

    /// <summary>
    /// For each filled new slot, decides whether it is an old event (slide from its old slot) or a
    /// new one (nudge in). It does this in three steps: a vote on the tick shift, a strict match,
    /// and a nearest-slot fallback.
    /// </summary>
    private void SlideTurnEntries(ForecastEvent[] before)
    {
        int n = turnEntries.Length;
        var after = new ForecastEvent[n];
        for (int i = 0; i < n; i++)
            after[i] = turnEntries[i].GetComponent<TurnEntry>().Forecast;

        // Rows whose turn or charge was spent since the last update have no
        // successor in the new strip.
        var spentRows = new bool[n];
        for (int i = 0; i < n; i++)
        {
            var unit = LiveUnit(before[i]);
            // Removing the unit from its set means only the first old row of that unit and kind is
            // marked spent. If a unit's turn ended and it held old slots 0 and 3, only slot 0
            // counts as gone.
            if (unit != null && (before[i].IsChargeCompletion ? spentCharges : spentTurns).Remove(unit))
                spentRows[i] = true;
        }
        // Both sets are cleared on every update, so records never carry over to a later one.
        spentTurns.Clear();
        spentCharges.Clear();

        // Vote on how many ticks the strip advanced; ties go to the smaller delta.
        int BestDelta()
        {
            // Every pair of a live old row and a new row with the same event votes for how far the
            // tick count dropped; negative drops don't vote. Events at 5→2 and 9→6 both vote 3, so
            // the delta is 3. With no votes it is 0.
            var votes = new Dictionary<int, int>();
            for (int b = 0; b < n; b++)
                for (int a = 0; a < n; a++)
                {
                    if (spentRows[a] || !SameEvent(before[a], after[b])) continue;
                    int d = before[a].TicksUntilEvent - after[b].TicksUntilEvent;
                    if (d >= 0) votes[d] = votes.TryGetValue(d, out var c) ? c + 1 : 1;
                }
            // bestCount starts at 0, so any vote beats the initial state.
            int bestDelta = 0, bestCount = 0;
            foreach (var kv in votes)
                if (kv.Value > bestCount || (kv.Value == bestCount && kv.Key < bestDelta))
                {
                    bestDelta = kv.Key;
                    bestCount = kv.Value;
                }
            return bestDelta;
        }
        int delta = BestDelta();

        // Pass 1 — match each new row to an old row of the same event that
        // moved by the voted delta (within one tick).
        var popFrom = new int[n];
        for (int i = 0; i < n; i++) popFrom[i] = -1;
        // The tolerance is one tick either way. Each old row is used by at most one new row, and
        // the first qualifying old row in index order wins.
        for (int b = 0; b < n; b++)
            for (int a = 0; a < n && popFrom[b] < 0; a++)
                if (!spentRows[a] && SameEvent(before[a], after[b])
                    && Mathf.Abs(before[a].TicksUntilEvent - delta - after[b].TicksUntilEvent) <= 1)
                {
                    popFrom[b] = a;
                    spentRows[a] = true;
                }

        // Pass 2 — unmatched rows take the nearest remaining old row of the
        // same event that is still ahead after the shift.
        for (int b = 0; b < n; b++)
        {
            // Empty slots and slots already matched are skipped.
            if (popFrom[b] >= 0 || after[b]?.Unit == null) continue;
            int bestA = -1;
            for (int a = 0; a < n; a++)
                if (!spentRows[a] && SameEvent(before[a], after[b])
                    && before[a].TicksUntilEvent - delta >= 0)
                    if (bestA < 0 || Mathf.Abs(a - b) < Mathf.Abs(bestA - b))
                        bestA = a;
            if (bestA >= 0)
            {
                popFrom[b] = bestA;
                spentRows[bestA] = true;
            }
        }

        // Filled-slot counts before and after; grew is used only for the Smash nudge.
        int beforeCount = 0, afterCount = 0;
        for (int i = 0; i < n; i++)
        {
            if (before[i]?.Unit != null) beforeCount++;
            if (after[i]?.Unit != null) afterCount++;
        }
        bool grew = afterCount > beforeCount;

        // Matched rows slide from their old slot; new rows come in from a neighbour.
        for (int i = 0; i < n; i++)
        {
            if (after[i]?.Unit == null) continue;

            var entry = turnEntries[i].GetComponent<TurnEntry>();
            var t = turnEntries[i].transform;

            if (popFrom[i] >= 0)
            {
                // Slots that kept their event in place do not animate.
                if (popFrom[i] != i)
                    entry.SlideFrom(t.InverseTransformPoint(turnEntries[popFrom[i]].transform.position), false);
            }
            else
            {
                // A new row enters from the next slot's position; the last slot uses the mirrored
                // offset of the previous slot, so it still comes from the far side. A single-slot
                // strip gets a zero offset.
                int sibling = i + 1 < n ? i + 1 : i - 1;
                var nudge = sibling >= 0 ? t.InverseTransformPoint(turnEntries[sibling].transform.position) : Vector3.zero;
                if (sibling < i) nudge = -nudge;
                // Under the Smash HUD a new row slides in from the previous slot only when the
                // strip grew; otherwise its offset is zero.
                if (SmashHud.On)
                {
                    int previous = i > 0 ? i - 1 : -1;
                    nudge = grew && previous >= 0
                        ? t.InverseTransformPoint(turnEntries[previous].transform.position)
                        : Vector3.zero;
                }
                entry.SlideFrom(nudge, true);
            }
        }
    }
}
