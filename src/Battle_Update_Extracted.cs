/*
 * Lays out and drives parts of a battle screen's UI in Unity. HandheldBattleHud rescales the HUD
 * panels to the container's current size. HoverHandler forwards pointer and selection events to an
 * IHoverTarget. InfoBoxController shows one message chosen from stacked override, hover and locked
 * layers. It also gives its keyword boxes three on-screen lookups to route around: the open
 * command list, the screen paths of line fingers, and the area of the side being aimed at.
 * IntentLineGraphic builds a blocky arrow mesh from a world path. MultiTargetPrompt follows the
 * hovered unit's finger while a toggleable action is being aimed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Nothing happens until Bind supplies a container. After that, LateUpdate refits only when the
/// container's size changes, and every panel scale it sets is capped at 1.25.
/// </summary>
public class HandheldBattleHud : MonoBehaviour
{
    // Reference distance by which panels lift from their screen edge.
    private const float EdgeMargin = 12f;
    // Gap between the two lower panels, in canvas units.
    private const float PanelGap = 16f;
    // Gap between the turns list and the lower area, in canvas units.
    private const float StackGap = 12f;

    private RectTransform container;
    /// <summary>
    /// Starts negative, so the first positive container size always differs from it and triggers a
    /// fit.
    /// </summary>
    private Vector2 fittedSize = new Vector2(-1f, -1f);
    private RectTransform upperUI;
    private RectTransform lowerUI;
    private RectTransform leftUI;
    private RectTransform turnsList;
    private RectTransform lowerEnemy;
    private RectTransform lowerParty;

    // Finds the named panels and pivots each at its screen corner.
    public void Bind(RectTransform screenUIContainer, RectTransform lowerEnemyUI, RectTransform lowerPartyUI)
    {
        container = screenUIContainer;
        lowerEnemy = lowerEnemyUI;
        lowerParty = lowerPartyUI;
        if (container == null)
        {
            return;
        }

        upperUI = container.Find("Upper UI") as RectTransform;
        lowerUI = container.Find("Lower UI") as RectTransform;
        leftUI = container.Find("Left UI") as RectTransform;
        // Transform.Find with a plain name searches direct children only, so the list must sit
        // directly under the left panel.
        turnsList = leftUI != null ? leftUI.Find("TurnsList") as RectTransform : null;
        // RectTransform scaling happens about the pivot, so after this the upper panel grows down
        // from its top centre and the left panel grows from its top-left corner, keeping both on
        // their edges.
        SetPivotKeepingRect(upperUI, new Vector2(0.5f, 1f));
        SetPivotKeepingRect(leftUI, new Vector2(0f, 1f));
    }

    private void LateUpdate()
    {
        if (container == null)
        {
            return;
        }

        Vector2 size = container.rect.size;
        // Skips sizes that are not positive yet, and changes smaller than 0.1 units, since a
        // squared distance of 0.01 equals a distance of 0.1.
        if (size.x <= 0f || size.y <= 0f || (size - fittedSize).sqrMagnitude < 0.01f)
        {
            return;
        }
        // Recorded before fitting, so the next frame compares against this size.
        fittedSize = size;
        Fit(size);
    }

    // Fits every panel to the container's size; runs only when that size changes.
    private void Fit(Vector2 size)
    {
        // The lower panels go first because their top sets how much height is left for the upper
        // and left panels. For example, height 600 with lowerTop 200 leaves upperMax = 388.
        float lowerTop = FitLowerPanels(size.x);
        float upperMax = size.y - lowerTop - EdgeMargin;

        if (upperUI != null)
        {
            float depth = DepthBelowTop(upperUI);
            // For example, a depth of 400 with upperMax 388 gives a scale of 0.97, and a depth of
            // 300 gives 1.29, capped to 1.25. A panel with nothing below its top gets 1.25.
            SetScale(upperUI, depth > 0f ? Mathf.Min(1.25f, upperMax / depth) : 1.25f);
        }

        // The left stack's visible height is its list only, and the list
        // sits below its UI container, which has no height of its own.
        if (leftUI != null && turnsList != null)
        {
            // Distance from the left panel's top to the list's bottom edge, in the left panel's
            // unscaled units, using the list's position and rect only.
            float drop = leftUI.rect.yMax - (turnsList.localPosition.y + turnsList.rect.yMin);
            // The panel's offset down from its anchor, taken as the negated anchored y.
            float topY = -leftUI.anchoredPosition.y;
            // When drop is not positive, the current scale is kept and still used for the
            // horizontal placement below.
            float scale = leftUI.localScale.x;
            if (drop > 0f)
            {
                // The offset plus the scaled drop must fit in upperMax. For example, (388 - 40) /
                // 300 = 1.16.
                scale = Mathf.Min(1.25f, (upperMax - topY) / drop);
                SetScale(leftUI, scale);
            }

            // The scaled list's left edge, as the panel's pivot sees it.
            float visibleLeft = turnsList.localPosition.x + turnsList.rect.xMin;
            // Puts the scaled list edge EdgeMargin from the anchor. For example, scale 1.16 with
            // visibleLeft -20 gives x = 12 + 23.2 = 35.2.
            leftUI.anchoredPosition = new Vector2(EdgeMargin - scale * visibleLeft, leftUI.anchoredPosition.y);
        }
    }

    // The two lower panels scale together to fit the width between the
    // edge margins, less the gap between them.
    private float FitLowerPanels(float width)
    {
        if (lowerUI == null || lowerEnemy == null || lowerParty == null)
        {
            return 0f;
        }
        // Zeroes the lower area's horizontal offset and width delta, so its horizontal extent
        // comes from its anchors alone.
        lowerUI.anchoredPosition = new Vector2(0f, lowerUI.anchoredPosition.y);
        lowerUI.sizeDelta = new Vector2(0f, lowerUI.sizeDelta.y);

        float combined = lowerEnemy.rect.width + lowerParty.rect.width;
        // For example, width 800 leaves 800 - 24 - 16 = 760, and panels totalling 640 wide give a
        // factor of 1.1875.
        float factor = Mathf.Min(1.25f, (width - EdgeMargin * 2f - PanelGap) / combined);
        // The enemy panel takes +EdgeMargin in x and the party panel -EdgeMargin, so they pull in
        // from opposite sides. Both lift EdgeMargin in y.
        lowerEnemy.anchoredPosition = new Vector2(EdgeMargin, EdgeMargin);
        lowerParty.anchoredPosition = new Vector2(-EdgeMargin, EdgeMargin);
        SetScale(lowerEnemy, factor);
        SetScale(lowerParty, factor);

        float tallest = Mathf.Max(lowerEnemy.rect.height, lowerParty.rect.height);
        // The lower area's y offset, plus the margin, plus the taller panel's scaled height. For
        // example, 0 + 12 + 160 × 1.1875 = 202.
        return lowerUI.anchoredPosition.y + EdgeMargin + tallest * factor;
    }

    // How far below the parent's top edge its lowest direct child reaches,
    // in the parent's own units.
    private static float DepthBelowTop(RectTransform parent)
    {
        float depth = 0f;
        // Only direct children count, and their scale and rotation are ignored. With no
        // RectTransform children the result is 0.
        foreach (Transform child in parent)
        {
            if (child is RectTransform rt)
            {
                // A child's bottom edge in parent space is its local y plus its rect's yMin.
                depth = Mathf.Max(depth, parent.rect.yMax - (rt.localPosition.y + rt.rect.yMin));
            }
        }
        return depth;
    }

    private static void SetScale(Transform t, float scale)
    {
        // Only x and y change; the z scale is kept.
        t.localScale = new Vector3(scale, scale, t.localScale.z);
    }

    // Moves a panel's pivot without moving it on screen.
    private static void SetPivotKeepingRect(RectTransform rt, Vector2 pivot)
    {
        if (rt == null)
        {
            return;
        }

        // For example, a 200×100 rect moved from pivot (0.5, 0.5) to (0.5, 1) has delta (0, 0.5),
        // so it shifts by (0, 50). Changing the pivot alone would move the rect by that amount,
        // and adding it back cancels the move.
        Vector2 delta = pivot - rt.pivot;
        rt.pivot = pivot;
        rt.anchoredPosition += Vector2.Scale(delta, rt.rect.size);
    }
}

/// <summary>
/// Each event first yields to HoverSelectable when that class manages this handler. Pointer enters
/// are also dropped in keyboard mode, while an action is in progress, or while the status display
/// is locked. Select and deselect pass without those checks.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class HoverHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
{
    private IHoverTarget target;

    void Awake()
    {
        // A missing target only logs a warning; every later call uses ?., so the handler then does
        // nothing.
        target = GetComponent<IHoverTarget>();
        if (target == null)
            Debug.LogWarning(name + " has UIHoverHandler but no IHoverTarget attached.");
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (HoverSelectable.Manages(this))
            return;
        if (CursorModeService.IsKeyboardModeActive)
            return;
        if (BattleController.Instance != null && BattleController.Instance.isActionInProgress) return;
        if (UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked)
            return;
        target?.OnHovered();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (HoverSelectable.Manages(this))
            return;
        // Pointer exits count only when CursorModeService allows it, so hovers kept by other input
        // modes survive the pointer leaving.
        if (!CursorModeService.PointerExitCounts)
            return;
        if (UnitStatusDisplay.Instance != null && UnitStatusDisplay.Instance.IsLocked)
            return;
        target?.OnUnhovered();
    }

    public void OnSelect(BaseEventData eventData)
    {
        if (HoverSelectable.Manages(this))
            return;
        target?.OnHovered();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        if (HoverSelectable.Manages(this))
            return;
        target?.OnUnhovered();
    }

    /// <summary>
    /// Sends an unhover when the object is disabled, so the target is not left hovered.
    /// </summary>
    void OnDisable()
    {
        if (HoverSelectable.Manages(this))
            return;
        target?.OnUnhovered();
    }
}

/// <summary>
/// Every setter and clearer calls UpdateDisplay, which shows the winning message or starts hiding
/// the box. The winner is the top override, then hover, then locked.
/// </summary>
public class InfoBoxController : MonoBehaviour
{
    /// <summary>
    /// Awake assigns it, so the last one awakened wins. OnDestroy clears it only if it still points
    /// at this instance.
    /// </summary>
    public static InfoBoxController Instance { get; private set; }

    [SerializeField] private AdvancedTextDisplayer textDisplayer;
    [SerializeField] private float shrinkDelay = 0.25f;

    private SmoothScaler scaler;
    private UnityEngine.Coroutine hideRoutine;

    private string lockedMessage;
    private string hoverMessage;
    // Override messages stack up; the top of the stack shows.
    private readonly Stack<string> overrideMessages = new Stack<string>();
    /// <summary>
    /// True only for the length of the UpdateDisplay call inside ClearOverrideMessage.
    /// </summary>
    private bool forceInstantHide;

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    private void Awake()
    {
        Instance = this;

        scaler = GetComponent<SmoothScaler>();
        // Starts hidden. HideInstant also wipes every message layer.
        HideInstant();
    }

    // What the box is showing now.
    public string CurrentMessage => ShownOverride ?? hoverMessage ?? lockedMessage;

    /// <summary>
    /// Static and shared by all instances. Setting it does not redraw the box; the next
    /// UpdateDisplay picks it up.
    /// </summary>
    public static bool HideOverrides { get; set; }

    public void SetHoverMessage(string text)
    {
        hoverMessage = text;
        UpdateDisplay();
    }

    public void ClearHoverMessage()
    {
        hoverMessage = null;
        UpdateDisplay();
    }

    public void SetLockedMessage(string text)
    {
        lockedMessage = text;
        UpdateDisplay();
    }

    public void ClearLockedMessage()
    {
        lockedMessage = null;
        UpdateDisplay();
    }

    public void SetOverrideMessage(string text)
    {
        // Null or empty text is not pushed, but the display still refreshes.
        if (!string.IsNullOrEmpty(text))
            overrideMessages.Push(text);
        UpdateDisplay();
    }

    public void ClearOverrideMessage(bool instantHide = false)
    {
        // Pops whatever is on top, not a matching text. Pushing A then B and clearing once shows A
        // again. A clear on an empty stack only refreshes.
        if (overrideMessages.Count > 0)
            overrideMessages.Pop();
        forceInstantHide = instantHide;
        UpdateDisplay();
        forceInstantHide = false;
    }

    // The top override wins over hover and locked messages unless overrides
    // are hidden.
    private string ShownOverride =>
        HideOverrides || overrideMessages.Count == 0 ? null : overrideMessages.Peek();

    private void UpdateDisplay()
    {
        // Unity's overloaded equality makes a destroyed component compare equal to null, so calls
        // after destruction stop here.
        if (this == null)
        {
            return;
        }

        string message = ShownOverride ?? hoverMessage ?? lockedMessage;
        if (!string.IsNullOrEmpty(message))
        {
            // Cancels any pending shrink, so a new message is not hidden by an earlier hide
            // request.
            if (hideRoutine != null)
            {
                StopCoroutine(hideRoutine);
                hideRoutine = null;
            }
            gameObject.SetActive(true);
            scaler.Show();
            // The keyword boxes are set up once, on the first non-empty message.
            if (textDisplayer.KeywordBoxes == null)
            {
                textDisplayer.UseKeywordBoxes(440f,
                    KeywordBoxStack.Side.Right,
                    KeywordBoxStack.Side.Left,
                    KeywordBoxStack.Side.Below);
                // The three lookups are handed over as methods rather than as computed values.
                textDisplayer.KeywordBoxes?.SetAvoid("ability list", OpenCommandList);
                textDisplayer.KeywordBoxes?.SetAvoidLines("intent lines", IntentLines);
                textDisplayer.KeywordBoxes?.SetAvoidAreas("aimed side", AimedSide);
                textDisplayer.ColorEstimates = true;
            }
            // Keywords are suppressed whenever the stack is non-empty, even while HideOverrides
            // keeps the override from showing.
            textDisplayer.SuppressKeywords = overrideMessages.Count > 0;
            textDisplayer.DisplayText(message);
        }
        else
        {
            // An override cleared with instantHide disappears at once;
            // otherwise the box shrinks away after a delay.
            if (forceInstantHide)
                HideInstant();
            else
                HideInfo();
        }
    }

    private static RectTransform OpenCommandList()
    {
        var list = BattleView.Instance != null
            ? BattleView.Instance.CommandListMenuRoot as RectTransform
            : null;
        var menu = list != null ? list.GetComponent<CommandListMenu>() : null;
        // Returns the command list root only while its menu reports open; otherwise null.
        return menu != null && menu.IsOpen ? list : null;
    }

    // On-screen paths of the active fingers drawing a line, for the
    // keyword boxes to route clear of.
    private static readonly List<Vector2[]> intentLines = new List<Vector2[]>();

    private static IReadOnlyList<Vector2[]> IntentLines()
    {
        intentLines.Clear();
        var fingers = BattleFingersManager.Instance;
        var camera = BattleStage.Current?.StageCamera;
        if (fingers == null || camera == null)
        {
            return intentLines;
        }
        foreach (var finger in fingers.ActiveFingers)
        {
            if (finger == null || !finger.IsLine || !finger.isActiveAndEnabled)
            {
                continue;
            }
            var path = finger.LinePath;
            // Paths with fewer than two points cannot form a line and are skipped.
            if (path.Count < 2)
            {
                continue;
            }
            var screen = new Vector2[path.Count];
            for (int i = 0; i < path.Count; i++)
            {
                // The screen point's depth is dropped when it is stored as a Vector2.
                screen[i] = camera.WorldToScreenPoint(path[i]);
            }
            intentLines.Add(screen);
        }
        return intentLines;
    }

    // On-screen areas of the units on the side being aimed at while the
    // target selector is active.
    private static readonly List<Rect> aimedSide = new List<Rect>();

    public static IReadOnlyList<Rect> AimedSide()
    {
        aimedSide.Clear();
        var controller = BattleController.Instance;
        var selector = controller != null ? controller.targetSelectorUI : null;
        var camera = BattleStage.Current?.StageCamera;
        // Returns an empty list whenever no selection is under way.
        if (selector == null || !selector.IsSelecting || camera == null)
        {
            return aimedSide;
        }

        // The sides worth avoiding, marked by the hovered unit and the
        // current action's targets or, with nothing hovered, every
        // candidate the selector offers.
        bool foes = false;
        bool party = false;
        void Mark(BattleUnit u)
        {
            if (u == null)
            {
                return;
            }
            if (u.IsEnemy)
            {
                foes = true;
            }
            else
            {
                party = true;
            }
        }
        var hovered = selector.CurrentHoveredUnit;
        // While hovering, the hovered unit's side and the sides of the current action's targets
        // are marked. For example, hovering an enemy while the targets include a party member
        // marks both sides.
        Mark(hovered);
        if (hovered != null)
        {
            if (controller.currentAction?.targets != null)
            {
                foreach (var u in controller.currentAction.targets)
                {
                    Mark(u);
                }
            }
        }
        else
        {
            foreach (var u in selector.Candidates)
            {
                Mark(u);
            }
        }

        // Each drawn figure's screen rect, extended upward by a twentieth
        // of the screen height.
        float panelHeight = Screen.height * 0.05f;
        foreach (var unit in controller.Roster)
        {
            if (unit == null || (unit.IsEnemy ? !foes : !party))
            {
                continue;
            }
            // A unit with no view may still have remains to measure. Units with neither, or
            // without drawn bounds, are skipped.
            var view = BattleStage.ViewOrRemainsFor(unit);
            if (view == null || !view.TryGetDrawnBounds(out var b))
            {
                continue;
            }
            var min = b.min;
            var max = b.max;
            // Bits 0, 1 and 2 of i pick max over min for x, y and z. For example, i = 5 gives
            // (max.x, min.y, max.z).
            for (int i = 0; i < 8; i++)
            {
                boundsCorners[i] = camera.WorldToScreenPoint(new Vector3(
                    (i & 1) == 0 ? min.x : max.x,
                    (i & 2) == 0 ? min.y : max.y,
                    (i & 4) == 0 ? min.z : max.z));
            }
            var lo = (Vector2)boundsCorners[0];
            var hi = lo;
            for (int i = 1; i < 8; i++)
            {
                lo = Vector2.Min(lo, (Vector2)boundsCorners[i]);
                hi = Vector2.Max(hi, (Vector2)boundsCorners[i]);
            }
            // Screen y grows upward, so the extra height goes on hi.y.
            aimedSide.Add(Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y + panelHeight));
        }
        return aimedSide;
    }

    /// <summary>
    /// Scratch buffer for the eight projected corners in AimedSide.
    /// </summary>
    static readonly Vector3[] boundsCorners = new Vector3[8];

    public void HideInfo()
    {
        // Coroutines cannot start on an inactive object, and an inactive box is already hidden.
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        // A second hide restarts the delay instead of stacking two coroutines.
        if (hideRoutine != null)
        {
            StopCoroutine(hideRoutine);
        }

        hideRoutine = StartCoroutine(HideAfterDelay());
    }

    private IEnumerator HideAfterDelay()
    {
        // Unscaled time, so a paused time scale does not hold the box open.
        yield return new WaitForSecondsRealtime(shrinkDelay);
        // Leaves the object active. Only HideInstant deactivates it.
        scaler.Hide();
        hideRoutine = null;
    }

    public void HideInstant()
    {
        if (hideRoutine != null)
        {
            StopCoroutine(hideRoutine);
            hideRoutine = null;
        }

        transform.localScale = Vector3.zero;

        if (TryGetComponent<CanvasGroup>(out var group))
        {
            group.interactable = false;
            group.blocksRaycasts = false;
        }

        gameObject.SetActive(false);
        // Clears every layer, so a later clear cannot bring back old text.
        lockedMessage = null;
        hoverMessage = null;
        overrideMessages.Clear();
    }
}

// Draws a path as square blocks: a black rim, a marching dashed shaft that
// can be revealed progressively, and an arrow head at its far end.
public class IntentLineGraphic : UnityEngine.UI.MaskableGraphic
{
    static readonly Color Rim = new Color(0f, 0f, 0f, RimAlpha);

    Color mainColor = Color.white;
    Color dashColor = Color.grey;
    /// <summary>
    /// Three of every five shaft cells take the main colour and two take the darker dash colour.
    /// </summary>
    private const int DashCycle = 5;
    private const int DashLit = 3;
    /// <summary>
    /// The dash pattern advances one cell per 0.09 seconds of game time.
    /// </summary>
    private const float MarchSeconds = 0.09f;
    const int HeadLength = 3;

    private const float Alpha = 0.8f;
    private const float RimAlpha = 0.95f;
    private const float DashShade = 0.75f;

    /// <summary>
    /// World size of one block. Every block is drawn on the plane at z.
    /// </summary>
    float pixel = 0.01f;
    float z;
    readonly List<Vector2Int> shaft = new List<Vector2Int>();
    readonly HashSet<Vector2Int> lit = new HashSet<Vector2Int>();
    readonly List<Vector2Int> head = new List<Vector2Int>();
    readonly List<Vector2Int> rim = new List<Vector2Int>();
    /// <summary>
    /// Captured only inside SetPath, so the dashes march only while SetPath keeps being called.
    /// </summary>
    int march;
    /// <summary>
    /// A hash of everything the mesh depends on. The vertices are rebuilt only when it changes.
    /// </summary>
    int signature;

    public void SetColor(Color main)
    {
        // Alpha is fixed at 0.8 whatever the input alpha is.
        mainColor = new Color(main.r, main.g, main.b, Alpha);
        dashColor = new Color(main.r * DashShade, main.g * DashShade, main.b * DashShade, Alpha);
        SetVerticesDirty();
    }

    public void SetPath(IReadOnlyList<Vector3> worldPath, float pixelSize, float grow)
    {
        // The floor keeps Cell from dividing by zero.
        pixel = Mathf.Max(pixelSize, 0.0001f);
        z = transform.position.z;

        shaft.Clear();
        // Neighbouring segments share an endpoint cell, and Rasterize skips a cell equal to the
        // last one, so joints are not doubled.
        for (int i = 1; i < worldPath.Count; i++)
        {
            Rasterize(Cell(worldPath[i - 1]), Cell(worldPath[i]), shaft);
        }
        // The growing reveal cuts whole cells off the far end, so the
        // intact shaft stays gap-free while it draws.
        int keep = Mathf.Clamp(Mathf.CeilToInt(shaft.Count * Mathf.Clamp01(grow)), 0, shaft.Count);
        shaft.RemoveRange(keep, shaft.Count - keep);

        // Two wings off the far end, each rasterized from the end out.
        head.Clear();
        if (shaft.Count >= 2)
        {
            var end = shaft[shaft.Count - 1];
            // The direction is taken from up to three cells back; a shorter shaft uses its first
            // cell.
            var prior = shaft[Mathf.Max(0, shaft.Count - 1 - HeadLength)];
            Vector2 dir = ((Vector2)(end - prior)).normalized;
            foreach (float angle in new[] { 135f, -135f })
            {
                Vector2 wing = Quaternion.Euler(0f, 0f, angle) * dir;
                // For example, direction (1, 0) rotated by 135° is about (-0.71, 0.71), which
                // times 3 rounds to (-2, 2), so the wing ends at end + (-2, 2).
                Vector2Int far = end + new Vector2Int(Mathf.RoundToInt(wing.x * HeadLength), Mathf.RoundToInt(wing.y * HeadLength));
                Rasterize(end, far, head);
            }
        }

        lit.Clear();
        // The set merges the shaft and head, dropping cells they share.
        foreach (var c in shaft) lit.Add(c);
        foreach (var c in head) lit.Add(c);

        // A black block around every lit cell.
        rim.Clear();
        var seen = new HashSet<Vector2Int>();
        foreach (var cell in lit)
        {
            for (int ox = -1; ox <= 1; ox++)
                for (int oy = -1; oy <= 1; oy++)
                {
                    var c = new Vector2Int(cell.x + ox, cell.y + oy);
                    // Each unlit cell in a lit cell's 3×3 neighbourhood is added once, tracked by
                    // seen.
                    if (!lit.Contains(c) && seen.Add(c)) rim.Add(c);
                }
        }

        // Including the march step in the hash forces a rebuild at each dash step even when the
        // path is still.
        march = Mathf.FloorToInt(Time.time / MarchSeconds);
        int hash = march;
        hash = hash * 31 + shaft.Count;
        foreach (var c in shaft) hash = hash * 31 + c.GetHashCode();
        hash = hash * 31 + head.Count;
        hash = hash * 31 + pixel.GetHashCode();
        hash = hash * 31 + transform.position.GetHashCode();
        if (hash != signature)
        {
            signature = hash;
            SetVerticesDirty();
        }
    }

    /// <summary>
    /// Counts shaft and head cells; rim cells are not included.
    /// </summary>
    public int BlockCount => lit.Count;

    Vector2Int Cell(Vector3 world)
    {
        // Flooring maps negative coordinates correctly: -0.005 / 0.01 gives cell -1, not 0.
        return new Vector2Int(Mathf.FloorToInt(world.x / pixel), Mathf.FloorToInt(world.y / pixel));
    }

    // Bresenham: every cell the segment passes through.
    static void Rasterize(Vector2Int from, Vector2Int to, List<Vector2Int> into)
    {
        int x = from.x, y = from.y;
        // dy is stored negative, so err = dx + dy balances both axes for every octant. For
        // example, (0,0) to (3,1) yields (0,0), (1,0), (2,1), (3,1).
        int dx = Mathf.Abs(to.x - x), dy = -Mathf.Abs(to.y - y);
        int sx = x < to.x ? 1 : -1, sy = y < to.y ? 1 : -1;
        int err = dx + dy;
        while (true)
        {
            var c = new Vector2Int(x, y);
            if (into.Count == 0 || into[into.Count - 1] != c) into.Add(c);
            if (x == to.x && y == to.y) break;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x += sx; }
            if (e2 <= dx) { err += dx; y += sy; }
        }
    }

    protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper vh)
    {
        vh.Clear();
        // The rim is drawn first, then the shaft, then the head, so later blocks draw over earlier
        // ones. The head's first cell is the shaft's end, which therefore shows the main colour.
        foreach (var cell in rim) AddBlock(vh, cell, Rim);
        for (int i = 0; i < shaft.Count; i++)
        {
            // The second modulo keeps slot in 0–4 when i - march is negative. For example, i = 0
            // and march = 7 give -2, then 3, a dash cell. Raising march by one moves the pattern
            // one cell toward the far end.
            int slot = (((i - march) % DashCycle) + DashCycle) % DashCycle;
            AddBlock(vh, shaft[i], slot < DashLit ? mainColor : dashColor);
        }
        foreach (var cell in head) AddBlock(vh, cell, mainColor);
    }

    void AddBlock(UnityEngine.UI.VertexHelper vh, Vector2Int cell, Color color)
    {
        var rt = rectTransform;
        float x = cell.x * pixel;
        float y = cell.y * pixel;
        int start = vh.currentVertCount;
        Color32 c = color;
        // The block's corners are built in world units on the z plane, then converted into this
        // rect's local space, where the mesh lives.
        vh.AddVert(rt.InverseTransformPoint(new Vector3(x, y, z)), c, Vector2.zero);
        vh.AddVert(rt.InverseTransformPoint(new Vector3(x, y + pixel, z)), c, Vector2.zero);
        vh.AddVert(rt.InverseTransformPoint(new Vector3(x + pixel, y + pixel, z)), c, Vector2.zero);
        vh.AddVert(rt.InverseTransformPoint(new Vector3(x + pixel, y, z)), c, Vector2.zero);
        vh.AddTriangle(start, start + 1, start + 2);
        vh.AddTriangle(start + 2, start + 3, start);
    }
}
// The keyboard/gamepad multi-target prompt: a button icon drawn beside the
// hovered actor's finger while an action that can toggle multi-target is
// being aimed. The icon takes the active tint while multi-target is on.
public class MultiTargetPrompt : MonoBehaviour
{
    [Header("UI References")]
    [SerializeField] private GameObject root;
    [SerializeField] private Image promptIcon;

    [Header("Placement")]
    [Tooltip("Offset from the hovered actor's finger anchor, in canvas units.")]
    [SerializeField] private Vector2 fingerOffset = new Vector2(72f, 0f);

    [Header("Colors")]
    [SerializeField] private Color normalColor = Color.white;
    [Tooltip("Tint while multi-target is currently switched on.")]
    [SerializeField] private Color activeColor = new Color(1f, 0.85f, 0.35f);

    /// <summary>
    /// Remembers the device last used, so the icon is reapplied only when the device changes or a
    /// refresh is forced.
    /// </summary>
    private bool lastPromptWasController;
    private RectTransform rootRect;

    public GameObject Root => root;

    private void Awake()
    {
        if (root == null)
        {
            root = gameObject;
        }
        // Stays null if root has no RectTransform, and PlaceBesideFinger then does nothing.
        rootRect = root.transform as RectTransform;
    }

    private void OnEnable()
    {
        // Subscribed only while enabled; OnDisable unsubscribes.
        KeyBindingManager.BindingsChanged += OnBindingsChanged;
        // Forced, because lastPromptWasController starts false and a matching device would
        // otherwise skip the first icon.
        RefreshPrompt(force: true);
        Refresh();
    }

    private void OnDisable()
    {
        KeyBindingManager.BindingsChanged -= OnBindingsChanged;
    }

    private void OnBindingsChanged()
    {
        RefreshPrompt(force: true);
    }

    private void Update()
    {
        Refresh();
    }

    private void Refresh()
    {
        RefreshPrompt();
        var action = CurrentToggleableAction();
        // A hovered unit only counts while a toggleable action is being aimed.
        var hovered = action != null ? HoveredUnit() : null;
        if (root == gameObject)
        {
            // Deactivating this object would stop Update, so only the icon is toggled.
            if (promptIcon != null && promptIcon.enabled != (hovered != null))
            {
                promptIcon.enabled = hovered != null;
            }
        }
        else if (root != null && root.activeSelf != (hovered != null))
        {
            root.SetActive(hovered != null);
        }
        if (hovered == null)
        {
            return;
        }

        if (promptIcon != null)
        {
            // The tint is set only while the prompt is shown.
            promptIcon.color = action.IsMultiTargetToggled ? activeColor : normalColor;
        }

        PlaceBesideFinger(hovered);
    }

    private static ActionInstance CurrentToggleableAction()
    {
        var controller = BattleController.Instance;
        if (controller == null || !controller.IsTargetSelecting)
        {
            return null;
        }
        var action = controller.currentAction;
        if (action == null)
        {
            return null;
        }
        // These four targeting rules are the ones this prompt treats as toggleable; any other rule
        // hides it.
        switch (action.Targeting)
        {
            case TargetingRule.OptionalAlly:
            case TargetingRule.Friendlies:
            case TargetingRule.Foes:
            case TargetingRule.All:
                return action;
            default:
                return null;
        }
    }

    private static BattleUnit HoveredUnit()
    {
        var selector = BattleController.Instance?.targetSelectorUI;
        // Only units with a live view count.
        var unit = selector != null ? selector.CurrentHoveredUnit : null;
        // A hovered unit with no view gives null, which hides the prompt.
        return unit != null && BattleStage.ViewFor(unit) != null ? unit : null;
    }

    private void PlaceBesideFinger(BattleUnit unit)
    {
        if (rootRect == null)
        {
            return;
        }
        var parent = rootRect.parent as RectTransform;
        var camera = Camera.main;
        if (parent == null || camera == null)
        {
            return;
        }

        var canvas = parent.GetComponentInParent<Canvas>();
        // Camera.main projects the finger into screen space. The canvas camera, null for an
        // overlay canvas, maps that point into the parent's space.
        Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera
            : null;

        var finger = BattleStage.HudAnchor(unit, BattleAnchor.Finger);
        if (finger == null)
        {
            return;
        }

        Vector2 screen = camera.WorldToScreenPoint(finger.position);
        // If the point cannot be mapped, the previous position is kept.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, cam, out var point))
        {
            rootRect.anchoredPosition = point + fingerOffset;
        }
    }

    private void RefreshPrompt(bool force = false)
    {
        if (promptIcon == null)
        {
            return;
        }

        bool usingController = CursorModeService.UsingController;
        if (!force && usingController == lastPromptWasController)
        {
            return;
        }
        lastPromptWasController = usingController;

        // Swaps in the icon for the ToggleMultiTarget binding on the current device.
        InputIconLibrary.Apply(promptIcon, KeyBindingManager.GameAction.ToggleMultiTarget);
    }
}
