// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// A bar with a handle: the value (0 to 1) places the handle along the bar in its direction,
    /// the size is the handle's share of the bar, and a changed value is reported.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        [Serializable]
        public class ScrollEvent : UnityEvent<float> { }

        RectTransform m_Handle;
        Direction m_Direction;
        float m_Value, m_Size = 0.2f;

        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public RectTransform handleRect { get => m_Handle; set { m_Handle = value; PlaceHandle(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; PlaceHandle(); } }

        public float value
        {
            get => m_Value;
            set
            {
                float v = Mathf.Clamp01(value);
                if (v == m_Value) return;
                m_Value = v;
                PlaceHandle();
                onValueChanged.Invoke(v);
            }
        }

        public float size
        {
            get => m_Size;
            set { m_Size = Mathf.Clamp01(value); PlaceHandle(); }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            PlaceHandle();
        }

        // The handle spans its share of the bar; the value slides it from the bar's start to its end.
        void PlaceHandle()
        {
            if (m_Handle == null) return;
            int axis = m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
            bool backwards = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            float from = m_Value * (1f - m_Size);
            if (backwards) from = 1f - from - m_Size;
            Vector2 min = Vector2.zero, max = Vector2.one;
            min[axis] = from;
            max[axis] = from + m_Size;
            m_Handle.anchorMin = min;
            m_Handle.anchorMax = max;
        }
    }
}
