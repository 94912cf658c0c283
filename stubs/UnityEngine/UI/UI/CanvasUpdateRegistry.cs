// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UI
{
    /// <summary>The steps of a canvas update that an element is rebuilt in.</summary>
    public enum CanvasUpdate { Layout, PostLayout, PreRender }

    /// <summary>What the canvas update rebuilds: a layout tree or a graphic.</summary>
    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        bool IsDestroyed();
    }

    /// <summary>
    /// What waits to be rebuilt. Once a frame, before the canvases would be drawn, the queued
    /// layouts are rebuilt (those nearest the root first), then the queued graphics; a layout
    /// queued during the layout step waits for the next frame.
    /// </summary>
    public class CanvasUpdateRegistry
    {
        static CanvasUpdateRegistry s_Registry;

        readonly List<ICanvasElement> m_Layouts = new List<ICanvasElement>();
        // The game reads this one through reflection by name (WeirdLook).
        readonly List<ICanvasElement> m_GraphicRebuildQueue = new List<ICanvasElement>();
        readonly HashSet<ICanvasElement> m_LayoutQueued = new HashSet<ICanvasElement>(), m_GraphicQueued = new HashSet<ICanvasElement>();
        bool m_LayingOut, m_Drawing;

        CanvasUpdateRegistry() { Canvas.willRenderCanvases += Update; }

        public static CanvasUpdateRegistry instance => s_Registry ??= new CanvasUpdateRegistry();

        public static void RegisterCanvasElementForLayoutRebuild(ICanvasElement element)
        {
            var r = instance;
            if (element != null && !r.m_LayingOut && r.m_LayoutQueued.Add(element)) r.m_Layouts.Add(element);
        }

        public static void RegisterCanvasElementForGraphicRebuild(ICanvasElement element)
        {
            var r = instance;
            if (element != null && !r.m_Drawing && r.m_GraphicQueued.Add(element)) r.m_GraphicRebuildQueue.Add(element);
        }

        public static void UnRegisterCanvasElementForRebuild(ICanvasElement element)
        {
            var r = instance;
            if (!r.m_LayingOut && r.m_Layouts.Remove(element)) r.m_LayoutQueued.Remove(element);
            if (!r.m_Drawing && r.m_GraphicRebuildQueue.Remove(element)) r.m_GraphicQueued.Remove(element);
        }

        public static bool IsRebuildingLayout() => instance.m_LayingOut;
        public static bool IsRebuildingGraphics() => instance.m_Drawing;

        static bool Alive(ICanvasElement e) => e != null && !e.IsDestroyed() && !(e is Object o && o == null);

        static int Depth(Transform t)
        {
            int depth = 0;
            for (var p = t != null ? t.parent : null; p != null; p = p.parent) depth++;
            return depth;
        }

        void Update()
        {
            LayoutRebuilder.MarkChangedLayouts();

            m_LayingOut = true;
            try
            {
                var layouts = m_Layouts.Where(Alive).OrderBy(e => Depth(e.transform)).ToList();
                foreach (var step in new[] { CanvasUpdate.Layout, CanvasUpdate.PostLayout })
                    foreach (var e in layouts) Run(e, step);
                foreach (var e in layouts) e.LayoutComplete();
            }
            finally
            {
                m_LayoutQueued.Clear();
                m_Layouts.Clear();
                m_LayingOut = false;
            }

            Graphic.NotifyResizedGraphics();
            RectMask2D.PerformClipping();

            m_Drawing = true;
            try
            {
                foreach (var e in m_GraphicRebuildQueue.Where(Alive).ToList()) Run(e, CanvasUpdate.PreRender);
            }
            finally
            {
                m_GraphicQueued.Clear();
                m_GraphicRebuildQueue.Clear();
                m_Drawing = false;
            }
        }

        static void Run(ICanvasElement element, CanvasUpdate step)
        {
            try { if (Alive(element)) element.Rebuild(step); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
