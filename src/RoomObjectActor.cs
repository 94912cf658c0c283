/*
 * Places a room object on its tilemap and chooses how it is drawn. When an animator is assigned
 * and sprites are found, it gets an animated field sprite set through the SpriteAnimator;
 * otherwise it shows a static icon from FieldObjectIconLibrary. The sprite id comes from the
 * instance override or the instance's JSON header, with any colon prefix removed. Also provides
 * the position tween that RoomView yields on when walking the actor, and a timed colour flash.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Tilemaps;
using UnityEngine;

[RequireComponent(typeof(Transform))]
public class RoomObjectActor : MonoBehaviour
{
    public RoomObjectInstance Instance { get; private set; }
    public Tilemap Map { get; private set; }

    [Header("Animator")]
    [SerializeField] public SpriteAnimator animator;

    public void Initialize(RoomObjectInstance instance, Tilemap map)
    {
        Instance = instance;
        Map = map;

        Vector3Int gridPos = instance.Cell;

        // Calculate center position of the tile
        Vector3 cellCenter = map.GetCellCenterWorld(gridPos);

        // Calculate half tile height offset (assuming square tiles)
        float halfTileHeight = map.cellSize.y / 2f;

        // Calculate lowest point position
        // (center y) - (half tile height)
        Vector3 lowestPoint = cellCenter - new Vector3(0f, halfTileHeight, 0f);

        // The actor's pivot is placed on the bottom edge of its cell: with a cell height of 1 and
        // a centre at y 3.5, the position's y becomes 3.
        transform.position = lowestPoint;

        // Determine which sprite ID to use (instance spriteId override, then JSON fieldSpriteId, iconId, then id)
        string spriteId = instance.spriteId;
        if (string.IsNullOrEmpty(spriteId))
        {
            spriteId = instance.Header?.Json?.fieldSpriteId;
            if (string.IsNullOrEmpty(spriteId))
            {
                spriteId = instance.Header?.Json?.iconId;
            }
            if (string.IsNullOrEmpty(spriteId))
            {
                spriteId = instance.Header?.Json?.id;
            }
        }

        if (!string.IsNullOrEmpty(spriteId))
        {
            // Strip prefix (e.g., "Enemies:cat" → "cat") FIRST
            if (spriteId.Contains(":"))
            {
                var spriteIdParts = spriteId.Split(':');
                // Only the text after the last colon survives, so "a:b:c" becomes "c", and an id
                // with no colon is kept as it is.
                spriteId = spriteIdParts[spriteIdParts.Length - 1];
            }

            // Shared field animation clips for all animated actors
            var commonClips = SpriteSheetLibrary.GetSharedFieldClips();

            // Formation objects load enemy field sprites only, and fall back to the icon only when
            // no animator is assigned.
            if (instance.isFormation)
            {
                if (animator != null)
                {
                    var enemySprites = SpriteSheetLibrary.GetFieldSpritesForEnemy(spriteId);
                    animator.Initialize(enemySprites, commonClips);
                }
                else
                {
                    ApplyIconFallback(spriteId);
                }
            }
            else
            {
                if (animator != null)
                {
                    // The lookup order is job sheet, then enemy sheet, then object sheet. After
                    // that comes an object sheet named by the JSON fieldSpriteId or iconId, used
                    // only when that name differs from the id already tried, compared ignoring
                    // case.
                    var fieldSprites = SpriteSheetLibrary.GetFieldSpritesForJob(spriteId);
                    if (fieldSprites.Length == 0)
                        fieldSprites = SpriteSheetLibrary.GetFieldSpritesForEnemy(spriteId);
                    if (fieldSprites.Length == 0)
                        fieldSprites = SpriteSheetLibrary.GetFieldSpritesForObject(spriteId);
                    if (fieldSprites.Length == 0)
                    {
                        var fallback = instance.Header?.Json?.fieldSpriteId;
                        if (string.IsNullOrEmpty(fallback))
                            fallback = instance.Header?.Json?.iconId;
                        if (!string.IsNullOrEmpty(fallback) && !string.Equals(fallback, spriteId, System.StringComparison.OrdinalIgnoreCase))
                            fieldSprites = SpriteSheetLibrary.GetFieldSpritesForObject(fallback);
                    }

                    if (fieldSprites.Length > 0)
                    {
                        // The first frame is put on the renderer directly, so it shows a frame
                        // right away whatever the animator does when initialised.
                        SetSpriteFirstFrame(fieldSprites);
                        animator.Initialize(fieldSprites, commonClips);
                    }
                    else
                    {
                        ApplyIconFallback(spriteId);
                    }
                }
                else
                {
                    ApplyIconFallback(spriteId);
                }
            }
        }
    }

    /// <summary>
    /// Moves linearly from the position at the call to the target over duration seconds of
    /// Time.deltaTime, then snaps to the target. For example, 0.25 s at 0.1 s frames gives
    /// fractions 0.4, 0.8 and then 1.2, which Lerp clamps to the target. A duration of 0 or less
    /// skips the loop and snaps at once.
    /// </summary>
    public IEnumerator TweenPosition(Vector3 target, float duration)
    {
        Vector3 start = transform.position;
        float t = 0f;
        while (t < duration)
        {
            t += Time.deltaTime;
            transform.position = Vector3.Lerp(start, target, t / duration);
            yield return null;
        }
        transform.position = target;  // ensure exact
    }

    public void FlashColor(Color color, float duration)
    {
        StartCoroutine(FlashRoutine(color, duration));
    }

    /// <summary>
    /// Does nothing when there is no SpriteRenderer; otherwise it restores the colour captured at
    /// the start once duration seconds have passed.
    /// </summary>
    IEnumerator FlashRoutine(Color color, float duration)
    {
        var sr = GetComponent<SpriteRenderer>();
        if (sr == null) yield break;
        Color orig = sr.color;
        sr.color = color;
        yield return new WaitForSeconds(duration);
        if (sr != null) sr.color = orig;
    }

    void ApplyIconFallback(string spriteId)
    {
        var sr = GetComponent<SpriteRenderer>();
        if (sr == null) return;
        var fallbackId = spriteId;
        // The same override chain as Initialize applies when the id passed in is empty, and the
        // colon prefix is stripped before the icon lookup.
        if (string.IsNullOrEmpty(fallbackId))
            fallbackId = Instance?.Header?.Json?.fieldSpriteId;
        if (string.IsNullOrEmpty(fallbackId))
            fallbackId = Instance?.Header?.Json?.iconId;
        if (string.IsNullOrEmpty(fallbackId))
            fallbackId = Instance?.Header?.Json?.id;
        if (!string.IsNullOrEmpty(fallbackId) && fallbackId.Contains(":"))
        {
            var fallbackParts = fallbackId.Split(':');
            fallbackId = fallbackParts[fallbackParts.Length - 1];
        }

        sr.sprite = FieldObjectIconLibrary.GetIcon(fallbackId);
    }

    void SetSpriteFirstFrame(Sprite[] sprites)
    {
        if (sprites == null || sprites.Length == 0) return;

        var sr = GetComponent<SpriteRenderer>();
        if (sr == null) return;

        sr.sprite = sprites[0];
    }


}
