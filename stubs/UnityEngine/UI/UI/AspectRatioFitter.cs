// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>When enveloping, keeps its RectTransform centred on the parent at the aspect ratio, just covering it.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour, ILayoutSelfController
    {
        public enum AspectMode { None, EnvelopeParent }

        AspectMode m_Mode;
        float m_Ratio = 1f;
        Vector2 m_Room;

        public AspectMode aspectMode { get => m_Mode; set { m_Mode = value; Fit(); } }
        public float aspectRatio { get => m_Ratio; set { m_Ratio = value; Fit(); } }

        protected override void OnEnable() => Fit();

        // The parent may change size at any time; a fit only follows a change of its size.
        protected virtual void Update()
        {
            if (transform.parent is RectTransform parent && parent.rect.size != m_Room) Fit();
        }

        protected override void OnRectTransformDimensionsChange() => Fit();

        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }

        void Fit()
        {
            if (!IsActive() || m_Mode != AspectMode.EnvelopeParent) return;
            var rect = (RectTransform)transform;
            var parent = rect.parent as RectTransform;
            Vector2 room = parent != null ? parent.rect.size : Vector2.zero;
            m_Room = room;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.anchoredPosition = Vector2.zero;
            // The parent's wider than the ratio: grow the height past it; else the width.
            rect.sizeDelta = room.x > room.y * m_Ratio
                ? new Vector2(0f, room.x / m_Ratio - room.y)
                : new Vector2(room.y * m_Ratio - room.x, 0f);
        }
    }
}
