// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
namespace UnityEngine.UI
{
    /// <summary>
    /// Shows a sprite (nothing is drawn here): it keeps the sprite and how it is drawn (simple,
    /// sliced, tiled, filled), reports the sprite's size to the layout, and sets its native size.
    /// </summary>
    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private bool m_PreserveAspect = false;
        [SerializeField] private bool m_FillCenter = true;
        [SerializeField] private FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] private float m_FillAmount = 1.0f;
        [SerializeField] private int m_FillOrigin;
        [SerializeField] private float m_PixelsPerUnitMultiplier = 1.0f;

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                if (m_Sprite == value) return;
                m_Sprite = value;
                SetAllDirty();
            }
        }

        /// <summary>
        /// Unity returns overrideSprite here when one is set; this stub has no override.
        /// </summary>
        private Sprite activeSprite => m_Sprite;

        public Type type { get => m_Type; set { if (m_Type != value) { m_Type = value; SetVerticesDirty(); } } }
        public bool preserveAspect { get => m_PreserveAspect; set { if (m_PreserveAspect != value) { m_PreserveAspect = value; SetVerticesDirty(); } } }
        public bool fillCenter { get => m_FillCenter; set { if (m_FillCenter != value) { m_FillCenter = value; SetVerticesDirty(); } } }
        public FillMethod fillMethod { get => m_FillMethod; set { if (m_FillMethod != value) { m_FillMethod = value; SetVerticesDirty(); m_FillOrigin = 0; } } }
        public float fillAmount { get => m_FillAmount; set { float v = Mathf.Clamp01(value); if (m_FillAmount != v) { m_FillAmount = v; SetVerticesDirty(); } } }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }

        /// <summary>Sprite pixels per canvas unit: the sprite's pixels per unit over the reference 100, times the multiplier.</summary>
        public float pixelsPerUnit
        {
            get
            {
                // Unity divides by the canvas's referencePixelsPerUnit, not a fixed 100, and keeps
                // the multiplier out of pixelsPerUnit, so preferred sizes here also scale with the
                // multiplier.
                float spritePixelsPerUnit = activeSprite != null ? activeSprite.pixelsPerUnit : 100f;
                return spritePixelsPerUnit / 100f * m_PixelsPerUnitMultiplier;
            }
        }

        public override Texture mainTexture
        {
            get
            {
                if (activeSprite != null && activeSprite.texture != null) return activeSprite.texture;
                return base.mainTexture;
            }
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }

        public virtual float minWidth => 0;
        public virtual float preferredWidth
        {
            get
            {
                if (activeSprite == null) return 0;
                if (m_Type == Type.Sliced || m_Type == Type.Tiled)
                    return (activeSprite.border.x + activeSprite.border.z) / pixelsPerUnit;
                return activeSprite.rect.size.x / pixelsPerUnit;
            }
        }
        public virtual float flexibleWidth => -1;
        public virtual float minHeight => 0;
        public virtual float preferredHeight
        {
            get
            {
                if (activeSprite == null) return 0;
                if (m_Type == Type.Sliced || m_Type == Type.Tiled)
                    return (activeSprite.border.y + activeSprite.border.w) / pixelsPerUnit;
                return activeSprite.rect.size.y / pixelsPerUnit;
            }
        }
        public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => 0;

        /// <summary>The quad over the drawn area: the rect, fitted to the sprite's aspect when asked, cut by the fill.</summary>
        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            toFill.Clear();
            Rect r = GetPixelAdjustedRect();
            var s = activeSprite;
            if (m_PreserveAspect && s != null && s.rect.height > 0 && r.height > 0 && (m_Type == Type.Simple || m_Type == Type.Filled))
            {
                float spriteRatio = s.rect.width / s.rect.height;
                float rectRatio = r.width / r.height;
                if (spriteRatio > rectRatio)
                {
                    float oldHeight = r.height;
                    r.height = r.width / spriteRatio;
                    r.y += (oldHeight - r.height) * rectTransform.pivot.y;
                }
                else
                {
                    float oldWidth = r.width;
                    r.width = r.height * spriteRatio;
                    r.x += (oldWidth - r.width) * rectTransform.pivot.x;
                }
            }
            if (m_Type == Type.Filled && m_FillAmount < 1f)
            {
                if (m_FillAmount <= 0f) return;
                // Unity also trims the UVs and builds the radial fills; here the UVs stay 0 to 1,
                // so a cut fill squashes the whole sprite and the radial methods draw the full
                // quad.
                if (m_FillMethod == FillMethod.Horizontal)
                {
                    float w = r.width * m_FillAmount;
                    if (m_FillOrigin == (int)OriginHorizontal.Right) r.x += r.width - w;
                    r.width = w;
                }
                else if (m_FillMethod == FillMethod.Vertical)
                {
                    float h = r.height * m_FillAmount;
                    if (m_FillOrigin == (int)OriginVertical.Top) r.y += r.height - h;
                    r.height = h;
                }
            }
            Color32 color32 = color;
            // Unity meshes Sliced and Tiled images by the sprite's borders and uses the sprite's
            // own UVs; this stub always draws one quad.
            toFill.AddVert(new Vector3(r.xMin, r.yMin), color32, new Vector2(0f, 0f));
            toFill.AddVert(new Vector3(r.xMin, r.yMax), color32, new Vector2(0f, 1f));
            toFill.AddVert(new Vector3(r.xMax, r.yMax), color32, new Vector2(1f, 1f));
            toFill.AddVert(new Vector3(r.xMax, r.yMin), color32, new Vector2(1f, 0f));
            toFill.AddTriangle(0, 1, 2);
            toFill.AddTriangle(2, 3, 0);
        }
    }
}
