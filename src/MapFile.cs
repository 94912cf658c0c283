using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class MapFile
{
    public string tilesetPath;
    public int tileWidth;
    public int tileHeight;
    /// <summary>
    /// Read by the loader but never set here; its meaning depends on the map data.
    /// </summary>
    public int stepCount;
    /// <summary>All tileset PNG paths, in palette order. <see cref="TileData.tileset"/>
    /// indexes this list. Empty in pre-palette maps; the loader falls back to
    /// <see cref="tilesetPath"/> as the single tileset in that case.</summary>
    public List<string> tilesetPaths = new List<string>();
    /// <summary>When true, the overworld minimap spins to keep the player at the
    /// top; when false the map stays fixed north-up.</summary>
    public bool rotatable = true;
    public List<LayerData> layers = new List<LayerData>();
    public List<RoomRect> rooms = new List<RoomRect>();

    [System.Serializable]
    public class RoomRect
    {
        public int x;
        public int y;
        public int width;
        public int height;
    }
    
    [System.Serializable]
    public class LayerData {
        public string name;
        public List<TileData> tiles = new List<TileData>();
    }

    [System.Serializable]
    public class TileData
    {
        public int x;
        public int y;
        public int index;
        /// <summary>Index into <see cref="tilesetPaths"/>; defaults to 0 when
        /// the field is absent (maps saved before the tile palette existed).</summary>
        public int tileset;
        public string objectId;
        public string data;
    }
}
