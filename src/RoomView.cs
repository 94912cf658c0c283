/*
 * Owns the visuals for room objects: a single scene instance, a map from each RoomObjectInstance
 * to its actor, and a queue of deactivated GameObjects reused on the next spawn.
 * CreateVisualForObject takes a pooled object or instantiates the prefab, initialises its actor
 * and fader, and records it. Clear and RemoveObject deactivate actors and return them to the pool.
 * MoveActorTo turns a grid step into a timed walk animation plus a position tween.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.UI;

public class RoomView : MonoBehaviour
{
    public static RoomView Instance { get; private set; }

    readonly Dictionary<RoomObjectInstance, RoomObjectActor> _objectMap
        = new Dictionary<RoomObjectInstance, RoomObjectActor>();
    readonly Queue<GameObject> _objectPool = new Queue<GameObject>();

    [Header("Scene References")]
    [SerializeField] Transform objectContainer;
    [SerializeField] GameObject interactionPrompt;

    [Header("Prefabs")]
    [SerializeField] GameObject fieldObjectPrefab;

    public RoomObjectActor GetActorFor(RoomObjectInstance roi)
    {
        if (roi == null) return null;
        return _objectMap.TryGetValue(roi, out var actor) ? actor : null;
    }

    void Awake()
    {
        // A second RoomView destroys its own GameObject and leaves the existing Instance in place.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
    }

    public void MoveActorTo(RoomObjectInstance obj, int x, int y)
    {
        if (!_objectMap.TryGetValue(obj, out var actor) || actor == null) return;

        Vector3 start = actor.transform.position;
        var targetCell = new Vector3Int(x, y, 0);
        Vector3 end = FloorController.Instance.groundTilemap.GetCellCenterWorld(targetCell);

        // One cell takes 1/movementSpeed seconds, so a speed of 4 gives 0.25 s.
        float duration = 1f / FloorController.Instance.movementSpeed;

        Vector3 delta = end - start;
        Facing f;
        // Facing follows the larger axis of movement; equal horizontal and vertical distances pick
        // Up or Down, and no movement at all gives Down.
        if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
            f = delta.x > 0 ? Facing.Right : Facing.Left;
        else
            f = delta.y > 0 ? Facing.Up : Facing.Down;

        StartCoroutine(MoveActorRoutine(actor, end, duration, f));
    }

    IEnumerator MoveActorRoutine(RoomObjectActor actor, Vector3 target, float duration, Facing facing)
    {
        var sa = actor.GetComponent<SpriteAnimator>();
        string clipName = $"walk_{facing.ToString().ToLower()}";
        if (sa != null)
        {
            var clip = sa.GetClip(clipName);
            if (clip != null)
            {
                // The value passed to Play is the clip's frame count spread over the move, divided
                // by the clip's own frame rate. For example, 4 frames over 0.25 s is 16 frames per
                // second, and with a frameRate of 8 that gives 2.
                float adjustedFr = clip.frames.Count / duration / clip.frameRate;
                sa.Play(clipName, adjustedFr);
            }
            else
            {
                sa.Play(clipName, 1f);
            }
        }

        yield return StartCoroutine(actor.TweenPosition(target, duration));

        if (sa != null)
        {
            sa.Stop();

            // After the tween the animator is stopped, and the walk clip's first frame is left
            // showing as the facing pose.
            var sr = sa.GetComponent<SpriteRenderer>();
            var firstFrame = sa.GetFirstFrameOf(clipName);
            if (sr != null && firstFrame != null)
                sr.sprite = firstFrame;
        }
    }

    public void CreateAndPlaceObjects(IEnumerable<RoomObjectInstance> objects)
    {
        foreach (var obj in objects)
        {
            CreateVisualForObject(obj);
        }
    }

    public void CreateVisualForObject(RoomObjectInstance obj)
    {
        if (fieldObjectPrefab == null) return;

        GameObject go;
        if (_objectPool.Count > 0)
        {
            go = _objectPool.Dequeue();
            go.transform.SetParent(objectContainer, false);
            go.SetActive(true);
        }
        else
        {
            go = Instantiate(fieldObjectPrefab, objectContainer);
        }

        go.name = obj.Header.Json.id;

        var actor = go.GetComponent<RoomObjectActor>();
        if (actor != null)
            actor.Initialize(obj, FloorController.Instance.groundTilemap);

        var fader = go.GetComponent<OverheadFader>();
        fader.overheadTilemap = FloorController.Instance.overheadTilemap;
        fader.enabled = true;

        var gridPos = new Vector3Int(obj.x, obj.y, 0);
        // This runs after Initialize, so the cell centre set here replaces the bottom-edge
        // position that Initialize computed.
        go.transform.position = FloorController.Instance.groundTilemap.GetCellCenterWorld(gridPos);

        var sr = go.GetComponent<SpriteRenderer>();
        if (sr != null)
        {
            int maxOrder = 0;
            if (FloorController.Instance != null)
            {
                // The object draws one above the highest sortingOrder among the collision
                // tilemaps. Null maps and maps without a TilemapRenderer count as 0, so orders 2
                // and 5 give 6, and an empty list gives 1.
                maxOrder = FloorController.Instance.collisionTilemaps
                    .Select(tm => tm != null && tm.TryGetComponent<TilemapRenderer>(out var r) ? r.sortingOrder : 0)
                    .DefaultIfEmpty(0)
                    .Max() + 1;
            }
            sr.sortingOrder = maxOrder;
        }

        // The entry is written even when the prefab has no RoomObjectActor, so it may hold null;
        // MoveActorTo, Clear and RemoveObject check for that.
        _objectMap[obj] = actor;
    }

    public void ShowInteractionPrompt(RoomObjectActor actor, string message)
    {
        if (interactionPrompt == null || actor == null) return;
    }

    public void HideInteractionPrompt()
    {
        if (interactionPrompt != null)
            interactionPrompt.SetActive(false);
    }

    public void Clear()
    {
        foreach (var kv in _objectMap)
        {
            if (kv.Value != null)
            {
                kv.Value.gameObject.SetActive(false);
                // Only non-null actors are pooled, and the map is emptied after the loop, since
                // removing Dictionary entries while enumerating it throws.
                _objectPool.Enqueue(kv.Value.gameObject);
            }
        }
        _objectMap.Clear();
    }

    /// <summary>
    /// Return the actor spawned by this source to the pool (e.g. after it is triggered).
    /// </summary>
    internal void RemoveObject(RoomObjectInstance source)
    {
        if (source == null) return;

        if (_objectMap.TryGetValue(source, out var actor))
        {
            _objectMap.Remove(source);
            if (actor != null)
            {
                actor.gameObject.SetActive(false);
                _objectPool.Enqueue(actor.gameObject);
            }
        }
    }
}
