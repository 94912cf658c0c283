// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Clips its children to its rect (less the padding). Once a frame, after the layout, the
    /// maskable graphics under it that lie wholly outside the clip rect are culled; pointer hits
    /// outside it are refused.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        private static readonly List<RectMask2D> s_Masks = new List<RectMask2D>();
        private static readonly HashSet<MaskableGraphic> s_Clipped = new HashSet<MaskableGraphic>();

        [SerializeField] private Vector4 m_Padding;

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>Insets of the clip rect: x left, y bottom, z right, w top.</summary>
        public Vector4 padding { get => m_Padding; set => m_Padding = value; }

        /// <summary>The clip rect in the mask's local space.</summary>
        public Rect canvasRect
        {
            get
            {
                Rect r = rectTransform.rect;
                return Rect.MinMaxRect(r.xMin + m_Padding.x, r.yMin + m_Padding.y, r.xMax - m_Padding.z, r.yMax - m_Padding.w);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Masks.Contains(this)) s_Masks.Add(this);
        }

        protected override void OnDisable()
        {
            s_Masks.Remove(this);
            base.OnDisable();
        }

        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return true;
            return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera, m_Padding);
        }

        /// <summary>The clip rect in world space, cut by the masks above this one.</summary>
        private Rect WorldClipRect(out bool valid)
        {
            Rect local = canvasRect;
            var a = transform.TransformPoint(new Vector3(local.xMin, local.yMin));
            var b = transform.TransformPoint(new Vector3(local.xMax, local.yMax));
            float xMin = Mathf.Min(a.x, b.x), xMax = Mathf.Max(a.x, b.x);
            float yMin = Mathf.Min(a.y, b.y), yMax = Mathf.Max(a.y, b.y);
            for (var t = transform.parent; t != null; t = t.parent)
            {
                var parentMask = t.GetComponent<RectMask2D>();
                if (parentMask == null || !parentMask.isActiveAndEnabled) continue;
                Rect p = parentMask.WorldClipRect(out bool parentValid);
                if (!parentValid) { valid = false; return default; }
                xMin = Mathf.Max(xMin, p.xMin);
                yMin = Mathf.Max(yMin, p.yMin);
                xMax = Mathf.Min(xMax, p.xMax);
                yMax = Mathf.Min(yMax, p.yMax);
                break;
            }
            valid = xMax > xMin && yMax > yMin;
            return valid ? Rect.MinMaxRect(xMin, yMin, xMax, yMax) : default;
        }

        /// <summary>
        /// Culls or restores every maskable graphic under an enabled RectMask2D (the nearest mask
        /// decides); graphics no longer under any mask are restored.
        /// </summary>
        internal static void PerformClipping()
        {
            var seen = new HashSet<MaskableGraphic>();
            foreach (var mask in s_Masks.ToArray())
            {
                if (mask == null || !mask.isActiveAndEnabled) continue;
                Rect clip = mask.WorldClipRect(out bool valid);
                foreach (var graphic in mask.GetComponentsInChildren<MaskableGraphic>())
                {
                    if (!graphic.maskable || graphic.transform == mask.transform) continue;
                    var nearest = graphic.transform.parent != null ? graphic.transform.parent.GetComponentInParent<RectMask2D>() : null;
                    if (nearest != mask) continue;
                    seen.Add(graphic);
                    graphic.Cull(clip, valid);
                }
            }
            foreach (var graphic in new List<MaskableGraphic>(s_Clipped))
            {
                if (seen.Contains(graphic)) continue;
                if (graphic != null) graphic.UpdateCull(false);
            }
            s_Clipped.Clear();
            foreach (var g in seen) s_Clipped.Add(g);
        }
    }
}
