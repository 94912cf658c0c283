// A plain stand-in for Unity's renderers, written for this game so it runs as a .NET program.
// Renderers hold their materials, sorting and sprite settings; nothing is drawn. Bounds are worked
// out from the sprite or mesh and the transform, as the game measures art with them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // The project's sorting layers by name; "Default" is 0 and any other name gets its own id.
    internal static class SortingLayers
    {
        static readonly List<string> s_Names = new List<string> { "Default" };

        public static int IdOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            int i = s_Names.IndexOf(name);
            if (i < 0) { s_Names.Add(name); i = s_Names.Count - 1; }
            return i;
        }

        public static string NameOf(int id) => id >= 0 && id < s_Names.Count ? s_Names[id] : "";
    }

    public class Renderer : Component
    {
        Material m_SharedMaterial;
        bool m_MaterialIsInstance;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName
        {
            get => SortingLayers.NameOf(sortingLayerID);
            set => sortingLayerID = SortingLayers.IdOf(value);
        }
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => m_SharedMaterial;
            set { m_SharedMaterial = value; m_MaterialIsInstance = false; }
        }

        // The first read gives this renderer its own copy of the shared material, as in Unity.
        public Material material
        {
            get
            {
                if (m_SharedMaterial != null && !m_MaterialIsInstance)
                {
                    m_SharedMaterial = new Material(m_SharedMaterial) { name = m_SharedMaterial.name + " (Instance)" };
                    m_MaterialIsInstance = true;
                }
                return m_SharedMaterial;
            }
            set { m_SharedMaterial = value; m_MaterialIsInstance = false; }
        }

        // The world-space box around what this renderer draws.
        public Bounds bounds => WorldBounds(LocalBounds());

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        Bounds WorldBounds(Bounds local)
        {
            var t = transform;
            if (t == null) return local;
            Vector3 min = local.min, max = local.max;
            Vector3 wmin = Vector3.zero, wmax = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                var w = t.TransformPoint(corner);
                if (i == 0) { wmin = w; wmax = w; }
                else { wmin = Vector3.Min(wmin, w); wmax = Vector3.Max(wmax, w); }
            }
            return new Bounds((wmin + wmax) * 0.5f, wmax - wmin);
        }

        // The material that sprite renderers start with.
        static Material s_SpritesDefault;
        internal static Material SpritesDefault
        {
            get
            {
                if (!IsAlive(s_SpritesDefault))
                    s_SpritesDefault = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };
                return s_SpritesDefault;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh != null ? mesh.bounds : base.LocalBounds();
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        Sprite m_Sprite;
        Vector2 m_Size;

        public SpriteRenderer() { sharedMaterial = SpritesDefault; }

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                m_Sprite = value;
                // Simple draw mode keeps size at the sprite's own size.
                if (value != null && drawMode == SpriteDrawMode.Simple) m_Size = value.bounds.size;
            }
        }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size
        {
            get => m_Size;
            set => m_Size = value;
        }

        internal override Bounds LocalBounds()
        {
            if (m_Sprite == null) return base.LocalBounds();
            Bounds b = m_Sprite.bounds;
            Vector3 center = b.center, extent = b.size;
            if (drawMode != SpriteDrawMode.Simple)
            {
                // Sliced and tiled sprites draw at size, around the same pivot.
                var rect = m_Sprite.rect;
                var pivot = new Vector2(m_Sprite.pivot.x / rect.width, m_Sprite.pivot.y / rect.height);
                extent = new Vector3(m_Size.x, m_Size.y, 0f);
                center = new Vector3((0.5f - pivot.x) * m_Size.x, (0.5f - pivot.y) * m_Size.y, 0f);
            }
            if (flipX) center.x = -center.x;
            if (flipY) center.y = -center.y;
            return new Bounds(center, extent);
        }
    }

    public sealed class LineRenderer : Renderer
    {
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }
}
