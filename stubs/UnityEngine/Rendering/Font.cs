// A plain stand-in for Unity's Font, written for this game so it runs as a .NET program.
// A font is a named asset; no glyphs are drawn.
namespace UnityEngine
{
    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }
}
