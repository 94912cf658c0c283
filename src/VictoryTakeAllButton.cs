using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The victory screen's "take all" command, placed beside the continue button while loot is
/// still on the table: one click (or its key) takes every row that is left.
/// </summary>
public class VictoryTakeAllButton : MonoBehaviour, IHoverTarget, IPointerClickHandler, ISubmitHandler
{
    private const string Label = "TAKE ALL";

    private VictoryLootPicker picker;
    private BattleFinger finger;

    /// <summary>
    /// Builds the button as a sibling of the continue button, the same size, just before it (the
    /// command window's layout stacks it over the continue button), and registers it with hover
    /// navigation.
    /// </summary>
    public static VictoryTakeAllButton Create(VictoryLootPicker owner, RectTransform continueButton)
    {
        RectTransform rect = CodeUIBuilder.CreateRect(continueButton.parent, "Take All Button");
        rect.anchorMin = continueButton.anchorMin;
        rect.anchorMax = continueButton.anchorMax;
        rect.pivot = continueButton.pivot;
        rect.sizeDelta = continueButton.sizeDelta;
        rect.SetSiblingIndex(continueButton.GetSiblingIndex());

        TMP_Text like = continueButton.GetComponentInChildren<TMP_Text>(true);
        TextMeshProUGUI text = CodeUIBuilder.CreateText(rect, "Text", Label, like != null ? like.fontSize : 36f,
            like != null ? like.color : Color.white);
        if (like != null && like.font != null) text.font = like.font;
        CodeUIBuilder.Stretch(text.rectTransform);

        // The button needs a graphic that takes the pointer.
        var hit = CodeUIBuilder.CreatePanel(rect, "Hit", Color.clear, true, true);
        hit.transform.SetAsFirstSibling();

        var button = rect.gameObject.AddComponent<VictoryTakeAllButton>();
        button.picker = owner;
        HoverSelectable.EnsureFor(button).RefreshHoverTargets();
        return button;
    }

    public void OnHovered()
    {
        NesWindow.Light(GetComponentInChildren<TMP_Text>(true), true);
        if (BattleFingersManager.Instance == null) return;
        BattleFingersManager.Instance.ClearScreenFingers();
        finger = BattleFingersManager.Instance.ShowFinger(transform, (RectTransform)transform);
    }

    public void OnUnhovered()
    {
        NesWindow.Light(GetComponentInChildren<TMP_Text>(true), false);
        // Only a finger this button showed is cleared.
        if (finger != null && BattleFingersManager.Instance != null)
            BattleFingersManager.Instance.ClearScreenFingers();
        finger = null;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left || BattlePauseMenu.BlocksBattleInput) return;
        if (picker == null) return;
        picker.TakeAll();
        UiSounds.Confirm();
    }

    public void OnSubmit(BaseEventData eventData)
    {
        OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
    }

    private void OnDisable()
    {
        OnUnhovered();
    }
}
