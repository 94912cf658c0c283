// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Base of the controls. It may be used or not (a canvas group above can forbid it), shows
    /// whether it is hovered, held or selected by tinting its graphic, and hands the selection
    /// to the nearest control in the direction of a move.
    /// </summary>
    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler,
        IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        /// <summary>
        /// Unity also offers SpriteSwap and Animation transitions; this stub has only None and
        /// ColorTint.
        /// </summary>
        public enum Transition { None, ColorTint }

        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        static readonly List<Selectable> s_Live = new List<Selectable>();

        Transition m_Transition = Transition.ColorTint;
        ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        Graphic m_Graphic;
        bool m_Interactable = true;
        bool m_Hovered, m_Held, m_Selected;

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        public Transition transition
        {
            get => m_Transition;
            set { if (m_Transition != value) { m_Transition = value; ShowState(); } }
        }

        public ColorBlock colors
        {
            get => m_Colors;
            set { if (!m_Colors.Equals(value)) { m_Colors = value; ShowState(); } }
        }

        public Graphic targetGraphic
        {
            get => m_Graphic;
            set { if (m_Graphic != value) { m_Graphic = value; ShowState(); } }
        }

        /// <summary>Turning it off also takes the selection away from it.</summary>
        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                var es = EventSystem.current;
                if (!value && es != null && es.currentSelectedGameObject == gameObject) es.SetSelectedGameObject(null);
                ShowState();
            }
        }

        protected SelectionState currentSelectionState =>
            !IsInteractable() ? SelectionState.Disabled
            : m_Held ? SelectionState.Pressed
            : m_Selected ? SelectionState.Selected
            : m_Hovered ? SelectionState.Highlighted
            : SelectionState.Normal;

        protected override void Awake()
        {
            if (m_Graphic == null) m_Graphic = GetComponent<Graphic>();
        }

        protected override void OnEnable()
        {
            s_Live.Add(this);
            var es = EventSystem.current;
            m_Selected = es != null && es.currentSelectedGameObject == gameObject;
            m_Held = false;
            DoStateTransition(currentSelectionState, true);
        }

        // A control switched off forgets the pointer and the selection, and its graphic goes back to white.
        protected override void OnDisable()
        {
            s_Live.Remove(this);
            m_Hovered = m_Held = m_Selected = false;
            if (m_Transition == Transition.ColorTint) Tint(Color.white, true);
        }

        /// <summary>False when switched off, or when an enabled canvas group above forbids it.</summary>
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                bool last = false;
                foreach (var group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!group.interactable) return false;
                    last |= group.ignoreParentGroups;
                }
                if (last) break;
            }
            return true;
        }

        void ShowState()
        {
            if (IsActive()) DoStateTransition(currentSelectionState, false);
        }

        /// <summary>With the colour-tint transition, the graphic fades to the state's colour.</summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            if (!gameObject.activeInHierarchy || m_Transition != Transition.ColorTint) return;
            Color c = state == SelectionState.Highlighted ? m_Colors.highlightedColor
                : state == SelectionState.Pressed ? m_Colors.pressedColor
                : state == SelectionState.Selected ? m_Colors.selectedColor
                : state == SelectionState.Disabled ? m_Colors.disabledColor
                : m_Colors.normalColor;
            Tint(c * m_Colors.colorMultiplier, instant);
        }

        void Tint(Color c, bool instant)
        {
            if (m_Graphic != null) m_Graphic.CrossFadeColor(c, instant ? 0f : m_Colors.fadeDuration, true, true);
        }

        void Changed()
        {
            if (IsActive() && IsInteractable()) DoStateTransition(currentSelectionState, false);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            var es = EventSystem.current;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && es != null) es.SetSelectedGameObject(gameObject, eventData);
            m_Held = true;
            Changed();
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Held = false;
            Changed();
        }

        public virtual void OnPointerEnter(PointerEventData eventData) { m_Hovered = true; Changed(); }
        public virtual void OnPointerExit(PointerEventData eventData) { m_Hovered = false; Changed(); }
        public virtual void OnSelect(BaseEventData eventData) { m_Selected = true; Changed(); }
        public virtual void OnDeselect(BaseEventData eventData) { m_Selected = false; Changed(); }

        public virtual void OnMove(AxisEventData eventData)
        {
            var dir = eventData.moveDir == MoveDirection.Left ? Vector2.left
                : eventData.moveDir == MoveDirection.Right ? Vector2.right
                : eventData.moveDir == MoveDirection.Up ? Vector2.up
                : eventData.moveDir == MoveDirection.Down ? Vector2.down : Vector2.zero;
            // Only Navigation.Mode.None is honoured here. In Unity, Horizontal or Vertical mode
            // blocks moves along the other axis, and Explicit mode takes the target set for that
            // direction.
            if (dir == Vector2.zero || navigation.mode == Navigation.Mode.None) return;
            var next = Nearest(dir);
            if (next != null && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(next.gameObject, eventData);
        }

        // The usable control ahead in the direction whose centre is closest, a step sideways counting
        // twice as far as a step ahead.
        Selectable Nearest(Vector2 dir)
        {
            Vector2 from = Centre(this);
            Selectable best = null;
            float bestCost = float.MaxValue;
            foreach (var other in s_Live)
            {
                if (other == this || !other.IsInteractable() || other.navigation.mode == Navigation.Mode.None) continue;
                Vector2 offset = Centre(other) - from;
                float ahead = Vector2.Dot(offset, dir);
                if (ahead <= 0f) continue;
                // Unity instead measures from the edge of this control's rect and scores each
                // candidate by its projection over its squared distance, keeping the highest
                // score. This stub uses centres and keeps the lowest of its own cost.
                float cost = ahead + 2f * Mathf.Abs(offset.x * dir.y - offset.y * dir.x);
                if (cost < bestCost) { bestCost = cost; best = other; }
            }
            return best;
        }

        static Vector2 Centre(Selectable s)
            => s.transform is RectTransform rt ? (Vector2)rt.TransformPoint(rt.rect.center) : (Vector2)s.transform.position;
    }
}
