using System.Collections.Generic;
using UnityEngine;

// Icons for the archive series: a small sheet of paper drawn in code, tinted and marked per series,
// cached per series.
public static class ArchiveIcons
{
    public static Sprite For(string series)
    {
        // A null series shares the plain-sheet entry with the empty string.
        string key = series ?? string.Empty;
        // A destroyed Sprite compares equal to null in Unity, so that case is drawn again.
        if (cache.TryGetValue(key, out Sprite cached) && cached != null) return cached;
        cached = Draw(key);
        cache[key] = cached;
        return cached;
    }

    /// <summary>
    /// With pixelsPerUnit = W, the sprite is 1 unit wide and 1.25 units tall.
    /// </summary>
    const int W = 16, H = 20; // small pixel-art-flavoured silhouettes, Point filtering

    static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
    static readonly Color32 Clear = new Color32(0, 0, 0, 0);
    static readonly Color32 Ink = new Color32(24, 24, 32, 255);

    static Sprite Draw(string series)
    {
        Color32 paper, edge, mark, accent;
        switch (series)
        {
            case "keeper_log":
                paper = new Color32(214, 204, 160, 255); edge = new Color32(168, 156, 112, 255);
                mark = new Color32(110, 104, 70, 255); accent = new Color32(122, 128, 72, 255); break;
            case "lab_memo":
                paper = new Color32(238, 240, 242, 255); edge = new Color32(186, 192, 200, 255);
                mark = new Color32(96, 132, 196, 255); accent = new Color32(200, 60, 60, 255); break;
            case "decree":
                paper = new Color32(232, 206, 150, 255); edge = new Color32(188, 152, 96, 255);
                mark = new Color32(120, 84, 48, 255); accent = new Color32(176, 32, 40, 255); break;
            default: // a plain sheet - no series
                paper = new Color32(226, 226, 220, 255); edge = new Color32(176, 176, 170, 255);
                mark = new Color32(110, 110, 110, 255); accent = mark; break;
        }

        var px = new Color32[W * H];

        void Set(int x, int y, Color32 c)
        {
            if (x < 0 || x >= W || y < 0 || y >= H) return;
            // Texture rows start at the bottom, so y = 0 here is the top row of the icon.
            px[(H - 1 - y) * W + x] = c; // drawn top-down, stored bottom-up
        }

        for (int i = 0; i < px.Length; i++) px[i] = Clear;

        // Sheet body with ink border; top-right corner clipped for the fold.
        for (int y = 1; y < H - 1; y++)
            for (int x = 1; x < W - 1; x++)
            {
                // Clears the triangle above the diagonal in x 11–14 and y 1–4. For example, (14,1)
                // is cleared and (11,1) is kept.
                if (x >= W - 5 && y <= 4 && (x - (W - 5)) > (y - 1)) continue; // fold the corner out
                Set(x, y, paper);
            }
        // The diagonal runs from (11,1) to (14,4).
        for (int i = 0; i < 4; i++) Set(W - 5 + i, 1 + i, edge); // the folded-under corner edge
        for (int x = 1; x < W - 5; x++) { Set(x, 0, Ink); } // top border, up to the fold
        for (int y = 1; y < H - 1; y++) { Set(0, y, Ink); } // left border
        for (int x = 1; x < W - 1; x++) Set(x, H - 1, Ink); // bottom border
        for (int y = 5; y < H - 1; y++) Set(W - 1, y, Ink); // right border below the fold
        for (int i = 0; i < 5; i++) Set(W - 5 + i, i, Ink); // the folded corner, closed
        for (int y = 5; y < H - 1; y++) Set(W - 2, y, edge); // shade along the right edge
        for (int x = 1; x < W - 1; x++) Set(x, H - 2, edge); // shade along the bottom edge

        // Text lines: dashes in the series' mark colour.
        for (int line = 0; line < 5; line++)
        {
            // Lines fall on y = 6, 8, 10, 12 and 14. Each runs from x = 3 up to 12, and the last
            // one up to 8.
            int y = 6 + line * 2;
            int lineEnd = (line == 4) ? (W / 2) : (W - 4); // the last line is short
            for (int x = 3; x < lineEnd; x++) Set(x, y, mark);
        }

        // Marks are drawn last, so they overwrite the paper, lines and border beneath them.
        switch (series)
        {
            case "keeper_log": // a tab clipped over the top edge
                for (int x = 5; x < 10; x++) { Set(x, 0, accent); Set(x, 1, accent); }
                Set(6, 2, Ink); Set(7, 2, Ink); Set(8, 2, Ink);
                break;
            case "lab_memo": // letterhead line, and a stamp
                for (int x = 3; x < 10; x++) Set(x, 3, mark);
                for (int y = 14; y < 17; y++)
                    for (int x = 10; x < 13; x++) Set(x, y, accent);
                break;
            case "decree": // a seal with its ribbon
                for (int y = 14; y < 18; y++)
                    for (int x = 9; x < 13; x++) Set(x, y, accent);
                Set(10, 18, accent);
                Set(11, 18, accent);
                break;
            default:
                break;
        }

        var tex = new Texture2D(W, H, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            name = "ArchiveIcon_" + (string.IsNullOrEmpty(series) ? "sheet" : series),
        };
        tex.SetPixels32(px);
        // Frees the CPU copy of the pixels. They cannot be read back afterwards.
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return Sprite.Create(tex, new Rect(0f, 0f, W, H), new Vector2(0.5f, 0.5f), pixelsPerUnit: W);
    }
}
