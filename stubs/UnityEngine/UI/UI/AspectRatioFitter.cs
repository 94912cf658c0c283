// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Keeps its RectTransform at an aspect ratio, e.g. covering the parent (envelope).</summary>
    [AddComponentMenu("Layout/Aspect Ratio Fitter")]
    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour, ILayoutSelfController
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        [SerializeField] private AspectMode m_AspectMode = AspectMode.None;
        [SerializeField] private float m_AspectRatio = 1;

        public AspectMode aspectMode { get => m_AspectMode; set { if (m_AspectMode != value) { m_AspectMode = value; UpdateRect(); } } }
        public float aspectRatio { get => m_AspectRatio; set { if (m_AspectRatio != value) { m_AspectRatio = value; UpdateRect(); } } }

        private RectTransform rectTransform => transform as RectTransform;

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateRect();
        }

        /// <summary>Follows the parent's size each frame.</summary>
        protected virtual void Update() => UpdateRect();

        protected override void OnRectTransformDimensionsChange() => UpdateRect();

        public virtual void SetLayoutHorizontal() { }

        public virtual void SetLayoutVertical() { }

        private void UpdateRect()
        {
            if (!IsActive()) return;
            var rect = rectTransform;
            switch (m_AspectMode)
            {
                case AspectMode.HeightControlsWidth:
                    rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rect.rect.height * m_AspectRatio);
                    break;
                case AspectMode.WidthControlsHeight:
                    rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rect.rect.width / m_AspectRatio);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                {
                    rect.anchorMin = Vector2.zero;
                    rect.anchorMax = Vector2.one;
                    rect.anchoredPosition = Vector2.zero;
                    Vector2 sizeDelta = Vector2.zero;
                    Vector2 parentSize = GetParentSize();
                    // Envelope covers the parent (the longer fit), fit-in-parent stays inside it.
                    bool widthLimits = parentSize.y * m_AspectRatio < parentSize.x;
                    if (widthLimits ^ (m_AspectMode == AspectMode.FitInParent))
                        sizeDelta.y = parentSize.x / m_AspectRatio - parentSize.y;
                    else
                        sizeDelta.x = parentSize.y * m_AspectRatio - parentSize.x;
                    rect.sizeDelta = sizeDelta;
                    break;
                }
            }
        }

        private Vector2 GetParentSize()
        {
            var parent = rectTransform.parent as RectTransform;
            return parent == null ? Vector2.zero : parent.rect.size;
        }
    }
}
