    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// The reward screen shard animation. Behind the shard icon a tinted core glow pulses on a
    /// fixed cycle driven by Time.unscaledTime (or the harness clock). Over the icon a diagonal
    /// glint crosses the icon's lit pixels and a small four-point star sparkles at the crystal
    /// tip, each shard in its turn. A shard completing the objective also flashes and sparkles
    /// once all shards have had their turn.
    /// </summary>
    public class KeyItemShine : MonoBehaviour
    {
        /// <summary>
        /// One full animation cycle in seconds; the glow pulse and every shard's glint, sparkle and
        /// flash repeat on it.
        /// </summary>
        public const float Period = 3f;
        /// <summary>
        /// Delay between successive shards' glints: shard n starts its glint at Lead + n * Stagger,
        /// so shard 2 starts at 0.1 + 0.5 = 0.6 s into the cycle.
        /// </summary>
        public const float Stagger = 0.25f;
        public const float Lead = 0.1f;
        public const float GlintDuration = 0.4f;
        /// <summary>
        /// The glint's sparkle starts this long after the glint itself, so it lands while the glint
        /// is still crossing the icon.
        /// </summary>
        public const float SparkleDelay = 0.12f;
        /// <summary>
        /// Seven frames at 0.06 s give a 0.42 s sparkle, which also sets how long the completion
        /// flash lasts.
        /// </summary>
        private const float SparkleFrameTime = 0.06f;
        private const float GlowBase = 0.45f;
        private const float GlowPulse = 0.1f;
        private const float GlowFlash = 0.45f;
        private const int SparkleSize = 7;

        /// <summary>When set, replaces Time.unscaledTime as the animation clock.</summary>
        public static float? HarnessClock;

        // Four-point star frames; off-shape pixels are transparent.
        private static readonly string[][] SparkleGrids = new string[][]
        {
            new string[] { ".......", ".......", ".......", "...W...", ".......", ".......", "......." },
            new string[] { ".......", ".......", "...w...", "..wWw..", "...w...", ".......", "......." },
            new string[] { ".......", "...w...", "...W...", ".wWWWw.", "...W...", "...w...", "......." },
            new string[] { "...w...", "...w...", "...W...", "wwWWWww", "...W...", "...w...", "...w..." },
            new string[] { ".......", "...w...", "...W...", ".wWWWw.", "...W...", "...w...", "......." },
            new string[] { ".......", ".......", "...w...", "..wWw..", "...w...", ".......", "......." },
            new string[] { ".......", ".......", ".......", "...W...", ".......", ".......", "......." },
        };

        // Shared caches: the generated art is built once per icon sprite, and the sparkle and
        // glow sprites once per session.
        private static readonly Dictionary<Sprite, Art> ArtCache = new();
        /// <summary>
        /// Built lazily and kept for the session; each cached sprite owns a generated texture.
        /// </summary>
        private static Sprite[] sparkleFrames;
        private static Sprite glowSprite;

        /// <summary>Seconds into a cycle that the completion flash starts.</summary>
        public static float CompleteStart(int count) => Lead + (count - 1) * Stagger + GlintDuration + 0.15f;

        /// <summary>Seconds into a cycle that this shard's glint runs (before the flash).</summary>
        public static float GlintStart(int order) => Lead + order * Stagger;

        /// <summary>
        /// Order is this shard's slot in the glint sequence; Count is the number of shards, used to
        /// place the completion flash after the last glint.
        /// </summary>
        public int Order { get; private set; }
        public int Count { get; private set; }
        public bool Complete { get; private set; }

        /// <summary>Currently shown frames and glow state.</summary>
        public int GlintFrame => shownGlint;
        public int SparkleFrame => shownSparkle;
        /// <summary>
        /// Reads the alpha set on the canvas renderer, not Image.color, because Update drives the
        /// glow through SetAlpha.
        /// </summary>
        public float GlowAlpha => glow != null ? glow.canvasRenderer.GetAlpha() : 0f;
        public Color GlowColor => art?.color ?? Color.clear;
        public bool HasGlint => art?.glint != null;

        private Image glow, glint, sparkle;
        private Art art;
        /// <summary>
        /// Starting at -2, which no frame index or the hidden value -1 can equal, forces the first
        /// Update to apply the hidden state to both images.
        /// </summary>
        private int shownGlint = -2, shownSparkle = -2;

        /// <summary>
        /// Adds the effect as a sibling of the shard icon, behind it. Returns null and
        /// changes nothing when there is no icon to work from: the caller's greyscale and
        /// scale presentation then applies unchanged.
        /// </summary>
        public static KeyItemShine Apply(Image icon, int order, int count, bool complete)
        {
            // The icon's parent must be a RectTransform because the glow is added as a sibling
            // inside it.
            if (icon == null || icon.sprite == null
                || !(icon.rectTransform.parent is RectTransform container))
            {
                return null;
            }
            // The component goes on the container, not on the icon, so it stays beside the glow it
            // owns.
            var shine = container.gameObject.AddComponent<KeyItemShine>();
            shine.Order = order;
            shine.Count = count;
            shine.Complete = complete;
            shine.art = ArtFor(icon.sprite);

            shine.glow = NewImage("ShineGlow", container, GlowSprite);
            shine.glow.color = shine.art.color;
            // The glow overdraws the container by a few pixels on every side.
            shine.glow.rectTransform.offsetMin = new Vector2(-4f, -4f);
            shine.glow.rectTransform.offsetMax = new Vector2(4f, 4f);
            // Taking the icon's current index pushes the icon up by one, so the glow draws behind
            // it.
            shine.glow.rectTransform.SetSiblingIndex(icon.rectTransform.GetSiblingIndex());

            // The glint is a child of the icon and fills it, so its per-pixel frames line up with
            // the icon's pixels.
            shine.glint = NewImage("ShineGlint", icon.rectTransform, null);
            // The glint frames have the icon's pixel size, so keeping the aspect keeps them
            // aligned with a preserved-aspect icon.
            shine.glint.preserveAspect = true;
            shine.glint.enabled = false;

            shine.sparkle = NewImage("ShineSparkle", icon.rectTransform, null);
            // The 7-px star is centred on the crystal tip, sized in icon pixels.
            var half = new Vector2(SparkleSize / 2f / shine.art.size.x, SparkleSize / 2f / shine.art.size.y);
            shine.sparkle.rectTransform.anchorMin = shine.art.tip - half;
            shine.sparkle.rectTransform.anchorMax = shine.art.tip + half;
            shine.sparkle.enabled = false;

            // Runs once immediately so the glow alpha and the hidden glint and sparkle are set
            // before the first frame draws.
            shine.Update();
            return shine;
        }

        private static Image NewImage(string name, RectTransform parent, Sprite sprite)
        {
            // The CanvasRenderer is listed explicitly because the glow alpha is later driven
            // through it.
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var image = go.GetComponent<Image>();
            image.sprite = sprite;
            // The effect images never take raycasts, so clicks still reach the icon and its
            // buttons.
            image.raycastTarget = false;
            return image;
        }

        private void Update()
        {
            float now = HarnessClock ?? Time.unscaledTime;
            // Mathf.Repeat wraps the clock into [0, Period), so every shard reads the same cycle
            // position.
            float phase = Mathf.Repeat(now, Period);
            // Negative before this shard's glint; SparkleAt and Flash both treat negative times as
            // "not running".
            float since = phase - GlintStart(Order);

            int glintFrame = -1;
            if (art.glint != null && since >= 0f && since < GlintDuration)
            {
                // The glint sweeps its frames evenly across the glint duration.
                glintFrame = Mathf.Min(art.glint.Length - 1,
                    (int)(since / GlintDuration * art.glint.Length));
            }

            // A sparkle frame of -1 means hidden: the star is either not started or has finished.
            int sparkleFrame = SparkleAt(since - SparkleDelay);
            // The glint itself brightens the glow, fading linearly from 1 to 0 over the glint
            // duration.
            float flash = Flash(since, GlintDuration);
            if (Complete)
            {
                // The completion timing is shared by all shards, so every complete shard flashes
                // at once, 0.15 s after the last glint has ended.
                float completeSince = phase - CompleteStart(Count);
                if (sparkleFrame < 0)
                {
                    // The completion sparkle only shows when the glint's sparkle is not running.
                    sparkleFrame = SparkleAt(completeSince);
                }
                // The completion flash lasts as long as the sparkle, 7 * 0.06 = 0.42 s; Max keeps
                // whichever flash is brighter.
                flash = Mathf.Max(flash, Flash(completeSince, SparkleFrames.Length * SparkleFrameTime));
            }

            // Images are only touched when the frame changes, which avoids dirtying the canvas
            // every frame.
            if (glintFrame != shownGlint)
            {
                shownGlint = glintFrame;
                glint.enabled = glintFrame >= 0;
                if (glintFrame >= 0)
                {
                    glint.sprite = art.glint[glintFrame];
                }
            }
            if (sparkleFrame != shownSparkle)
            {
                shownSparkle = sparkleFrame;
                sparkle.enabled = sparkleFrame >= 0;
                if (sparkleFrame >= 0)
                {
                    sparkle.sprite = SparkleFrames[sparkleFrame];
                }
            }

            // One fixed-period sine over an always-lit core, raised by any running flash.
            float pulse = Mathf.Sin(now * 2f * Mathf.PI / Period);
            // Base 0.45 swings 0.35 to 0.55; a full flash adds 0.45, and Clamp01 caps the total at
            // 1.
            glow.canvasRenderer.SetAlpha(Mathf.Clamp01(GlowBase + GlowPulse * pulse + GlowFlash * flash));
        }

        private static int SparkleAt(float time)
        {
            if (time < 0f)
            {
                return -1;
            }
            // Example: 0.13 s / 0.06 s gives frame 2; anything at 0.42 s or later falls past the
            // seven frames and hides the star.
            int frame = (int)(time / SparkleFrameTime);
            return frame < SparkleFrames.Length ? frame : -1;
        }

        private static float Flash(float time, float duration)
        {
            // Ramps down from 1 at the start to 0 at the end; it is 0 outside [0, duration).
            return time >= 0f && time < duration ? 1f - time / duration : 0f;
        }

        // ------------------------------------------------------------------ art

        private sealed class Art
        {
            public Sprite[] glint;
            /// <summary>
            /// These defaults are used when the texture cannot be read or has no body pixels: a tip
            /// near the top centre, a 16-pixel icon and a white glow with no glint.
            /// </summary>
            public Vector2 tip = new(0.5f, 0.85f);
            public Vector2 size = new(16f, 16f);
            public Color color = Color.white;
        }

        private static Art ArtFor(Sprite icon)
        {
            // Keyed by sprite reference, so the generated textures are built once per icon sprite
            // and never released.
            if (ArtCache.TryGetValue(icon, out Art cached))
            {
                return cached;
            }
            Art built = BuildArt(icon);
            ArtCache[icon] = built;
            return built;
        }

        // The art's own near-black outline: pixels this close to black are the silhouette,
        // not body, and are left untouched rather than tinted or sampled.
        private static bool IsOutline(Color32 c)
        {
            return c.r < 64 && c.g < 64 && c.b < 64;
        }

        private static Art BuildArt(Sprite icon)
        {
            var result = new Art();
            var tex = icon.texture;
            // GetPixels32 needs a CPU-readable texture; without one, the shard gets only the
            // default glow and sparkle.
            if (tex == null || !tex.isReadable)
            {
                return result;
            }

            var r = icon.rect;
            int bx = (int)r.x, by = (int)r.y, w = (int)r.width, h = (int)r.height;
            result.size = new Vector2(w, h);

            // Reads the whole atlas texture; the sprite's region is picked out below using its
            // rect offsets.
            var src = tex.GetPixels32();
            // Per body pixel: its oblique coordinate (right plus down), so one glint frame
            // lights the body pixels on one or two diagonals.
            var obliques = new int[w * h];
            int minO = int.MaxValue, maxO = int.MinValue;
            int tipX = -1, tipY = int.MaxValue; // the upper point of the crystal
            Vector3 sum = Vector3.zero;
            int body = 0;

            for (int j = 0; j < h; j++)
            {
                // Texture rows run bottom-up; y flips them so that "top" and "down" in the oblique
                // coordinate match the image.
                int y = h - 1 - j; // image row, top-down
                for (int x = 0; x < w; x++)
                {
                    var c = src[(by + j) * tex.width + bx + x];
                    // Transparent and outline pixels are marked -1 so no glint frame ever lights
                    // them.
                    if (c.a < 128 || IsOutline(c))
                    {
                        obliques[j * w + x] = -1;
                        continue;
                    }
                    int o = x + y;
                    obliques[j * w + x] = o;
                    minO = Mathf.Min(minO, o);
                    maxO = Mathf.Max(maxO, o);
                    // The smallest y, then the smallest x, picks the topmost and then leftmost
                    // body pixel as the tip.
                    if (y < tipY || (y == tipY && x < tipX))
                    {
                        tipY = y;
                        tipX = x;
                    }
                    sum += new Vector3(c.r, c.g, c.b) / 255f;
                    body++;
                }
            }

            // A sprite with no body pixels keeps the defaults and no glint; this also avoids
            // dividing by zero in the mean.
            if (body == 0)
            {
                return result;
            }

            // Normalised to the icon so the sparkle sits on the crystal's tip pixel.
            result.tip = new Vector2((tipX + 0.5f) / w, (h - 1 - tipY + 0.5f) / h);

            // Glow colour: the art's mean hue at full value with a moderated saturation.
            Vector3 mean = sum / body;
            Color.RGBToHSV(new Color(mean.x, mean.y, mean.z), out float hue, out float sat, out _);
            // Saturation is scaled by 0.6 and held to 0.25 to 0.55, so grey art still tints and
            // vivid art does not glare.
            result.color = Color.HSVToRGB(hue, Mathf.Clamp(sat * 0.6f, 0.25f, 0.55f), 1f);

            var frames = new List<Sprite>();
            // Runs two past maxO so the two trailing diagonals also sweep off the last body pixel;
            // that gives maxO - minO + 3 frames.
            for (int k = minO; k <= maxO + 2; k++)
            {
                var pixels = new Color32[w * h];
                for (int i = 0; i < pixels.Length; i++)
                {
                    int o = obliques[i];
                    if (o < 0)
                    {
                        continue;
                    }
                    // Two bright diagonals with a fainter one trailing behind them.
                    byte a = o == k || o == k - 1 ? (byte)230 : o == k - 2 ? (byte)90 : (byte)0;
                    if (a > 0)
                    {
                        pixels[i] = new Color32(255, 255, 255, a);
                    }
                }
                frames.Add(PixelSprite(pixels, w, h, $"{icon.name}_glint{frames.Count}"));
            }

            result.glint = frames.ToArray();
            return result;
        }

        private static Sprite PixelSprite(Color32[] pixels, int w, int h, string name)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = name;
            tex.SetPixels32(pixels);
            // Passing true to Apply frees the CPU copy, making the texture non-readable
            // afterwards.
            tex.Apply(false, true);
            var spr = Sprite.Create(tex, new Rect(0, 0, w, h), Vector2.one * 0.5f, 100f);
            spr.name = name;
            return spr;
        }

        private static Sprite[] SparkleFrames
        {
            get
            {
                if (sparkleFrames != null)
                {
                    return sparkleFrames;
                }
                sparkleFrames = new Sprite[SparkleGrids.Length];
                for (int f = 0; f < SparkleGrids.Length; f++)
                {
                    var pixels = new Color32[SparkleSize * SparkleSize];
                    for (int row = 0; row < SparkleSize; row++)
                    {
                        string line = SparkleGrids[f][row];
                        for (int col = 0; col < SparkleSize; col++)
                        {
                            byte a = line[col] == 'W' ? (byte)255 : line[col] == 'w' ? (byte)140 : (byte)0;
                            if (a > 0)
                            {
                                // Grid rows are top-down; the Texture2D is bottom-up.
                                pixels[(SparkleSize - 1 - row) * SparkleSize + col] = new Color32(255, 255, 255, a);
                            }
                        }
                    }
                    sparkleFrames[f] = PixelSprite(pixels, SparkleSize, SparkleSize, $"shard_sparkle{f}");
                }
                return sparkleFrames;
            }
        }

        // Soft-edged white radial with a smoothstep falloff to the edge.
        private static Sprite GlowSprite
        {
            get
            {
                if (glowSprite != null)
                {
                    return glowSprite;
                }
                const int size = 32;
                var pixels = new Color32[size * size];
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float dx = (x + 0.5f) / size * 2f - 1f;
                        float dy = (y + 0.5f) / size * 2f - 1f;
                        // Full alpha only at the centre, falling to 0 at radius 1; dividing by 0.8
                        // means u reaches 1 at about 0.2 from the centre, so the edge softens
                        // earlier.
                        float u = Mathf.Clamp01((1f - Mathf.Sqrt(dx * dx + dy * dy)) / 0.8f);
                        float s = u * u * (3f - 2f * u);
                        pixels[y * size + x] = new Color32(255, 255, 255, (byte)(s * 255f));
                    }
                }
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.name = "shard_glow";
                tex.SetPixels32(pixels);
                tex.Apply(false, true);
                glowSprite = Sprite.Create(tex, new Rect(0, 0, size, size), Vector2.one * 0.5f, 100f);
                glowSprite.name = "shard_glow";
                return glowSprite;
            }
        }
    }
