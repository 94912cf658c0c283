using UnityEngine;

/// <summary>
/// Keeps the BoxCollider2D beside a SpriteRenderer the size of the sprite it draws, so picking
/// a unit on the battlefield follows its art. <see cref="Resize"/> after the sprite changes.
/// </summary>
[RequireComponent(typeof(BoxCollider2D))]
public class AutoSizeCollider : MonoBehaviour
{
    [Tooltip("Added around the sprite on every side, in the sprite's local units.")]
    [SerializeField] private float padding;

    private void Start()
    {
        Resize();
    }

    /// <summary>Fits the collider to the current sprite; with no sprite the collider is left as it is.</summary>
    public void Resize()
    {
        var spriteRenderer = GetComponent<SpriteRenderer>();
        var box = GetComponent<BoxCollider2D>();
        if (box == null) box = gameObject.AddComponent<BoxCollider2D>();
        if (spriteRenderer == null || spriteRenderer.sprite == null) return;
        Bounds bounds = spriteRenderer.sprite.bounds;
        box.size = (Vector2)bounds.size + Vector2.one * (padding * 2f);
        box.offset = bounds.center;
    }
}
