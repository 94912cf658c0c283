// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Sizes its own RectTransform, on each axis it fits, to the preferred size of its layout elements.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController, IWatchedLayout
    {
        /// <summary>
        /// Unity's FitMode also has MinSize, between these two, which fits to the minimum size;
        /// this stub has no min-size fit.
        /// </summary>
        public enum FitMode { Unconstrained, PreferredSize }

        /// <summary>
        /// Unlike Unity's, these fields are not serialized.
        /// </summary>
        FitMode m_Horizontal, m_Vertical;

        public FitMode horizontalFit { get => m_Horizontal; set { if (m_Horizontal != value) { m_Horizontal = value; Dirty(); } } }
        public FitMode verticalFit { get => m_Vertical; set { if (m_Vertical != value) { m_Vertical = value; Dirty(); } } }

        RectTransform Rect => transform as RectTransform;

        RectTransform IWatchedLayout.watchedRect => Rect;
        int IWatchedLayout.lastSignature { get; set; }
        void IWatchedLayout.MarkLayoutDirty() => Dirty();

        protected override void OnEnable()
        {
            LayoutRebuilder.Watch(this);
            Dirty();
        }

        protected override void OnDisable()
        {
            LayoutRebuilder.Unwatch(this);
            LayoutRebuilder.MarkLayoutForRebuild(Rect);
        }

        protected override void OnRectTransformDimensionsChange() => Dirty();

        public virtual void SetLayoutHorizontal() => Fit(0, m_Horizontal);
        public virtual void SetLayoutVertical() => Fit(1, m_Vertical);

        void Fit(int axis, FitMode mode)
        {
            if (mode == FitMode.PreferredSize)
                Rect.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, LayoutUtility.GetPreferredSize(Rect, axis));
        }

        void Dirty()
        {
            if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(Rect);
        }
    }
}
