using System;
using UnityEngine;

/// <summary>How the whole-image sprites of one folder are imported.</summary>
[Serializable]
public class FullSheetSettings
{
    /// <summary>The folder under StreamingAssets/Sprites.</summary>
    public string subfolder;
    public float pixelsPerUnit = 128f;
    /// <summary>Use the pivot below instead of each sprite's centre.</summary>
    public bool overridePivot;
    public Vector2 pivot = new Vector2(0.5f, 0.5f);
    /// <summary>Draw these sprites in the party's art style (EnemyArtStyle).</summary>
    public bool partyStyle;
    /// <summary>Resolution of folk enemy art against the base art: 2 means drawn at twice the
    /// pixels, so it is shown at the same world size. Never below 1.</summary>
    public float folkDensity = 1f;
    /// <summary>Speed multiplier on framed enemy animations.</summary>
    public float enemyFrameSpeed = 1f;
}
