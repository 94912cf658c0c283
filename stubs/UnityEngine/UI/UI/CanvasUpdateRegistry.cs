// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    /// <summary>The stages of a canvas update.</summary>
    public enum CanvasUpdate
    {
        Prelayout = 0,
        Layout = 1,
        PostLayout = 2,
        PreRender = 3,
        LatePreRender = 4,
        MaxUpdateValue = 5,
    }

    /// <summary>An element that the canvas update rebuilds (a layout root or a graphic).</summary>
    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
        bool IsDestroyed();
    }

    /// <summary>
    /// The queues of layouts and graphics waiting to be rebuilt. Once a frame, when the canvases
    /// are about to be drawn, the dirty layouts are rebuilt (parents first), then the dirty
    /// graphics, and the queues are emptied.
    /// </summary>
    public class CanvasUpdateRegistry
    {
        private static CanvasUpdateRegistry s_Instance;

        private bool m_PerformingLayoutUpdate;
        private bool m_PerformingGraphicUpdate;

        private readonly List<ICanvasElement> m_LayoutRebuildQueue = new List<ICanvasElement>();
        private readonly List<ICanvasElement> m_GraphicRebuildQueue = new List<ICanvasElement>();
        private readonly HashSet<ICanvasElement> m_LayoutQueued = new HashSet<ICanvasElement>();
        private readonly HashSet<ICanvasElement> m_GraphicQueued = new HashSet<ICanvasElement>();

        protected CanvasUpdateRegistry()
        {
            Canvas.willRenderCanvases += PerformUpdate;
        }

        public static CanvasUpdateRegistry instance => s_Instance ??= new CanvasUpdateRegistry();

        public static void RegisterCanvasElementForLayoutRebuild(ICanvasElement element)
            => instance.InternalRegisterCanvasElementForLayoutRebuild(element);

        public static bool TryRegisterCanvasElementForLayoutRebuild(ICanvasElement element)
            => instance.InternalRegisterCanvasElementForLayoutRebuild(element);

        public static void RegisterCanvasElementForGraphicRebuild(ICanvasElement element)
            => instance.InternalRegisterCanvasElementForGraphicRebuild(element);

        public static void UnRegisterCanvasElementForRebuild(ICanvasElement element)
        {
            var registry = instance;
            if (!registry.m_PerformingLayoutUpdate && registry.m_LayoutQueued.Remove(element))
                registry.m_LayoutRebuildQueue.Remove(element);
            if (!registry.m_PerformingGraphicUpdate && registry.m_GraphicQueued.Remove(element))
                registry.m_GraphicRebuildQueue.Remove(element);
        }

        public static bool IsRebuildingLayout() => instance.m_PerformingLayoutUpdate;
        public static bool IsRebuildingGraphics() => instance.m_PerformingGraphicUpdate;

        private bool InternalRegisterCanvasElementForLayoutRebuild(ICanvasElement element)
        {
            // Layouts dirtied while the layout is being rebuilt are not queued again.
            if (element == null || m_PerformingLayoutUpdate) return false;
            if (!m_LayoutQueued.Add(element)) return false;
            m_LayoutRebuildQueue.Add(element);
            return true;
        }

        private bool InternalRegisterCanvasElementForGraphicRebuild(ICanvasElement element)
        {
            if (element == null || m_PerformingGraphicUpdate) return false;
            if (!m_GraphicQueued.Add(element)) return false;
            m_GraphicRebuildQueue.Add(element);
            return true;
        }

        private static bool IsValid(ICanvasElement element)
        {
            if (element == null || element.IsDestroyed()) return false;
            if (element is Object unityObject && unityObject == null) return false;
            return true;
        }

        private static int ParentCount(Transform t)
        {
            int count = 0;
            for (var p = t != null ? t.parent : null; p != null; p = p.parent) count++;
            return count;
        }

        /// <summary>Rebuilds the dirty layouts, clips to the rect masks, then rebuilds the dirty graphics.</summary>
        private void PerformUpdate()
        {
            LayoutRebuilder.MarkChangedLayouts();

            m_PerformingLayoutUpdate = true;
            try
            {
                var layouts = new List<ICanvasElement>();
                foreach (var element in m_LayoutRebuildQueue)
                    if (IsValid(element)) layouts.Add(element);
                layouts.Sort((a, b) => ParentCount(a.transform).CompareTo(ParentCount(b.transform)));
                for (int stage = (int)CanvasUpdate.Prelayout; stage <= (int)CanvasUpdate.PostLayout; stage++)
                    foreach (var element in layouts) Run(element, (CanvasUpdate)stage);
                foreach (var element in layouts) element.LayoutComplete();
            }
            finally
            {
                m_LayoutRebuildQueue.Clear();
                m_LayoutQueued.Clear();
                m_PerformingLayoutUpdate = false;
            }

            Graphic.NotifyResizedGraphics();
            RectMask2D.PerformClipping();

            m_PerformingGraphicUpdate = true;
            try
            {
                var graphics = new List<ICanvasElement>();
                foreach (var element in m_GraphicRebuildQueue)
                    if (IsValid(element)) graphics.Add(element);
                for (int stage = (int)CanvasUpdate.PreRender; stage < (int)CanvasUpdate.MaxUpdateValue; stage++)
                    foreach (var element in graphics) Run(element, (CanvasUpdate)stage);
                foreach (var element in graphics) element.GraphicUpdateComplete();
            }
            finally
            {
                m_GraphicRebuildQueue.Clear();
                m_GraphicQueued.Clear();
                m_PerformingGraphicUpdate = false;
            }
        }

        private static void Run(ICanvasElement element, CanvasUpdate stage)
        {
            try
            {
                if (IsValid(element)) element.Rebuild(stage);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
