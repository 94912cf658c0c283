/*
 * Fades a sprite to a ghost alpha while it stands under a tile on any of a set of overhead
 * tilemaps. The tilemap list comes from the inspector. When it is empty, it is filled from
 * FloorController in Awake, and again in each Update until something is found. Each frame, Update
 * finds the cell under the transform and waits until the sprite has settled at that cell's centre.
 * After fadeDelay it moves the renderer onto the overhead sorting layer and fades it, and leaving
 * the overhead cells restores layer, order and alpha.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;

[RequireComponent(typeof(SpriteRenderer))]
public class OverheadFader : MonoBehaviour
{
    /// <summary>
    /// Every map in this list is checked for a tile at the sprite's cell, while overheadTilemap
    /// alone supplies the grid used to find that cell.
    /// </summary>
    public List<Tilemap> overheadTilemaps = new List<Tilemap>();
    [Tooltip("The tilemap whose tiles should block the player.")]
    public Tilemap overheadTilemap;

    [Header("Alpha Settings")]
    [Range(0f, 1f)] public float normalAlpha = 1f;
    [Range(0f, 1f)] public float ghostAlpha = 0.4f;
    public float fadeSpeed = 8f;
    [Header("Delay Before Fading In")]
    [Tooltip("Seconds to stay fully opaque under overhead before fading out")]
    public float fadeDelay = 0.5f;

    [Tooltip("Sorting Layer used by your player normally.")]
    public string playerLayer = "Default";
    [Tooltip("Sorting order used by the player when not under overhead art.")]
    public int playerOrder = 10;
    [Tooltip("Sorting Layer used by your overhead art.")]
    public string overheadLayer = "Default";

    SpriteRenderer _sr;
    float _underTimer = 0f;
    bool _wasUnder = false;
    bool _fadeStarted = false;

    void Awake()
    {
        _sr = GetComponent<SpriteRenderer>();
        _sr.sortingLayerName = playerLayer;
        _sr.sortingOrder = playerOrder;
        SetAlpha(normalAlpha);

        // Auto-populate overhead tilemaps from FloorController
        if (FloorController.Instance != null)
        {
            if (overheadTilemap == null)
            {
                overheadTilemap = FloorController.Instance.overheadTilemap;
            }
            if (overheadTilemaps.Count == 0)
            {
                overheadTilemaps.AddRange(FloorController.Instance.overheadTilemaps);
            }
            // The single overheadTilemap joins the list only as a last resort, when
            // FloorController supplies no maps.
            if (overheadTilemaps.Count == 0 && overheadTilemap != null)
            {
                overheadTilemaps.Add(overheadTilemap);
            }
        }
    }

    void Update()
    {
        // Re-populate if FloorController has new maps since Awake
        if (overheadTilemaps.Count == 0)
        {
            if (FloorController.Instance != null)
            {
                if (overheadTilemap == null) overheadTilemap = FloorController.Instance.overheadTilemap;
                overheadTilemaps.AddRange(FloorController.Instance.overheadTilemaps);
            }
            if (overheadTilemaps.Count == 0 && overheadTilemap != null)
                overheadTilemaps.Add(overheadTilemap);
            if (overheadTilemaps.Count == 0) return;
        }

        if (overheadTilemap == null)
            overheadTilemap = overheadTilemaps[0];

        // Compute which cell we're under
        Vector3Int cell = overheadTilemap.WorldToCell(transform.position);

        // Check ANY overhead tilemap for a matching tile
        bool underNow = overheadTilemaps.Any(tm => tm != null && tm.HasTile(cell));

        // Check if player is positioned at the cell center (dash movement finished)
        Vector3 cellWorld = overheadTilemap.GetCellCenterWorld(cell);
        // A squared distance under 0.001 means the sprite is within about 0.032 world units of the
        // cell centre.
        bool atCellCenter = (transform.position - cellWorld).sqrMagnitude < 0.001f;

        // Ignore overhead if player just entered but hasn't stopped yet
        if (underNow && !_wasUnder && !atCellCenter) return;

        if (underNow)
        {
            if (!_wasUnder)
            {
                _wasUnder = true;
                _underTimer = 0f;
                _fadeStarted = false;
                _sr.sortingLayerName = playerLayer;
                SetAlpha(normalAlpha);
            }

            _underTimer += Time.deltaTime;

            if (_underTimer >= fadeDelay)
            {
                if (!_fadeStarted)
                {
                    _fadeStarted = true;
                    _sr.sortingLayerName = overheadLayer;
                    _sr.sortingOrder = 100;
                    // Alpha drops to 0 here and then climbs toward ghostAlpha. With fadeSpeed 8 at
                    // 60 fps each frame adds about 0.13, so a ghostAlpha of 0.4 is reached in
                    // three frames.
                    SetAlpha(0f);
                }
                float a = Mathf.MoveTowards(_sr.color.a, ghostAlpha, fadeSpeed * Time.deltaTime);
                SetAlpha(a);
            }
        }
        else if (_wasUnder)
        {
            _wasUnder = false;
            _fadeStarted = false;
            _sr.sortingLayerName = playerLayer;
            _sr.sortingOrder = playerOrder;
            SetAlpha(normalAlpha);
        }
    }

    void SetAlpha(float a)
    {
        var c = _sr.color;
        c.a = a;
        _sr.color = c;
    }
}
