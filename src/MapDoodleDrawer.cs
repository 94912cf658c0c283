/*
 * Draws freehand dots on the map while the right mouse button is held. Each dot is a small sprite,
 * placed once the cursor has moved at least the spacing distance from the previous dot and
 * parented under this object. The dots stay until ClearAllDoodles destroys them.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lets the player doodle on the map: holding the right mouse button over it leaves a trail of
/// dots in world space, which stay with the map until cleared (ClearDoodlesButton).
/// </summary>
public class MapDoodleDrawer : MonoBehaviour
{
    [SerializeField] private Color inkColor = new Color(0.95f, 0.2f, 0.15f, 0.9f);
    [Tooltip("World distance between two dots of a stroke.")]
    [SerializeField] private float spacing = 0.08f;

    private readonly List<GameObject> doodles = new List<GameObject>();
    private Vector3? lastDot;
    private static Sprite dot;

    private void Update()
    {
        if (!Input.GetMouseButton(1))
        {
            // Releasing the button ends the stroke, so the next press places a dot at once instead
            // of measuring from where the old stroke ended.
            lastDot = null;
            return;
        }
        Camera cam = Map.MapView.Instance != null ? Map.MapView.Instance.ViewCamera : Camera.main;
        if (cam == null) return;
        Vector3 world = cam.ScreenToWorldPoint(Input.mousePosition);
        world.z = 0f;
        // With spacing 0.08, a cursor 0.05 from the last dot adds nothing; at 0.1 it adds a dot,
        // and that dot becomes the new reference.
        if (lastDot.HasValue && Vector3.Distance(lastDot.Value, world) < spacing) return;
        lastDot = world;

        var ink = new GameObject("Doodle").AddComponent<SpriteRenderer>();
        ink.transform.SetParent(transform, true);
        ink.transform.position = world;
        ink.sprite = Dot();
        ink.color = inkColor;
        ink.sortingOrder = 500;
        doodles.Add(ink.gameObject);
    }

    public void ClearAllDoodles()
    {
        foreach (GameObject doodle in doodles)
            if (doodle != null) Destroy(doodle);
        doodles.Clear();
        lastDot = null;
    }

    private static Sprite Dot()
    {
        if (dot != null) return dot;
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        var pixels = new Color32[16];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, 255);
        texture.SetPixels32(pixels);
        texture.Apply();
        // A 4-pixel square at 40 pixels per unit is 0.1 world units wide. The static field caches
        // this one sprite, so every drawer shares it.
        dot = Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 40f);
        return dot;
    }
}
