// A plain stand-in for Unity's textures, written for this game so it runs as a .NET program.
// Nothing is drawn: a Texture2D keeps its pixels in memory so the game can paint, read and save them.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        R8 = 63,
        RHalf = 15,
        RFloat = 18,
        RGBAHalf = 17,
        RGBAFloat = 20,
    }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        internal int m_Width, m_Height;

        public int width { get => m_Width; set => Resize(value, m_Height); }
        public int height { get => m_Height; set => Resize(m_Width, value); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        internal virtual void Resize(int w, int h)
        {
            throw new NotSupportedException("The size of a " + GetType().Name + " can't be set.");
        }
    }

    public class Texture2D : Texture
    {
        // Row 0 is the bottom row, as in Unity. Byte formats keep Color32s; float formats keep Colors.
        internal Color32[] m_Pixels32;
        internal Color[] m_PixelsF;
        bool m_Readable = true;

        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored in this stub: no mip levels are kept and no colour space
        /// is recorded.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            format = textureFormat;
            Allocate(width, height);
        }

        bool IsFloat => format == TextureFormat.RHalf || format == TextureFormat.RFloat
            || format == TextureFormat.RGBAHalf || format == TextureFormat.RGBAFloat;

        void Allocate(int w, int h)
        {
            m_Width = w; m_Height = h;
            if (IsFloat) { m_PixelsF = new Color[w * h]; m_Pixels32 = null; }
            else { m_Pixels32 = new Color32[w * h]; m_PixelsF = null; }
            // A format without alpha reads as opaque.
            if (format == TextureFormat.RGB24) Array.Fill(m_Pixels32, new Color32(0, 0, 0, 255));
        }

        internal override void Resize(int w, int h)
        {
            throw new NotSupportedException("Can't set the size of a Texture2D; use Reinitialize.");
        }

        public bool isReadable => m_Readable;

        static Texture2D s_White;
        public static Texture2D whiteTexture
        {
            get
            {
                if (!IsAlive(s_White))
                {
                    s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite", hideFlags = HideFlags.HideAndDontSave };
                    for (int i = 0; i < s_White.m_Pixels32.Length; i++) s_White.m_Pixels32[i] = new Color32(255, 255, 255, 255);
                }
                return s_White;
            }
        }

        // What a pixel keeps of a colour in this texture's format.
        Color Keep(Color c)
        {
            switch (format)
            {
                case TextureFormat.RGB24: c.a = 1f; return c;
                case TextureFormat.R8: return new Color(((Color)(Color32)c).r, 0f, 0f, 1f);
                case TextureFormat.Alpha8: return new Color(1f, 1f, 1f, ((Color)(Color32)c).a);
                case TextureFormat.RFloat: return new Color(c.r, 0f, 0f, 1f);
                case TextureFormat.RHalf: return new Color((float)(Half)c.r, 0f, 0f, 1f);
                case TextureFormat.RGBAHalf: return new Color((float)(Half)c.r, (float)(Half)c.g, (float)(Half)c.b, (float)(Half)c.a);
                default: return c;
            }
        }

        void Put(int i, Color c)
        {
            c = Keep(c);
            if (m_PixelsF != null) m_PixelsF[i] = c; else m_Pixels32[i] = c;
        }

        void Put32(int i, Color32 c)
        {
            if (m_PixelsF != null) { m_PixelsF[i] = Keep(c); return; }
            switch (format)
            {
                case TextureFormat.RGB24: c.a = 255; break;
                case TextureFormat.R8: c = new Color32(c.r, 0, 0, 255); break;
                case TextureFormat.Alpha8: c = new Color32(255, 255, 255, c.a); break;
            }
            m_Pixels32[i] = c;
        }

        Color Get(int i) => m_PixelsF != null ? m_PixelsF[i] : (Color)m_Pixels32[i];
        Color32 Get32(int i) => m_PixelsF != null ? (Color32)m_PixelsF[i] : m_Pixels32[i];

        void CheckBlock(int x, int y, int w, int h, int length)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > m_Width || y + h > m_Height)
                throw new ArgumentException("Texture rectangle is out of bounds (" + x + "," + y + " " + w + "x" + h + " in " + m_Width + "x" + m_Height + ")");
            if (length < w * h)
                throw new ArgumentException("Array size must be at least width*height");
        }
        public void SetPixel(int x, int y, Color color)
        {
            // Coordinates outside the texture are dropped in this stub, while Unity's SetPixel
            // clamps or repeats them according to wrapMode.
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            Put(y * m_Width + x, color);
        }
        /// <summary>
        /// Unity throws when pixels are read from or written to a texture that is not readable, but
        /// this stub's pixel methods never check isReadable, so they still work after Apply(...,
        /// true).
        /// </summary>
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckBlock(x, y, blockWidth, blockHeight, blockWidth * blockHeight);
            var result = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++)
                    result[row * blockWidth + col] = Get((y + row) * m_Width + x + col);
            return result;
        }

        public Color32[] GetPixels32()
        {
            if (m_PixelsF == null) return (Color32[])m_Pixels32.Clone();
            var result = new Color32[m_Width * m_Height];
            for (int i = 0; i < result.Length; i++) result[i] = Get32(i);
            return result;
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_Width, m_Height, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            CheckBlock(x, y, blockWidth, blockHeight, colors.Length);
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++)
                    Put((y + row) * m_Width + x + col, colors[row * blockWidth + col]);
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, m_Width, m_Height, colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            CheckBlock(x, y, blockWidth, blockHeight, colors.Length);
            // Formats that keep the colours as given take whole rows at once.
            bool asGiven = m_PixelsF == null && format != TextureFormat.RGB24 && format != TextureFormat.R8 && format != TextureFormat.Alpha8;
            for (int row = 0; row < blockHeight; row++)
            {
                if (asGiven) { Array.Copy(colors, row * blockWidth, m_Pixels32, (y + row) * m_Width + x, blockWidth); continue; }
                for (int col = 0; col < blockWidth; col++)
                    Put32((y + row) * m_Width + x + col, colors[row * blockWidth + col]);
            }
        }

        // Reads from RenderTexture.active (or the screen). Nothing is ever drawn there, so the area
        // comes back opaque black.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            int from = Math.Max(destX, 0), to = Math.Min(destX + (int)source.width, m_Width);
            for (int py = Math.Max(destY, 0); py < Math.Min(destY + (int)source.height, m_Height) && from < to; py++)
            {
                // The row's first pixel takes black as this format keeps it; the rest copy it.
                int i = py * m_Width + from;
                Put(i, new Color(0f, 0f, 0f, 1f));
                if (m_PixelsF != null) Array.Fill(m_PixelsF, m_PixelsF[i], i + 1, to - from - 1);
                else Array.Fill(m_Pixels32, m_Pixels32[i], i + 1, to - from - 1);
            }
        }

        // Uploads to the graphics card in Unity; here the pixels are already where they are read from.
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) m_Readable = false;
        }

        internal void MarkNonReadable() => m_Readable = false;

        // Replaces size, format and pixels, as decoding an image file into the texture does.
        internal void Replace(int w, int h, Color32[] pixels, TextureFormat fmt)
        {
            format = fmt;
            m_Width = w; m_Height = h;
            m_PixelsF = null;
            m_Pixels32 = pixels;
        }

        internal override Object CloneAsset()
        {
            var c = (Texture2D)base.CloneAsset();
            c.m_Pixels32 = (Color32[])m_Pixels32?.Clone();
            c.m_PixelsF = (Color[])m_PixelsF?.Clone();
            return c;
        }
    }
}
