/*
 * Stores a room object instance and its tilemap, moves the transform to the centre of the
 * instance's cell on that map, and adds a SpriteRenderer only when the instance names a sprite id.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

[RequireComponent(typeof(Transform))]
public class FieldObjectActor : MonoBehaviour
{
    public RoomObjectInstance Instance { get; private set; }
    public Tilemap CollisionMap { get; private set; }

    private SpriteRenderer _sr;
    private Collider2D _collider;

    /// <summary>
    /// Initialize the FieldObjectActor with its data instance and which tilemap we’re “standing on.”
    /// </summary>
    public void Initialize(RoomObjectInstance instance, Tilemap collisionMap)
    {
        Instance = instance;
        CollisionMap = collisionMap;

        Vector3Int gridPos = instance.Cell;
        // GetCellCenterWorld accounts for the tilemap's own transform and cell size, so the actor
        // sits at the cell's centre in world space.
        Vector3 worldPos = collisionMap.GetCellCenterWorld(gridPos);

        transform.position = worldPos;

        if (!string.IsNullOrEmpty(instance.spriteId))
        {
            _sr = gameObject.AddComponent<SpriteRenderer>();
        }

    }
}
