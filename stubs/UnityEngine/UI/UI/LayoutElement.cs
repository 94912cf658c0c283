// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Gives a layout group the sizes of its object (a negative size is left to others), or takes
    /// the object out of layout. Any change lays the layout out again.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        bool m_Ignore;
        float m_MinW = -1, m_MinH = -1, m_PrefW = -1, m_PrefH = -1, m_FlexW = -1, m_FlexH = -1;

        public bool ignoreLayout { get => m_Ignore; set => Change(ref m_Ignore, value); }
        public float minWidth { get => m_MinW; set => Change(ref m_MinW, value); }
        public float minHeight { get => m_MinH; set => Change(ref m_MinH, value); }
        public float preferredWidth { get => m_PrefW; set => Change(ref m_PrefW, value); }
        public float preferredHeight { get => m_PrefH; set => Change(ref m_PrefH, value); }
        public float flexibleWidth { get => m_FlexW; set => Change(ref m_FlexW, value); }
        public float flexibleHeight { get => m_FlexH; set => Change(ref m_FlexH, value); }
        public int layoutPriority => 1;

        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() { }

        void Change<T>(ref T field, T value)
        {
            if (Equals(field, value)) return;
            field = value;
            if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
        }

        protected override void OnEnable() => LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
        protected override void OnDisable() => LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
    }
}
