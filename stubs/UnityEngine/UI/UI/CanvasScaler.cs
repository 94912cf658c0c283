// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Works out the scale factor of a root canvas from the screen size (constant pixel size, a
    /// reference resolution, or a physical size) and sets it on the canvas, then fits the
    /// screen-space canvas to the screen (FitToScreen).
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters, Millimeters, Inches, Points, Picas }

        [SerializeField] private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] protected float m_ReferencePixelsPerUnit = 100;
        [SerializeField] protected float m_ScaleFactor = 1;
        [SerializeField] protected Vector2 m_ReferenceResolution = new Vector2(800, 600);
        [SerializeField] protected ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] protected float m_MatchWidthOrHeight = 0;
        [SerializeField] protected Unit m_PhysicalUnit = Unit.Points;
        [SerializeField] protected float m_FallbackScreenDPI = 96;
        [SerializeField] protected float m_DefaultSpriteDPI = 96;
        [SerializeField] protected float m_DynamicPixelsPerUnit = 1;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set { m_UiScaleMode = value; Handle(); } }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }
        public float scaleFactor { get => m_ScaleFactor; set { m_ScaleFactor = Mathf.Max(0.01f, value); Handle(); } }
        public Vector2 referenceResolution
        {
            get => m_ReferenceResolution;
            set
            {
                m_ReferenceResolution = value;
                const float k_MinimumResolution = 0.00001f;
                if (m_ReferenceResolution.x > -k_MinimumResolution && m_ReferenceResolution.x < k_MinimumResolution)
                    m_ReferenceResolution.x = k_MinimumResolution * Mathf.Sign(m_ReferenceResolution.x);
                if (m_ReferenceResolution.y > -k_MinimumResolution && m_ReferenceResolution.y < k_MinimumResolution)
                    m_ReferenceResolution.y = k_MinimumResolution * Mathf.Sign(m_ReferenceResolution.y);
                Handle();
            }
        }
        public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set { m_ScreenMatchMode = value; Handle(); } }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set { m_MatchWidthOrHeight = value; Handle(); } }
        public Unit physicalUnit { get => m_PhysicalUnit; set { m_PhysicalUnit = value; Handle(); } }
        public float fallbackScreenDPI { get => m_FallbackScreenDPI; set => m_FallbackScreenDPI = value; }
        public float defaultSpriteDPI { get => m_DefaultSpriteDPI; set => m_DefaultSpriteDPI = Mathf.Max(1, value); }
        public float dynamicPixelsPerUnit { get => m_DynamicPixelsPerUnit; set => m_DynamicPixelsPerUnit = value; }

        protected CanvasScaler() { }

        protected override void OnEnable()
        {
            base.OnEnable();
            Handle();
        }

        protected override void OnDisable()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas != null) SetScaleFactor(canvas, 1);
            base.OnDisable();
        }

        protected virtual void Update() => Handle();

        /// <summary>Applies the scale to a root canvas; world-space and nested canvases are left alone.</summary>
        protected virtual void Handle()
        {
            if (!isActiveAndEnabled) return;
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace) return;
            switch (m_UiScaleMode)
            {
                case ScaleMode.ConstantPixelSize: SetScaleFactor(canvas, m_ScaleFactor); break;
                case ScaleMode.ScaleWithScreenSize: HandleScaleWithScreenSize(canvas); break;
                case ScaleMode.ConstantPhysicalSize: HandleConstantPhysicalSize(canvas); break;
            }
        }

        private void HandleScaleWithScreenSize(Canvas canvas)
        {
            var screenSize = new Vector2(Screen.width, Screen.height);
            float scale = 0;
            switch (m_ScreenMatchMode)
            {
                case ScreenMatchMode.MatchWidthOrHeight:
                {
                    // Averaged on a log scale, so halfway between x2 and x0.5 is x1.
                    float logWidth = (float)System.Math.Log(screenSize.x / m_ReferenceResolution.x, 2);
                    float logHeight = (float)System.Math.Log(screenSize.y / m_ReferenceResolution.y, 2);
                    float logWeightedAverage = Mathf.Lerp(logWidth, logHeight, m_MatchWidthOrHeight);
                    scale = Mathf.Pow(2, logWeightedAverage);
                    break;
                }
                case ScreenMatchMode.Expand:
                    scale = Mathf.Min(screenSize.x / m_ReferenceResolution.x, screenSize.y / m_ReferenceResolution.y);
                    break;
                case ScreenMatchMode.Shrink:
                    scale = Mathf.Max(screenSize.x / m_ReferenceResolution.x, screenSize.y / m_ReferenceResolution.y);
                    break;
            }
            SetScaleFactor(canvas, scale);
        }

        private void HandleConstantPhysicalSize(Canvas canvas)
        {
            float dpi = Screen.dpi;
            float currentDpi = dpi == 0 ? m_FallbackScreenDPI : dpi;
            float targetDPI = 1;
            switch (m_PhysicalUnit)
            {
                case Unit.Centimeters: targetDPI = 2.54f; break;
                case Unit.Millimeters: targetDPI = 25.4f; break;
                case Unit.Inches: targetDPI = 1; break;
                case Unit.Points: targetDPI = 72; break;
                case Unit.Picas: targetDPI = 6; break;
            }
            SetScaleFactor(canvas, currentDpi / targetDPI);
        }

        private static void SetScaleFactor(Canvas canvas, float scaleFactor)
        {
            if (canvas.scaleFactor != scaleFactor) canvas.scaleFactor = scaleFactor;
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
