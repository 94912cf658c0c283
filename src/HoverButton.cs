/*
 * Turns a HoverSelectable into a clickable control. A left click or a submit event invokes the
 * serialized onClick event. Submit also shows the Pressed transition, and a coroutine reverts it
 * after the colour fade duration, counted in unscaled time.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class HoverButton : HoverSelectable, IPointerClickHandler, ISubmitHandler
{
    [SerializeField] private Button.ButtonClickedEvent m_OnClick = new Button.ButtonClickedEvent();

    public Button.ButtonClickedEvent onClick
    {
        get => m_OnClick;
        set => m_OnClick = value;
    }

    private void Press()
    {
        if (!IsActive() || !IsInteractable())
            return;

        m_OnClick.Invoke();
    }

    public virtual void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left)
            return;

        Press();
    }

    public virtual void OnSubmit(BaseEventData eventData)
    {
        Press();
        // Press runs first, so listeners fire before the visual change. This second check skips
        // the Pressed tint if a listener deactivated or disabled this button.
        if (!IsActive() || !IsInteractable())
            return;
        
        DoStateTransition(SelectionState.Pressed, false);
        StartCoroutine(OnFinishSubmit());
    }

    private IEnumerator OnFinishSubmit()
    {
        var fadeTime = colors.fadeDuration;
        var elapsedTime = 0f;
        while (elapsedTime < fadeTime)
        {
            elapsedTime += Time.unscaledDeltaTime;
            yield return null;
        }
        
        DoStateTransition(currentSelectionState, false);
    }
}
