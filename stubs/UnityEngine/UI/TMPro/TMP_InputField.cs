// A plain stand-in for Unity's TextMesh Pro package, written for this game; not Unity's code.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// A one-line text box. ActivateInputField focuses it (selecting it) on the next frame; while
    /// focused, the typed characters of each frame (Input.inputString) go in at the caret, a
    /// backspace deletes before it, and Return submits and ends the edit. The text is shown in the
    /// text component.
    /// </summary>
    public class TMP_InputField : Selectable, IUpdateSelectedHandler, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] protected int m_CharacterLimit;
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();

        private int m_CaretPosition;
        private bool m_AllowInput;
        private bool m_ShouldActivateNextUpdate;

        protected TMP_InputField() { }

        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }

        /// <summary>True while the field takes typing.</summary>
        public bool isFocused => m_AllowInput;

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public int caretPosition
        {
            get => m_CaretPosition;
            set => m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length);
        }

        private void SetText(string value, bool sendCallback)
        {
            value ??= string.Empty;
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value) return;
            m_Text = value;
            m_CaretPosition = Mathf.Clamp(m_CaretPosition, 0, m_Text.Length);
            UpdateLabel();
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }

        private void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            m_ShouldActivateNextUpdate = false;
            base.OnDisable();
        }

        /// <summary>Focuses the field on the next frame.</summary>
        public void ActivateInputField()
        {
            if (m_TextComponent == null || !IsActive() || !IsInteractable()) return;
            if (isFocused) return;
            m_ShouldActivateNextUpdate = true;
        }

        private void ActivateInputFieldInternal()
        {
            if (EventSystem.current == null) return;
            if (EventSystem.current.currentSelectedGameObject != gameObject)
                EventSystem.current.SetSelectedGameObject(gameObject);
            m_AllowInput = true;
            m_CaretPosition = m_Text.Length;
        }

        /// <summary>Ends the edit: the field stops taking typing and onEndEdit reports the text.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            m_OnEndEdit.Invoke(m_Text);
            if (clearSelection && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
        }

        protected virtual void LateUpdate()
        {
            if (m_ShouldActivateNextUpdate)
            {
                m_ShouldActivateNextUpdate = false;
                if (!isFocused)
                {
                    ActivateInputFieldInternal();
                    return;
                }
            }
            if (!isFocused) return;
            string typed = Input.inputString;
            if (string.IsNullOrEmpty(typed)) return;
            foreach (char c in typed)
            {
                if (!isFocused) break;
                Type(c);
            }
        }

        private void Type(char c)
        {
            if (c == '\b')
            {
                if (m_CaretPosition > 0)
                {
                    int at = m_CaretPosition - 1;
                    m_CaretPosition = at;
                    SetText(m_Text.Remove(at, 1), true);
                }
                return;
            }
            if (c == '\n' || c == '\r')
            {
                m_OnSubmit.Invoke(m_Text);
                DeactivateInputField();
                return;
            }
            if (char.IsControl(c)) return;
            if (m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit) return;
            int caret = Mathf.Clamp(m_CaretPosition, 0, m_Text.Length);
            m_CaretPosition = caret + 1;
            SetText(m_Text.Insert(caret, c.ToString()), true);
        }

        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (isFocused) eventData.Use();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused) m_ShouldActivateNextUpdate = true;
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }
    }
}
