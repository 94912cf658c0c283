/*
 * Breaks the screen image into a grid of square shardPrefab copies and animates them flying apart,
 * in two ways. RunReveal cuts the captured texture into shards whose direction, speed, spin and
 * start delay come from a fixed hash of the shard index. It then moves each shard along a
 * ballistic path while the shard rotates, shrinks and fades. RunEffect turns the image black and
 * pushes every shard straight out from the centre at one constant speed. Both destroy all shards
 * when their animation ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Entrance: snaps to flat black, breaks into square shards that burst outward,
/// then releases the frozen background.
/// Reveal: the captured image breaks into shards that fly outward under
/// gravity, spinning, shrinking and fading away.
///
/// Note: Time.timeScale is respected during bursting. If a pause overlay sets
/// timeScale to 0, the burst will freeze mid-way.
/// </summary>
public class GlassBreakTransition : ScreenTransitionBase
{
    [Header("Shard Settings")]
    [Tooltip("Prefab: must have a RectTransform + RawImage component")]
    [SerializeField] private GameObject shardPrefab;
    [Tooltip("Size (px) of each square shard")]
    [SerializeField] private int shardSize = 32;
    [Header("Animation")]
    [Tooltip("How long the shards fly apart (seconds)")]
    [SerializeField] private float duration = 0.8f;
    [Tooltip("How fast shards move outward (px/sec)")]
    [SerializeField] private float explosionSpeed = 200f;

    protected override IEnumerator RunReveal(float speed)
    {
        Vector2 size = CodeUIBuilder.CanvasSize(screenImage);
        // Max(1, …) keeps at least one shard even for a zero-sized canvas; at 1920x1080 with 32-px
        // shards the grid is 60 by 34.
        int cols = Mathf.Max(1, Mathf.CeilToInt(size.x / shardSize));
        int rows = Mathf.Max(1, Mathf.CeilToInt(size.y / shardSize));
        Texture tex = screenImage.texture;
        Vector2 half = size * 0.5f;
        float maxRadius = half.magnitude;
        int count = cols * rows;

        RawImage[] shards = new RawImage[count];
        Vector2[] starts = new Vector2[count];
        Vector2[] velocities = new Vector2[count];
        float[] spins = new float[count];
        float[] delays = new float[count];

        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                int index = r * cols + c;
                GameObject obj = Instantiate(shardPrefab, screenImage.transform, false);
                RawImage img = obj.GetComponent<RawImage>();
                img.texture = tex;
                img.color = Color.white;
                img.raycastTarget = false;
                // Each UV rect is the shard's own pixel square divided by the canvas size, so the
                // texture keeps its on-screen scale inside every shard.
                img.uvRect = new Rect(c * shardSize / size.x, r * shardSize / size.y, shardSize / size.x, shardSize / size.y);

                RectTransform rt = obj.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = Vector2.one * shardSize;
                Vector2 pos = new Vector2(c * shardSize + shardSize / 2f - half.x, r * shardSize + shardSize / 2f - half.y);
                rt.anchoredPosition = pos;

                float dist = pos.magnitude;
                // The 0.01 guard gives a shard centred on the canvas middle an upward direction
                // instead of dividing by zero.
                Vector2 dir = dist > 0.01f ? pos / dist : Vector2.up;
                float h1 = Hash(index, 1);
                float h2 = Hash(index, 2);
                float h3 = Hash(index, 3);
                // Hash values lie in [0,1], so the direction is jittered by up to ±0.3 on each
                // axis before it is normalised again.
                dir = (dir + new Vector2(h1 - 0.5f, h2 - 0.5f) * 0.6f).normalized;

                starts[index] = pos;
                // Outward speed is 1.5 to 4 times explosionSpeed, 300 to 800 px/s at the default
                // 200, plus an upward kick of up to 240 px/s scaled by h2.
                velocities[index] = dir * Mathf.Lerp(explosionSpeed * 1.5f, explosionSpeed * 4f, h3) + Vector2.up * explosionSpeed * 1.2f * h2;
                spins[index] = (h1 - 0.5f) * 720f;
                // Delay grows with distance from the centre, so the break spreads outward: at
                // 1920x1080 a corner shard is about 1084 px out of a 1101 px radius, giving about
                // 0.295 plus up to 0.08 of jitter.
                delays[index] = Mathf.Clamp01(dist / Mathf.Max(1f, maxRadius)) * 0.3f + h3 * 0.08f;
                shards[index] = img;
            }
        }

        SetAlpha(0f);
        // Gravity scales with canvas height, giving 3456 px/s² at 1080 px.
        float gravity = size.y * 3.2f;
        float seconds = duration;
        foreach (float t in Timeline(seconds, speed))
        {
            for (int i = 0; i < count; i++)
            {
                // Each shard's progress spans 0.62 of the timeline after its delay, and delays are
                // at most 0.38, so a timeline that reaches 1 completes every shard. At local 1 and
                // the default 0.8 s, flight is 0.8 s and the gravity drop is 0.5·3456·0.64 ≈ 1106
                // px.
                float local = Mathf.Clamp01((t - delays[i]) / 0.62f);
                RectTransform rt = shards[i].rectTransform;
                if (local <= 0f) continue;
                float flight = local * seconds;
                rt.anchoredPosition = starts[i] + velocities[i] * flight + Vector2.down * (0.5f * gravity * flight * flight);
                rt.localRotation = Quaternion.Euler(0f, 0f, spins[i] * flight);
                rt.localScale = Vector3.one * Mathf.Lerp(1f, 0.35f, local);
                Color color = shards[i].color;
                color.a = 1f - EaseIn(local);
                shards[i].color = color;
            }
            yield return null;
        }

        foreach (RawImage img in shards)
            Destroy(img.gameObject);
    }

    /// <summary>
    /// Mixes index and channel with integer multiplies, shifts and xors, then scales the low 24
    /// bits to a float in [0,1]; the same pair always gives the same value, so the scatter is
    /// identical on every run.
    /// </summary>
    private static float Hash(int index, int channel)
    {
        uint h = (uint)index * 747796405u + (uint)channel * 2891336453u;
        h = ((h >> ((int)(h >> 28) + 4)) ^ h) * 277803737u;
        h = (h >> 22) ^ h;
        return (h & 0xFFFFFFu) / 16777215f;
    }

    protected override IEnumerator RunEffect()
    {
        yield return null;
        screenImage.color = Color.black;
        
        Vector2 size = CodeUIBuilder.CanvasSize(screenImage);
        int cols = Mathf.CeilToInt(size.x / shardSize);
        int rows = Mathf.CeilToInt(size.y / shardSize);
        Texture tex = screenImage.texture;
        Vector2 half = size * 0.5f;

        List<RawImage> shards = new List<RawImage>(cols * rows);
        List<Vector2> velocities = new List<Vector2>(cols * rows);

        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                GameObject obj = Instantiate(shardPrefab, screenImage.transform, false);
                RawImage img = obj.GetComponent<RawImage>();
                shards.Add(img);
                img.texture = tex;
                img.uvRect = new Rect((float)c / cols, (float)r / rows, 1f / cols, 1f / rows);

                RectTransform rt = obj.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = Vector2.one * shardSize;
                float px = c * shardSize + shardSize / 2f - half.x;
                float py = r * shardSize + shardSize / 2f - half.y;
                rt.anchoredPosition = new Vector2(px, py);

                // A shard centred exactly on the canvas middle normalises to zero, so it gets a
                // random direction from ExpeditionRNG's Visual stream instead.
                Vector2 dir = new Vector2(px, py).normalized;
                if (dir.sqrMagnitude < 0.01f)
                {
                    float angle = ExpeditionRNG.NextFloat(ExpeditionRNG.RNGType.Visual) * Mathf.PI * 2f;
                    dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                }
                velocities.Add(dir);
            }
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // Directions are unit length, so every shard moves explosionSpeed px per second; spin
            // is 100° per second per unit of horizontal direction, so shards on opposite sides
            // turn opposite ways.
            float moveAmt = explosionSpeed * Time.deltaTime;
            for (int i = 0; i < shards.Count; i++)
            {
                RectTransform rt = shards[i].rectTransform;
                rt.anchoredPosition += velocities[i] * moveAmt;
                rt.Rotate(0f, 0f, velocities[i].x * 100f * Time.deltaTime);
            }
            yield return null;
        }

        foreach (RawImage img in shards)
            Destroy(img.gameObject);
        shards.Clear();
    }
}
