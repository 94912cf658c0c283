// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Sets the scale factor of its root screen-space canvas, at once when a setting changes and
    /// every frame: a fixed factor, or one that follows the screen against a reference resolution
    /// (the width's and the height's ratios blended, or the larger of them). Then it fits the
    /// canvas to the screen.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Shrink }
        public enum Unit { Points }

        ScaleMode m_Mode;
        float m_Factor = 1f, m_Match;
        Vector2 m_Reference = new Vector2(800, 600);
        ScreenMatchMode m_MatchMode;

        public ScaleMode uiScaleMode { get => m_Mode; set { m_Mode = value; Apply(); } }
        public float scaleFactor { get => m_Factor; set { m_Factor = Mathf.Max(0.01f, value); Apply(); } }
        public Vector2 referenceResolution { get => m_Reference; set { m_Reference = value; Apply(); } }
        public ScreenMatchMode screenMatchMode { get => m_MatchMode; set { m_MatchMode = value; Apply(); } }
        public float matchWidthOrHeight { get => m_Match; set { m_Match = value; Apply(); } }

        // Held for the game to read and copy; the scale doesn't use them.
        public float referencePixelsPerUnit { get; set; } = 100f;
        public Unit physicalUnit { get; set; }
        public float fallbackScreenDPI { get; set; } = 96f;
        public float defaultSpriteDPI { get; set; } = 96f;
        public float dynamicPixelsPerUnit { get; set; } = 1f;

        protected override void OnEnable() => Apply();

        protected override void OnDisable()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas != null) Scale(canvas, 1f);
        }

        protected virtual void Update() => Apply();

        // Only a root canvas drawn in screen space is scaled.
        void Apply()
        {
            if (!isActiveAndEnabled) return;
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace) return;
            if (m_Mode == ScaleMode.ConstantPixelSize) { Scale(canvas, m_Factor); return; }
            float w = Screen.width / m_Reference.x, h = Screen.height / m_Reference.y;
            Scale(canvas, m_MatchMode == ScreenMatchMode.Shrink ? Mathf.Max(w, h)
                : Mathf.Pow(w, 1f - m_Match) * Mathf.Pow(h, m_Match));
        }

        static void Scale(Canvas canvas, float factor)
        {
            if (canvas.scaleFactor != factor) canvas.scaleFactor = factor;
            FitToScreen(canvas);
        }

        /// <summary>
        /// Sizes a screen-space root canvas to the screen at its scale factor. Without a camera its
        /// world space is screen pixels; with one it faces the camera at the plane distance, scaled
        /// to fill the camera's view there.
        /// </summary>
        internal static void FitToScreen(Canvas canvas)
        {
            var rect = canvas.transform as RectTransform;
            if (rect == null) return;
            float s = canvas.scaleFactor > 0 ? canvas.scaleFactor : 1f;
            var size = new Vector2(Screen.width / s, Screen.height / s);
            if (rect.anchorMin != Vector2.zero) rect.anchorMin = Vector2.zero;
            if (rect.anchorMax != Vector2.zero) rect.anchorMax = Vector2.zero;
            if (rect.pivot != new Vector2(0.5f, 0.5f)) rect.pivot = new Vector2(0.5f, 0.5f);
            if (rect.sizeDelta != size) rect.sizeDelta = size;

            var cam = canvas.renderMode == RenderMode.ScreenSpaceCamera ? canvas.worldCamera : null;
            if (cam == null)
            {
                var scale = new Vector3(s, s, s);
                if (rect.localScale != scale) rect.localScale = scale;
                var position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                if (rect.position != position) rect.position = position;
                rect.rotation = Quaternion.identity;
                return;
            }

            float distance = canvas.planeDistance;
            float viewHeight = cam.orthographic
                ? 2f * cam.orthographicSize
                : 2f * distance * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float unit = viewHeight / size.y;
            var camScale = new Vector3(unit, unit, unit);
            if (rect.localScale != camScale) rect.localScale = camScale;
            rect.rotation = cam.transform.rotation;
            var camPosition = cam.transform.position + cam.transform.forward * distance;
            if (rect.position != camPosition) rect.position = camPosition;
        }
    }
}
