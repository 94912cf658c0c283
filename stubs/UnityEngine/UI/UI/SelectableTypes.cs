// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System;

namespace UnityEngine.UI
{
    /// <summary>Whether a move can take the selection to or from a selectable.</summary>
    [Serializable]
    public struct Navigation
    {
        public enum Mode { None, Automatic }

        public Mode mode { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    /// <summary>The tint of each state of a selectable, and how long the tint takes to fade.</summary>
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        // Near-white states, a half-clear disabled state, a tenth of a second to fade.
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }
}
