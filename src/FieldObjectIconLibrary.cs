    /*
     * Serves pixel-art field-object icons by id, case-insensitively, with question_mark as the
     * fallback. The static constructor runs once, on first use of the class, and loads every PNG
     * in the objects folder as a centered, point-filtered sprite at 16 pixels per unit. GetIcon
     * only looks icons up. When the folder is missing nothing loads, and GetIcon returns null for
     * every id.
     */
    using System.Collections.Generic;
    using System.IO;
    using UnityEngine;

    public static class FieldObjectIconLibrary
    {
        private static readonly Dictionary<string, Sprite> _icons;
        private static Sprite _fallback;

        static FieldObjectIconLibrary()
        {
            _icons = new Dictionary<string, Sprite>();

            string folder = Path.Combine(
                Application.streamingAssetsPath,
                "Sprites", "Field", "Objects"
            );

            if (!Directory.Exists(folder))
                return;

            // Load every object icon under Sprites/Field/Objects/
            foreach (string file in Directory.GetFiles(folder, "*.png"))
            {
                // Names are lowercased, so files differing only in case share one key and the one
                // enumerated last wins.
                string name = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                Texture2D tex = LoadTexture(file);

                Sprite sprite = Sprite.Create(
                    tex,
                    new Rect(0, 0, tex.width, tex.height),
                    Vector2.one * 0.5f,
                    16f
                );
                sprite.name = name;
                _icons[name] = sprite;
            }

            // Grab fallback (question_mark)
            _icons.TryGetValue("question_mark", out _fallback);

            // If somehow not found in dictionary, try loading directly
            if (_fallback == null && Directory.Exists(folder))
            {
                string qPath = Path.Combine(folder, "question_mark.png");
                if (File.Exists(qPath))
                {
                    Texture2D tex = LoadTexture(qPath);
                    _fallback = Sprite.Create(
                        tex,
                        new Rect(0, 0, tex.width, tex.height),
                        Vector2.one * 0.5f,
                        16f
                    );
                    _fallback.name = "question_mark";
                }
            }
        }

        private static Texture2D LoadTexture(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.LoadImage(bytes);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Point;
            tex.anisoLevel = 0;
            return tex;
        }

        public static Sprite GetIcon(string iconId)
        {
            // Null or empty ids get the fallback without a warning.
            if (string.IsNullOrEmpty(iconId))
                return _fallback;

            iconId = iconId.ToLowerInvariant();

            if (_icons.TryGetValue(iconId, out Sprite icon))
                return icon;

            // Misses aren't cached, so every lookup of an unknown id logs again; the result is
            // null if no fallback loaded.
            Debug.LogWarning($"[FieldObjectIconLibrary] No icon found for {iconId}");
            return _fallback;
        }
    }
