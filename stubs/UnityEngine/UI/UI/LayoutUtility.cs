// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System;

namespace UnityEngine.UI
{
    /// <summary>
    /// Reads a RectTransform's layout sizes from its enabled ILayoutElement components: the one
    /// with the highest layout priority wins, the largest value among equals; negative values are
    /// ignored.
    /// </summary>
    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);

        public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0);
        public static float GetPreferredWidth(RectTransform rect)
            => Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0), GetLayoutProperty(rect, e => e.preferredWidth, 0));
        public static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleWidth, 0);

        public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0);
        public static float GetPreferredHeight(RectTransform rect)
            => Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0), GetLayoutProperty(rect, e => e.preferredHeight, 0));
        public static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleHeight, 0);

        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue)
            => GetLayoutProperty(rect, property, defaultValue, out _);

        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
        {
            source = null;
            if (rect == null) return 0;
            float value = defaultValue;
            int maxPriority = int.MinValue;
            foreach (var component in rect.GetComponents<Component>())
            {
                if (!(component is ILayoutElement element)) continue;
                if (component is Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;
                int priority = element.layoutPriority;
                if (priority < maxPriority) continue;
                float prop = property(element);
                if (prop < 0) continue;
                if (priority > maxPriority)
                {
                    value = prop;
                    maxPriority = priority;
                    source = element;
                }
                else if (prop > value)
                {
                    value = prop;
                    source = element;
                }
            }
            return value;
        }
    }
}
