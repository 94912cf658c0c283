// A plain stand-in for Unity's TextMesh Pro package, written for this game; not Unity's code.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    /// <summary>The property ids and keywords of the TMP distance-field shader.</summary>
    public static class ShaderUtilities
    {
        public static int ID_FaceColor;
        public static int ID_FaceDilate;
        public static int ID_OutlineColor;
        public static int ID_OutlineWidth;
        public static int ID_OutlineSoftness;
        public static int ID_UnderlayColor;
        public static int ID_UnderlayOffsetX;
        public static int ID_UnderlayOffsetY;
        public static int ID_UnderlayDilate;
        public static int ID_UnderlaySoftness;
        public static int ID_MainTex;

        public static string Keyword_Outline = "OUTLINE_ON";
        public static string Keyword_Underlay = "UNDERLAY_ON";

        private static bool s_IdsSet;
        private static Shader s_DistanceField;

        static ShaderUtilities() => GetShaderPropertyIDs();

        /// <summary>Fills the property ids (once).</summary>
        public static void GetShaderPropertyIDs()
        {
            if (s_IdsSet) return;
            s_IdsSet = true;
            ID_MainTex = Shader.PropertyToID("_MainTex");
            ID_FaceColor = Shader.PropertyToID("_FaceColor");
            ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
            ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
            ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
            ID_OutlineSoftness = Shader.PropertyToID("_OutlineSoftness");
            ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
            ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
            ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
            ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
            ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        }

        /// <summary>The distance-field shader the font materials use: it has the properties above.</summary>
        internal static Shader DistanceFieldShader
        {
            get
            {
                if (s_DistanceField == null)
                    s_DistanceField = new Shader("TextMeshPro/Distance Field", "_MainTex", "_FaceColor", "_FaceDilate",
                        "_OutlineColor", "_OutlineWidth", "_OutlineSoftness", "_UnderlayColor", "_UnderlayOffsetX",
                        "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness", "_Sharpness");
                return s_DistanceField;
            }
        }
    }

    /// <summary>The fonts and materials that rich-text font and material tags can name.</summary>
    public class MaterialReferenceManager
    {
        private static MaterialReferenceManager s_Instance;

        private readonly Dictionary<int, TMP_FontAsset> m_FontAssetReferenceLookup = new Dictionary<int, TMP_FontAsset>();
        private readonly Dictionary<int, Material> m_FontMaterialReferenceLookup = new Dictionary<int, Material>();

        public static MaterialReferenceManager instance => s_Instance ??= new MaterialReferenceManager();

        /// <summary>Registers a font under the hash of its name.</summary>
        public static void AddFontAsset(TMP_FontAsset fontAsset)
        {
            if (fontAsset == null) return;
            int hash = TMP_TextUtilities.GetHashCode(fontAsset.name);
            fontAsset.hashCode = hash;
            if (!instance.m_FontAssetReferenceLookup.ContainsKey(hash))
                instance.m_FontAssetReferenceLookup.Add(hash, fontAsset);
            if (fontAsset.material != null)
                AddFontMaterial(TMP_TextUtilities.GetHashCode(fontAsset.material.name), fontAsset.material);
        }

        /// <summary>Registers a font material under a hash code (of its name).</summary>
        public static void AddFontMaterial(int hashCode, Material material)
        {
            instance.m_FontMaterialReferenceLookup[hashCode] = material;
        }
    }

    /// <summary>Helpers of the text code.</summary>
    public static class TMP_TextUtilities
    {
        /// <summary>The case-insensitive hash TMP keys fonts and materials by.</summary>
        public static int GetHashCode(string s)
        {
            int hashCode = 0;
            if (s == null) return hashCode;
            for (int i = 0; i < s.Length; i++)
                hashCode = ((hashCode << 5) + hashCode) ^ char.ToUpperInvariant(s[i]);
            return hashCode;
        }
    }

    /// <summary>The rebuild queue of world-space (non-canvas) texts; canvas texts use the UI's queue.</summary>
    public class TMP_UpdateManager
    {
        // The game reads these two through reflection by name (WeirdLook); nothing makes the instance.
        private static TMP_UpdateManager s_Instance;
        private readonly List<TMP_Text> m_GraphicRebuildQueue = new List<TMP_Text>();
    }

    /// <summary>A child mesh a TMP text uses for characters from another font or material.</summary>
    public class TMP_SubMesh : MonoBehaviour
    {
    }
}
