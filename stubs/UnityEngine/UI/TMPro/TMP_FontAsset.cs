// A plain stand-in for Unity's TextMesh Pro package, written for this game; not Unity's code.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    /// <summary>A TMP asset with a material.</summary>
    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
        public int hashCode;
    }

    /// <summary>
    /// A TMP font. There are no glyph atlases here: a font is a named placeholder with its face
    /// metrics, settings, fallbacks and a distance-field material whose shader has the TMP
    /// properties (outline, underlay, dilate). The text layout measures every character with the
    /// same proportions.
    /// </summary>
    public class TMP_FontAsset : TMP_Asset
    {
        /// <summary>The default sampling point size of a font whose face was never set.</summary>
        internal const int DefaultPointSize = 90;

        [SerializeField] private FaceInfo m_FaceInfo;
        [SerializeField] private int m_AtlasPadding = 9;
        [SerializeField] private int m_AtlasWidth = 1024;
        [SerializeField] private int m_AtlasHeight = 1024;
        [SerializeField] private GlyphRenderMode m_AtlasRenderMode = GlyphRenderMode.SDFAA;
        [SerializeField] private AtlasPopulationMode m_AtlasPopulationMode = AtlasPopulationMode.Static;
        [SerializeField] private bool m_IsMultiAtlasTexturesEnabled;
        [SerializeField] private Font m_SourceFontFile;

        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();

        public TMP_FontAsset()
        {
            m_FaceInfo = Face(DefaultPointSize);
            material = new Material(ShaderUtilities.DistanceFieldShader) { name = "Font Material" };
        }

        public FaceInfo faceInfo { get => m_FaceInfo; set => m_FaceInfo = value; }
        public int atlasPadding { get => m_AtlasPadding; set => m_AtlasPadding = value; }
        public AtlasPopulationMode atlasPopulationMode { get => m_AtlasPopulationMode; set => m_AtlasPopulationMode = value; }
        public bool isMultiAtlasTexturesEnabled { get => m_IsMultiAtlasTexturesEnabled; set => m_IsMultiAtlasTexturesEnabled = value; }

        /// <summary>A font asset made from a font: named after it, with its own material.</summary>
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic,
            bool enableMultiAtlasSupport = true)
        {
            if (font == null) return null;
            var asset = Create(font.name, samplingPointSize, atlasPadding, renderMode, atlasWidth, atlasHeight, atlasPopulationMode, enableMultiAtlasSupport);
            asset.m_SourceFontFile = font;
            return asset;
        }

        /// <summary>A font asset made from a font file; null when the file is not there.</summary>
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            if (string.IsNullOrEmpty(fontFilePath) || !File.Exists(fontFilePath)) return null;
            return Create(Path.GetFileNameWithoutExtension(fontFilePath), samplingPointSize, atlasPadding, renderMode,
                atlasWidth, atlasHeight, AtlasPopulationMode.Dynamic, true);
        }

        private static TMP_FontAsset Create(string name, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode, bool enableMultiAtlasSupport)
        {
            var asset = CreateInstance<TMP_FontAsset>();
            asset.name = name;
            asset.m_FaceInfo = Face(samplingPointSize > 0 ? samplingPointSize : DefaultPointSize);
            asset.m_AtlasPadding = atlasPadding;
            asset.m_AtlasRenderMode = renderMode;
            asset.m_AtlasWidth = atlasWidth;
            asset.m_AtlasHeight = atlasHeight;
            asset.m_AtlasPopulationMode = atlasPopulationMode;
            asset.m_IsMultiAtlasTexturesEnabled = enableMultiAtlasSupport;
            asset.material.name = name + " Atlas Material";
            return asset;
        }

        /// <summary>The face of a font sampled at the point size, in the layout's proportions.</summary>
        private static FaceInfo Face(int pointSize) => new FaceInfo
        {
            pointSize = pointSize,
            scale = 1f,
            descentLine = TMP_TextLayout.Descender * pointSize,
        };
    }

    /// <summary>The TMP settings: the default font that new texts use.</summary>
    public static class TMP_Settings
    {
        private static TMP_FontAsset s_DefaultFontAsset;

        /// <summary>The default font, TMP's LiberationSans SDF from Resources unless set.</summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get => s_DefaultFontAsset != null ? s_DefaultFontAsset : Resources.Load<TMP_FontAsset>("Fonts & Materials/LiberationSans SDF");
            set => s_DefaultFontAsset = value;
        }
    }
}
