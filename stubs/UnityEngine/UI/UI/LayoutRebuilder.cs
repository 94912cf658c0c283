// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    /// <summary>A layout controller whose inputs are checked once a frame for changes.</summary>
    internal interface IWatchedLayout
    {
        RectTransform watchedRect { get; }
        int lastSignature { get; set; }
        void MarkLayoutDirty();
    }

    /// <summary>
    /// Lays out a tree of RectTransforms: first every layout element works out its sizes (children
    /// before parents) and the controllers set the widths (parents before children), then the same
    /// for the heights.
    /// </summary>
    public class LayoutRebuilder : ICanvasElement
    {
        private static readonly List<IWatchedLayout> s_Watched = new List<IWatchedLayout>();

        private readonly RectTransform m_ToRebuild;

        private LayoutRebuilder(RectTransform root) { m_ToRebuild = root; }

        public Transform transform => m_ToRebuild;

        public bool IsDestroyed() => m_ToRebuild == null;

        public void Rebuild(CanvasUpdate executing)
        {
            if (executing == CanvasUpdate.Layout) RebuildNow(m_ToRebuild);
        }

        public void LayoutComplete() { }

        public void GraphicUpdateComplete() { }

        public override bool Equals(object obj) => obj is LayoutRebuilder other && other.m_ToRebuild == m_ToRebuild;

        public override int GetHashCode() => m_ToRebuild != null ? m_ToRebuild.GetHashCode() : 0;

        public override string ToString() => "(Layout Rebuilder for) " + m_ToRebuild;

        /// <summary>Lays out the tree under the rect at once.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => RebuildNow(layoutRoot);

        /// <summary>
        /// Queues the layout that the rect belongs to for the next canvas update: the topmost of
        /// the layout groups directly above it, or the rect itself when it controls a layout.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null || rect.gameObject == null) return;
            var layoutRoot = rect;
            while (true)
            {
                var parent = layoutRoot.parent as RectTransform;
                if (!HasEnabled<ILayoutGroup>(parent)) break;
                layoutRoot = parent;
            }
            if (layoutRoot == rect && !HasEnabled<ILayoutController>(layoutRoot)) return;
            CanvasUpdateRegistry.TryRegisterCanvasElementForLayoutRebuild(new LayoutRebuilder(layoutRoot));
        }

        private static void RebuildNow(RectTransform root)
        {
            if (root == null || root.gameObject == null) return;
            PerformLayoutCalculation(root, e => e.CalculateLayoutInputHorizontal());
            PerformLayoutControl(root, e => e.SetLayoutHorizontal());
            PerformLayoutCalculation(root, e => e.CalculateLayoutInputVertical());
            PerformLayoutControl(root, e => e.SetLayoutVertical());
        }

        private static void PerformLayoutControl(RectTransform rect, Action<ILayoutController> action)
        {
            if (rect == null) return;
            var controllers = Enabled<ILayoutController>(rect);
            // A rect without controllers ends the walk: controllers further down are their own roots.
            if (controllers.Count == 0) return;

            // Self-fitters go first, so the groups place the children in the rect's final size.
            foreach (var c in controllers)
                if (c is ILayoutSelfController) action(c);
            foreach (var c in controllers)
                if (!(c is ILayoutSelfController)) action(c);

            for (int i = 0; i < rect.childCount; i++)
                PerformLayoutControl(rect.GetChild(i) as RectTransform, action);
        }

        private static void PerformLayoutCalculation(RectTransform rect, Action<ILayoutElement> action)
        {
            if (rect == null) return;
            var elements = Enabled<ILayoutElement>(rect);
            // Children are measured first, but only under a layout group, which reads them.
            if (HasEnabled<ILayoutGroup>(rect))
            {
                for (int i = 0; i < rect.childCount; i++)
                    PerformLayoutCalculation(rect.GetChild(i) as RectTransform, action);
            }
            foreach (var e in elements) action(e);
        }

        private static List<T> Enabled<T>(RectTransform rect) where T : class
        {
            var result = new List<T>();
            if (rect == null) return result;
            foreach (var component in rect.GetComponents<Component>())
            {
                if (!(component is T t)) continue;
                if (component is Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;
                result.Add(t);
            }
            return result;
        }

        private static bool HasEnabled<T>(RectTransform rect) where T : class
        {
            if (rect == null) return false;
            foreach (var component in rect.GetComponents<Component>())
            {
                if (!(component is T)) continue;
                if (component is Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;
                return true;
            }
            return false;
        }

        // ---- change watch: sizes and children that changed without telling the layout ----

        internal static void Watch(IWatchedLayout layout)
        {
            if (s_Watched.Contains(layout)) return;
            s_Watched.Add(layout);
            layout.lastSignature = Signature(layout.watchedRect);
        }

        internal static void Unwatch(IWatchedLayout layout) => s_Watched.Remove(layout);

        /// <summary>
        /// Marks dirty every watched layout whose rect or children changed since it was last
        /// looked at (changes made by a layout pass itself show up in the next frame).
        /// </summary>
        internal static void MarkChangedLayouts()
        {
            foreach (var layout in s_Watched.ToArray())
            {
                if (layout is Object o && o == null) { s_Watched.Remove(layout); continue; }
                int signature = Signature(layout.watchedRect);
                if (signature == layout.lastSignature) continue;
                layout.lastSignature = signature;
                layout.MarkLayoutDirty();
            }
        }

        private static int Signature(RectTransform rect)
        {
            if (rect == null) return 0;
            var hash = new HashCode();
            var size = rect.rect.size;
            hash.Add(size.x);
            hash.Add(size.y);
            hash.Add(rect.childCount);
            for (int i = 0; i < rect.childCount; i++)
            {
                var child = rect.GetChild(i);
                hash.Add(child.GetInstanceID());
                hash.Add(child.gameObject.activeSelf);
                if (child is RectTransform childRect)
                {
                    hash.Add(childRect.sizeDelta.x);
                    hash.Add(childRect.sizeDelta.y);
                }
            }
            return hash.ToHashCode();
        }
    }
}
