/*
 * A post-victory continue button. Hovering it lights its text, shows the field menu pointer and
 * places a battle finger on it; unhovering, disabling or destroying it takes them away again. A
 * click, a submit or the Confirm key all go through OnPointerClick. That method accepts only the
 * left button and only once per frame. It then lets the pause menu and the loot picker stop the
 * press before calling BattleController.PostVictoryFlow.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(HoverSelectable))]
public class PostVictoryContinueButton : MonoBehaviour, IHoverTarget, IPointerClickHandler, ISubmitHandler
{
    private RectTransform rectTransform;
    /// <summary>
    /// The finger returned by ShowFinger. While it is set, this button has put fingers on screen,
    /// so ClearBattleFinger clears the screen fingers only in that case.
    /// </summary>
    private BattleFinger activeFinger;

    void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
    }

    void OnDisable()
    {
        ClearBattleFinger();
    }

    void OnDestroy()
    {
        ClearBattleFinger();
    }

    public void OnHovered()
    {
        NesWindow.Light(GetComponentInChildren<TMP_Text>(true), true);

        FieldMenuPointerManager.Instance?.ShowPointer(rectTransform);

        if (BattleFingersManager.Instance != null)
        {
            // Other screen fingers are cleared first, so only this button's finger stays visible.
            BattleFingersManager.Instance.ClearScreenFingers();
            activeFinger = BattleFingersManager.Instance.ShowFinger(
                transform,
                rectTransform
            );
        }
    }

    public void OnUnhovered()
    {
        NesWindow.Light(GetComponentInChildren<TMP_Text>(true), false);
        FieldMenuPointerManager.Instance?.ClearPointer(rectTransform);
        ClearBattleFinger();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return;

        // A click, a submit and the polled Confirm key can all reach this method in the same
        // frame, and only the first one counts.
        if (clickedFrame == Time.frameCount)
            return;

        // The frame is recorded before the pause and loot checks, so a press they block still uses
        // up this frame.
        clickedFrame = Time.frameCount;

        if (BattlePauseMenu.BlocksBattleInput)
            return;

        if (VictoryLootPicker.BlocksContinue)
        {
            // While the loot picker blocks continuing, it is told the press was refused and the
            // flow does not advance.
            VictoryLootPicker.Active.RefuseContinue();
            return;
        }

        BattleController.Instance.PostVictoryFlow();
    }

    public void OnSubmit(BaseEventData eventData)
    {
        // A synthetic left-button event lets a submit pass the button check in OnPointerClick.
        var pointer = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
        OnPointerClick(pointer);
    }

    private int clickedFrame = -1;

    void Update()
    {
        // Confirm is polled here only while the navigator is not hovering this button and no loot
        // picker is active.
        if (FieldCursorNavigator.IsHovering(this) ||
            VictoryLootPicker.Active != null)
            return;

        var km = KeyBindingManager.Instance;
        if (km.IsPressed(KeyBindingManager.GameAction.Confirm))
        {
            var pointer = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            OnPointerClick(pointer);
        }
    }

    private void ClearBattleFinger()
    {
        if (BattleFingersManager.Instance != null && activeFinger != null)
        {
            BattleFingersManager.Instance.ClearScreenFingers();
            activeFinger = null;
        }
    }
}
