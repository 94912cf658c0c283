// A plain stand-in for Unity's TextMesh Pro package, written for this game; not Unity's code.
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    /// <summary>A glyph of a font as the text layout uses it.</summary>
    public class TMP_TextElement
    {
        public TMP_TextElementType elementType { get; set; }
        public uint unicode { get; set; }
        public Glyph glyph { get; set; }
        public uint glyphIndex { get; set; }
    }

    /// <summary>One laid-out character: where it sits and the quad its glyph covers, in the text's local space.</summary>
    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public TMP_TextElementType elementType;
        public TMP_TextElement textElement;
        public TMP_FontAsset fontAsset;
        public Material material;
        public int materialReferenceIndex;
        public float pointSize;
        public int lineNumber;
        public int vertexIndex;
        public Vector3 topLeft;
        public Vector3 bottomLeft;
        public Vector3 topRight;
        public Vector3 bottomRight;
        public float origin;
        public float xAdvance;
        public float ascender;
        public float baseLine;
        public float descender;
        public float scale;
        public Color32 color;
        public FontStyles style;
        public bool isVisible;
    }

    /// <summary>One line of the laid-out text.</summary>
    public struct TMP_LineInfo
    {
        public int characterCount;
        public int visibleCharacterCount;
        public int spaceCount;
        public int firstCharacterIndex;
        public int firstVisibleCharacterIndex;
        public int lastCharacterIndex;
        public int lastVisibleCharacterIndex;
        public float length;
        public float lineHeight;
        public float ascender;
        public float baseline;
        public float descender;
        public float width;
        public HorizontalAlignmentOptions alignment;
    }

    /// <summary>One word of the laid-out text: a run of letters, digits, hyphens and apostrophes.</summary>
    public struct TMP_WordInfo
    {
        public TMP_Text textComponent;
        public int firstCharacterIndex;
        public int lastCharacterIndex;
        public int characterCount;

        public string GetWord()
        {
            string word = string.Empty;
            var characterInfo = textComponent.textInfo.characterInfo;
            for (int i = firstCharacterIndex; i < lastCharacterIndex + 1; i++)
                word += characterInfo[i].character;
            return word;
        }
    }

    /// <summary>The vertices of the text's mesh: four per visible character, in character order.</summary>
    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public int vertexCount;
        public Vector3[] vertices;
        public Vector2[] uvs0;
        public Color32[] colors32;
        public int[] triangles;
        public Material material;
    }

    /// <summary>What the last layout of a text produced: its characters, words, lines and mesh.</summary>
    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int spriteCount;
        public int spaceCount;
        public int wordCount;
        public int linkCount;
        public int lineCount;
        public int pageCount;
        public int materialCount;
        public TMP_CharacterInfo[] characterInfo;
        public TMP_WordInfo[] wordInfo;
        public TMP_LineInfo[] lineInfo;
        public TMP_MeshInfo[] meshInfo;

        public TMP_TextInfo()
        {
            characterInfo = new TMP_CharacterInfo[8];
            wordInfo = new TMP_WordInfo[16];
            lineInfo = new TMP_LineInfo[2];
            meshInfo = new TMP_MeshInfo[1];
        }

        public TMP_TextInfo(TMP_Text textComponent) : this()
        {
            this.textComponent = textComponent;
        }

        public void Clear()
        {
            characterCount = 0;
            spaceCount = 0;
            wordCount = 0;
            linkCount = 0;
            lineCount = 0;
            pageCount = 0;
            spriteCount = 0;
        }
    }
}
