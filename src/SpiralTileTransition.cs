using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// A battle transition that covers the screen by filling it one small square
/// tile at a time. It walks the grid edge by edge from the outside in until the
/// whole screen is covered.
///
/// The grid size and the order the tiles appear in are computed first
/// (`BuildSpiral`). Only then are the tiles placed onto the `screenImage`
/// overlay. To get a different fill order, change `BuildSpiral`. To get bigger
/// or smaller tiles, change `tileSize`.
///
/// Extends `ScreenTransitionBase`, so it plugs straight into `TransitionManager`'s
/// `effects` list. `RunEffect()` is the cover step: it runs the fill and leaves
/// the screen black. `PlayReverse()` removes the tiles again in the opposite order.
public class SpiralTileTransition : ScreenTransitionBase, IReversibleTransitionEffect, ITransitionEffect, IVariableDurationTransitionEffect
{
    [Tooltip("Width & height of each square tile in pixels")]
    [SerializeField] private int tileSize = 16;
    [Header("Tile Settings")]
    [Tooltip("Prefab: must have RectTransform + Image component")]
    [SerializeField] private GameObject tilePrefab;

    [Header("Timing")]
    [Tooltip("Total duration of the spiral fill (seconds)")]
    [SerializeField] private float duration = 0.8f;

    public float Duration { get => duration; set => duration = value; }

    protected override IEnumerator RunReveal(float speed)
    {
        var shader = Resources.Load<Shader>("TransitionMask");
        if (shader == null)
        {
            // No mask shader available: fall back to the plain crossfade.
            Debug.LogWarning("[SpiralTileTransition] No Resources/TransitionMask shader; crossfading instead.");
            yield return base.RunReveal(speed);
            yield break;
        }
        Vector2 canvasSize = CodeUIBuilder.CanvasSize(screenImage);
        // Unlike RunEffect, the grid here is clamped to at least one cell, so a zero-size canvas
        // still gives a 1 by 1 mask instead of a zero-size texture.
        int cols = Mathf.Max(1, Mathf.CeilToInt(canvasSize.x / tileSize));
        int rows = Mathf.Max(1, Mathf.CeilToInt(canvasSize.y / tileSize));
        // The mask ranks every tile by its place in the same order the fill uses.
        var order = BuildOrderMask(cols, rows, BuildSpiral(cols, rows));
        var mat   = new Material(shader);
        mat.SetTexture("_Mask", order);
        // The tile grid can reach past the canvas edge; scale the mask to the visible part.
        mat.SetVector("_MaskScale", new Vector4(
            canvasSize.x / (cols * tileSize),
            canvasSize.y / (rows * tileSize),
            0f, 0f));
        screenImage.material = mat;
        foreach (float start in Timeline(duration, speed))
        {
            mat.SetFloat("_Progress", start);
            yield return null;
        }
        screenImage.material = null;
        Destroy(mat);
        Destroy(order);
    }

    // One pixel per tile. Its red value is the tile's FILL-ORDER position in (0, 1).
    private static Texture2D BuildOrderMask(int cols, int rows, List<Vector2Int> path)
    {
        // Prefer RFloat, then RHalf, then plain RGBA32.
        TextureFormat format = SystemInfo.SupportsTextureFormat(TextureFormat.RFloat)
            ? TextureFormat.RFloat
            : SystemInfo.SupportsTextureFormat(TextureFormat.RHalf)
                ? TextureFormat.RHalf
                : TextureFormat.RGBA32;
        var tex = new Texture2D(cols, rows, format, mipChain: false, linear: true)
        {
            name       = "Spiral Order Mask",
            filterMode = UnityEngine.FilterMode.Point, // each pixel is one tile
            wrapMode   = TextureWrapMode.Clamp,
        };
        var px = new Color[cols * rows];
        for (int i = 0; i < path.Count; i++)
        {
            Vector2Int c = path[i];
            // The index is y * cols + x, so row 0 is the first texture row. The + 0.5 puts each
            // rank at the middle of its slot: with 4 tiles the values are 0.125, 0.375, 0.625 and
            // 0.875, never exactly 0 or 1. Any cell the path left out would stay at the default,
            // which is all zeros.
            px[c.y * cols + c.x] = new Color((i + 0.5f) / path.Count, 0f, 0f, 1f);
        }
        tex.SetPixels(px);
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return tex;
    }

    protected override IEnumerator RunEffect()
    {
        Vector2 canvasSize = CodeUIBuilder.CanvasSize(screenImage);
        int cols = Mathf.CeilToInt(canvasSize.x / tileSize);
        int rows = Mathf.CeilToInt(canvasSize.y / tileSize);

        List<Vector2Int> cells = BuildSpiral(cols, rows);
        // The grid is not clamped, so an empty or zero-size canvas gives no cells and this divides
        // by zero. The loop below then places nothing.
        float waitPerTile = duration / cells.Count;
        float owed = 0f;

        Vector2 center = canvasSize * 0.5f;

        foreach (Vector2Int c in cells)
        {
            GameObject go = Instantiate(tilePrefab, screenImage.transform, false);
            _tiles.Add(go);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = Vector2.one * tileSize;
            // Tiles are anchored at the canvas center, so grid cell (0, 0) lands at the lower-left
            // corner. Example: a 1000 by 600 canvas with 16 pixel tiles puts cell (0, 0) at (-492,
            // -292).
            float x = c.x * tileSize + tileSize / 2f - center.x;
            float y = c.y * tileSize + tileSize / 2f - center.y;
            rt.anchoredPosition = new Vector2(x, y);
            go.GetComponent<Image>().color = Color.black;
            owed += waitPerTile;
            while (owed > 0f)
            {
                yield return null;
                owed -= Time.deltaTime;
            }
        }

        // One final frame rendered so it's seen fully black, then clean up.
        yield return null;
        // The tiles come down one frame after the last one is placed. From then on the overlay
        // itself has to keep the screen covered.
        foreach (var go in _tiles) Destroy(go);
        _tiles.Clear();
    }


    public IEnumerator PlayReverse()
    {
        // This field is a different one from the local rt inside RunEffectReverse. It holds the
        // captured frame until the reverse ends, when it is released and destroyed.
        rt = ScreenCaptureUtility.CaptureToRenderTexture(Screen.width, Screen.height);
        screenImage.texture = rt;
        screenImage.gameObject.SetActive(true);
        screenImage.color = Color.white;

        yield return RunEffectReverse();

        screenImage.color = Color.clear;
        screenImage.gameObject.SetActive(false);
        screenImage.texture = null;
        rt.Release();
        Destroy(rt);
    }

    public IEnumerator PlayHoldBlack()
    {
        // The screen is forced to black after Play, because RunEffect has already destroyed its
        // tiles by the time it returns.
        yield return Play();
        screenImage.gameObject.SetActive(true);
        screenImage.color = Color.black;
    }

    private IEnumerator RunEffectReverse()
    {
        Vector2 canvasSize = CodeUIBuilder.CanvasSize(screenImage);
        int cols = Mathf.CeilToInt(canvasSize.x / tileSize);
        int rows = Mathf.CeilToInt(canvasSize.y / tileSize);

        List<Vector2Int> cells = BuildSpiral(cols, rows);
        float waitPerTile = duration / cells.Count;
        float owed = 0f;

        Vector2 center = canvasSize * 0.5f;
        // Spawn all tiles first, so the screen starts out fully black.
        foreach (Vector2Int c in cells)
        {
            GameObject go = Instantiate(tilePrefab, screenImage.transform, false);
            _tiles.Add(go);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = Vector2.one * tileSize;
            float x = c.x * tileSize + tileSize / 2f - center.x;
            float y = c.y * tileSize + tileSize / 2f - center.y;
            rt.anchoredPosition = new Vector2(x, y);
            go.GetComponent<Image>().color = Color.black;
        }

        // Destroy in reverse order. The last tile placed by the fill is the
        // first to go, so the screen opens up as the mirror image of the fill.
        for (int i = _tiles.Count - 1; i >= 0; i--)
        {
            Destroy(_tiles[i]);
            owed += waitPerTile;
            while (owed > 0f)
            {
                yield return null;
                owed -= Time.deltaTime;
            }
        }
        _tiles.Clear();
        yield return null;
    }

    /// Builds the filling order. Each round takes the top row (right to left),
    /// then the bottom row (left to right), then the left column (upward), then
    /// the right column (downward). It then moves one ring inward, until every
    /// cell has been listed exactly once.
    private static List<Vector2Int> BuildSpiral(int cols, int rows)
    {
        var cells = new List<Vector2Int>(cols * rows);

        // Row 0 is the bottom, so top starts at rows - 1, and each edge is taken in the order that
        // its loop lists.
        int left = 0, right = cols - 1, bottom = 0, top = rows - 1;
        while (left <= right && bottom <= top)
        {
            // Top edge, sliding left
            for (int x = right; x >= left; x--) cells.Add(new Vector2Int(x, top));
            top--;
            // These checks stop a single leftover row or column from being listed twice once the
            // bounds cross. Every cell is then listed exactly once, for any grid size.
            if (bottom > top) break;

            // Bottom edge, sliding right
            for (int x = left; x <= right; x++) cells.Add(new Vector2Int(x, bottom));
            bottom++;
            // left and right have not changed since the loop condition was checked, so this check
            // can only be true if the bounds were already crossed.
            if (left > right) break;

            // Left edge, sliding up
            for (int y = bottom; y <= top; y++) cells.Add(new Vector2Int(left, y));
            left++;
            if (left > right) break;

            // Right edge, sliding down
            for (int y = top; y >= bottom; y--) cells.Add(new Vector2Int(right, y));
            right--;
        }

        return cells;
    }

    private readonly List<GameObject> _tiles = new List<GameObject>();
}
