using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lights moving across areas of a backdrop, as declared in hd2d.json.
/// </summary>
public sealed class Hd2dMotion
{
    /// <summary>
    /// Areas past this count in the file are skipped.
    /// </summary>
    public const int MaxAreas = 4;

    public float Speed = 500f;
    public float Spacing = 150f;
    public float Streak = 28f;
    public float Thickness = 5f;
    public float Lights = 0.9f;
    public Color LightColor = new Color(1f, 0.8f, 0.48f);
    public float Ribs = 0.35f;
    public float Feather = 6f;
    public readonly List<Area> Areas = new List<Area>();

    public struct Area
    {
        /// <summary>
        /// Holds x0, y0, x1, y1 in the order written in the file; the default light position reads
        /// them that way.
        /// </summary>
        public Vector4 Rect;
        public Vector2 Dir;
        public Vector2 LightAt;
    }
}
