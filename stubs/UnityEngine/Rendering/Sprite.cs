// A plain stand-in for Unity's Sprite, written for this game so it runs as a .NET program.
// A sprite is a rectangle of a texture with a pivot and a pixels-per-unit scale; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }

    public sealed class Sprite : Object
    {
        Texture2D m_Texture;
        Rect m_Rect;
        Vector2 m_Pivot;          // in pixels from the rect's bottom-left corner
        float m_PixelsPerUnit;
        Vector4 m_Border;
        SpriteMeshType m_MeshType;
        Rect? m_Opaque;           // a Tight sprite's opaque pixels, from the rect's bottom-left corner

        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        // pivot is given as a fraction of the rect; border as left, bottom, right, top in pixels.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height
                    + ") from a " + texture.width + "x" + texture.height + " texture.");
            return new Sprite
            {
                m_Texture = texture,
                m_Rect = rect,
                m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                m_PixelsPerUnit = pixelsPerUnit,
                m_Border = border,
                m_MeshType = meshType,
            };
        }

        public Texture2D texture => m_Texture;
        public Rect rect => m_Rect;
        public Rect textureRect => m_Rect;
        public Vector2 textureRectOffset => Vector2.zero;
        public Vector2 pivot => m_Pivot;
        public float pixelsPerUnit => m_PixelsPerUnit;
        public Vector4 border => m_Border;

        // A Tight sprite's mesh hugs its opaque pixels (the whole rect when it has none or the texture
        // can't be read); a FullRect sprite's is the rect.
        Rect OpaqueRect()
        {
            var full = new Rect(0, 0, m_Rect.width, m_Rect.height);
            if (m_MeshType != SpriteMeshType.Tight || m_Texture == null || !m_Texture.isReadable) return full;
            Color32[] pixels = m_Texture.GetPixels32();
            int x0 = (int)m_Rect.x, y0 = (int)m_Rect.y, w = (int)m_Rect.width, h = (int)m_Rect.height, tw = m_Texture.width;
            int minX = w, minY = h, maxX = -1, maxY = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (pixels[(y0 + y) * tw + x0 + x].a > 0)
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
            return maxX < 0 ? full : new Rect(minX, minY, maxX - minX + 1, maxY - minY + 1);
        }

        // Local bounds in world units around the pivot.
        public Bounds bounds
        {
            get
            {
                Rect r = m_Opaque ??= OpaqueRect();
                var size = new Vector3(r.width / m_PixelsPerUnit, r.height / m_PixelsPerUnit, 0f);
                var center = new Vector3((r.x + r.width * 0.5f - m_Pivot.x) / m_PixelsPerUnit, (r.y + r.height * 0.5f - m_Pivot.y) / m_PixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }
    }
}
