// A plain stand-in for Unity's image file helpers, written for this game so it runs as a .NET program.
// PNG and JPEG files are read by StbImageSharp and written by StbImageWriteSharp. A texture keeps its
// bottom row first, a file its top row first, so rows are turned over on the way in and out.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => Encode(tex, -1);

        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75) => Encode(tex, quality);

        // Reads a PNG or JPEG file into the texture, which takes the image's size; false when the
        // bytes are not an image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            int w = image.Width, h = image.Height;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = ((h - 1 - y) * w + x) * 4;
                    pixels[y * w + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            tex.Replace(w, h, pixels, TextureFormat.RGBA32);
            if (markNonReadable) tex.MarkNonReadable();
            return true;
        }

        // A PNG when quality is below zero, else a JPEG of that quality.
        static byte[] Encode(Texture2D tex, int quality)
        {
            int w = tex.width, h = tex.height;
            var pixels = tex.GetPixels32();
            var bytes = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = pixels[(h - 1 - y) * w + x];
                    int i = (y * w + x) * 4;
                    bytes[i] = c.r; bytes[i + 1] = c.g; bytes[i + 2] = c.b; bytes[i + 3] = c.a;
                }
            var file = new MemoryStream();
            var writer = new ImageWriter();
            if (quality < 0) writer.WritePng(bytes, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, file);
            else writer.WriteJpg(bytes, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, file, quality);
            return file.ToArray();
        }
    }
}
