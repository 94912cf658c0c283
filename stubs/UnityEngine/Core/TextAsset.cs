// A plain stand-in for Unity's TextAsset, written for this game: MoonSharp looks this type up to
// read scripts out of Resources when it finds itself inside Unity; none are registered, so it
// finds no scripts there and the game's own script loader serves them.
namespace UnityEngine
{
    public class TextAsset : Object
    {
        public string text { get; set; } = "";
    }
}
