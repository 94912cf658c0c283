using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

// One unclaimed item on the victory grid, dealt as it rolls in and taken one at
// a time. Hovering one opens the item detail panel beside it, a left click
// takes it, and the rest of the pile goes with take-all.
//
// Interactive the instant it is dealt, so nothing waits for the dealer's Finish.
public class VictoryLootRow : MonoBehaviour, IHoverTarget, IPointerClickHandler
{
    private const float TakenAlpha = 0.35f;

    private VictoryLootPicker picker;
    private BattleFinger finger;

    public bool Taken { get; private set; }
    public ItemJson Item { get; private set; }

    // The owner passes each row's own ItemJson, so the detail panel can never
    // show a different item than the row was rolled with.
    public void Init(VictoryLootPicker owner, ItemJson item)
    {
        picker = owner;
        Item = item;

        // Registers the row with hover navigation so keyboard and pad can reach it.
        var selectable = HoverSelectable.EnsureFor(this);
        selectable.RefreshHoverTargets();
    }

    // ---- hover visuals + item detail ----
    public void OnHovered()
    {
        if (picker != null)
            picker.ShowDetail(this);

        if (BattleFingersManager.Instance == null)
            return;

        // Any other finger on screen is cleared so only this row shows one.
        BattleFingersManager.Instance.ClearScreenFingers();
        finger = BattleFingersManager.Instance.ShowFinger(transform, (RectTransform)transform, false, false);
    }

    public void OnUnhovered()
    {
        ClearFinger();
        if (picker != null)
            picker.HideDetail(this);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Only left clicks take, and not while the pause menu blocks input.
        if (eventData.button != PointerEventData.InputButton.Left || BattlePauseMenu.BlocksBattleInput)
            return;

        picker?.Take(this);
    }

    // Called by the picker once the item is taken: fades the row back and
    // leaves it in place while the rest of the pile waits to be taken.
    public void MarkTaken()
    {
        if (Taken)
            return;

        Taken = true;

        var group = GetComponent<CanvasGroup>();
        if (group == null)
            group = gameObject.AddComponent<CanvasGroup>();
        group.alpha = TakenAlpha;

        // Restores unit scale after the press wobble, so a taken row rests at its normal size.
        transform.localScale = Vector3.one;
    }

    private void OnDisable()
    {
        // A disabled row still drops its finger and closes its detail card.
        OnUnhovered();
    }

    private void ClearFinger()
    {
        // Clears all screen fingers, and only when this row had shown one.
        if (finger != null && BattleFingersManager.Instance != null)
            BattleFingersManager.Instance.ClearScreenFingers();
        finger = null;
    }
}
