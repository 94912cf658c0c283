// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
namespace UnityEngine.UI
{
    /// <summary>
    /// Stacks the children in a row or a column, spacing between them. Along the stack each child
    /// gets its preferred size; when room is short every child gives up the same share of what
    /// lies between its minimum and preferred size, and spare room goes to the children by their
    /// flexible size (or, when none is flexible, the block sits by the child alignment). Across
    /// the stack each child fills the inside of the group when it is flexible, else it takes that
    /// inside within its minimum and preferred size. A child whose size the group doesn't control
    /// keeps its own and sits in its cell by the alignment.
    /// </summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        float m_Spacing;
        bool m_ExpandWidth = true, m_ExpandHeight = true, m_ControlWidth = true, m_ControlHeight = true;

        public float spacing { get => m_Spacing; set => SetProperty(ref m_Spacing, value); }
        public bool childForceExpandWidth { get => m_ExpandWidth; set => SetProperty(ref m_ExpandWidth, value); }
        public bool childForceExpandHeight { get => m_ExpandHeight; set => SetProperty(ref m_ExpandHeight, value); }
        public bool childControlWidth { get => m_ControlWidth; set => SetProperty(ref m_ControlWidth, value); }
        public bool childControlHeight { get => m_ControlHeight; set => SetProperty(ref m_ControlHeight, value); }

        // 0 when the children are stacked in a row, 1 in a column.
        internal abstract int StackAxis { get; }

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            Measure(0);
        }

        public override void CalculateLayoutInputVertical() => Measure(1);
        public override void SetLayoutHorizontal() => Arrange(0);
        public override void SetLayoutVertical() => Arrange(1);

        bool Controls(int axis) => axis == 0 ? m_ControlWidth : m_ControlHeight;

        void SizesOf(RectTransform child, int axis, out float min, out float preferred, out float flexible)
        {
            if (Controls(axis))
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
            else
            {
                min = preferred = child.sizeDelta[axis];
                flexible = 0f;
            }
            if (axis == 0 ? m_ExpandWidth : m_ExpandHeight) flexible = Mathf.Max(flexible, 1f);
        }

        float Padding(int axis) => axis == 0 ? padding.horizontal : padding.vertical;

        // The group's own sizes: the children's summed along the stack, the largest across it.
        void Measure(int axis)
        {
            float min = 0f, preferred = 0f, flexible = 0f;
            foreach (var child in rectChildren)
            {
                SizesOf(child, axis, out float cMin, out float cPreferred, out float cFlexible);
                if (axis == StackAxis) { min += cMin; preferred += cPreferred; flexible += cFlexible; }
                else { min = Mathf.Max(min, cMin); preferred = Mathf.Max(preferred, cPreferred); flexible = Mathf.Max(flexible, cFlexible); }
            }
            if (axis == StackAxis && rectChildren.Count > 1)
            {
                min += m_Spacing * (rectChildren.Count - 1);
                preferred += m_Spacing * (rectChildren.Count - 1);
            }
            SetLayoutInputForAxis(min + Padding(axis), Mathf.Max(min, preferred) + Padding(axis), flexible, axis);
        }

        void Arrange(int axis)
        {
            float size = rectTransform.rect.size[axis];
            if (axis != StackAxis)
            {
                foreach (var child in rectChildren)
                {
                    SizesOf(child, axis, out float cMin, out float cPreferred, out float cFlexible);
                    float cell = Mathf.Clamp(size - Padding(axis), cMin, cFlexible > 0f ? size : cPreferred);
                    Put(child, axis, GetStartOffset(axis, cell), cell);
                }
                return;
            }

            float min = GetTotalMinSize(axis), preferred = GetTotalPreferredSize(axis), flexible = GetTotalFlexibleSize(axis);
            float at = axis == 0 ? padding.left : padding.top;
            float spare = size - preferred, perFlexible = 0f;
            if (spare > 0f && flexible > 0f) perFlexible = spare / flexible;
            else if (spare > 0f) at = GetStartOffset(axis, preferred - Padding(axis));
            float squeeze = preferred > min ? Mathf.Clamp01((size - min) / (preferred - min)) : 0f;
            foreach (var child in rectChildren)
            {
                SizesOf(child, axis, out float cMin, out float cPreferred, out float cFlexible);
                float cell = Mathf.Lerp(cMin, cPreferred, squeeze) + cFlexible * perFlexible;
                Put(child, axis, at, cell);
                at += cell + m_Spacing;
            }
        }

        void Put(RectTransform child, int axis, float at, float cell)
        {
            if (Controls(axis)) Place(child, axis, at, cell);
            else Place(child, axis, at + (cell - child.sizeDelta[axis]) * GetAlignmentOnAxis(axis), child.sizeDelta[axis]);
        }
    }

    /// <summary>Stacks the children left to right.</summary>
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override int StackAxis => 0;
    }

    /// <summary>Stacks the children top to bottom.</summary>
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override int StackAxis => 1;
    }
}
