// A plain stand-in for Unity's render textures, blits and screen capture, written for this game so it runs as a .NET program.
// Nothing is drawn: a render texture keeps its size and format, and blits and clears change nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
        ARGBFloat = 11,
        R8 = 16,
        RFloat = 14,
        RHalf = 15,
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int depthBufferBits { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width; this.height = height;
            this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTextureFormat format { get; set; }
        public int depth { get; set; }
        bool m_Created;
        internal bool m_Temporary;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width; m_Height = height;
            this.depth = depth; this.format = format;
        }
        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat) { }

        public RenderTextureDescriptor descriptor
        {
            get => new RenderTextureDescriptor(m_Width, m_Height, format, depth);
            set { m_Width = value.width; m_Height = value.height; format = value.colorFormat; depth = value.depthBufferBits; }
        }

        internal override void Resize(int w, int h)
        {
            if (m_Created) throw new InvalidOperationException("Setting the size of an already created RenderTexture is not supported.");
            m_Width = w; m_Height = h;
        }

        public bool Create() { m_Created = true; return true; }
        public void Release() { m_Created = false; }

        public static RenderTexture active { get; set; }

        // Temporary textures are pooled by size and format, as the callers expect of GetTemporary.
        static readonly List<RenderTexture> s_Pool = new List<RenderTexture>();
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            for (int i = 0; i < s_Pool.Count; i++)
            {
                var rt = s_Pool[i];
                if (!IsAlive(rt)) { s_Pool.RemoveAt(i--); continue; }
                if (rt.m_Width == width && rt.m_Height == height && rt.depth == depthBuffer && rt.format == format)
                {
                    s_Pool.RemoveAt(i);
                    return rt;
                }
            }
            var made = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height, m_Temporary = true };
            made.Create();
            return made;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (!IsAlive(temp) || !temp.m_Temporary || s_Pool.Contains(temp)) return;
            if (active == temp) active = null;
            s_Pool.Add(temp);
        }
    }

    public static class Graphics
    {
        // Copies source into dest through a material on the graphics card; nothing is drawn here.
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    public static class GL
    {
        // Clears the active render target; nothing is drawn here.
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public static class ScreenCapture
    {
        // The screen is never drawn, so a capture holds nothing to copy.
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture)
        {
            if (renderTexture == null) throw new ArgumentNullException(nameof(renderTexture));
        }
    }
}
