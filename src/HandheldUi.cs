using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The handheld layout (gameplayOptions.uiLayout "handheld"): the UI is sized up by one rule, a
/// quarter, so it reads on a small screen.
/// </summary>
public static class HandheldUi
{
    private const string Layout = "handheld";
    private const float Scale = 1.25f;

    public static bool Active =>
        string.Equals(MasterSettings.Instance?.gameplayOptions?.uiLayout, Layout, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Sizes everything on the canvas up by the handheld scale. A canvas that scales with
    /// the screen gets a smaller reference resolution; a constant-size one a larger factor.</summary>
    public static void ScaleCanvas(CanvasScaler scaler)
    {
        if (scaler == null) return;
        if (scaler.uiScaleMode == CanvasScaler.ScaleMode.ScaleWithScreenSize)
            scaler.referenceResolution = scaler.referenceResolution / Scale;
        else
            scaler.scaleFactor *= Scale;
    }

    /// <summary>Scales an element anchored to a corner about that corner: it grows by the factor
    /// and so does its offset from the corner, so a column of corner buttons keeps its spacing.</summary>
    public static void ScaleFromCorner(RectTransform rect, float scale)
    {
        if (rect == null) return;
        rect.localScale = rect.localScale * scale;
        rect.anchoredPosition = rect.anchoredPosition * scale;
    }
}
