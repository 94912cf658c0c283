// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
namespace UnityEngine.UI
{
    /// <summary>
    /// Places the children in equal cells from the top-left corner, filling rows (or columns)
    /// first. The columns or rows can be fixed in number; otherwise as many fit as the group's
    /// size allows.
    /// </summary>
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        Corner m_Corner;
        Axis m_Axis;
        Vector2 m_CellSize = new Vector2(100, 100);
        Vector2 m_Spacing;
        Constraint m_Constraint;
        int m_Count = 2;

        public Corner startCorner { get => m_Corner; set => SetProperty(ref m_Corner, value); }
        public Axis startAxis { get => m_Axis; set => SetProperty(ref m_Axis, value); }
        public Vector2 cellSize { get => m_CellSize; set => SetProperty(ref m_CellSize, value); }
        public Vector2 spacing { get => m_Spacing; set => SetProperty(ref m_Spacing, value); }
        public Constraint constraint { get => m_Constraint; set => SetProperty(ref m_Constraint, value); }
        public int constraintCount { get => m_Count; set => SetProperty(ref m_Count, Mathf.Max(1, value)); }

        // The length of n cells on an axis with the spacing between them and the padding.
        float Span(int axis, int n) => (axis == 0 ? padding.horizontal : padding.vertical) + n * m_CellSize[axis] + (n - 1) * m_Spacing[axis];

        // How many cells fit on the axis in the group's size (at least one).
        int Fitting(int axis)
        {
            float step = m_CellSize[axis] + m_Spacing[axis];
            if (step <= 0f) return int.MaxValue;
            float room = rectTransform.rect.size[axis] - (axis == 0 ? padding.horizontal : padding.vertical) + m_Spacing[axis];
            return Mathf.Max(1, Mathf.FloorToInt((room + 0.001f) / step));
        }

        int Lines(int perLine) => rectChildren.Count == 0 ? 0 : (rectChildren.Count - 1) / perLine + 1;

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            int min = 1, preferred = Mathf.CeilToInt(Mathf.Sqrt(rectChildren.Count));
            if (m_Constraint == Constraint.FixedColumnCount) min = preferred = m_Count;
            else if (m_Constraint == Constraint.FixedRowCount) min = preferred = Lines(m_Count);
            SetLayoutInputForAxis(Span(0, min), Span(0, preferred), -1, 0);
        }

        public override void CalculateLayoutInputVertical()
        {
            int rows = m_Constraint == Constraint.FixedColumnCount ? Lines(m_Count)
                : m_Constraint == Constraint.FixedRowCount ? m_Count
                : Lines(Fitting(0));
            SetLayoutInputForAxis(Span(1, rows), Span(1, rows), -1, 1);
        }

        // The width pass gives every child the cell's size; the height pass, with both sizes
        // known, places them.
        public override void SetLayoutHorizontal()
        {
            foreach (var child in rectChildren)
            {
                child.anchorMin = child.anchorMax = Vector2.up;
                child.sizeDelta = m_CellSize;
            }
        }

        public override void SetLayoutVertical()
        {
            int count = rectChildren.Count;
            if (count == 0) return;
            int columns, rows;
            if (m_Constraint == Constraint.FixedColumnCount) { columns = m_Count; rows = Lines(m_Count); }
            else if (m_Constraint == Constraint.FixedRowCount) { rows = m_Count; columns = Lines(m_Count); }
            else { columns = Fitting(0); rows = Fitting(1); }

            bool byRows = m_Axis == Axis.Horizontal;
            int perLine = byRows ? columns : rows;
            int usedColumns = byRows ? Mathf.Min(columns, count) : Mathf.Min(columns, Lines(perLine));
            int usedRows = byRows ? Mathf.Min(rows, Lines(perLine)) : Mathf.Min(rows, count);
            float left = GetStartOffset(0, Span(0, usedColumns) - padding.horizontal);
            float top = GetStartOffset(1, Span(1, usedRows) - padding.vertical);
            for (int i = 0; i < count; i++)
            {
                int x = byRows ? i % perLine : i / perLine;
                int y = byRows ? i / perLine : i % perLine;
                Place(rectChildren[i], 0, left + x * (m_CellSize.x + m_Spacing.x), m_CellSize.x);
                Place(rectChildren[i], 1, top + y * (m_CellSize.y + m_Spacing.y), m_CellSize.y);
            }
        }
    }
}
