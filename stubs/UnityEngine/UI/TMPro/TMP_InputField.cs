// A plain stand-in for Unity's TextMesh Pro package, written for this game; not Unity's code.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// A one-line text box. ActivateInputField focuses it (selecting it) on the next frame; while
    /// focused, the typed characters of each frame (Input.inputString) go in at the caret, a
    /// backspace deletes before it, and Return ends the edit. The text is shown in the
    /// text component.
    /// </summary>
    public class TMP_InputField : Selectable, IUpdateSelectedHandler, IPointerClickHandler, ISubmitHandler
    {
        TMP_Text m_TextComponent;
        string m_Text = string.Empty;
        int m_CaretPosition;
        bool m_AllowInput;
        bool m_ShouldActivateNextUpdate;

        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }

        /// <summary>True while the field takes typing.</summary>
        public bool isFocused => m_AllowInput;

        public string text
        {
            get => m_Text;
            set => SetText(value);
        }

        public int caretPosition
        {
            get => m_CaretPosition;
            set => m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length);
        }

        private void SetText(string value)
        {
            value ??= string.Empty;
            if (m_Text == value) return;
            m_Text = value;
            m_CaretPosition = Mathf.Clamp(m_CaretPosition, 0, m_Text.Length);
            UpdateLabel();
        }

        private void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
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
            // Here the caret goes to the end with no selection, while TextMesh Pro by default
            // selects all the text when a field gains focus (onFocusSelectAll).
            m_CaretPosition = m_Text.Length;
        }

        /// <summary>Ends the edit: the field stops taking typing.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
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
                    SetText(m_Text.Remove(at, 1));
                }
                return;
            }
            // Return only ends the edit in this stub; TextMesh Pro's field also raises onEndEdit
            // and onSubmit, events that this stub does not have.
            if (c == '\n' || c == '\r')
            {
                DeactivateInputField();
                return;
            }
            if (char.IsControl(c)) return;
            int caret = Mathf.Clamp(m_CaretPosition, 0, m_Text.Length);
            m_CaretPosition = caret + 1;
            SetText(m_Text.Insert(caret, c.ToString()));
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
