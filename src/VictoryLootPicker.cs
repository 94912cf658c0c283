using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

// Victory loot picker: the item rows are dealt as they roll in, and the player
// takes them one at a time; the continue button is locked until all are taken.
//
// The owner passes itself the item rows and its continue button; the picker
// drives them through the field cursor's focus, with a take-all button placed
// by the continue button.
//
// Dormant in batch mode: the gate never opens there, and only a live Begin()
// arms it.
public class VictoryLootPicker : MonoBehaviour
{
    private readonly List<VictoryLootRow> rows = new List<VictoryLootRow>();
    private readonly List<GameObject> pendingRows = new List<GameObject>();
    private readonly Dictionary<GameObject, ItemJson> items = new Dictionary<GameObject, ItemJson>();

    private EventDetailCard detailCard;
    private VictoryLootRow detailRow;
    private PostVictoryContinueButton continueButton;
    private VictoryTakeAllButton takeAllButton;
    private CanvasGroup continueGroup;
    private System.Action finishReveal;
    private bool targetsDirty;

    private const float DetailGap = 20f;
    private const float DetailWidth = 480f;
    private const float DetailMaxHeight = 860f;

    // Test seam: true force-opens the gate (EditMode runs in batch mode).
    public static bool? ForceGate;

    public static bool GateEnabled => ForceGate ?? !Application.isBatchMode;

    public static VictoryLootPicker Active { get; private set; }

    // The post-victory panel consults this before letting the player go: while
    // items remain untaken, Continue stays locked.
    public static bool BlocksContinue => Active != null && Active.HasUntaken;

    public IReadOnlyList<VictoryLootRow> Rows => rows;
    public VictoryTakeAllButton TakeAllButton => takeAllButton;

    public bool HasUntaken =>
        pendingRows.Count > 0 || rows.Any(r => r != null && !r.Taken);

    public EventDetailCard DetailCard => detailCard;
    public VictoryLootRow DetailRow => detailRow;

    // Owner-driven entry: each item row pairs its GameObject with its ItemJson
    // in the same call, so the picker shows the right detail per row and
    // reveal order cannot misalign them.
    //
    // finishRevealNow is the owner's immediate-complete action (its Finish
    // button): the "take all" action folds it in, so settling a dealing screen
    // and taking everything are one click.
    public void Begin(
        IReadOnlyList<(GameObject go, ItemJson item)> itemRows,
        PostVictoryContinueButton continueTarget,
        System.Action finishRevealNow)
    {
        // Clears any earlier run first, so early returns leave the picker inactive.
        End();
        if (!GateEnabled || itemRows == null || itemRows.Count == 0 || continueTarget == null)
            return;

        continueButton = continueTarget;
        finishReveal = finishRevealNow;
        foreach (var (go, item) in itemRows)
        {
            if (go == null)
                continue;

            pendingRows.Add(go);
            // Keyed by row object, so a duplicate row keeps its last item and is listed twice in
            // pending.
            items[go] = item;
        }

        // Every row was null: nothing to gate, Active stays unset.
        if (pendingRows.Count == 0)
            return;

        Active = this;
        if (takeAllButton == null)
            takeAllButton = VictoryTakeAllButton.Create(this, (RectTransform)continueButton.transform);
        takeAllButton.gameObject.SetActive(true);

        // The group is only used to dim Continue while items remain.
        continueGroup = continueButton.GetComponent<CanvasGroup>();
        if (continueGroup == null)
            continueGroup = continueButton.gameObject.AddComponent<CanvasGroup>();
        RefreshContinueLook();

        // Focus is pushed before SyncTargets and PointAt, since both do nothing without it.
        FieldCursorNavigator.Instance.PushFocus(this);
        SyncTargets();
        PointAt(takeAllButton);
    }

    // A row is dealt: it becomes interactive from this moment, whether the
    // owner is still revealing or already called Finish.
    public void OnRowRevealed(GameObject go)
    {
        // Remove fails for unknown or already dealt rows, so a repeat reveal is ignored.
        if (Active != this || go == null || !pendingRows.Remove(go))
            return;

        AddRow(go);
    }

    private VictoryLootRow AddRow(GameObject go)
    {
        var row = go.AddComponent<VictoryLootRow>();
        // A row with no paired item gets null and shows no detail.
        row.Init(this, items.TryGetValue(go, out var item) ? item : null);
        rows.Add(row);
        SyncTargets();

        // When this is the only untaken row and the cursor sits on take-all,
        // pull the cursor onto the new row.
        if (rows.Count(r => !r.Taken) == 1 && CurrentHover == takeAllButton)
            PointAt(row);

        return row;
    }

    public void Take(VictoryLootRow row)
    {
        if (Active != this || row == null || row.Taken)
            return;

        // Read before MarkTaken and SyncTargets can move the cursor.
        bool hadCursor = CurrentHover == row;
        int index = rows.IndexOf(row);
        row.MarkTaken();
        SyncTargets();
        UiWobble.Press(row);

        if (!HasUntaken)
        {
            OnAllTaken();
            return;
        }

        if (hadCursor)
        {
            // Looks after the taken row first, then wraps to the start.
            var next = rows.Skip(index + 1).FirstOrDefault(r => !r.Taken) ??
                       rows.FirstOrDefault(r => !r.Taken);
            PointAt(next != null ? (MonoBehaviour)next : takeAllButton);
        }
    }

    // Scooping up a pile: one confirm takes whatever is left, dealt as it stands.
    // Folding Finish in settles the reveal in the same click.
    public void TakeAll()
    {
        if (Active != this || !HasUntaken)
            return;

        // Finish runs first; rows it deals arrive through OnRowRevealed. The copy below is taken
        // after it, so removing while looping is fine.
        finishReveal?.Invoke();

        foreach (var go in pendingRows.ToList())
        {
            pendingRows.Remove(go);
            if (go != null)
                AddRow(go);
        }

        foreach (var row in rows.Where(r => r != null && !r.Taken))
            row.MarkTaken();

        UiWobble.Press(takeAllButton);
        OnAllTaken();
    }

    public void RefuseContinue()
    {
        UiSounds.Error();
        var target = rows.FirstOrDefault(r => r != null && !r.Taken);
        PointAt(target != null ? (MonoBehaviour)target : takeAllButton);
        if (target != null)
            UiWobble.Press(target);
    }

    private void OnAllTaken()
    {
        if (takeAllButton != null)
        {
            takeAllButton.OnUnhovered();
            takeAllButton.gameObject.SetActive(false);
        }

        SyncTargets();
        RefreshContinueLook();
        PointAt(continueButton);
    }

    // Focus always rides the picker's own node: on a fresh op the predecessor's
    // residual focus is still live until it releases in its own Update.
    private void SyncTargets()
    {
        var nav = FieldCursorNavigator.Instance;
        if (!nav.HasFocus(this))
        {
            // Retried from Update once the predecessor's focus has gone.
            targetsDirty = true;
            return;
        }
        targetsDirty = false;

        var targets = new List<MonoBehaviour>();
        targets.AddRange(rows.Where(r => r != null));
        // Take-all is a target only while something is left.
        if (HasUntaken && takeAllButton != null)
            targets.Add(takeAllButton);
        targets.Add(continueButton);
        nav.SetHoverTargets(targets, true);
    }

    private void PointAt(MonoBehaviour target)
    {
        if (target == null)
            return;

        // Missing focus here re-aims the screen's actions at a gone button.
        var nav = FieldCursorNavigator.Instance;
        if (!nav.HasFocus(this))
            return;

        if (CursorModeService.IsKeyboardMode || FieldCursorNavigator.UsingKeyboard)
        {
            nav.ForceHover(target, false);
            return;
        }

        (target as IHoverTarget)?.OnHovered();
    }

    private IHoverTarget CurrentHover =>
        FieldCursorNavigator.HasInstance ? FieldCursorNavigator.Instance.CurrentHover : null;

    // ---- item detail panel, right of the hovered row ----
    public void ShowDetail(VictoryLootRow row)
    {
        if (row == null || row.Item == null)
        {
            HideDetail(null);
            return;
        }

        if (detailCard == null)
            detailCard = CreateDetailCard(row);

        detailRow = row;
        detailCard.ShowItems(new[] { row.Item }, null);
        // Width is fixed; height fits the content up to DetailMaxHeight.
        detailCard.Rect.sizeDelta = new Vector2(DetailWidth, Mathf.Min(detailCard.ContentHeight(), DetailMaxHeight));

        // Under the shared table gap in the victory grid; a parent without
        // that component adds no gap.
        float gap = TryGetComponent<VictoryWindows>(out var windows) ? windows.BottomGap : 0f;
        detailCard.Rect.anchoredPosition = new Vector2(32f, -12f - gap);
    }

    public void HideDetail(VictoryLootRow row)
    {
        if (row != null && row != detailRow)
            return;

        detailRow = null;
        if (detailCard != null)
            detailCard.Hide();
    }

    private EventDetailCard CreateDetailCard(VictoryLootRow row)
    {
        var font = row.GetComponentInChildren<TMP_Text>(true)?.font;
        var card = EventDetailCard.Create(transform, font);
        card.UsePlainTopEdge();

        var rect = card.Rect;
        // Anchored and pivoted at the bottom-right corner so the card grows up and to the right of
        // the picker.
        rect.anchorMax = rect.anchorMin = new Vector2(1f, 0f);
        rect.pivot = Vector2.zero;
        rect.sizeDelta = new Vector2(DetailWidth, 0f);

        var group = card.gameObject.AddComponent<CanvasGroup>();
        // The card never takes clicks meant for the rows under it.
        group.blocksRaycasts = false;
        group.interactable = false;

        return card;
    }

    private void RefreshContinueLook()
    {
        if (continueGroup != null)
            continueGroup.alpha = HasUntaken ? 0.4f : 1f;
    }

    private void Update()
    {
        if (Active != this || BattlePauseMenu.BlocksBattleInput)
            return;

        var keys = KeyBindingManager.Instance;
        if (keys == null || !FieldCursorNavigator.Instance.HasFocus(this))
            return;

        if (targetsDirty)
            SyncTargets();

        // Take-all is checked before Confirm, so a frame with both takes everything and stops.
        if (HasUntaken && keys.IsPressed(KeyBindingManager.GameAction.TakeAll))
        {
            TakeAll();
            UiSounds.Confirm();
            return;
        }

        // When the focused target handles Confirm itself, leave it to that
        // target; otherwise Confirm aims at the first untaken row, or continues
        // once every item is taken.
        if (!FieldCursorNavigator.WillHandleConfirm && keys.IsPressed(KeyBindingManager.GameAction.Confirm))
        {
            if (HasUntaken)
            {
                var target = rows.FirstOrDefault(r => r != null && !r.Taken);
                FieldCursorNavigator.Instance.ForceHover(target != null ? (MonoBehaviour)target : takeAllButton, true);
            }
            else
            {
                // A synthetic left click goes through the button's own handler, as a mouse click
                // would.
                continueButton.OnPointerClick(new PointerEventData(EventSystem.current)
                {
                    button = PointerEventData.InputButton.Left
                });
            }
        }
    }

    public void End()
    {
        // Release only focus this op actually owns: a successor may already
        // hold focus when this window tears down.
        if (FieldCursorNavigator.HasInstance)
            FieldCursorNavigator.Instance.ReleaseFocusOwnedBy(this);

        if (takeAllButton != null)
        {
            takeAllButton.OnUnhovered();
            takeAllButton.gameObject.SetActive(false);
        }

        if (continueGroup != null)
            continueGroup.alpha = 1f;

        HideDetail(null);
        rows.Clear();
        pendingRows.Clear();
        items.Clear();
        finishReveal = null;

        // Cleared only if no other picker has become Active since.
        if (Active == this)
            Active = null;
    }

    private void OnDestroy()
    {
        if (FieldCursorNavigator.HasInstance)
            FieldCursorNavigator.Instance.ReleaseFocusOwnedBy(this);

        if (Active == this)
            Active = null;
    }
}
