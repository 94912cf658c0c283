using System;
using UnityEngine;

/// <summary>How the sheets of one sprite folder are cut into equal tiles.</summary>
[Serializable]
public class SlicedSheetSettings
{
    /// <summary>The folder under StreamingAssets/Sprites.</summary>
    public string subfolder;
    public int tileWidth = 32;
    public int tileHeight = 32;
    public float pixelsPerUnit = 32f;
    /// <summary>Use the pivot below instead of each tile's centre.</summary>
    public bool overridePivot;
    public Vector2 pivot = new Vector2(0.5f, 0.5f);
}
