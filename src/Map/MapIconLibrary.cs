using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// The map's node icons, one per node type, loaded from
    /// StreamingAssets/Sprites/Icons/Map/{nodetype}.png (the type name in lower case), plus
    /// elite_burning.png for the burning elite, and cached.
    /// The map, the event screen's emblem and the saves list draw from it. A missing file gives
    /// no icon (null), logged once, and whatever shows it stays blank.
    /// </summary>
    public static class MapIconLibrary
    {
        private const string BurningEliteIcon = "elite_burning";
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        private static Sprite Get(string key)
        {
            if (Cache.TryGetValue(key, out Sprite cached)) return cached;
            Sprite sprite = Load(key);
            // Misses are cached too, so a missing file is read for and logged only once.
            Cache[key] = sprite;
            return sprite;
        }

        public static Sprite GetIconForType(NodeType type) => Get(type.ToString().ToLowerInvariant());

        /// <summary>A node's own icon: the burning elite has its own, every other node its type's.</summary>
        public static Sprite GetIconForNode(Node node)
            => node.burning && node.nodeType == NodeType.EliteEnemy ? Get(BurningEliteIcon) : GetIconForType(node.nodeType);

        /// <summary>Loads every type's icon, one per step, so a loading screen can slice the work.</summary>
        public static IEnumerator PreloadSteps()
        {
            foreach (NodeType type in System.Enum.GetValues(typeof(NodeType)))
            {
                GetIconForType(type);
                yield return null;
            }
            Get(BurningEliteIcon);
        }

        private static Sprite Load(string key)
        {
            string path = Path.Combine(Application.streamingAssetsPath, "Sprites", "Icons", "Map", key + ".png");
            if (!File.Exists(path))
            {
                Debug.LogWarning($"[MapIconLibrary] No map icon {key} ({path})");
                return null;
            }

            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(File.ReadAllBytes(path))) return null;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Point;       // pixel art

            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 40f);
            sprite.name = key;
            return sprite;
        }
    }
}
