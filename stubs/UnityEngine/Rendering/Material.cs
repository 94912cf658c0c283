// A plain stand-in for Unity's Material and Shader, written for this game so it runs as a .NET program.
// Shaders are named placeholders; a material keeps the values and keywords set on it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        static readonly Dictionary<int, float> s_GlobalFloats = new Dictionary<int, float>();

        // The properties a material with this shader reports through HasProperty before any is set.
        internal readonly HashSet<int> m_Properties = new HashSet<int>();

        internal Shader(string name, params string[] properties)
        {
            this.name = name;
            foreach (var p in properties) m_Properties.Add(PropertyToID(p));
        }

        // The same name always gives the same id, as the callers cache ids in static fields.
        public static int PropertyToID(string name)
        {
            if (name == null) name = "";
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id)) { id = s_Ids.Count + 1; s_Ids[name] = id; }
                return id;
            }
        }

        // Every name finds a shader: a placeholder of that name, the same one each time.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Shader.Find in Unity gives null for a shader it can't find; this stub never does for
            // a non-null name and makes a placeholder instead, which has no properties unless the
            // game's own code created it with some.
            if (!s_Found.TryGetValue(name, out var shader) || !IsAlive(shader))
                s_Found[name] = shader = new Shader(name);
            return shader;
        }

        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => s_GlobalFloats.TryGetValue(nameID, out float v) ? v : 0f;
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => s_GlobalFloats[nameID] = value;
    }

    public class Material : Object
    {
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        static readonly int ColorId = Shader.PropertyToID("_Color");

        Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        Dictionary<int, Color> m_Colors = new Dictionary<int, Color>();
        Dictionary<int, Vector4> m_Vectors = new Dictionary<int, Vector4>();
        Dictionary<int, Texture> m_Textures = new Dictionary<int, Texture>();
        HashSet<string> m_Keywords = new HashSet<string>();

        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Creating a material requires a shader.");
            this.shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source), "Creating a material requires a source material.");
            CopyFrom(source);
            name = source.name;
        }

        void CopyFrom(Material source)
        {
            shader = source.shader;
            m_Floats = new Dictionary<int, float>(source.m_Floats);
            m_Colors = new Dictionary<int, Color>(source.m_Colors);
            m_Vectors = new Dictionary<int, Vector4>(source.m_Vectors);
            m_Textures = new Dictionary<int, Texture>(source.m_Textures);
            m_Keywords = new HashSet<string>(source.m_Keywords);
        }

        internal override Object CloneAsset()
        {
            var c = (Material)base.CloneAsset();
            c.CopyFrom(this);
            return c;
        }

        /// <summary>
        /// color and mainTexture always use _Color and _MainTex here, while Unity also honours a
        /// shader's [MainColor] and [MainTexture] attributes when picking these properties.
        /// </summary>
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID)
            => (shader != null && shader.m_Properties.Contains(nameID))
               || m_Floats.ContainsKey(nameID) || m_Colors.ContainsKey(nameID) || m_Vectors.ContainsKey(nameID) || m_Textures.ContainsKey(nameID);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Floats.TryGetValue(nameID, out float v) ? v : 0f;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID)
        {
            if (m_Colors.TryGetValue(nameID, out Color c)) return c;
            if (m_Vectors.TryGetValue(nameID, out Vector4 v)) return new Color(v.x, v.y, v.z, v.w);
            return nameID == ColorId ? Color.white : new Color(0f, 0f, 0f, 0f);
        }

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Vectors[nameID] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID)
        {
            if (m_Vectors.TryGetValue(nameID, out Vector4 v)) return v;
            if (m_Colors.TryGetValue(nameID, out Color c)) return new Vector4(c.r, c.g, c.b, c.a);
            return Vector4.zero;
        }

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Textures[nameID] = value;
        public Texture GetTexture(int nameID) => m_Textures.TryGetValue(nameID, out Texture t) ? t : null;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
    }
}
