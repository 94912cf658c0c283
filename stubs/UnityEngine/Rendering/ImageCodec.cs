// A plain stand-in for Unity's image file helpers, written for this game so it runs as a .NET program.
// PNG and JPEG files are read by StbImageSharp; JPEG is written by StbImageWriteSharp, PNG through the
// platform's zlib (a screenshot in a frame costs milliseconds, as the engine's own does). A texture keeps
// its bottom row first, a file its top row first, so rows are turned over on the way in and out.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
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
            // Byte formats hand over their own pixels, which are only read here.
            var pixels = tex.m_PixelsF == null ? tex.m_Pixels32 : tex.GetPixels32();
            if (quality < 0) return Png(pixels, w, h);
            var bytes = new byte[w * h * 4];
            // A Color32 is its four bytes r, g, b, a.
            for (int y = 0; y < h; y++)
                MemoryMarshal.AsBytes(pixels.AsSpan((h - 1 - y) * w, w)).CopyTo(bytes.AsSpan(y * w * 4));
            var file = new MemoryStream();
            new ImageWriter().WriteJpg(bytes, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, file, quality);
            return file.ToArray();
        }

        // An 8-bit RGBA PNG: each row after a filter byte of 0 (none), deflated by zlib.
        static byte[] Png(Color32[] pixels, int w, int h)
        {
            // An image of one colour (every screenshot here, as nothing is drawn) is deflated once
            // per size and colour, so a screenshot frame runs no longer than the frames around it.
            var words = MemoryMarshal.Cast<Color32, uint>(pixels.AsSpan(0, w * h));
            var one = words.Length > 0 && words.IndexOfAnyExcept(words[0]) < 0 ? (w, h, words[0]) : default;
            if (one != default && OneColour.TryGetValue(one, out byte[] known)) return (byte[])known.Clone();
            var data = new MemoryStream();
            using (var z = new ZLibStream(data, CompressionLevel.Fastest, true))
                for (int y = 0; y < h; y++) { z.WriteByte(0); z.Write(MemoryMarshal.AsBytes(pixels.AsSpan((h - 1 - y) * w, w))); }
            var file = new MemoryStream();
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(file, "IHDR", new byte[] { (byte)(w >> 24), (byte)(w >> 16), (byte)(w >> 8), (byte)w,
                (byte)(h >> 24), (byte)(h >> 16), (byte)(h >> 8), (byte)h, 8, 6, 0, 0, 0 });
            Chunk(file, "IDAT", data.ToArray());
            Chunk(file, "IEND", Array.Empty<byte>());
            if (one != default) OneColour[one] = file.ToArray();
            return file.ToArray();
        }

        static readonly Dictionary<(int, int, uint), byte[]> OneColour = new Dictionary<(int, int, uint), byte[]>();

        // The CRC-32 of each byte value, so a byte costs one look-up rather than eight shifts.
        static readonly uint[] CrcOfByte = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (uint)-(int)(c & 1));
            return c;
        }).ToArray();

        // A PNG chunk: its length, type and body, and the CRC-32 of type and body.
        static void Chunk(Stream file, string type, byte[] body)
        {
            var head = new byte[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8),
                (byte)body.Length, (byte)type[0], (byte)type[1], (byte)type[2], (byte)type[3] };
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < head.Length + body.Length; i++)
                crc = CrcOfByte[(crc ^ (i < head.Length ? head[i] : body[i - head.Length])) & 0xFF] ^ (crc >> 8);
            crc = ~crc;
            file.Write(head);
            file.Write(body);
            file.Write(new byte[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc });
        }
    }
}
