/*
 * Builds a grid of blockPrefab copies over the screen image, each showing its own cell of the
 * screen texture, then drops them row by row from the bottom up while the image underneath shows
 * black. Each block's start position and row index are kept in lists parallel to the block list,
 * so index i names the same block in all three. The blocks are destroyed once every row has
 * fallen.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The screen breaks apart into blocks, which fall away while the screen shows
/// a flat black underlayer. Entrance only.
/// </summary>
public class FallingBlocksTransition : ScreenTransitionBase
{
    [Tooltip("Width & height of each block in pixels")]
    [SerializeField] private int blockSize = 32;
    [Tooltip("Total duration of the fall (seconds)")]
    [SerializeField] private float duration = 0.8f;
    [Tooltip("Delay between rows starting to fall")]
    [SerializeField] private float rowDelay = 0.05f;
    [Tooltip("Prefab: must have a RectTransform + RawImage component")]
    [SerializeField] private GameObject blockPrefab;

    protected override IEnumerator RunEffect()
    {
        yield return null;
        // The blocks are separate graphics with their own colour, so only the parent image turns
        // black and shows through the gaps as rows fall.
        screenImage.color = Color.black;

        Vector2 size = CodeUIBuilder.CanvasSize(screenImage);
        // Counts round up so the grid covers the whole canvas: at 1920x1080 with 32-px blocks that
        // is 60 columns and 34 rows, and the top row overhangs by 8 px.
        int cols = Mathf.CeilToInt(size.x / blockSize);
        int rows = Mathf.CeilToInt(size.y / blockSize);
        Texture tex = screenImage.texture;
        Vector2 half = size * 0.5f;

        List<RawImage> blocks = new List<RawImage>(cols * rows);
        List<Vector2> starts = new List<Vector2>(cols * rows);
        List<int> rowIndices = new List<int>(cols * rows);

        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                GameObject block = Instantiate(blockPrefab, screenImage.transform, false);
                RawImage img = block.GetComponent<RawImage>();
                blocks.Add(img);
                rowIndices.Add(r);
                img.texture = tex;

                // UV for this block, bottom-up like its position
                img.uvRect = new Rect(
                    (float)c / cols,
                    (float)r / rows,
                    1f / cols,
                    1f / rows);

                RectTransform rt = block.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = Vector2.one * blockSize;
                // Positions are relative to the canvas centre with row 0 at the bottom, so block
                // (0,0) at 1920x1080 sits at (-944, -524).
                float px = c * blockSize + blockSize / 2f - half.x;
                float py = r * blockSize + blockSize / 2f - half.y;
                rt.anchoredPosition = new Vector2(px, py);
                starts.Add(rt.anchoredPosition);
            }
        }

        // One block height beyond the canvas height carries even the top row fully past the bottom
        // edge.
        float fallDistance = size.y + blockSize;
        float elapsed = 0f;
        // The loop runs long enough for the last row to start and finish: with the defaults and 34
        // rows it lasts 0.8 + 0.05·34 = 2.5 s, and row 33 starts at 1.65 s and lands at 2.45 s.
        while (elapsed < duration + rowDelay * rows)
        {
            elapsed += Time.deltaTime;
            for (int i = 0; i < blocks.Count; i++)
            {
                int r = rowIndices[i];
                float t = Mathf.Clamp01((elapsed - r * rowDelay) / duration);
                // Rows whose delay has not yet passed stay at their start position.
                if (t <= 0f) continue;
                blocks[i].rectTransform.anchoredPosition = starts[i] + Vector2.down * (t * fallDistance);
            }
            yield return null;
        }

        for (int i = 0; i < blocks.Count; i++)
            blocks[i].rectTransform.anchoredPosition = starts[i] + Vector2.down * fallDistance;

        yield return null;
        foreach (RawImage img in blocks)
            Destroy(img.gameObject);
    }
}
