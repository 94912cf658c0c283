/*
 * Moves the field leader one grid cell per input across tilemap rooms and lets it trigger
 * room-object hooks. Update takes collision tilemaps from FloorController while its own are unset,
 * aligns the sprite to a cell bottom once, reloads the sprite sheet when the first party member's
 * job changes, and, when no menu, transition or console is open and no step is running, starts
 * either a move or an interaction coroutine. Both coroutines set isMoving as they start, which
 * keeps Update from starting another while one runs. A move checks the collision tilemaps, then
 * FloorController walkability, reports the step, slides there, and then either advances to the
 * next room or runs the object's onPlayerCollide hook.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;

/// <summary>
/// The required SpriteAnimator means the GetComponent fallback in Awake always finds one.
/// </summary>
[RequireComponent(typeof(SpriteAnimator))]
public class RoomPlayerController : MonoBehaviour
{
    [Header("Appearance")]
    [Tooltip("Job ID, e.g. \"warrior\", \"thief\" (auto-updated to your current leader)")]
    public string jobId = "warrior";
    
    [Header("Collision")]
    [Tooltip("Tilemap containing your blocking tiles (e.g. walls)")]
    public Tilemap collisionTilemap;
    // When set, walls and unwalkable cells no longer block movement.
    public static bool IgnoreCollisions = false;

    /// <summary>
    /// A cell holding a tile in any non-null map here blocks a step; filled from FloorController
    /// when empty, else from the single collisionTilemap.
    /// </summary>
    public List<Tilemap> collisionTilemaps = new List<Tilemap>();

    // Cached references
    public SpriteAnimator animator;
    /// <summary>
    /// Busy flag shared by both coroutines; Update reads no input while it is true.
    /// </summary>
    public bool isMoving = false;
    string _lastLeaderJobId;   // ExpeditionState leader, detected each Update for job changes

    Facing _facing = Facing.Down;
    SpriteRenderer _sr;
    /// <summary>
    /// Makes the alignment one-shot; while no tilemap exists it stays false and Update retries each
    /// frame.
    /// </summary>
    bool _alignedToCellBottom = false;

    void Awake()
    {
        if (animator == null) animator = GetComponent<SpriteAnimator>();
        // The renderer is taken from the animator's object, which is the one whose bounds the
        // alignment measures.
        _sr = animator.GetComponent<SpriteRenderer>();

        // Set initial sprite
        RefreshAppearance();
        // Must follow RefreshAppearance, since the idle frame is looked up in the clips it has
        // just loaded.
        SnapToIdleFrame();
        
        // If FloorController is already initialized, sync the collision tilemaps
        if (FloorController.Instance != null)
        {
            if (collisionTilemap == null) collisionTilemap = FloorController.Instance.collisionTilemap;
            if (collisionTilemaps.Count == 0) collisionTilemaps.AddRange(FloorController.Instance.collisionTilemaps);
            // When the floor supplies no list, the single tilemap becomes the only blocking map.
            if (collisionTilemaps.Count == 0 && collisionTilemap != null) collisionTilemaps.Add(collisionTilemap);
        }

        // May do nothing if no tilemap exists yet; Update retries it.
        AlignToCellBottomIfNeeded();
    }

    void Update()
    {
        if (FloorController.Instance != null)
        {
            if (collisionTilemap == null)
                collisionTilemap = FloorController.Instance.collisionTilemap;

            if (collisionTilemaps.Count == 0)
                collisionTilemaps.AddRange(FloorController.Instance.collisionTilemaps);

            if (collisionTilemaps.Count == 0 && collisionTilemap != null)
                collisionTilemaps.Add(collisionTilemap);
        }

        AlignToCellBottomIfNeeded();

        RefreshAppearanceIfNeeded();

        // Disallow movement while field menu or modal popups are open
        bool fieldMenuClosed = FieldMenu.Instance == null || !FieldMenu.Instance.isActiveAndEnabled;
        bool recruitMenuClosed = RecruitMenuController.Instance == null || !RecruitMenuController.Instance.IsShowing;
        bool shopMenuClosed = ShopMenu.Instance == null || !ShopMenu.Instance.IsShowing;

        // Detect facing/movement input
        if (!isMoving && fieldMenuClosed && recruitMenuClosed && shopMenuClosed && (TransitionManager.Instance == null || !TransitionManager.Instance.InTransition) && (DebugConsole.Instance == null || !DebugConsole.Instance.isOpen))
        {
            Vector2 dirInput = new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));
            // Horizontal wins on diagonals: input (1, 1) becomes (1, 0), so every step runs along
            // one axis.
            if (dirInput.x != 0) dirInput.y = 0;

            if (dirInput != Vector2.zero)
            {
                // MoveCoroutine sets isMoving before its first yield, so the next Update already
                // sees it.
                StartCoroutine(MoveCoroutine(dirInput));
            }
            else
            {
                SnapToIdleFrame();

                // Confirm is only read on frames with no direction held.
                if (KeyBindingManager.Instance != null && KeyBindingManager.Instance.IsPressed(KeyBindingManager.GameAction.Confirm))
                {
                    StartCoroutine(InteractCoroutine());
                }
            }
        }
    }

    // ── Appearance ─────────────────────────────────────────────────

    void RefreshAppearanceIfNeeded()
    {
        var party = ExpeditionState.Instance?.party;
        if (party == null || party.PartyMembers.Count == 0) return;
        // The leader is PartyMembers[0]; since RefreshAppearance stores the new id in
        // _lastLeaderJobId, the sheet reloads once per change.
        string leaderId = party.PartyMembers[0].currentJob.jobId;
        if (leaderId != _lastLeaderJobId)
        {
            jobId = leaderId;   // propagate change into the inspector too
            RefreshAppearance();
            SnapToIdleFrame();
        }
    }

    void RefreshAppearance()
    {
        _lastLeaderJobId = jobId;
        Sprite[] frames = SpriteSheetLibrary.GetFieldSpritesForJob(jobId);
        List<SpriteAnimationClip> clips = SpriteSheetLibrary.GetSharedFieldClips();
        animator.Initialize(frames, clips);
    }

    /// <summary>Shows the first frame of the walk clip for the current facing.</summary>
    void SnapToIdleFrame()
    {
        // Facing.Left, for example, gives "walk_left".
        string clipName = "walk_" + _facing.ToString().ToLower();
        animator.Stop();
        Sprite idle = animator.GetFirstFrameOf(clipName);
        // With no such clip the current sprite is kept.
        if (idle != null) _sr.sprite = idle;
    }

    public void Face(Facing facing)
    {
        _facing = facing;
        SnapToIdleFrame();
    }

    void AlignToCellBottomIfNeeded()
    {
        if (_alignedToCellBottom) return;

        // Prefers the collision tilemap, falling back to the floor's ground tilemap.
        var tilemap = collisionTilemap != null
            ? collisionTilemap
            : FloorController.Instance != null ? FloorController.Instance.groundTilemap : null;
        if (tilemap == null) return;

        var cell = tilemap.WorldToCell(transform.position);
        var cellCenter = tilemap.GetCellCenterWorld(cell);
        // Example: a cell center at y 2.5 with cellSize.y 1 gives a cellBottom of 2.0.
        float cellBottom = cellCenter.y - tilemap.cellSize.y * 0.5f;

        transform.position = cellCenter;

        if (_sr != null && _sr.sprite != null)
        {
            // Shifts the sprite so its lowest edge sits on the cell bottom: a bounds.min.y of 2.2
            // against a cellBottom of 2.0 gives an offset of -0.2.
            float alignmentOffset = cellBottom - _sr.bounds.min.y;
            transform.position += new Vector3(0f, alignmentOffset, 0f);
        }
        else
        {
            // With no sprite to measure, the pivot itself goes on the cell bottom.
            transform.position = cellCenter - new Vector3(0f, tilemap.cellSize.y * 0.5f, 0f);
        }

        _alignedToCellBottom = true;
    }

    IEnumerator MoveCoroutine(Vector2 dir)
    {
        isMoving = true;

        // Determine facing from input direction
        if (dir.y > 0) _facing = Facing.Up;
        else if (dir.y < 0) _facing = Facing.Down;
        else if (dir.x < 0) _facing = Facing.Left;
        else _facing = Facing.Right;

        string clipName = "walk_" + _facing.ToString().ToLower();
        var walkClip = animator.GetClip(clipName);
        // Example: a movementSpeed of 4 makes each step last 0.25 seconds.
        float duration = 1f / FloorController.Instance.movementSpeed;
        if (walkClip != null)
            animator.Play(clipName, 1f);
        else
            animator.Play(clipName, 1f);

        // Begin Movement
        Vector3 start = transform.position;
        // The end point is one world unit from the start along the input axis.
        Vector3 end = start + (Vector3)dir;
        // Kept for the exit-point test after the slide.
        var startCell = collisionTilemap != null
            ? collisionTilemap.WorldToCell(start)
            : new Vector3Int(Mathf.RoundToInt(start.x), Mathf.RoundToInt(start.y), 0);

        // Wall check
        if (!IgnoreCollisions)
        {
            bool blocked = false;
            foreach (var collisionTilemap in collisionTilemaps)
            {
                // The loop variable hides the field; each map converts the end point in its own
                // grid.
                if (collisionTilemap != null && collisionTilemap.HasTile(collisionTilemap.WorldToCell(end)))
                {
                    blocked = true;
                    break;
                }
            }

            if (blocked)
            {
                isMoving = false;
                SnapToIdleFrame();
                // The facing has already been updated, so a blocked step still turns the player
                // toward the wall.
                yield break;
            }
        }

        var endCell = collisionTilemap != null
            ? collisionTilemap.WorldToCell(end)
            : new Vector3Int(Mathf.RoundToInt(end.x), Mathf.RoundToInt(end.y), 0);

        // A second gate: the floor's own walkability map, also skipped when IgnoreCollisions is
        // set.
        if (!IgnoreCollisions && !FloorController.Instance.IsCellWalkable(endCell.x, endCell.y))
        {
            isMoving = false;
            SnapToIdleFrame();
            yield break;
        }

        // The step is reported before the slide begins, not when it ends.
        FloorController.Instance.OnPlayerStep(new Vector2Int(endCell.x, endCell.y));

        float t = 0;
        while (t < duration)
        {
            t += Time.deltaTime;
            // On the last frame t / duration can exceed 1; Lerp clamps it, and the next lines snap
            // to the exact end.
            transform.position = Vector3.Lerp(start, end, t / duration);
            yield return null;
        }
        transform.position = end;

        // Post-move interaction
        var obj = System.Linq.Enumerable.FirstOrDefault(FloorController.Instance.roomObjects, o => o.x == endCell.x && o.y == endCell.y);

        // Stepping off the ground from the exit point of the current room advances to the next room.
        var groundbounds = FloorController.Instance.groundTilemap.cellBounds;
        if (ExpeditionState.Instance.currentFloor != null)
        {
            var f = ExpeditionState.Instance.currentFloor;
            int currentRoomIdx = f.currentRoomIndex;
            // The exit of room i is stored at index i + 1, so the last room has no entry to test.
            if (currentRoomIdx + 1 < f.exitPoints.Count)
            {
                var exitPt = f.exitPoints[currentRoomIdx + 1]; // Exit point of the current room
                // Example: in room 0 with exitPoints[1] at (5, 3), stepping from (5, 3) to (6, 3)
                // outside the ground bounds moves the floor to room 1.
                if (startCell.x == exitPt.x && startCell.y == exitPt.y && !groundbounds.Contains(endCell))
            {
                // Clamped so the index never passes the last room id.
                f.currentRoomIndex = Mathf.Min(f.currentRoomIndex + 1, f.roomIds.Count - 1);
                ExpeditionState.Instance.currentRoom = f.roomIds[f.currentRoomIndex];
                GameFlowController.Instance.EnterField(f.roomIds[f.currentRoomIndex]);
                // After a room change the object collide hook does not run.
                yield break;
            }
        }
        }

        if (obj != null)
        {
            // Holds the busy flag through the hook so no input is read while it plays.
            isMoving = true;
            yield return StartCoroutine(LuaRoomObjectHooks.RunHookCoroutine(obj, "onPlayerCollide"));
            isMoving = false;
            SnapToIdleFrame();
        }
        else
        {
            isMoving = false;
        }
    }

    System.Collections.IEnumerator InteractCoroutine()
    {
        isMoving = true;

        // Check in-front tile
        var playerCell = collisionTilemap != null
            ? collisionTilemap.WorldToCell(transform.position)
            : new Vector3Int(Mathf.RoundToInt(transform.position.x), Mathf.RoundToInt(transform.position.y), 0);
        int tx = playerCell.x, ty = playerCell.y;
        // The target is the cell in front: facing Left from (4, 7) gives (3, 7).
        switch (_facing) { case Facing.Up: ty += 1; break; case Facing.Down: ty -= 1; break; case Facing.Left: tx -= 1; break; case Facing.Right: tx += 1; break; }

        var obj = FloorController.Instance.roomObjects.FirstOrDefault(o => o.x == tx && o.y == ty);
        if (obj != null)
        {
            // The onInteract hook runs to completion before isMoving is cleared.
            yield return StartCoroutine(LuaRoomObjectHooks.RunHookCoroutine(obj, "onInteract"));
        }

        isMoving = false;
    }
}
