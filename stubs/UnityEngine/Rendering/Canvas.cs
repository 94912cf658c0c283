// A plain stand-in for Unity's Canvas, CanvasGroup and CanvasRenderer, written for this game so it runs as a .NET program.
// They hold their settings; nothing is drawn. The canvas events fire when canvases update (each
// frame from the engine loop, or on ForceUpdateCanvases), so the UI's layout rebuilds run.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    // A canvas lays out its children in a RectTransform of its own.
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases preWillRenderCanvases;
        public static event WillRenderCanvases willRenderCanvases;

        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName
        {
            get => SortingLayers.NameOf(sortingLayerID);
            set => sortingLayerID = SortingLayers.IdOf(value);
        }
        public int targetDisplay { get; set; }

        // Set by the canvas scaler; a root canvas starts at 1.
        public float scaleFactor { get; set; } = 1f;

        // A canvas is a root canvas when no canvas sits above it.
        public bool isRootCanvas => ParentCanvas() == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var c = ParentCanvas(); c != null; c = c.ParentCanvas()) root = c;
                return root;
            }
        }

        Canvas ParentCanvas()
        {
            for (var t = transform != null ? transform.parent : null; t != null; t = t.parent)
            {
                var c = t.GetComponent<Canvas>();
                if (c != null && c.enabled) return c;
            }
            return null;
        }

        public static void ForceUpdateCanvases() => SendWillRenderCanvases();

        // Raised once a frame by the engine loop before drawing would happen.
        internal static void SendWillRenderCanvases()
        {
            preWillRenderCanvases?.Invoke();
            willRenderCanvases?.Invoke();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white;

        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;
        public void SetAlpha(float alpha) => m_Color.a = alpha;
        public float GetAlpha() => m_Color.a;

        // This renderer's alpha times the alpha of every canvas group above it, up to a group
        // that ignores its parents.
        public float GetInheritedAlpha()
        {
            float a = m_Color.a;
            for (var t = transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    a *= g.alpha;
                    if (g.ignoreParentGroups) stop = true;
                }
                if (stop) break;
            }
            return a;
        }
    }
}
