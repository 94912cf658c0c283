// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Sizes its own RectTransform to the min or preferred size of its layout elements.</summary>
    [AddComponentMenu("Layout/Content Size Fitter")]
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController, IWatchedLayout
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        [SerializeField] protected FitMode m_HorizontalFit = FitMode.Unconstrained;
        [SerializeField] protected FitMode m_VerticalFit = FitMode.Unconstrained;

        private int m_LastSignature;

        public FitMode horizontalFit { get => m_HorizontalFit; set { if (m_HorizontalFit != value) { m_HorizontalFit = value; SetDirty(); } } }
        public FitMode verticalFit { get => m_VerticalFit; set { if (m_VerticalFit != value) { m_VerticalFit = value; SetDirty(); } } }

        private RectTransform rectTransform => transform as RectTransform;

        RectTransform IWatchedLayout.watchedRect => rectTransform;
        int IWatchedLayout.lastSignature { get => m_LastSignature; set => m_LastSignature = value; }
        void IWatchedLayout.MarkLayoutDirty() => SetDirty();

        protected override void OnEnable()
        {
            base.OnEnable();
            LayoutRebuilder.Watch(this);
            SetDirty();
        }

        protected override void OnDisable()
        {
            LayoutRebuilder.Unwatch(this);
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange() => SetDirty();

        public virtual void SetLayoutHorizontal() => HandleSelfFittingAlongAxis(0);

        public virtual void SetLayoutVertical() => HandleSelfFittingAlongAxis(1);

        private void HandleSelfFittingAlongAxis(int axis)
        {
            FitMode fitting = axis == 0 ? horizontalFit : verticalFit;
            if (fitting == FitMode.Unconstrained) return;
            var rect = rectTransform;
            float size = fitting == FitMode.MinSize ? LayoutUtility.GetMinSize(rect, axis) : LayoutUtility.GetPreferredSize(rect, axis);
            rect.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }

        protected void SetDirty()
        {
            if (!IsActive()) return;
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }
    }
}
