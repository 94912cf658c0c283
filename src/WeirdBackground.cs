using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Patterned background in a small fixed texture we recompute every frame
/// (~60k pixels, a few milliseconds). Stacks its layers: the bottom one stays opaque
/// and every one above it composites in at its own alpha and speed. A layer's palette
/// is offset by a clock shared by all of them, floor(clock * cycle), which is why the
/// colours keep stepping even while their positions move continuously.
/// </summary>
[RequireComponent(typeof(RawImage))]
public sealed class WeirdBackground : MonoBehaviour
{
    // Fixed texture resolution; pattern math is in these texels regardless of the output size.
    public const int Width = 320;
    public const int Height = 180;

    Texture2D texture;
    Color32[] pixels;
    float clock;

    public float Clock => clock;

    public void Init(WeirdLookData.BackgroundJson json)
    {
        layers.Clear();
        if (json?.layers != null)
        {
            foreach (var layer in json.layers)
            {
                var built = Build(layer);
                if (built != null) layers.Add(built);
            }
        }
        // Fall back to a plain stripe layer when no layers are given.
        if (layers.Count == 0) layers.Add(Build(new WeirdLookData.LayerJson
        {
            pattern = "stripes",
            band = 8,
            colors = new List<string> { "#202040", "#404080", "#6060c0", "#404080" },
            cycle = 4,
            hAmp = 8,
            hFreq = 0.06f,
            hSpeed = 2,
        }));

        texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            name = "Weird Background",
        };
        pixels = new Color32[Width * Height];
        GetComponent<RawImage>().texture = texture;
        Render();
    }

    void OnDestroy()
    {
        if (texture != null) Destroy(texture);
    }

    void Update()
    {
        // Init creates the texture, so rendering waits until Init has run.
        if (texture == null) return;
        clock += Time.unscaledDeltaTime;
        Render();
    }

    sealed class Layer
    {
        public WeirdLookData.LayerJson Json;
        public int Size;
        public byte[] Map;
        public Color32[] Palette;
        /// <summary>Blend weight out of 256.</summary>
        public int Alpha;
    }

    readonly List<Layer> layers = new List<Layer>();

    static Layer Build(WeirdLookData.LayerJson json)
    {
        if (json == null) return null;
        var palette = new List<Color32>();
        foreach (var hex in json.colors ?? new List<string>())
            if (ColorUtility.TryParseHtmlString(hex, out var colour)) palette.Add(colour);
        // A layer with no colour that can be parsed still gets one opaque black entry, so palette
        // lookups never divide by zero.
        if (palette.Count == 0) palette.Add(new Color32(0, 0, 0, 255));

        var count = palette.Count;
        var band = Mathf.Max(1, json.band);
        // One branch is a full cycle through the palette: band texels for each colour.
        var branch = band * count;

        // Source resolution, rounded up to a whole number of branches: a pattern that wraps
        // mid-branch shears the weave.
        var pattern = json.pattern;
        // Example: band 8 with 4 colours gives a branch of 32, so a source of 64 stays 64; band 10
        // with 3 colours gives 30, so it becomes 90.
        var sourceSize = pattern == "rings" || pattern == "diamonds" ? 96 : 64;
        // The cap is 512, which may no longer be a whole number of branches.
        var size = Mathf.Min(512,
            branch * Mathf.Max(1, Mathf.CeilToInt((float)sourceSize / branch)));

        // Each pattern defines its own cell index per texel, which the palette rotates through.
        var map = new byte[size * size];
        var centre = size / 2f;
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                int cell;
                switch (pattern)
                {
                    case "hstripes":
                        cell = y / band;
                        break;
                    case "waves":
                        // Horizontal bands, displaced by 1.5 cells each way.
                        cell = Mathf.FloorToInt((y + band * 1.5f * Mathf.Sin(x * Mathf.PI * 2f / size * 2f)) / band);
                        break;
                    case "rings":
                    {
                        var dx = x + 0.5f - centre;
                        var dy = y + 0.5f - centre;
                        cell = Mathf.FloorToInt(Mathf.Sqrt(dx * dx + dy * dy) / band);
                        break;
                    }
                    case "diamonds":
                        cell = Mathf.FloorToInt((Mathf.Abs(x + 0.5f - centre) + Mathf.Abs(y + 0.5f - centre)) / band);
                        break;
                    case "checker":
                        cell = x / band + y / band;
                        break;
                    case "grid":
                        // Lines only, with cells left in the palette's first colour.
                        cell = x % band == 0 || y % band == 0 ? 1 : 0;
                        break;
                    default: // diagonal stripes
                        cell = (x + y) / band;
                        break;
                }
                // Double modulo keeps the index in 0..count-1 even for a negative cell from
                // "waves", so it always fits in a byte.
                map[y * size + x] = (byte)(((cell % count) + count) % count);
            }
        }

        return new Layer
        {
            Json = json,
            Size = size,
            Map = map,
            Palette = palette.ToArray(),
            Alpha = Mathf.Clamp(Mathf.RoundToInt(json.alpha * 256), 0, 256),
        };
    }

    void Render()
    {
        var t = clock;
        for (var index = 0; index < layers.Count; index++)
        {
            var layer = layers[index];
            var j = layer.Json;
            var size = layer.Size;
            var count = layer.Palette.Length;

            var phase = Mathf.FloorToInt(t * j.cycle);
            // A negative clock times cycle still yields a phase in range.
            phase = ((phase % count) + count) % count;
            // The bottom layer is always opaque.
            var alpha = index == 0 ? 256 : layer.Alpha;
            // unit is the weight of the colour underneath; alpha plus unit is always 256, so the
            // sum fits in a byte after >> 8.
            var unit = 256 - alpha;

            var offsetX = j.scrollX * t;
            var offsetY = j.scrollY * t;

            // Rows are written bottom-up because texture row 0 is the bottom row.
            var baseRow = (Height - 1) * Width;
            for (var y = 0; y < Height; y++)
            {
                var displace = j.hAmp * Mathf.Sin(j.hFreq * y + j.hSpeed * t);
                // With interlace on, odd rows shift the opposite way, giving a combed look.
                if (j.interlace && (y & 1) == 1) displace = -displace;
                var sy = Mod(Mathf.FloorToInt(y +
                    j.vAmp * Mathf.Sin(j.vFreq * y + j.vSpeed * t) + offsetY), size);
                var row = sy * size;
                var shift = Mathf.FloorToInt(displace + offsetX);

                var outRow = baseRow - y * Width;
                for (var x = 0; x < Width; x++)
                {
                    var sx = Mod(x + shift, size);
                    var c = layer.Map[row + sx];
                    var colour = layer.Palette[(c + phase) % count];
                    if (alpha >= 256)
                    {
                        pixels[outRow + x] = colour;
                        continue;
                    }
                    // A zero-alpha layer leaves the pixels unchanged; the bottom layer always
                    // writes every pixel, so nothing stale from an earlier frame shows through.
                    if (alpha <= 0) continue;
                    var under = pixels[outRow + x];
                    pixels[outRow + x] = new Color32(
                        (byte)((colour.r * alpha + under.r * unit) >> 8),
                        (byte)((colour.g * alpha + under.g * unit) >> 8),
                        (byte)((colour.b * alpha + under.b * unit) >> 8),
                        255);
                }
            }
        }
        texture.SetPixels32(pixels);
        // Mipmaps are not updated; the texture was made without them.
        texture.Apply(false);
    }

    static int Mod(int v, int m)
    {
        var r = v % m;
        return r < 0 ? r + m : r;
    }
}
