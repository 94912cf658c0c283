// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Overrides the sizes a layout group reads for its object (negative = not set), or takes the
    /// object out of layout.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] private bool m_IgnoreLayout = false;
        [SerializeField] private float m_MinWidth = -1;
        [SerializeField] private float m_MinHeight = -1;
        [SerializeField] private float m_PreferredWidth = -1;
        [SerializeField] private float m_PreferredHeight = -1;
        [SerializeField] private float m_FlexibleWidth = -1;
        [SerializeField] private float m_FlexibleHeight = -1;
        [SerializeField] private int m_LayoutPriority = 1;

        public virtual bool ignoreLayout { get => m_IgnoreLayout; set { if (m_IgnoreLayout != value) { m_IgnoreLayout = value; SetDirty(); } } }
        public virtual float minWidth { get => m_MinWidth; set { if (m_MinWidth != value) { m_MinWidth = value; SetDirty(); } } }
        public virtual float minHeight { get => m_MinHeight; set { if (m_MinHeight != value) { m_MinHeight = value; SetDirty(); } } }
        public virtual float preferredWidth { get => m_PreferredWidth; set { if (m_PreferredWidth != value) { m_PreferredWidth = value; SetDirty(); } } }
        public virtual float preferredHeight { get => m_PreferredHeight; set { if (m_PreferredHeight != value) { m_PreferredHeight = value; SetDirty(); } } }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set { if (m_FlexibleWidth != value) { m_FlexibleWidth = value; SetDirty(); } } }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set { if (m_FlexibleHeight != value) { m_FlexibleHeight = value; SetDirty(); } } }
        public virtual int layoutPriority { get => m_LayoutPriority; set { if (m_LayoutPriority != value) { m_LayoutPriority = value; SetDirty(); } } }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        protected override void OnDisable()
        {
            SetDirty(true);
            base.OnDisable();
        }

        protected void SetDirty() => SetDirty(false);

        private void SetDirty(bool disabling)
        {
            if (!disabling && !IsActive()) return;
            LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
        }
    }
}
