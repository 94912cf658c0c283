// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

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
    /// Lays out a tree of RectTransforms, one axis after the other, widths first: the layout
    /// elements work out their sizes (children before their group), then the controllers set
    /// sizes and places (parents before children, each rect's self-fitters before its groups).
    /// </summary>
    public class LayoutRebuilder : ICanvasElement
    {
        static readonly List<IWatchedLayout> s_Watched = new List<IWatchedLayout>();

        readonly RectTransform m_Root;

        LayoutRebuilder(RectTransform root) { m_Root = root; }

        // ---- a queued rebuild of one tree, for the canvas update ----

        public Transform transform => m_Root;
        public bool IsDestroyed() => m_Root == null;
        public void Rebuild(CanvasUpdate executing) { if (executing == CanvasUpdate.Layout) ForceRebuildLayoutImmediate(m_Root); }
        public void LayoutComplete() { }

        // One queued rebuild per root.
        public override bool Equals(object obj) => obj is LayoutRebuilder other && other.m_Root == m_Root;
        public override int GetHashCode() => m_Root != null ? m_Root.GetHashCode() : 0;

        /// <summary>Lays out the tree under the rect at once.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            for (int axis = 0; axis < 2; axis++)
            {
                Measure(layoutRoot, axis);
                Control(layoutRoot, axis);
            }
        }

        /// <summary>
        /// Queues for the next canvas update the layout the rect takes part in: from the rect up
        /// through the layout groups right above it, the topmost; nothing when that is the rect and
        /// it controls no layout.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null) return;
            var root = rect;
            while (root.parent is RectTransform parent && Has<ILayoutGroup>(parent)) root = parent;
            if (root == rect && !Has<ILayoutController>(rect)) return;
            CanvasUpdateRegistry.RegisterCanvasElementForLayoutRebuild(new LayoutRebuilder(root));
        }

        // A group's children are measured before the group (only a group reads its children).
        static void Measure(RectTransform rect, int axis)
        {
            if (rect == null) return;
            if (Has<ILayoutGroup>(rect))
                for (int i = 0; i < rect.childCount; i++) Measure(rect.GetChild(i) as RectTransform, axis);
            foreach (var e in Live<ILayoutElement>(rect))
                if (axis == 0) e.CalculateLayoutInputHorizontal(); else e.CalculateLayoutInputVertical();
        }

        // A rect without controllers ends the walk: controllers further down are roots of their own.
        static void Control(RectTransform rect, int axis)
        {
            if (rect == null) return;
            var controllers = Live<ILayoutController>(rect);
            if (controllers.Length == 0) return;
            foreach (var c in controllers.OrderBy(c => c is ILayoutSelfController ? 0 : 1))
                if (axis == 0) c.SetLayoutHorizontal(); else c.SetLayoutVertical();
            for (int i = 0; i < rect.childCount; i++) Control(rect.GetChild(i) as RectTransform, axis);
        }

        // The rect's components of the kind that are alive and, when they can be, enabled.
        static T[] Live<T>(RectTransform rect) where T : class
            => rect.GetComponents<Component>().Where(c => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)).Cast<T>().ToArray();

        static bool Has<T>(RectTransform rect) where T : class => Live<T>(rect).Length > 0;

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
