// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>An on/off switch: a left click or a submit flips isOn and reports it; the check graphic shows while on.</summary>
    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();
        bool m_On;

        public bool isOn { get => m_On; set => Set(value, true); }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool report)
        {
            if (m_On == value) return;
            m_On = value;
            ShowCheck();
            if (report) onValueChanged.Invoke(m_On);
        }

        void ShowCheck()
        {
            if (graphic != null) graphic.canvasRenderer.SetAlpha(m_On ? 1f : 0f);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            ShowCheck();
        }

        void Flip()
        {
            if (IsActive() && IsInteractable()) isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Flip();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Flip();
    }
}
