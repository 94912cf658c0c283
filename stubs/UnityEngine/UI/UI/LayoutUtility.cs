// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System;

namespace UnityEngine.UI
{
    /// <summary>
    /// The layout sizes of a RectTransform, read from its enabled layout elements: of those that
    /// give a value (a negative one gives none), the ones of the highest priority decide, the
    /// largest value among them winning; 0 when none gives one. The preferred size is never below
    /// the minimum.
    /// </summary>
    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => Read(rect, e => axis == 0 ? e.minWidth : e.minHeight);

        public static float GetPreferredSize(RectTransform rect, int axis)
            => Mathf.Max(GetMinSize(rect, axis), Read(rect, e => axis == 0 ? e.preferredWidth : e.preferredHeight));

        public static float GetFlexibleSize(RectTransform rect, int axis) => Read(rect, e => axis == 0 ? e.flexibleWidth : e.flexibleHeight);

        public static float GetPreferredHeight(RectTransform rect) => GetPreferredSize(rect, 1);

        static float Read(RectTransform rect, Func<ILayoutElement, float> value)
        {
            if (rect == null) return 0f;
            float best = 0f;
            int? priority = null;
            foreach (var c in rect.GetComponents<Component>())
            {
                if (!(c is ILayoutElement e) || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
                float v = value(e);
                if (v < 0f) continue;
                int p = e.layoutPriority;
                if (priority == null || p > priority) { priority = p; best = v; }
                else if (p == priority && v > best) best = v;
            }
            return best;
        }
    }
}
