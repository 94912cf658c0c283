// A plain stand-in for Unity's TextMesh Pro package, written for this game; not Unity's code.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// A TMP text. Nothing is drawn, but the text is laid out for real (TMP_TextLayout): when it
    /// changes it is laid out again at the next canvas update (or at once by ForceMeshUpdate),
    /// and textInfo, textBounds, the overflow flags, GetParsedText and the mesh vertices describe
    /// the result. The preferred sizes are measured the same way.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Dictionary<(int, char), TMP_TextElement> s_Elements = new Dictionary<(int, char), TMP_TextElement>();

        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36;
        [SerializeField] protected float m_fontSizeBase = 36;
        [SerializeField] protected float m_fontSizeMin = 18;
        [SerializeField] protected float m_fontSizeMax = 72;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected float m_characterSpacing;
        [SerializeField] protected float m_lineSpacing;
        [SerializeField] protected Vector4 m_margin = Vector4.zero;
        [SerializeField] protected int m_maxVisibleCharacters = 99999;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected bool m_overrideHtmlColors;
        [SerializeField] protected Color32 m_outlineColor = new Color32(0, 0, 0, 255);
        [SerializeField] protected float m_outlineWidth;

        protected TMP_TextInfo m_textInfo;
        protected bool m_havePropertiesChanged = true;
        protected bool m_isAwake;
        private bool m_isTextOverflowing;
        private bool m_isTextTruncated;
        private int m_preferredKey;
        private Vector2 m_preferredValues;

        /// <summary>The text; setting it lays the text out again at the next canvas update.</summary>
        public virtual string text
        {
            get => m_text;
            set
            {
                if (m_text == value) return;
                m_text = value ?? string.Empty;
                m_havePropertiesChanged = true;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set
            {
                if (m_fontAsset == value) return;
                m_fontAsset = value;
                if (m_fontAsset != null) m_sharedMaterial = m_fontAsset.material;
                Changed();
                SetMaterialDirty();
            }
        }

        /// <summary>The material of the font that the text renders with.</summary>
        public virtual Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : m_fontAsset != null ? m_fontAsset.material : null;
            set
            {
                if (m_sharedMaterial == value) return;
                m_sharedMaterial = value;
                m_havePropertiesChanged = true;
                SetMaterialDirty();
            }
        }

        /// <summary>The size in points; with auto-sizing, the size the last layout chose.</summary>
        public float fontSize
        {
            get => m_fontSize;
            set
            {
                if (m_fontSize == value && m_fontSizeBase == value) return;
                m_fontSize = value;
                if (!m_enableAutoSizing) m_fontSizeBase = m_fontSize;
                Changed();
            }
        }

        public float fontSizeMin { get => m_fontSizeMin; set { if (m_fontSizeMin != value) { m_fontSizeMin = value; Changed(); } } }
        public float fontSizeMax { get => m_fontSizeMax; set { if (m_fontSizeMax != value) { m_fontSizeMax = value; Changed(); } } }
        public bool enableAutoSizing { get => m_enableAutoSizing; set { if (m_enableAutoSizing != value) { m_enableAutoSizing = value; Changed(); } } }
        public FontStyles fontStyle { get => m_fontStyle; set { if (m_fontStyle != value) { m_fontStyle = value; Changed(); } } }

        public TextAlignmentOptions alignment
        {
            get => m_textAlignment;
            set { if (m_textAlignment != value) { m_textAlignment = value; Changed(); } }
        }

        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)m_textAlignment & 0xFF);
            set => alignment = (TextAlignmentOptions)((int)value | ((int)m_textAlignment & 0xFF00));
        }

        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)m_textAlignment & 0xFF00);
            set => alignment = (TextAlignmentOptions)((int)value | ((int)m_textAlignment & 0xFF));
        }

        /// <summary>Extra space between characters, in hundredths of an em.</summary>
        public float characterSpacing { get => m_characterSpacing; set { if (m_characterSpacing != value) { m_characterSpacing = value; Changed(); } } }

        /// <summary>Extra space between lines, in hundredths of an em.</summary>
        public float lineSpacing { get => m_lineSpacing; set { if (m_lineSpacing != value) { m_lineSpacing = value; Changed(); } } }

        /// <summary>Insets of the text area: x left, y top, z right, w bottom.</summary>
        public virtual Vector4 margin { get => m_margin; set { if (m_margin != value) { m_margin = value; Changed(); } } }

        public int maxVisibleCharacters { get => m_maxVisibleCharacters; set { if (m_maxVisibleCharacters != value) { m_maxVisibleCharacters = value; m_havePropertiesChanged = true; SetVerticesDirty(); } } }
        public TextOverflowModes overflowMode { get => m_overflowMode; set { if (m_overflowMode != value) { m_overflowMode = value; Changed(); } } }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set { if (m_TextWrappingMode != value) { m_TextWrappingMode = value; Changed(); } } }

        /// <summary>Wrapping on (Normal) or off (NoWrap).</summary>
        public bool enableWordWrapping
        {
            get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public bool richText { get => m_isRichText; set { if (m_isRichText != value) { m_isRichText = value; Changed(); } } }
        public bool overrideColorTags { get => m_overrideHtmlColors; set { if (m_overrideHtmlColors != value) { m_overrideHtmlColors = value; m_havePropertiesChanged = true; SetVerticesDirty(); } } }
        public Color32 outlineColor { get => m_outlineColor; set { m_outlineColor = value; SetMaterialDirty(); } }
        public float outlineWidth { get => m_outlineWidth; set { if (m_outlineWidth != value) { m_outlineWidth = value; SetMaterialDirty(); } } }

        public float alpha
        {
            get => color.a;
            set
            {
                var c = color;
                if (c.a == value) return;
                c.a = value;
                color = c;
            }
        }

        public override Color color
        {
            get => base.color;
            set
            {
                if (base.color == value) return;
                m_havePropertiesChanged = true;
                base.color = value;
            }
        }

        /// <summary>What the last layout produced.</summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_textInfo == null || m_textInfo.textComponent != this) m_textInfo = new TMP_TextInfo(this);
                return m_textInfo;
            }
        }

        /// <summary>True when the last layout did not fit the text area (or part was cut).</summary>
        public bool isTextOverflowing => m_isTextOverflowing;

        /// <summary>True when the last layout cut characters off (ellipsis or truncate).</summary>
        public bool isTextTruncated => m_isTextTruncated;

        /// <summary>The box of the laid-out characters (origin to advance, descender to ascender), in local space.</summary>
        public Bounds textBounds
        {
            get
            {
                var info = textInfo;
                bool any = false;
                float xMin = 0, yMin = 0, xMax = 0, yMax = 0;
                for (int i = 0; i < info.characterCount && i < info.characterInfo.Length; i++)
                {
                    var c = info.characterInfo[i];
                    if (!c.isVisible) continue;
                    if (!any)
                    {
                        xMin = c.origin; xMax = c.xAdvance; yMin = c.descender; yMax = c.ascender;
                        any = true;
                        continue;
                    }
                    xMin = Mathf.Min(xMin, c.origin);
                    xMax = Mathf.Max(xMax, c.xAdvance);
                    yMin = Mathf.Min(yMin, c.descender);
                    yMax = Mathf.Max(yMax, c.ascender);
                }
                if (!any) return new Bounds();
                return new Bounds(new Vector3((xMin + xMax) * 0.5f, (yMin + yMax) * 0.5f, 0f), new Vector3(xMax - xMin, yMax - yMin, 0f));
            }
        }

        public virtual float preferredWidth => GetPreferredValues().x;
        public virtual float preferredHeight => GetPreferredValues().y;
        public virtual float minWidth => 0;
        public virtual float minHeight => 0;
        public virtual float flexibleWidth => -1;
        public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => 0;

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }

        private void Changed()
        {
            m_havePropertiesChanged = true;
            SetVerticesDirty();
            SetLayoutDirty();
        }

        protected override void Awake()
        {
            base.Awake();
            m_isAwake = true;
            if (m_fontAsset == null) m_fontAsset = TMP_Settings.defaultFontAsset;
            if (m_sharedMaterial == null && m_fontAsset != null) m_sharedMaterial = m_fontAsset.material;
        }

        protected override void OnRectTransformDimensionsChange()
        {
            m_havePropertiesChanged = true;
            base.OnRectTransformDimensionsChange();
        }

        /// <summary>The text without its tags, as the last layout produced it.</summary>
        public string GetParsedText()
        {
            var info = textInfo;
            int count = Mathf.Min(info.characterCount, info.characterInfo.Length);
            var buffer = new char[count];
            for (int i = 0; i < count; i++) buffer[i] = info.characterInfo[i].character;
            return new string(buffer);
        }

        /// <summary>The text's own preferred size (kept until the text, its settings or its width change).</summary>
        public Vector2 GetPreferredValues()
        {
            var hash = new System.HashCode();
            hash.Add(m_text);
            hash.Add(m_enableAutoSizing ? m_fontSizeMax : m_fontSizeBase);
            hash.Add(m_fontStyle);
            hash.Add(m_characterSpacing);
            hash.Add(m_lineSpacing);
            hash.Add(m_TextWrappingMode);
            hash.Add(m_isRichText);
            hash.Add(m_margin);
            hash.Add(rectTransform.rect.width);
            int key = hash.ToHashCode();
            if (key != m_preferredKey || key == 0)
            {
                m_preferredValues = GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity, true);
                m_preferredKey = key;
            }
            return m_preferredValues;
        }
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity, false);
        public Vector2 GetPreferredValues(string text, float width, float height) => GetPreferredValues(text, width, height, false);

        /// <summary>
        /// The width of the widest line unwrapped (or wrapped at the given width) and the height of
        /// the lines wrapped at the given width (the rect's for the own preferred height), margins
        /// included, at the largest auto size.
        /// </summary>
        private Vector2 GetPreferredValues(string value, float width, float height, bool own)
        {
            var settings = CurrentSettings(m_enableAutoSizing ? m_fontSizeMax : m_fontSizeBase);
            var chars = TMP_TextLayout.Parse(value, settings);
            float marginX = m_margin.x + m_margin.z;
            float marginY = m_margin.y + m_margin.w;

            float widthLimit = own ? float.PositiveInfinity : width;
            if (float.IsNaN(widthLimit) || widthLimit <= 0f) widthLimit = float.PositiveInfinity;
            var wide = TMP_TextLayout.Layout(chars, widthLimit - marginX, float.PositiveInfinity, settings, false);
            float preferredWidth = wide.width + marginX;

            float heightWidth = own ? rectTransform.rect.width : widthLimit;
            var tall = float.IsPositiveInfinity(heightWidth) ? wide
                : TMP_TextLayout.Layout(chars, heightWidth - marginX, float.PositiveInfinity, settings, false);
            float preferredHeight = tall.height + marginY;
            return new Vector2(preferredWidth, preferredHeight);
        }

        private TMP_TextLayout.Settings CurrentSettings(float size) => new TMP_TextLayout.Settings
        {
            fontSize = size,
            fontStyle = m_fontStyle,
            color = color,
            richText = m_isRichText,
            characterSpacing = m_characterSpacing,
            lineSpacing = m_lineSpacing,
            wrap = enableWordWrapping,
            overflow = m_overflowMode,
            horizontal = horizontalAlignment,
            vertical = verticalAlignment,
        };

        /// <summary>Lays the text out now (an inactive text only with ignoreActiveState).</summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            m_havePropertiesChanged = true;
            if (!m_isAwake || (!IsActive() && !ignoreActiveState)) return;
            GenerateTextMesh();
        }

        /// <summary>Hands a mesh to the renderer (nothing is drawn here).</summary>
        public virtual void UpdateGeometry(Mesh mesh, int index) { }

        /// <summary>Pushes the edited vertex data of the mesh infos into their meshes.</summary>
        public virtual void UpdateVertexData(TMP_VertexDataUpdateFlags flags)
        {
            var info = textInfo;
            for (int i = 0; i < info.meshInfo.Length; i++)
            {
                var meshInfo = info.meshInfo[i];
                if (meshInfo.mesh == null) continue;
                if ((flags & TMP_VertexDataUpdateFlags.Vertices) != 0 && meshInfo.vertices != null) meshInfo.mesh.vertices = meshInfo.vertices;
            }
        }

        public override void Rebuild(CanvasUpdate update)
        {
            if (update == CanvasUpdate.PreRender && m_havePropertiesChanged && m_isAwake && IsActive())
                GenerateTextMesh();
            base.Rebuild(update);
        }

        protected override void OnPopulateMesh(VertexHelper toFill) => toFill.Clear();

        /// <summary>
        /// Lays the text out in the rect (less the margins): auto-sizing first picks the largest
        /// size between min and max that fits; then textInfo is filled, line by line, with each
        /// character's place and quad, and the mesh with four vertices per visible character.
        /// </summary>
        protected void GenerateTextMesh()
        {
            m_havePropertiesChanged = false;
            var info = textInfo;
            info.Clear();

            Rect rect = rectTransform.rect;
            float width = rect.width - m_margin.x - m_margin.z;
            float height = rect.height - m_margin.y - m_margin.w;

            if (m_enableAutoSizing)
                m_fontSize = AutoSize(width, height);
            else
                m_fontSize = m_fontSizeBase;

            var settings = CurrentSettings(m_fontSize);
            var chars = TMP_TextLayout.Parse(m_text, settings);
            var layout = TMP_TextLayout.Layout(chars, width, height, settings, true);
            m_isTextOverflowing = layout.overflowing;
            m_isTextTruncated = layout.truncated;

            // Vertical placement of the block of lines.
            float top = rect.yMax - m_margin.y;
            switch (settings.vertical)
            {
                case VerticalAlignmentOptions.Middle:
                case VerticalAlignmentOptions.Geometry:
                case VerticalAlignmentOptions.Capline:
                    top -= (height - layout.height) * 0.5f;
                    break;
                case VerticalAlignmentOptions.Bottom:
                    top = rect.yMin + m_margin.w + layout.height;
                    break;
                case VerticalAlignmentOptions.Baseline:
                    top = rect.center.y + (layout.lines.Count > 0 ? -layout.lines[0].baseline : 0f);
                    break;
            }

            int count = layout.chars.Count;
            EnsureCapacity(info, count, layout.lines.Count);
            int pointSize = m_fontAsset != null && m_fontAsset.faceInfo.pointSize > 0
                ? Mathf.RoundToInt(m_fontAsset.faceInfo.pointSize) : TMP_FontAsset.DefaultPointSize;
            var material = fontSharedMaterial;

            int visibleCount = 0;
            for (int l = 0; l < layout.lines.Count; l++)
            {
                var line = layout.lines[l];
                float offsetX = rect.xMin + m_margin.x;
                switch (settings.horizontal)
                {
                    case HorizontalAlignmentOptions.Center:
                    case HorizontalAlignmentOptions.Geometry:
                        offsetX += (width - line.width) * 0.5f;
                        break;
                    case HorizontalAlignmentOptions.Right:
                        offsetX += width - line.width;
                        break;
                }
                float baseline = top + line.baseline;

                var lineInfo = new TMP_LineInfo
                {
                    firstCharacterIndex = line.first,
                    lastCharacterIndex = line.last,
                    firstVisibleCharacterIndex = -1,
                    lastVisibleCharacterIndex = -1,
                    characterCount = line.last - line.first + 1,
                    baseline = baseline,
                    ascender = baseline + TMP_TextLayout.Ascender * line.maxSize,
                    descender = baseline + TMP_TextLayout.Descender * line.maxSize,
                    lineHeight = TMP_TextLayout.LineHeight * line.maxSize,
                    width = width,
                    length = line.width,
                    alignment = settings.horizontal,
                };

                for (int i = line.first; i <= line.last && i < count; i++)
                {
                    var p = layout.chars[i];
                    float size = p.c.size;
                    float scale = size / pointSize;
                    float origin = offsetX + p.origin;
                    var ci = new TMP_CharacterInfo
                    {
                        character = p.c.character,
                        index = i,
                        elementType = TMP_TextElementType.Character,
                        textElement = Element(pointSize, p.c.character),
                        fontAsset = m_fontAsset,
                        material = material,
                        materialReferenceIndex = 0,
                        pointSize = size,
                        lineNumber = l,
                        origin = origin,
                        xAdvance = origin + p.advance,
                        baseLine = baseline,
                        ascender = baseline + TMP_TextLayout.Ascender * size,
                        descender = baseline + TMP_TextLayout.Descender * size,
                        scale = scale,
                        color = m_overrideHtmlColors ? (Color32)color : p.c.color,
                        style = p.c.style,
                        isVisible = p.visible,
                        vertexIndex = visibleCount * 4,
                    };
                    if (p.visible)
                    {
                        var metrics = ci.textElement.glyph.metrics;
                        float left = origin + metrics.horizontalBearingX * scale;
                        float right = left + metrics.width * scale;
                        float glyphTop = baseline + metrics.horizontalBearingY * scale;
                        float glyphBottom = glyphTop - metrics.height * scale;
                        ci.bottomLeft = new Vector3(left, glyphBottom);
                        ci.topLeft = new Vector3(left, glyphTop);
                        ci.topRight = new Vector3(right, glyphTop);
                        ci.bottomRight = new Vector3(right, glyphBottom);
                        visibleCount++;
                        if (lineInfo.firstVisibleCharacterIndex < 0) lineInfo.firstVisibleCharacterIndex = i;
                        lineInfo.lastVisibleCharacterIndex = i;
                        lineInfo.visibleCharacterCount++;
                    }
                    else
                    {
                        ci.bottomLeft = ci.topLeft = new Vector3(origin, baseline);
                        ci.topRight = ci.bottomRight = new Vector3(origin + p.advance, baseline);
                        if (p.c.character == ' ') { lineInfo.spaceCount++; info.spaceCount++; }
                    }
                    info.characterInfo[i] = ci;
                }
                info.lineInfo[l] = lineInfo;
            }
            info.characterCount = count;
            info.lineCount = layout.lines.Count;
            info.pageCount = count > 0 ? 1 : 0;
            info.materialCount = 1;

            FillWords(info);
            FillMesh(info, visibleCount);
        }

        /// <summary>The largest size between min and max at which the text fits its area (min when none does).</summary>
        private float AutoSize(float width, float height)
        {
            bool Fits(float size)
            {
                var settings = CurrentSettings(size);
                var chars = TMP_TextLayout.Parse(m_text, settings);
                var layout = TMP_TextLayout.Layout(chars, width, height, settings, false);
                return layout.height <= height + 0.01f && !layout.brokeInsideWord
                       && (settings.wrap || layout.width <= width + 0.01f);
            }

            float min = Mathf.Min(m_fontSizeMin, m_fontSizeMax), max = m_fontSizeMax;
            if (Fits(max)) return max;
            if (!Fits(min)) return min;
            for (int i = 0; i < 12 && max - min > 0.05f; i++)
            {
                float mid = (min + max) * 0.5f;
                if (Fits(mid)) min = mid;
                else max = mid;
            }
            return Mathf.Floor(min * 100f) / 100f;
        }

        private static TMP_TextElement Element(int pointSize, char c)
        {
            if (s_Elements.TryGetValue((pointSize, c), out var element)) return element;
            float factor = TMP_TextLayout.Factor(c);
            var metrics = new GlyphMetrics(
                width: factor * 0.9f * pointSize,
                height: TMP_TextLayout.CapHeight * pointSize,
                bearingX: factor * 0.05f * pointSize,
                bearingY: TMP_TextLayout.CapHeight * pointSize,
                advance: factor * pointSize);
            element = new TMP_TextElement
            {
                elementType = TMP_TextElementType.Character,
                unicode = c,
                glyphIndex = c,
                glyph = new Glyph(c, metrics),
            };
            s_Elements[(pointSize, c)] = element;
            return element;
        }

        private void EnsureCapacity(TMP_TextInfo info, int characters, int lines)
        {
            if (info.characterInfo.Length < characters)
                info.characterInfo = new TMP_CharacterInfo[NextPowerOfTwo(characters)];
            if (info.lineInfo.Length < lines)
                info.lineInfo = new TMP_LineInfo[NextPowerOfTwo(lines)];
        }

        private static int NextPowerOfTwo(int value)
        {
            int n = 1;
            while (n < value) n <<= 1;
            return n;
        }

        /// <summary>Words: runs of letters, digits, hyphens and apostrophes.</summary>
        private void FillWords(TMP_TextInfo info)
        {
            int words = 0;
            int start = -1;
            for (int i = 0; i <= info.characterCount; i++)
            {
                bool inWord = i < info.characterCount && IsWordCharacter(info.characterInfo[i].character);
                if (inWord && start < 0) start = i;
                if (!inWord && start >= 0)
                {
                    if (info.wordInfo.Length <= words)
                        System.Array.Resize(ref info.wordInfo, NextPowerOfTwo(words + 1));
                    info.wordInfo[words++] = new TMP_WordInfo
                    {
                        textComponent = this,
                        firstCharacterIndex = start,
                        lastCharacterIndex = i - 1,
                        characterCount = i - start,
                    };
                    start = -1;
                }
            }
            info.wordCount = words;
        }

        private static bool IsWordCharacter(char c)
            => char.IsLetterOrDigit(c) || c == '-' || c == '\'' || c == '\u2019' || c == '\u00AD' || c == '\u2010' || c == '\u2011';

        /// <summary>Four vertices (bottom-left, top-left, top-right, bottom-right) per visible character.</summary>
        private void FillMesh(TMP_TextInfo info, int visibleCount)
        {
            if (info.meshInfo == null || info.meshInfo.Length == 0) info.meshInfo = new TMP_MeshInfo[1];
            var meshInfo = info.meshInfo[0];
            if (meshInfo.mesh == null) meshInfo.mesh = new Mesh { name = "TextMeshPro UI Mesh" };
            meshInfo.material = fontSharedMaterial;
            int vertexCount = visibleCount * 4;
            meshInfo.vertexCount = vertexCount;
            meshInfo.vertices = new Vector3[vertexCount];
            meshInfo.uvs0 = new Vector2[vertexCount];
            meshInfo.colors32 = new Color32[vertexCount];
            meshInfo.triangles = new int[visibleCount * 6];
            for (int i = 0; i < info.characterCount; i++)
            {
                var c = info.characterInfo[i];
                if (!c.isVisible) continue;
                int v = c.vertexIndex;
                meshInfo.vertices[v] = c.bottomLeft;
                meshInfo.vertices[v + 1] = c.topLeft;
                meshInfo.vertices[v + 2] = c.topRight;
                meshInfo.vertices[v + 3] = c.bottomRight;
                meshInfo.uvs0[v] = new Vector2(0, 0);
                meshInfo.uvs0[v + 1] = new Vector2(0, 1);
                meshInfo.uvs0[v + 2] = new Vector2(1, 1);
                meshInfo.uvs0[v + 3] = new Vector2(1, 0);
                var vertexColor = c.color;
                if (i >= m_maxVisibleCharacters) vertexColor.a = 0;
                for (int k = 0; k < 4; k++) meshInfo.colors32[v + k] = vertexColor;
                int t = v / 4 * 6;
                meshInfo.triangles[t] = v;
                meshInfo.triangles[t + 1] = v + 1;
                meshInfo.triangles[t + 2] = v + 2;
                meshInfo.triangles[t + 3] = v + 2;
                meshInfo.triangles[t + 4] = v + 3;
                meshInfo.triangles[t + 5] = v;
            }
            meshInfo.mesh.vertices = meshInfo.vertices;
            info.meshInfo[0] = meshInfo;
        }
    }
}
