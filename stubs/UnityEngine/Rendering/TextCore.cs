// A plain stand-in for Unity's TextCore font data, written for this game so it runs as a .NET program.
// These hold a font's face and glyph measurements as the text code reads them.
namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float pointSize { get; set; }
        public float scale { get; set; }
        public float descentLine { get; set; }
    }

    public struct GlyphMetrics
    {
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance)
        {
            this.width = width; this.height = height;
            horizontalBearingX = bearingX; horizontalBearingY = bearingY; horizontalAdvance = advance;
        }

        public float width { get; set; }
        public float height { get; set; }
        public float horizontalBearingX { get; set; }
        public float horizontalBearingY { get; set; }
        public float horizontalAdvance { get; set; }
    }

    public class Glyph
    {
        public Glyph() { }
        public Glyph(uint index, GlyphMetrics metrics) { this.index = index; this.metrics = metrics; }

        public uint index { get; set; }
        public GlyphMetrics metrics { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH, RASTER, SDF, SDFAA }
}
