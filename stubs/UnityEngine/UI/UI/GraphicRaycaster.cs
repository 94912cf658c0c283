// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Hits the graphics of its canvas under a screen point: active raycast targets whose rect
    /// (less the raycast padding) contains the point and that no canvas group or mask above
    /// refuses, front-most (drawn last) first. Graphics of nested canvases belong to those
    /// canvases' raycasters.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {

        private Canvas canvas => GetComponent<Canvas>();

        internal override int OverlayOrder
        {
            get
            {
                var c = canvas;
                if (c != null && c.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay) return SortCanvas(c).sortingOrder;
                return int.MinValue;
            }
        }

        /// <summary>No camera for an overlay canvas (or a screen-space one without a camera), else the canvas's camera or the main one.</summary>
        public override Camera eventCamera
        {
            get
            {
                var c = canvas;
                if (c == null) return null;
                var rootMode = c.rootCanvas.renderMode;
                if (rootMode == RenderMode.ScreenSpaceOverlay || (rootMode == RenderMode.ScreenSpaceCamera && c.rootCanvas.worldCamera == null))
                    return null;
                return c.rootCanvas.worldCamera != null ? c.rootCanvas.worldCamera : Camera.main;
            }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var c = canvas;
            if (c == null || !c.isActiveAndEnabled) return;
            var cam = eventCamera;
            Vector2 pointerPosition = eventData.position;

            // Every graphic whose nearest canvas is this one, in drawing order.
            var graphics = new List<Graphic>();
            CollectGraphics(c.transform, graphics, true);

            var hits = new List<(Graphic graphic, int depth)>();
            for (int i = 0; i < graphics.Count; i++)
            {
                var graphic = graphics[i];
                if (!graphic.raycastTarget || !graphic.isActiveAndEnabled) continue;
                if (graphic is MaskableGraphic maskable && maskable.culled) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, pointerPosition, cam, graphic.raycastPadding))
                    continue;
                if (cam != null && cam.farClipPlane > 0)
                {
                    float z = cam.transform.InverseTransformPoint(graphic.rectTransform.position).z;
                    if (z > cam.farClipPlane) continue;
                }
                if (!graphic.Raycast(pointerPosition, cam)) continue;
                hits.Add((graphic, i));
            }
            hits.Sort((a, b) => b.depth.CompareTo(a.depth));

            foreach (var (graphic, depth) in hits)
            {
                var go = graphic.gameObject;
                // A graphic turned away from the view is not hit.
                Vector3 forward = cam == null ? Vector3.forward : cam.transform.forward;
                if (Vector3.Dot(forward, go.transform.rotation * Vector3.forward) <= 0) continue;
                float distance = 0;
                Vector3 worldPosition = graphic.rectTransform.position;
                if (cam != null)
                    distance = Vector3.Dot(cam.transform.forward, worldPosition - cam.transform.position);
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = go,
                    module = this,
                    distance = distance,
                    screenPosition = pointerPosition,
                    index = resultAppendList.Count,
                    depth = depth,
                    sortingLayer = SortCanvas(c).sortingLayerID,
                    sortingOrder = SortCanvas(c).sortingOrder,
                    worldPosition = worldPosition,
                    worldNormal = -(go.transform.rotation * Vector3.forward),
                });
            }
        }

        /// <summary>The canvas whose sorting applies: this one when it is a root or overrides sorting, else the root.</summary>
        private static Canvas SortCanvas(Canvas c) => c.isRootCanvas || c.overrideSorting ? c : c.rootCanvas;

        private static void CollectGraphics(Transform t, List<Graphic> into, bool isCanvasRoot)
        {
            // Below the canvas the parents are known to be active, so only the object's own flag is left to check.
            var go = t.gameObject;
            if (isCanvasRoot ? !go.activeInHierarchy : !go.SelfLive) return;
            if (!isCanvasRoot)
            {
                var nested = t.GetComponent<Canvas>();
                if (nested != null && nested.enabled) return;
            }
            foreach (var c in go.m_Components) if (c is Graphic graphic && Object.IsAlive(c)) into.Add(graphic);
            for (int i = 0; i < t.childCount; i++) CollectGraphics(t.GetChild(i), into, false);
        }
    }
}
