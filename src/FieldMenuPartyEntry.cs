/*
 * A party row that can be selected, clicked and dragged, built on the base member entry and used
 * both in a field menu and inside a recruit screen. Initialize must be called with the owning list
 * before dragging works. Dragging reparents the entry onto the list's drag canvas and leaves a
 * placeholder that holds its slot. It asks the list to reorder on every move, and on release
 * returns to its original parent and index, then lerps to the slot the list reports. AnimateToTop
 * lifts the entry to the top of its parent under an overriding Canvas sort order, and
 * AnimateBackToOriginalPosition undoes the move, layout and sorting. Clicks, Submit and the
 * Confirm key all end in OnPointerClick, whose result depends on the menu state.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using System.Linq;

[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(CanvasGroup))]
[RequireComponent(typeof(LayoutElement))]
[RequireComponent(typeof(HoverSelectable))]
public class FieldMenuPartyEntry :
    FieldMenuBaseMemberEntry,
    IBeginDragHandler, IEndDragHandler, IDragHandler,
    IPointerClickHandler, ISubmitHandler, IMoveHandler,
    IHoverTarget, ISelectHandler, IDeselectHandler
{
    private RectTransform rectTransform;
    private CanvasGroup canvasGroup;
    private LayoutElement layoutElement;
    private FieldMenuPartyList parentList;

    /// <summary>
    /// The entry's position minus the pointer's, in drag-canvas space. Adding it back on each drag
    /// keeps the grab point under the pointer instead of snapping the entry to it.
    /// </summary>
    private Vector2 dragOffset;
    /// <summary>
    /// The parent and index from before the drag; OnEndDrag restores both.
    /// </summary>
    private Transform originalParent;
    private int originalSiblingIndex;
    private bool initialized = false;

    /// <summary>
    /// Keeps the entry's height in the layout while the entry itself is out of it during a drag.
    /// </summary>
    private GameObject placeholder;
    private Vector3 originalScale;
    private RectTransform canvasRT;
    private Vector2 anchoredOffset;

    /// <summary>
    /// The sibling index recorded by AnimateToTop, restored by AnimateBackToOriginalPosition.
    /// </summary>
    private int savedLayoutIndex;

    /// <summary>
    /// Instantly returns the entry to its natural layer.
    /// </summary>
    public void ReturnToListImmediate()
    {
        // Stops the lift and removes the sorting override at once. It does not touch
        // layoutElement.ignoreLayout or the sibling index, which stay as the lift left them.
        if (animateToTopRoutine != null)
        {
            StopCoroutine(animateToTopRoutine);
            animateToTopRoutine = null;
        }

        SetSubscreenSorting(false);
    }

    private Canvas subscreenCanvas;
    /// <summary>
    /// The two flags record whether this script created the Canvas or the raycaster, so turning
    /// sorting off destroys only components it added.
    /// </summary>
    private bool addedSubscreenCanvas;
    private UnityEngine.UI.GraphicRaycaster subscreenRaycaster;
    private bool addedSubscreenRaycaster;
    public PartyMember partyMember => member as PartyMember;
    private Coroutine animateToTopRoutine;
    private bool isDragging = false;

    /// <summary>
    /// Brings the character to the top with linear interpolation.
    /// </summary>
    /// <param name="duration">How long the movement takes.</param>
    public void AnimateToTop(float duration = 0.4f)
    {
        // 1. FORCE UPDATE: Ensure every other slot is back in its place first
        // before we calculate our own "starting" position vs "target" position.
        Canvas.ForceUpdateCanvases();

        // Force the list to re-shuffle neighbors into their open slots first.
        RectTransform parentRT = transform.parent as RectTransform;
        // Rebuilding the parent's layout before reading the sibling index makes the start position
        // the slot's settled place.
        if (parentRT != null)
        {
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(parentRT);
        }

        Canvas.ForceUpdateCanvases();

        savedLayoutIndex = transform.GetSiblingIndex();
        SetSubscreenSorting(true);

        // The coroutine starts only when active. When it does not run, sorting is still raised but
        // the entry neither moves nor leaves the layout.
        if (isActiveAndEnabled)
        {
            animateToTopRoutine = StartCoroutine(AnimateToTopRoutine(duration));
        }
    }

    /// <summary>
    /// Takes the entry out of layout control and moves it last among its siblings, then lerps it
    /// from its current position to anchored position (0,0). It uses unscaled time, so it still
    /// moves while the time scale is 0. A duration of 0 or less skips the loop and snaps straight
    /// to the target.
    /// </summary>
    private IEnumerator AnimateToTopRoutine(float duration)
    {
        RectTransform rt = GetComponent<RectTransform>();

        // 2. Capture the LIVE position (wherever the slot landed after reflow)
        Vector2 start = rt.anchoredPosition;
        Vector2 target = Vector2.zero;

        layoutElement.ignoreLayout = true;
        transform.SetAsLastSibling();

        // 3. Rebuild the sort-order only
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(transform.parent as RectTransform);

        float t = 0f;
        while (t < duration)
        {
            t += Time.unscaledDeltaTime;
            float lerpt = Mathf.Clamp01(t / duration);

            rt.anchoredPosition = Vector2.Lerp(start, target, lerpt);
            yield return null;
        }

        rt.anchoredPosition = target;
        animateToTopRoutine = null;
    }
    /// <summary>
    /// Returned as an IEnumerator, so the caller must start it. The target comes from the party
    /// list of this entry's FieldMenu, so that menu must exist. Only after the final snap are the
    /// saved index, layout participation and normal sorting restored.
    /// </summary>
    public IEnumerator AnimateBackToOriginalPosition(float duration = 0.4f)
    {
        RectTransform rt = GetComponent<RectTransform>();

        // Start lerping from current top position (0,0)
        Vector2 start = rt.anchoredPosition;
        Vector2 target = FieldMenu.For(this).partyList.GetTargetPositionForEntry(this);

        float t = 0f;
        while (t < duration)
        {
            t += Time.unscaledDeltaTime;
            float lerpt = Mathf.Clamp01(t / duration);

            rt.anchoredPosition = Vector2.Lerp(start, target, lerpt);
            yield return null;
        }

        rt.anchoredPosition = target;

        transform.SetSiblingIndex(savedLayoutIndex);
        layoutElement.ignoreLayout = false;
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(transform.parent as RectTransform);
        SetSubscreenSorting(false);
    }

    /// <summary>
    /// With enabled, it reuses or adds a Canvas set to override sorting on the parent canvas's
    /// sorting layer, one order above it: a parent order of 5 gives 6. Without a parent canvas the
    /// order is 1. A pre-existing Canvas is kept on disable, with its override turned off. Disable
    /// does nothing if no canvas was recorded.
    /// </summary>
    public void SetSubscreenSorting(bool enabled)
    {
        if (enabled)
        {
            // Force them to sort above the main panel, the arrows, and the pointer
            Canvas parentCanvas = transform.parent != null
                ? transform.parent.GetComponentInParent<Canvas>()
                : null;

            subscreenCanvas = GetComponent<Canvas>();
            if (subscreenCanvas == null)
            {
                subscreenCanvas = gameObject.AddComponent<Canvas>();
                addedSubscreenCanvas = true;
            }

            subscreenCanvas.overrideSorting = true;
            if (parentCanvas != null)
            {
                subscreenCanvas.sortingLayerID = parentCanvas.sortingLayerID;
                subscreenCanvas.sortingOrder = parentCanvas.sortingOrder + 1;
            }
            else
            {
                subscreenCanvas.sortingOrder = 1;
            }

            // Make sure it can still be clicked in this state
            subscreenRaycaster = GetComponent<UnityEngine.UI.GraphicRaycaster>();
            if (subscreenRaycaster == null)
            {
                subscreenRaycaster = gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
                addedSubscreenRaycaster = true;
            }
        }
        else
        {
            if (subscreenCanvas == null) return;

            // Return it to normal layering
            subscreenCanvas.overrideSorting = false;

            if (addedSubscreenRaycaster && subscreenRaycaster != null)
                Destroy(subscreenRaycaster);
            if (addedSubscreenCanvas)
                Destroy(subscreenCanvas);

            subscreenCanvas = null;
            addedSubscreenCanvas = false;
            subscreenRaycaster = null;
            addedSubscreenRaycaster = false;
        }
    }

    public void Initialize(FieldMenuPartyList list)
    {
        // Only the first call takes effect; later calls keep the first list.
        if (initialized) return;
        parentList = list;
        rectTransform = GetComponent<RectTransform>();
        canvasGroup = GetComponent<CanvasGroup>();
        layoutElement = GetComponent<LayoutElement>();
        initialized = true;
    }

    public void SetPartyMember(PartyMember member)
        => SetMember(member);


    /// <summary>The movable portrait slot, exposed so a job move can slide between rows.</summary>
    public RectTransform PortraitRect => portraitButtonTransform as RectTransform;
    /// <summary>
    /// Toggles between row 1 and row 0; any row other than 1 becomes 1. The new row is written to
    /// the member's Position before the portrait moves. Selection is then cleared.
    /// </summary>
    public void OnSpriteClicked()
    {
        if (partyMember == null || partyMember.Position == null) return;

        int newRow = (partyMember.Position.Row == 1) ? 0 : 1;
        partyMember.Position.Row = newRow;

        StartCoroutine(ShiftSpriteToRow(newRow));
        EventSystem.current.SetSelectedGameObject(null);
    }

    /// <summary>
    /// Uses the same x positions as the base row placement but slides there over 0.1 s;
    /// Vector2.Lerp clamps the overshoot on the last frame.
    /// </summary>
    private IEnumerator ShiftSpriteToRow(int row)
    {
        if (!(portraitButtonTransform is RectTransform rect)) yield break;

        float xPos = (row == 0) ? 132f : 264f;

        Vector2 start = rect.anchoredPosition;
        Vector2 target = new Vector2(xPos, start.y);

        float duration = 0.1f;
        float time = 0f;

        while (time < duration)
        {
            time += Time.unscaledDeltaTime;
            rect.anchoredPosition = Vector2.Lerp(start, target, time / duration);
            yield return null;
        }

        rect.anchoredPosition = target;
    }
    public void OnPointerClick(PointerEventData eventData)
    {
        // Recruit Slay resolves its own picks per entry, so this must fire before
        // the hover gate.
        RecruitSlayMenu slay = GetComponentInParent<RecruitSlayMenu>(true);
        if (slay != null)
        {
            // Only a left click picks a recruit, but any button ends here, so recruit-screen
            // clicks never reach the menu logic.
            if (eventData.button == PointerEventData.InputButton.Left) slay.SelectRecruit();
            return;
        }

        if (FieldMenu.For(this) != null && FieldMenu.For(this).IsHoverBlocked) return;
        if (eventData.button != PointerEventData.InputButton.Left) return;

        FieldMenu menu = FieldMenu.For(this);

        // In the main state a click opens this member's sheet. In other states it switches members
        // when allowed: a press whose local x is past half the rect width goes forward (+1),
        // otherwise back (−1).
        if (menu.currentState == FieldMenu.FieldMenuState.Main)
        {
            menu.OpenMemberSheet(this);
            return;
        }

        if (!menu.CanSwitchMembers) return;

        RectTransform rt = GetComponent<RectTransform>();
        Vector2 localPoint;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, eventData.position, eventData.pressEventCamera, out localPoint);
        float midX = rt.rect.width / 2;
        menu.SwitchMember(localPoint.x > midX ? 1 : -1);
    }

    public void OnSubmit(BaseEventData eventData)
    {
        if (FieldMenu.For(this) != null && FieldMenu.For(this).IsHoverBlocked) return;

        if (rectTransform == null) rectTransform = GetComponent<RectTransform>();

        // Builds a click at 75% of the width in local x, converted to screen space with no camera.
        // Example: a width of 400 gives local x 300, which OnPointerClick compares with midX 200,
        // so Submit always switches forward.
        Vector3 worldPos = rectTransform.TransformPoint(new Vector3(rectTransform.rect.width * 0.75f, 0, 0));
        Vector2 screenPos = RectTransformUtility.WorldToScreenPoint(null, worldPos);

        PointerEventData fakeEvent = new PointerEventData(EventSystem.current)
        {
            button = PointerEventData.InputButton.Left,
            position = screenPos
        };
        OnPointerClick(fakeEvent);
    }

    private void Update()
    {
        bool isSelected = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == this.gameObject;
        // Confirm is polled only while this entry is the selected object and the cursor is not
        // hovering it.
        if (!isSelected || FieldCursorNavigator.IsHovering(this)) return;   // the mouse decides which entry is Submit-live

        if (KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm))
        {
            OnSubmit(new BaseEventData(EventSystem.current));
        }
    }

    /// <summary>
    /// A drag starts only in the main state, outside read-only inspection, after Initialize, and
    /// with a drag canvas available; otherwise isDragging stays false and the later drag calls
    /// return.
    /// </summary>
    public void OnBeginDrag(PointerEventData eventData)
    {
        var fieldMenu = FieldMenu.For(this);
        if (fieldMenu.currentState != FieldMenu.FieldMenuState.Main) return;
        if (fieldMenu.IsReadOnlyInspect) return;
        // Reordering the roster is a roster edit - a read-only inspection has no
        // roster to reorder, so the drag is simply ignored.

        if (!initialized) return;
        Canvas dragCanvas = parentList != null ? parentList.DragCanvas : null;
        if (dragCanvas == null) return;
        canvasRT = (RectTransform)dragCanvas.transform;

        isDragging = true;
        originalParent = transform.parent;
        originalSiblingIndex = transform.GetSiblingIndex();
        originalScale = rectTransform.localScale;

        placeholder = new GameObject("Placeholder");
        placeholder.AddComponent<RectTransform>();
        // The placeholder copies the preferred and flexible heights so the layout leaves a gap the
        // same size as the entry.
        var le = placeholder.AddComponent<LayoutElement>();
        le.preferredHeight = layoutElement.preferredHeight;
        le.flexibleHeight = layoutElement.flexibleHeight;
        placeholder.transform.SetParent(originalParent, false);
        placeholder.transform.SetSiblingIndex(originalSiblingIndex);

        // Keeping world position means the entry does not visibly jump when it moves to the drag
        // canvas.
        rectTransform.SetParent(canvasRT, true);

        Vector2 localPoint;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRT, eventData.position, eventData.pressEventCamera, out localPoint);
        dragOffset = rectTransform.anchoredPosition - localPoint;

        // Stops the dragged entry from blocking raycasts, so pointer hits reach what lies beneath
        // it.
        canvasGroup.blocksRaycasts = false;
        layoutElement.ignoreLayout = true;
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!isDragging) return;

        Vector2 localPoint;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRT, eventData.position, eventData.pressEventCamera, out localPoint);
        rectTransform.anchoredPosition = localPoint + dragOffset;

        // The list is told on every drag move so it can rearrange the other entries around this
        // one.
        parentList.UpdateVisualOrder(this);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (!isDragging) return;
        isDragging = false;

        // Restores the original parent and index; any new order is left to the list, which
        // supplies the settle target and is notified last.
        rectTransform.SetParent(originalParent, true);
        rectTransform.SetSiblingIndex(originalSiblingIndex);
        canvasGroup.blocksRaycasts = true;
        layoutElement.ignoreLayout = false;

        if (placeholder != null) Destroy(placeholder);

        StartCoroutine(LerpToPositionRoutine(parentList.GetTargetPositionForEntry(this)));

        parentList.NotifyDropFinished(this);
    }
    public void LerpToPosition(Vector2 target)
    {
        // StopAllCoroutines also ends any lift, row slide or earlier lerp running on this
        // component.
        StopAllCoroutines();
        StartCoroutine(LerpToPositionRoutine(target));
    }

    /// <summary>
    /// Starts from the current position and snaps to the target at the end; the default duration is
    /// 0.1 s.
    /// </summary>
    public IEnumerator LerpToPositionRoutine(Vector2 target, float duration = 0.1f)
    {
        Vector2 start = rectTransform.anchoredPosition;

        float time = 0f;
        while (time < duration)
        {
            time += Time.unscaledDeltaTime;
            rectTransform.anchoredPosition = Vector2.Lerp(start, target, time / duration);
            yield return null;
        }

        rectTransform.anchoredPosition = target;
    }

    public void ShowSpriteForJob(string jobId)
    {
        // Uses the given job ID rather than the member's current one, and shows the idle sprite
        // without a portrait frame.
        if (spriteTransform == null || string.IsNullOrEmpty(jobId)) return;

        Sprite idle = PartyArt.IdleSprite(partyMember, jobId);
        if (idle == null) return;

        Image img = spriteTransform.GetComponentInChildren<Image>();
        if (img != null)
        {
            img.sprite = idle;

            // Clear any portrait frame so the plain idle sprite shows.
            PartyPortraits.SetFramed(img, false);
        }
    }
    public override void RefreshSprite()
    {
        // Handles party members only. A chosen portrait takes precedence; otherwise the current
        // job's idle sprite is shown.
        if (partyMember?.currentJob == null) return;
        if (PartyPortraits.Show(SpriteImage, partyMember, true)) return;
        ShowSpriteForJob(partyMember.currentJob.jobId);
    }
    public void OnHovered()
    {
        // In the recruit screen, hovering also shows a recruit prompt, with "Unknown Job" when the
        // member has no job.
        FieldMenuPointerManager.Instance?.ShowPointer(transform as RectTransform);

        // In Recruit Slay the roster sits behind the candidate; name whoever is on offer and join.
        RecruitSlayMenu slay = GetComponentInParent<RecruitSlayMenu>(true);
        if (slay != null && partyMember != null)
        {
            string job = partyMember.currentJob?.GetDisplayName() ?? "Unknown Job";
            slay.ShowTooltip("Recruit " + partyMember.Name + ", " + job + ", to join your party.");
        }
    }

    public void OnUnhovered()
    {
        FieldMenuPointerManager.Instance?.ClearPointer(transform as RectTransform);

        // Restore the scene's own prompt rather than blanking it.
        RecruitSlayMenu slay = GetComponentInParent<RecruitSlayMenu>(true);
        // Outside the recruit screen, the field menu's prompt is restored if one exists.
        if (slay != null) { slay.ShowMetaData(); return; }

        FieldMenu.For(this)?.ShowMetaData();
    }

    public void OnSelect(BaseEventData eventData)
    {
        // Keyboard or controller selection gets the same pointer and prompt as mouse hover.
        OnHovered();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        OnUnhovered();
    }

    public void OnMove(AxisEventData eventData)
    {
        eventData.Use();
    }
}
