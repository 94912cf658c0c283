// A plain stand-in for Unity's image encoding and decoding, written for this game so it runs as a .NET program.
// PNG is written and read (zlib through System.IO.Compression); JPEG is written as baseline and
// only its size is read. Pixel arrays are bottom row first, as Unity keeps them.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    internal static class ImageCodec
    {
        static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // ---------------- PNG ----------------

        static uint[] s_CrcTable;
        static uint Crc(byte[] type, byte[] data)
        {
            if (s_CrcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                s_CrcTable = t;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in type) crc = s_CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            foreach (byte b in data) crc = s_CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        static void WriteBE(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            WriteBE(s, (uint)data.Length);
            s.Write(t, 0, 4);
            s.Write(data, 0, data.Length);
            WriteBE(s, Crc(t, data));
        }

        public static byte[] EncodePng(int width, int height, Color32[] pixels, bool alpha)
        {
            int channels = alpha ? 4 : 3;
            var raw = new byte[(width * channels + 1) * height];
            int o = 0;
            for (int row = height - 1; row >= 0; row--)
            {
                raw[o++] = 0; // filter: none
                for (int x = 0; x < width; x++)
                {
                    var c = pixels[row * width + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b;
                    if (alpha) raw[o++] = c.a;
                }
            }
            byte[] idat;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
                idat = ms.ToArray();
            }
            var ihdr = new byte[13];
            ihdr[0] = (byte)(width >> 24); ihdr[1] = (byte)(width >> 16); ihdr[2] = (byte)(width >> 8); ihdr[3] = (byte)width;
            ihdr[4] = (byte)(height >> 24); ihdr[5] = (byte)(height >> 16); ihdr[6] = (byte)(height >> 8); ihdr[7] = (byte)height;
            ihdr[8] = 8; ihdr[9] = (byte)(alpha ? 6 : 2); ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
            using (var file = new MemoryStream())
            {
                file.Write(PngSignature, 0, 8);
                WriteChunk(file, "IHDR", ihdr);
                WriteChunk(file, "IDAT", idat);
                WriteChunk(file, "IEND", Array.Empty<byte>());
                return file.ToArray();
            }
        }

        static int BE(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];

        public static bool TryDecodePng(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0; pixels = null;
            if (data.Length < 33) return false;
            for (int i = 0; i < 8; i++) if (data[i] != PngSignature[i]) return false;
            int depth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            int p = 8;
            while (p + 8 <= data.Length)
            {
                int len = BE(data, p);
                string type = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                int body = p + 8;
                if (len < 0 || body + len > data.Length) return false;
                if (type == "IHDR")
                {
                    width = BE(data, body); height = BE(data, body + 4);
                    depth = data[body + 8]; colorType = data[body + 9]; interlace = data[body + 12];
                }
                else if (type == "PLTE") { palette = new byte[len]; Array.Copy(data, body, palette, 0, len); }
                else if (type == "tRNS") { trns = new byte[len]; Array.Copy(data, body, trns, 0, len); }
                else if (type == "IDAT") idat.Write(data, body, len);
                else if (type == "IEND") break;
                p = body + len + 4;
            }
            if (width <= 0 || height <= 0) return false;
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0 || (colorType == 3 && palette == null)) return false;

            byte[] raw;
            try
            {
                idat.Position = 0;
                using var z = new ZLibStream(idat, CompressionMode.Decompress);
                using var outMs = new MemoryStream();
                z.CopyTo(outMs);
                raw = outMs.ToArray();
            }
            catch (InvalidDataException) { return false; }

            int iw = width, ih = height;   // the passes below can't reach the out parameters
            int bitsPerPixel = channels * depth;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            var top = new Color32[iw * ih]; // top row first while decoding
            int pos = 0;

            // One pass over a (sub)image whose pixels land at (x0 + i*dx, y0 + j*dy).
            bool Pass(int x0, int y0, int dx, int dy)
            {
                int pw = (iw - x0 + dx - 1) / dx, ph = (ih - y0 + dy - 1) / dy;
                if (pw <= 0 || ph <= 0) return true;
                int stride = (pw * bitsPerPixel + 7) / 8;
                var prev = new byte[stride];
                var line = new byte[stride];
                for (int j = 0; j < ph; j++)
                {
                    if (pos + 1 + stride > raw.Length) return false;
                    int filter = raw[pos++];
                    Array.Copy(raw, pos, line, 0, stride); pos += stride;
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                        int v = line[i];
                        switch (filter)
                        {
                            case 1: v += a; break;
                            case 2: v += b; break;
                            case 3: v += (a + b) >> 1; break;
                            case 4:
                                int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                                v += pa <= pb && pa <= pc ? a : pb <= pc ? b : c; break;
                        }
                        line[i] = (byte)v;
                    }
                    for (int i = 0; i < pw; i++)
                        top[(y0 + j * dy) * iw + x0 + i * dx] = Pixel(line, i, depth, colorType, palette, trns);
                    var t = prev; prev = line; line = t;
                }
                return true;
            }

            bool ok;
            if (interlace == 1)
                ok = Pass(0, 0, 8, 8) && Pass(4, 0, 8, 8) && Pass(0, 4, 4, 8) && Pass(2, 0, 4, 4)
                    && Pass(0, 2, 2, 4) && Pass(1, 0, 2, 2) && Pass(0, 1, 1, 2);
            else ok = Pass(0, 0, 1, 1);
            if (!ok) return false;

            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++) Array.Copy(top, (height - 1 - y) * width, pixels, y * width, width);
            return true;
        }

        static int Sample(byte[] line, int index, int depth)
        {
            switch (depth)
            {
                case 8: return line[index];
                case 16: return line[index * 2]; // the high byte
                default:
                    int bit = index * depth;
                    int v = (line[bit >> 3] >> (8 - depth - (bit & 7))) & ((1 << depth) - 1);
                    return v;
            }
        }

        static int Full(byte[] line, int index, int depth)
        {
            if (depth == 16) return (line[index * 2] << 8) | line[index * 2 + 1];
            return Sample(line, index, depth);
        }

        static byte Scale(int v, int depth) => depth >= 8 ? (byte)v : (byte)(v * 255 / ((1 << depth) - 1));

        static Color32 Pixel(byte[] line, int i, int depth, int colorType, byte[] palette, byte[] trns)
        {
            switch (colorType)
            {
                case 0:
                {
                    int v = Sample(line, i, depth);
                    byte g = Scale(v, depth);
                    byte a = 255;
                    if (trns != null && trns.Length >= 2 && Full(line, i, depth) == ((trns[0] << 8) | trns[1])) a = 0;
                    return new Color32(g, g, g, a);
                }
                case 2:
                {
                    byte r = (byte)Sample(line, i * 3, depth), g = (byte)Sample(line, i * 3 + 1, depth), b = (byte)Sample(line, i * 3 + 2, depth);
                    byte a = 255;
                    if (trns != null && trns.Length >= 6
                        && Full(line, i * 3, depth) == ((trns[0] << 8) | trns[1])
                        && Full(line, i * 3 + 1, depth) == ((trns[2] << 8) | trns[3])
                        && Full(line, i * 3 + 2, depth) == ((trns[4] << 8) | trns[5])) a = 0;
                    return new Color32(r, g, b, a);
                }
                case 3:
                {
                    int idx = Sample(line, i, depth);
                    if (idx * 3 + 2 >= palette.Length) return new Color32(0, 0, 0, 255);
                    byte a = trns != null && idx < trns.Length ? trns[idx] : (byte)255;
                    return new Color32(palette[idx * 3], palette[idx * 3 + 1], palette[idx * 3 + 2], a);
                }
                case 4:
                {
                    byte g = (byte)Sample(line, i * 2, depth), a = (byte)Sample(line, i * 2 + 1, depth);
                    return new Color32(g, g, g, a);
                }
                default:
                    return new Color32((byte)Sample(line, i * 4, depth), (byte)Sample(line, i * 4 + 1, depth),
                        (byte)Sample(line, i * 4 + 2, depth), (byte)Sample(line, i * 4 + 3, depth));
            }
        }

        // ---------------- JPEG ----------------

        public static bool TryReadJpgSize(byte[] data, out int width, out int height)
        {
            width = height = 0;
            if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return false;
            int p = 2;
            while (p + 4 <= data.Length)
            {
                if (data[p] != 0xFF) { p++; continue; }
                int marker = data[p + 1];
                if (marker == 0xFF) { p++; continue; }
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { p += 2; continue; }
                int len = (data[p + 2] << 8) | data[p + 3];
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (sof && p + 9 <= data.Length)
                {
                    height = (data[p + 5] << 8) | data[p + 6];
                    width = (data[p + 7] << 8) | data[p + 8];
                    return width > 0 && height > 0;
                }
                if (marker == 0xD9 || marker == 0xDA) return false;
                p += 2 + len;
            }
            return false;
        }

        static readonly int[] ZigZag =
        {
            0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21,
            28, 35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61,
            54, 47, 55, 62, 63,
        };

        // The example tables from the JPEG standard (Annex K).
        static readonly int[] LumaQ =
        {
            16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55, 14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62,
            18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92, 49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99,
        };
        static readonly int[] ChromaQ =
        {
            17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99, 24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99,
        };
        static readonly byte[] DcLumaBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        static readonly byte[] DcLumaVals = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        static readonly byte[] DcChromaBits = { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 };
        static readonly byte[] DcChromaVals = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        static readonly byte[] AcLumaBits = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
        static readonly byte[] AcLumaVals =
        {
            0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07, 0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08,
            0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0, 0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
            0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59,
            0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
            0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6,
            0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
            0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa,
        };
        static readonly byte[] AcChromaBits = { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 };
        static readonly byte[] AcChromaVals =
        {
            0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71, 0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91,
            0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0, 0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
            0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58,
            0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
            0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4,
            0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
            0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8, 0xf9, 0xfa,
        };

        // Canonical Huffman codes (code, length) for each symbol.
        static (int code, int len)[] Codes(byte[] bits, byte[] vals)
        {
            var table = new (int, int)[256];
            int code = 0, k = 0;
            for (int l = 1; l <= 16; l++)
            {
                for (int i = 0; i < bits[l - 1]; i++) table[vals[k++]] = (code++, l);
                code <<= 1;
            }
            return table;
        }

        sealed class BitWriter
        {
            public readonly MemoryStream Out = new MemoryStream();
            int acc, count;
            public void Write(int code, int len)
            {
                for (int i = len - 1; i >= 0; i--)
                {
                    acc = (acc << 1) | ((code >> i) & 1);
                    if (++count == 8)
                    {
                        Out.WriteByte((byte)acc);
                        if (acc == 0xFF) Out.WriteByte(0);
                        acc = 0; count = 0;
                    }
                }
            }
            public void Flush() { while (count != 0) Write(1, 1); }
        }

        static int Category(int v) { v = Math.Abs(v); int n = 0; while (v != 0) { n++; v >>= 1; } return n; }

        public static byte[] EncodeJpg(int width, int height, Color32[] pixels, int quality)
        {
            quality = Math.Clamp(quality, 1, 100);
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
            var qY = new int[64]; var qC = new int[64];
            for (int i = 0; i < 64; i++)
            {
                qY[i] = Math.Clamp((LumaQ[i] * scale + 50) / 100, 1, 255);
                qC[i] = Math.Clamp((ChromaQ[i] * scale + 50) / 100, 1, 255);
            }
            var dcY = Codes(DcLumaBits, DcLumaVals); var acY = Codes(AcLumaBits, AcLumaVals);
            var dcC = Codes(DcChromaBits, DcChromaVals); var acC = Codes(AcChromaBits, AcChromaVals);

            var file = new MemoryStream();
            void Marker(int m) { file.WriteByte(0xFF); file.WriteByte((byte)m); }
            void U16(int v) { file.WriteByte((byte)(v >> 8)); file.WriteByte((byte)v); }

            Marker(0xD8);
            Marker(0xE0); U16(16); file.Write(new byte[] { (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 }, 0, 14);
            Marker(0xDB); U16(2 + 65 * 2);
            file.WriteByte(0); for (int i = 0; i < 64; i++) file.WriteByte((byte)qY[ZigZag[i]]);
            file.WriteByte(1); for (int i = 0; i < 64; i++) file.WriteByte((byte)qC[ZigZag[i]]);
            Marker(0xC0); U16(17); file.WriteByte(8); U16(height); U16(width); file.WriteByte(3);
            file.Write(new byte[] { 1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1 }, 0, 9);
            void Dht(int cls, byte[] bits, byte[] vals)
            {
                Marker(0xC4); U16(2 + 1 + 16 + vals.Length); file.WriteByte((byte)cls);
                file.Write(bits, 0, 16); file.Write(vals, 0, vals.Length);
            }
            Dht(0x00, DcLumaBits, DcLumaVals); Dht(0x10, AcLumaBits, AcLumaVals);
            Dht(0x01, DcChromaBits, DcChromaVals); Dht(0x11, AcChromaBits, AcChromaVals);
            Marker(0xDA); U16(12); file.WriteByte(3);
            file.Write(new byte[] { 1, 0x00, 2, 0x11, 3, 0x11, 0, 63, 0 }, 0, 9);

            var bw = new BitWriter();
            var block = new float[3][]; for (int c = 0; c < 3; c++) block[c] = new float[64];
            int[] prevDc = new int[3];
            var coef = new float[64];
            for (int by = 0; by < height; by += 8)
                for (int bx = 0; bx < width; bx += 8)
                {
                    for (int y = 0; y < 8; y++)
                        for (int x = 0; x < 8; x++)
                        {
                            int px = Math.Min(bx + x, width - 1), py = Math.Min(by + y, height - 1);
                            var c = pixels[(height - 1 - py) * width + px]; // file rows run top down
                            float r = c.r, g = c.g, b = c.b;
                            block[0][y * 8 + x] = 0.299f * r + 0.587f * g + 0.114f * b - 128f;
                            block[1][y * 8 + x] = -0.168736f * r - 0.331264f * g + 0.5f * b;
                            block[2][y * 8 + x] = 0.5f * r - 0.418688f * g - 0.081312f * b;
                        }
                    for (int comp = 0; comp < 3; comp++)
                    {
                        Dct(block[comp], coef);
                        var q = comp == 0 ? qY : qC;
                        var dc = comp == 0 ? dcY : dcC;
                        var ac = comp == 0 ? acY : acC;
                        var zz = new int[64];
                        for (int i = 0; i < 64; i++) zz[i] = (int)Math.Round(coef[ZigZag[i]] / q[ZigZag[i]]);
                        int diff = zz[0] - prevDc[comp]; prevDc[comp] = zz[0];
                        int cat = Category(diff);
                        bw.Write(dc[cat].code, dc[cat].len);
                        if (cat > 0) bw.Write(diff < 0 ? diff + (1 << cat) - 1 : diff, cat);
                        int run = 0;
                        for (int i = 1; i < 64; i++)
                        {
                            if (zz[i] == 0) { run++; continue; }
                            while (run > 15) { bw.Write(ac[0xF0].code, ac[0xF0].len); run -= 16; }
                            int v = zz[i], s = Category(v);
                            int sym = (run << 4) | s;
                            bw.Write(ac[sym].code, ac[sym].len);
                            bw.Write(v < 0 ? v + (1 << s) - 1 : v, s);
                            run = 0;
                        }
                        if (run > 0) bw.Write(ac[0].code, ac[0].len);
                    }
                }
            bw.Flush();
            bw.Out.Position = 0; bw.Out.CopyTo(file);
            Marker(0xD9);
            return file.ToArray();
        }

        static float[] s_Cos;
        static void Dct(float[] input, float[] output)
        {
            if (s_Cos == null)
            {
                var t = new float[64];
                for (int x = 0; x < 8; x++) for (int u = 0; u < 8; u++) t[x * 8 + u] = (float)Math.Cos((2 * x + 1) * u * Math.PI / 16);
                s_Cos = t;
            }
            for (int v = 0; v < 8; v++)
                for (int u = 0; u < 8; u++)
                {
                    double sum = 0;
                    for (int y = 0; y < 8; y++)
                        for (int x = 0; x < 8; x++)
                            sum += input[y * 8 + x] * s_Cos[x * 8 + u] * s_Cos[y * 8 + v];
                    double cu = u == 0 ? 1 / Math.Sqrt(2) : 1, cv = v == 0 ? 1 / Math.Sqrt(2) : 1;
                    output[v * 8 + u] = (float)(0.25 * cu * cv * sum);
                }
        }
    }
}
