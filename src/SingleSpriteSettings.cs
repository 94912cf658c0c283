using System;
using UnityEngine;

/// <summary>How a folder of single sprites is cut: one frame of the given size from each image's
/// top-left corner.</summary>
[Serializable]
public class SingleSpriteSettings
{
    /// <summary>The folder under StreamingAssets/Sprites.</summary>
    public string subfolder;
    public int spriteWidth = 32;
    public int spriteHeight = 32;
    public float pixelsPerUnit = 32f;
    public Vector2 pivot = new Vector2(0.5f, 0f);
}
