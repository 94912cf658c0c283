// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System;
using System.Collections;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A control that runs onClick when clicked with the left button or submitted, while it can be used.</summary>
    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        bool Usable => IsActive() && IsInteractable();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && Usable) onClick.Invoke();
        }

        // A submit clicks, and the button looks pressed for as long as its tint takes to fade.
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!Usable) return;
            onClick.Invoke();
            if (!Usable) return;
            DoStateTransition(SelectionState.Pressed, false);
            StartCoroutine(LetGo());
        }

        IEnumerator LetGo()
        {
            yield return new WaitForSecondsRealtime(colors.fadeDuration);
            DoStateTransition(currentSelectionState, false);
        }
    }
}
