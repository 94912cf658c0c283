// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Base of the layout groups: collects the active children that take part in layout, keeps
    /// the group's own min/preferred/flexible sizes and places children inside the padding.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup, IWatchedLayout
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        private Vector2 m_TotalMinSize = Vector2.zero;
        private Vector2 m_TotalPreferredSize = Vector2.zero;
        private Vector2 m_TotalFlexibleSize = Vector2.zero;
        private List<RectTransform> m_RectChildren = new List<RectTransform>();
        private int m_LastSignature;

        public RectOffset padding { get => m_Padding; set => SetProperty(ref m_Padding, value); }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => SetProperty(ref m_ChildAlignment, value); }

        protected RectTransform rectTransform => transform as RectTransform;
        protected List<RectTransform> rectChildren => m_RectChildren;

        RectTransform IWatchedLayout.watchedRect => rectTransform;
        int IWatchedLayout.lastSignature { get => m_LastSignature; set => m_LastSignature = value; }
        void IWatchedLayout.MarkLayoutDirty() => SetDirty();

        /// <summary>Collects the children the group places: active and not ignoring layout.</summary>
        public virtual void CalculateLayoutInputHorizontal()
        {
            m_RectChildren.Clear();
            var rt = rectTransform;
            for (int i = 0; i < rt.childCount; i++)
            {
                var rect = rt.GetChild(i) as RectTransform;
                if (rect == null || !rect.gameObject.activeInHierarchy) continue;
                bool ignore = false;
                // Unity keeps a child if any of its ILayoutIgnorer components has ignoreLayout
                // false; this stub drops it if any enabled one has it true, which differs for a
                // child with several ignorers.
                foreach (var component in rect.GetComponents<Component>())
                {
                    if (component is ILayoutIgnorer ignorer && ignorer.ignoreLayout
                        && (!(component is Behaviour b) || b.isActiveAndEnabled))
                    {
                        ignore = true;
                        break;
                    }
                }
                if (!ignore) m_RectChildren.Add(rect);
            }
        }

        public abstract void CalculateLayoutInputVertical();
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        public virtual float minWidth => GetTotalMinSize(0);
        public virtual float preferredWidth => GetTotalPreferredSize(0);
        public virtual float flexibleWidth => GetTotalFlexibleSize(0);
        public virtual float minHeight => GetTotalMinSize(1);
        public virtual float preferredHeight => GetTotalPreferredSize(1);
        public virtual float flexibleHeight => GetTotalFlexibleSize(1);
        public virtual int layoutPriority => 0;

        protected float GetTotalMinSize(int axis) => m_TotalMinSize[axis];
        protected float GetTotalPreferredSize(int axis) => m_TotalPreferredSize[axis];
        protected float GetTotalFlexibleSize(int axis) => m_TotalFlexibleSize[axis];

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            if (axis == 0)
            {
                m_TotalMinSize.x = totalMin;
                m_TotalPreferredSize.x = totalPreferred;
                m_TotalFlexibleSize.x = totalFlexible;
            }
            else
            {
                m_TotalMinSize.y = totalMin;
                m_TotalPreferredSize.y = totalPreferred;
                m_TotalFlexibleSize.y = totalFlexible;
            }
        }

        /// <summary>Where content of the given size starts on the axis, after padding and alignment.</summary>
        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float requiredSpace = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            float availableSpace = rectTransform.rect.size[axis];
            float surplusSpace = availableSpace - requiredSpace;
            return (axis == 0 ? padding.left : padding.top) + surplusSpace * GetAlignmentOnAxis(axis);
        }

        /// <summary>0 for left/top, 0.5 for centre, 1 for right/bottom.</summary>
        protected float GetAlignmentOnAxis(int axis)
        {
            switch (childAlignment)
            {
                case TextAnchor.UpperLeft: return 0f;
                case TextAnchor.UpperCenter: return axis == 0 ? 0.5f : 0f;
                case TextAnchor.UpperRight: return axis == 0 ? 1f : 0f;
                case TextAnchor.MiddleLeft: return axis == 0 ? 0f : 0.5f;
                case TextAnchor.MiddleCenter: return 0.5f;
                case TextAnchor.MiddleRight: return axis == 0 ? 1f : 0.5f;
                case TextAnchor.LowerLeft: return axis == 0 ? 0f : 1f;
                case TextAnchor.LowerCenter: return axis == 0 ? 0.5f : 1f;
                case TextAnchor.LowerRight: return 1f;
                default: return 0f;
            }
        }

        /// <summary>Anchors the child to the parent's left or top edge and sets size and inset.</summary>
        internal static void Place(RectTransform rect, int axis, float inset, float size)
        {
            Vector2 anchorMin = rect.anchorMin, anchorMax = rect.anchorMax;
            Vector2 sizeDelta = rect.sizeDelta, position = rect.anchoredPosition, pivot = rect.pivot;
            if (axis == 0)
            {
                anchorMin.x = 0f;
                anchorMax.x = 0f;
                sizeDelta.x = size;
                position.x = inset + size * pivot.x;
            }
            else
            {
                anchorMin.y = 1f;
                anchorMax.y = 1f;
                sizeDelta.y = size;
                position.y = -inset - size * (1f - pivot.y);
            }
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.sizeDelta = sizeDelta;
            rect.anchoredPosition = position;
        }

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

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            // Unity marks dirty here only when this group is the root layout group; this stub
            // marks every group on any resize.
            SetDirty();
        }

        protected virtual void OnTransformChildrenChanged() => SetDirty();

        protected void SetProperty<T>(ref T currentValue, T newValue)
        {
            if ((currentValue == null && newValue == null) || (currentValue != null && currentValue.Equals(newValue)))
                return;
            currentValue = newValue;
            SetDirty();
        }

        /// <summary>Queues the group's layout for the next canvas update.</summary>
        protected void SetDirty()
        {
            // Unity defers the mark to the next frame when called while layout is being rebuilt;
            // this stub always marks at once.
            if (!IsActive()) return;
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }
    }
}
