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

        [SerializeField] protected string _text = string.Empty;
        [SerializeField] protected TMP_FontAsset _font;
        [SerializeField] protected Material _material;
        [SerializeField] protected float _size = 36;
        [SerializeField] protected float _baseSize = 36;
        [SerializeField] protected float _autoSizeMin = 18;
        [SerializeField] protected float _autoSizeMax = 72;
        [SerializeField] protected bool _autoSize;
        [SerializeField] protected FontStyles _style = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions _alignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected float _characterSpacing;
        [SerializeField] protected float _lineSpacing;
        [SerializeField] protected Vector4 _margin = Vector4.zero;
        [SerializeField] protected int _maxVisible = 99999;
        [SerializeField] protected TextOverflowModes _overflow = TextOverflowModes.Overflow;
        [SerializeField] protected TextWrappingModes _wrapping = TextWrappingModes.Normal;
        [SerializeField] protected bool _richText = true;
        [SerializeField] protected bool _ignoreColorTags;
        [SerializeField] protected Color32 _outlineColor = new Color32(0, 0, 0, 255);
        [SerializeField] protected float _outlineWidth;

        protected TMP_TextInfo _info;
        protected bool _dirty = true;
        protected bool _awake;
        private bool _overflowing;
        private bool _truncated;
        private int _preferredFor;
        private Vector2 _preferred;

        /// <summary>The text; setting it lays the text out again at the next canvas update.</summary>
        public virtual string text
        {
            get => _text;
            set
            {
                if (_text == value) return;
                _text = value ?? string.Empty;
                _dirty = true;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public TMP_FontAsset font
        {
            get => _font;
            set
            {
                if (_font == value) return;
                _font = value;
                if (_font != null) _material = _font.material;
                Changed();
                SetMaterialDirty();
            }
        }

        /// <summary>The material of the font that the text renders with.</summary>
        public virtual Material fontSharedMaterial
        {
            get => _material != null ? _material : _font != null ? _font.material : null;
            set
            {
                if (_material == value) return;
                _material = value;
                _dirty = true;
                SetMaterialDirty();
            }
        }

        /// <summary>The size in points; with auto-sizing, the size the last layout chose.</summary>
        public float fontSize
        {
            get => _size;
            set
            {
                if (_size == value && _baseSize == value) return;
                _size = value;
                if (!_autoSize) _baseSize = _size;
                Changed();
            }
        }

        public float fontSizeMin { get => _autoSizeMin; set { if (_autoSizeMin != value) { _autoSizeMin = value; Changed(); } } }
        public float fontSizeMax { get => _autoSizeMax; set { if (_autoSizeMax != value) { _autoSizeMax = value; Changed(); } } }
        public bool enableAutoSizing { get => _autoSize; set { if (_autoSize != value) { _autoSize = value; Changed(); } } }
        public FontStyles fontStyle { get => _style; set { if (_style != value) { _style = value; Changed(); } } }

        public TextAlignmentOptions alignment
        {
            get => _alignment;
            set { if (_alignment != value) { _alignment = value; Changed(); } }
        }

        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)_alignment & 0xFF);
            set => alignment = (TextAlignmentOptions)((int)value | ((int)_alignment & 0xFF00));
        }

        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)_alignment & 0xFF00);
            set => alignment = (TextAlignmentOptions)((int)value | ((int)_alignment & 0xFF));
        }

        /// <summary>Extra space between characters, in hundredths of an em.</summary>
        public float characterSpacing { get => _characterSpacing; set { if (_characterSpacing != value) { _characterSpacing = value; Changed(); } } }

        /// <summary>Extra space between lines, in hundredths of an em.</summary>
        public float lineSpacing { get => _lineSpacing; set { if (_lineSpacing != value) { _lineSpacing = value; Changed(); } } }

        /// <summary>Insets of the text area: x left, y top, z right, w bottom.</summary>
        public virtual Vector4 margin { get => _margin; set { if (_margin != value) { _margin = value; Changed(); } } }

        public int maxVisibleCharacters { get => _maxVisible; set { if (_maxVisible != value) { _maxVisible = value; _dirty = true; SetVerticesDirty(); } } }
        public TextOverflowModes overflowMode { get => _overflow; set { if (_overflow != value) { _overflow = value; Changed(); } } }
        public TextWrappingModes textWrappingMode { get => _wrapping; set { if (_wrapping != value) { _wrapping = value; Changed(); } } }

        /// <summary>Wrapping on (Normal) or off (NoWrap).</summary>
        public bool enableWordWrapping
        {
            get => _wrapping == TextWrappingModes.Normal || _wrapping == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public bool richText { get => _richText; set { if (_richText != value) { _richText = value; Changed(); } } }
        public bool overrideColorTags { get => _ignoreColorTags; set { if (_ignoreColorTags != value) { _ignoreColorTags = value; _dirty = true; SetVerticesDirty(); } } }
        public Color32 outlineColor { get => _outlineColor; set { _outlineColor = value; SetMaterialDirty(); } }
        public float outlineWidth { get => _outlineWidth; set { if (_outlineWidth != value) { _outlineWidth = value; SetMaterialDirty(); } } }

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
                _dirty = true;
                base.color = value;
            }
        }

        /// <summary>What the last layout produced.</summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                if (_info == null || _info.textComponent != this) _info = new TMP_TextInfo(this);
                return _info;
            }
        }

        /// <summary>True when the last layout did not fit the text area (or part was cut).</summary>
        public bool isTextOverflowing => _overflowing;

        /// <summary>True when the last layout cut characters off (ellipsis or truncate).</summary>
        public bool isTextTruncated => _truncated;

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
            _dirty = true;
            SetVerticesDirty();
            SetLayoutDirty();
        }

        protected override void Awake()
        {
            base.Awake();
            _awake = true;
            if (_font == null) _font = TMP_Settings.defaultFontAsset;
            if (_material == null && _font != null) _material = _font.material;
        }

        protected override void OnRectTransformDimensionsChange()
        {
            _dirty = true;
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
            hash.Add(_text);
            hash.Add(_autoSize ? _autoSizeMax : _baseSize);
            hash.Add(_style);
            hash.Add(_characterSpacing);
            hash.Add(_lineSpacing);
            hash.Add(_wrapping);
            hash.Add(_richText);
            hash.Add(_margin);
            hash.Add(rectTransform.rect.width);
            int key = hash.ToHashCode();
            if (key != _preferredFor || key == 0)
            {
                _preferred = GetPreferredValues(_text, float.PositiveInfinity, float.PositiveInfinity, true);
                _preferredFor = key;
            }
            return _preferred;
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
            var settings = CurrentSettings(_autoSize ? _autoSizeMax : _baseSize);
            var chars = TMP_TextLayout.Parse(value, settings);
            float marginX = _margin.x + _margin.z;
            float marginY = _margin.y + _margin.w;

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

        // A text with no canvas above it (enabled or not) is drawn in the world.
        private bool InWorld => GetComponentInParent<Canvas>(true) == null;

        // A text outside any canvas lays out in world units, a tenth of a unit to a point of size.
        private TMP_TextLayout.Settings CurrentSettings(float size) => new TMP_TextLayout.Settings
        {
            fontSize = InWorld ? size * 0.1f : size,
            fontStyle = _style,
            color = color,
            richText = _richText,
            characterSpacing = _characterSpacing,
            lineSpacing = _lineSpacing,
            wrap = enableWordWrapping,
            overflow = _overflow,
            horizontal = horizontalAlignment,
            vertical = verticalAlignment,
        };

        /// <summary>Lays the text out now (an inactive text only with ignoreActiveState).</summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // The forceTextReparsing argument is ignored in this stub, because every layout here
            // parses the text again from the start.
            _dirty = true;
            if (!_awake || (!IsActive() && !ignoreActiveState)) return;
            GenerateTextMesh();
        }

        /// <summary>Hands a mesh to the renderer (nothing is drawn here).</summary>
        public virtual void UpdateGeometry(Mesh mesh, int index) { }

        /// <summary>Pushes the edited vertex data of the mesh infos into their meshes.</summary>
        public virtual void UpdateVertexData(TMP_VertexDataUpdateFlags flags)
        {
            // Only the Vertices flag is applied in this stub. In TextMesh Pro, the flags for
            // colors and UVs also push the edited colors32 and uv arrays into the meshes.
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
            if (update == CanvasUpdate.PreRender && _dirty && _awake && IsActive())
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
            _dirty = false;
            var info = textInfo;
            info.Clear();

            Rect rect = rectTransform.rect;
            float width = rect.width - _margin.x - _margin.z;
            float height = rect.height - _margin.y - _margin.w;

            if (_autoSize)
                _size = AutoSize(width, height);
            else
                _size = _baseSize;

            var settings = CurrentSettings(_size);
            var chars = TMP_TextLayout.Parse(_text, settings);
            var layout = TMP_TextLayout.Layout(chars, width, height, settings, true);
            _overflowing = layout.overflowing;
            _truncated = layout.truncated;

            // Vertical placement of the block of lines.
            float top = rect.yMax - _margin.y;
            switch (settings.vertical)
            {
                case VerticalAlignmentOptions.Middle:
                case VerticalAlignmentOptions.Geometry:
                case VerticalAlignmentOptions.Capline:
                    top -= (height - layout.height) * 0.5f;
                    break;
                case VerticalAlignmentOptions.Bottom:
                    top = rect.yMin + _margin.w + layout.height;
                    break;
                case VerticalAlignmentOptions.Baseline:
                    top = rect.center.y + (layout.lines.Count > 0 ? -layout.lines[0].baseline : 0f);
                    break;
            }

            int count = layout.chars.Count;
            EnsureCapacity(info, count, layout.lines.Count);
            int pointSize = _font != null && _font.faceInfo.pointSize > 0
                ? Mathf.RoundToInt(_font.faceInfo.pointSize) : TMP_FontAsset.DefaultPointSize;
            var material = fontSharedMaterial;

            int visibleCount = 0;
            for (int l = 0; l < layout.lines.Count; l++)
            {
                var line = layout.lines[l];
                float offsetX = rect.xMin + _margin.x;
                // Justified and Flush alignments fall through to the left edge in this stub.
                // TextMesh Pro spreads the characters of such lines across the width.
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
                        fontAsset = _font,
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
                        color = _ignoreColorTags ? (Color32)color : p.c.color,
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
            // A non-empty text always counts as a single page here. In TextMesh Pro, the Page
            // overflow mode splits text that does not fit into several pages.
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
                var chars = TMP_TextLayout.Parse(_text, settings);
                var layout = TMP_TextLayout.Layout(chars, width, height, settings, false);
                return layout.height <= height + 0.01f && !layout.brokeInsideWord
                       && (settings.wrap || layout.width <= width + 0.01f);
            }

            float min = Mathf.Min(_autoSizeMin, _autoSizeMax), max = _autoSizeMax;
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
            // Glyph metrics are built in this stub from fixed fractions of the point size and
            // cached by (point size, character). TextMesh Pro reads each glyph's metrics from the
            // font asset's glyph table, so here quad sizes are the same for every font.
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
                // Every quad gets the whole 0 to 1 UV square in this stub. TextMesh Pro maps each
                // quad to its glyph's rectangle in the font atlas.
                meshInfo.uvs0[v] = new Vector2(0, 0);
                meshInfo.uvs0[v + 1] = new Vector2(0, 1);
                meshInfo.uvs0[v + 2] = new Vector2(1, 1);
                meshInfo.uvs0[v + 3] = new Vector2(1, 0);
                var vertexColor = c.color;
                if (i >= _maxVisible) vertexColor.a = 0;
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
            meshInfo.mesh.RecalculateBounds();
            // A text outside any canvas is drawn in the world by a mesh renderer holding its mesh,
            // which the game sorts and measures.
            if (InWorld && GetComponent<MeshRenderer>() == null)
            {
                gameObject.AddComponent<MeshFilter>();
                gameObject.AddComponent<MeshRenderer>().sharedMaterial = fontSharedMaterial;
            }
            if (TryGetComponent(out MeshFilter filter)) filter.sharedMesh = meshInfo.mesh;
            info.meshInfo[0] = meshInfo;
        }
    }
}
