// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Moves a content rect inside a viewport: by the wheel, by dragging, and by the normalized
    /// position (0 = bottom/left, 1 = top/right). Each frame the content is brought back in bounds
    /// (at once when clamped, easing when elastic), glides on after a drag when it has inertia,
    /// and its scrollbars show where it is.
    /// </summary>
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler,
        IDragHandler, IScrollHandler, ICanvasElement
    {
        public enum MovementType { Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        const float EaseBack = 0.1f;   // an elastic rect comes back most of the way in about this long

        Scrollbar m_HorizontalBar, m_VerticalBar;
        bool m_Dragging, m_LaidOut;
        Vector2 m_DragFrom, m_ContentFrom, m_LastPosition;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float verticalScrollbarSpacing { get; set; }

        public Scrollbar horizontalScrollbar
        {
            get => m_HorizontalBar;
            set { Listen(m_HorizontalBar, false, 0); m_HorizontalBar = value; if (IsActive()) Listen(value, true, 0); }
        }

        public Scrollbar verticalScrollbar
        {
            get => m_VerticalBar;
            set { Listen(m_VerticalBar, false, 1); m_VerticalBar = value; if (IsActive()) Listen(value, true, 1); }
        }

        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }

        public void StopMovement() => velocity = Vector2.zero;

        public override bool IsActive() => base.IsActive() && content != null;

        RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        void Listen(Scrollbar bar, bool on, int axis)
        {
            if (bar == null) return;
            if (axis == 0) { if (on) bar.onValueChanged.AddListener(FromHorizontalBar); else bar.onValueChanged.RemoveListener(FromHorizontalBar); }
            else { if (on) bar.onValueChanged.AddListener(FromVerticalBar); else bar.onValueChanged.RemoveListener(FromVerticalBar); }
        }

        void FromHorizontalBar(float v) => SetNormalized(v, 0);
        void FromVerticalBar(float v) => SetNormalized(v, 1);

        protected override void OnEnable()
        {
            CanvasUpdateRegistry.RegisterCanvasElementForLayoutRebuild(this);
            Listen(m_HorizontalBar, true, 0);
            Listen(m_VerticalBar, true, 1);
        }

        protected override void OnDisable()
        {
            Listen(m_HorizontalBar, false, 0);
            Listen(m_VerticalBar, false, 1);
            CanvasUpdateRegistry.UnRegisterCanvasElementForRebuild(this);
            m_Dragging = m_LaidOut = false;
            velocity = Vector2.zero;
        }

        // ---- where the content lies ----

        // The view's and the content's extent on an axis, in the view's space. Content shorter than
        // the view counts as long as the view, grown around its pivot.
        void Extents(int axis, out float viewMin, out float viewMax, out float min, out float max)
        {
            var view = View;
            viewMin = view.rect.min[axis];
            viewMax = view.rect.max[axis];
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            min = float.MaxValue; max = float.MinValue;
            foreach (var c in corners)
            {
                float v = view.InverseTransformPoint(c)[axis];
                min = Mathf.Min(min, v);
                max = Mathf.Max(max, v);
            }
            float room = (viewMax - viewMin) - (max - min);
            if (room > 0f)
            {
                float pivot = min + (max - min) * content.pivot[axis];
                min = pivot - (viewMax - viewMin) * content.pivot[axis];
                max = min + (viewMax - viewMin);
            }
        }

        float GetNormalized(int axis)
        {
            if (content == null) return 0f;
            Extents(axis, out float viewMin, out float viewMax, out float min, out float max);
            float hidden = (max - min) - (viewMax - viewMin);
            if (hidden <= 0.001f) return viewMin > min ? 1f : 0f;
            return (viewMin - min) / hidden;
        }

        void SetNormalized(float value, int axis)
        {
            if (content == null) return;
            LayOutFirst();
            Extents(axis, out float viewMin, out float viewMax, out float min, out float max);
            float hidden = (max - min) - (viewMax - viewMin);
            float shift = viewMin - value * hidden - min;
            if (Mathf.Abs(shift) <= 0.01f) return;
            var p = content.anchoredPosition;
            p[axis] += shift;
            content.anchoredPosition = p;
            var v = velocity; v[axis] = 0f; velocity = v;
        }

        // Positions only mean something on laid-out content: until the first layout since it was
        // enabled, the canvases are brought up to date first.
        void LayOutFirst()
        {
            if (!m_LaidOut && !CanvasUpdateRegistry.IsRebuildingLayout() && !CanvasUpdateRegistry.IsRebuildingGraphics())
                Canvas.ForceUpdateCanvases();
        }

        // How far the content must move back to cover the view after moving by shift; 0 when it does.
        float Overshoot(int axis, float shift)
        {
            if (axis == 0 ? !horizontal : !vertical) return 0f;
            Extents(axis, out float viewMin, out float viewMax, out float min, out float max);
            if (min + shift > viewMin + 0.001f) return viewMin - (min + shift);
            if (max + shift < viewMax - 0.001f) return viewMax - (max + shift);
            return 0f;
        }

        Vector2 Clamped(Vector2 position)
        {
            if (movementType != MovementType.Clamped) return position;
            var shift = position - content.anchoredPosition;
            return position + new Vector2(Overshoot(0, shift.x), Overshoot(1, shift.y));
        }

        void MoveContent(Vector2 position)
        {
            if (!horizontal) position.x = content.anchoredPosition.x;
            if (!vertical) position.y = content.anchoredPosition.y;
            if (position != content.anchoredPosition) content.anchoredPosition = position;
        }

        // ---- wheel and drag ----

        // The wheel turned up shows what lies above; a rect that scrolls one way only takes either wheel.
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive()) return;
            LayOutFirst();
            Vector2 wheel = new Vector2(data.scrollDelta.x, -data.scrollDelta.y);
            float stronger = Mathf.Abs(wheel.x) > Mathf.Abs(wheel.y) ? wheel.x : wheel.y;
            if (vertical && !horizontal) wheel = new Vector2(0f, stronger);
            if (horizontal && !vertical) wheel = new Vector2(stronger, 0f);
            MoveContent(Clamped(content.anchoredPosition + wheel * scrollSensitivity));
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position, eventData.pressEventCamera, out m_DragFrom);
            m_ContentFrom = content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position, eventData.pressEventCamera, out Vector2 at)) return;
            MoveContent(Clamped(m_ContentFrom + at - m_DragFrom));
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) m_Dragging = false;
        }

        // ---- each frame ----

        protected virtual void LateUpdate()
        {
            if (content == null) return;
            float dt = Time.unscaledDeltaTime;
            if (m_Dragging)
            {
                // The content's speed while dragged is the speed it glides on with.
                if (inertia && dt > 0f) velocity = (content.anchoredPosition - m_LastPosition) / dt;
            }
            else
            {
                var position = content.anchoredPosition;
                var v = velocity;
                for (int axis = 0; axis < 2; axis++)
                {
                    float back = Overshoot(axis, 0f);
                    if (movementType == MovementType.Elastic && back != 0f)
                    {
                        position[axis] += Mathf.Abs(back) < 0.5f ? back : back * Mathf.Clamp01(dt / EaseBack);
                        v[axis] = 0f;
                    }
                    else if (inertia && v[axis] != 0f)
                    {
                        position[axis] += v[axis] * dt;
                        v[axis] *= Mathf.Pow(0.1f, dt);   // loses nine tenths of its speed a second
                        if (Mathf.Abs(v[axis]) < 1f) v[axis] = 0f;
                    }
                    else v[axis] = 0f;
                }
                velocity = v;
                MoveContent(Clamped(position));
            }
            m_LastPosition = content.anchoredPosition;
            UpdateScrollbars();
        }

        // A bar's handle is the share of the content in view, at the normalized position; an
        // auto-hiding bar shows only while the content overflows, a permanent one while its axis scrolls.
        void UpdateScrollbars()
        {
            for (int axis = 0; axis < 2; axis++)
            {
                var bar = axis == 0 ? m_HorizontalBar : m_VerticalBar;
                if (bar == null) continue;
                Extents(axis, out float viewMin, out float viewMax, out float min, out float max);
                bar.size = max > min ? Mathf.Clamp01((viewMax - viewMin) / (max - min)) : 1f;
                bar.value = GetNormalized(axis);
                bool autoHide = axis == 1 && verticalScrollbarVisibility != ScrollbarVisibility.Permanent;
                bool show = autoHide ? (max - min) > (viewMax - viewMin) + 0.01f : (axis == 0 ? horizontal : vertical);
                if (bar.gameObject.activeSelf != show) bar.gameObject.SetActive(show);
            }
        }

        // ---- the canvas update ----

        public virtual void Rebuild(CanvasUpdate executing)
        {
            if (executing == CanvasUpdate.PostLayout && content != null) UpdateScrollbars();
        }

        public virtual void LayoutComplete() => m_LaidOut = true;

    }
}
