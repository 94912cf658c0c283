// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// A graphic that masks clip: a RectMask2D above it culls it while it lies wholly outside
    /// the mask's rect, and onCullStateChanged reports each change.
    /// </summary>
    public abstract class MaskableGraphic : Graphic, IMaterialModifier
    {
        [Serializable]
        public class CullStateChangedEvent : UnityEvent<bool> { }

        [SerializeField] private bool m_Maskable = true;
        [SerializeField] private CullStateChangedEvent m_OnCullStateChanged = new CullStateChangedEvent();

        private bool m_Culled;

        public CullStateChangedEvent onCullStateChanged { get => m_OnCullStateChanged; set => m_OnCullStateChanged = value; }

        public bool maskable
        {
            get => m_Maskable;
            set
            {
                if (m_Maskable == value) return;
                m_Maskable = value;
                SetMaterialDirty();
            }
        }

        /// <summary>True while a RectMask2D culls this graphic.</summary>
        internal bool culled => m_Culled;

        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;

        /// <summary>Culls the graphic when its world rect does not overlap the clip rect.</summary>
        public virtual void Cull(Rect clipRect, bool validRect)
        {
            bool cull = !validRect || !Overlaps(WorldRect(rectTransform), clipRect);
            UpdateCull(cull);
        }

        internal void UpdateCull(bool cull)
        {
            if (m_Culled == cull) return;
            m_Culled = cull;
            m_OnCullStateChanged.Invoke(cull);
            if (!cull) SetVerticesDirty();
        }

        internal static bool Overlaps(Rect a, Rect b)
            => a.xMin < b.xMax && a.xMax > b.xMin && a.yMin < b.yMax && a.yMax > b.yMin;

        /// <summary>The axis-aligned rect that the RectTransform covers in world space.</summary>
        internal static Rect WorldRect(RectTransform rect)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            float xMin = corners[0].x, xMax = corners[0].x, yMin = corners[0].y, yMax = corners[0].y;
            for (int i = 1; i < 4; i++)
            {
                xMin = Mathf.Min(xMin, corners[i].x);
                xMax = Mathf.Max(xMax, corners[i].x);
                yMin = Mathf.Min(yMin, corners[i].y);
                yMax = Mathf.Max(yMax, corners[i].y);
            }
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }
    }
}
