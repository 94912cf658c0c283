using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Mirrors a bar into a half-transparent copy placed as its next sibling, shown while the
/// back row bar display setting is on and the bar itself is active.
/// </summary>
public class UnderBarGhost : MonoBehaviour
{
    public const float Alpha = 0.5f;
    private Transform source;
    private GameObject copy;
    private readonly List<(Transform, Transform)> nodes = new List<(Transform, Transform)>();
    private readonly List<(SpriteRenderer, SpriteRenderer)> sprites = new List<(SpriteRenderer, SpriteRenderer)>();
    private readonly List<(TMP_Text, TMP_Text)> texts = new List<(TMP_Text, TMP_Text)>();

    /// <summary>True if ghosts should currently be displayed.</summary>
    public static bool Shown
    {
        // The session value comes first, then the saved profile value, then off when neither is
        // set.
        get => sessionShown ?? ProfileService.BackRowBars ?? false;
    }

    /// <summary>Set whether UnderBarGhost should display.</summary>
    /// <param name="shown">See <see cref="Shown" /></param>
    public static void SetShown(bool shown)
    {
        sessionShown = shown;
        ProfileService.SetBackRowBars(shown);
    }

    /// <summary>Create the ghost for a bar.</summary>
    /// <remarks>
    /// The ghost goes in as the sibling directly after the bar. The TMP labels are kept
    /// in the copy; every other behaviour is disabled and destroyed, and colliders are
    /// removed. The returned renderers are those of the copy; the ghost follows the bar's
    /// own visibility.
    /// </remarks>
    public static UnderBarGhost Create(Transform bar, out List<Renderer> renderers)
    {
        Transform ghostParent = new GameObject(bar.name + "Ghost").transform;
        ghostParent.SetParent(bar.parent, false);
        // It must be the sibling directly after the bar, so the ghost draws just after it and the
        // two share one parent's layout.
        ghostParent.SetSiblingIndex(bar.GetSiblingIndex() + 1);
        ghostParent.gameObject.layer = bar.gameObject.layer;

        GameObject copy = Object.Instantiate(bar.gameObject, ghostParent, false);
        copy.name = "Bar";
        // The copy keeps its labels but loses its scripts, so it cannot run the bar's logic twice
        // or take input. Each is disabled first because Destroy only takes effect at the end of
        // the frame.
        foreach (Behaviour behaviour in copy.GetComponentsInChildren<Behaviour>(true))
        {
            if (behaviour is TMP_Text || behaviour is TMP_SubMesh) continue;
            behaviour.enabled = false;
            Object.Destroy(behaviour);
        }
        foreach (Collider2D c2d in copy.GetComponentsInChildren<Collider2D>(true)) Object.Destroy(c2d);
        foreach (Collider c3d in copy.GetComponentsInChildren<Collider>(true)) Object.Destroy(c3d);

        UnderBarGhost ghost = ghostParent.gameObject.AddComponent<UnderBarGhost>();
        ghost.source = bar;
        ghost.copy = copy;

        // Both trees are walked in the same order, so index i pairs each bar node with its clone.
        // The node count is checked against both arrays to stay in range.
        Transform[] sourceNodes = bar.GetComponentsInChildren<Transform>(true);
        Transform[] ghostNodes = copy.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < sourceNodes.Length && i < ghostNodes.Length; i++)
        {
            // Text sub-meshes are made by TextMeshPro itself and do not match one to one between
            // the trees, so they are left unpaired.
            if (sourceNodes[i].GetComponent<TMP_SubMesh>() != null) continue;
            ghost.nodes.Add((sourceNodes[i], ghostNodes[i]));
            if (sourceNodes[i].TryGetComponent(out SpriteRenderer live) && ghostNodes[i].TryGetComponent(out SpriteRenderer clone))
            {
                ghost.sprites.Add((live, clone));
            }
            if (sourceNodes[i].TryGetComponent(out TMP_Text liveLabel) && ghostNodes[i].TryGetComponent(out TMP_Text cloneLabel))
            {
                ghost.texts.Add((liveLabel, cloneLabel));
            }
        }
        renderers = new List<Renderer>(copy.GetComponentsInChildren<Renderer>(true));

        // One sync right away, so the ghost is correct before its first frame is drawn.
        ghost.LateUpdate();
        return ghost;
    }

    /// <summary>True if this ghost is currently displayed.</summary>
    public bool Showing => copy != null && copy.activeInHierarchy;

    /// <summary>
    /// Runs after the frame's updates and copies the bar's current state onto the ghost.
    /// </summary>
    private void LateUpdate()
    {
        if (copy == null) return;
        // activeSelf is used, not activeInHierarchy, so a bar hidden only by its parent still
        // drives the copy, and the shared parent hides both.
        bool bar = Shown && source != null && source.gameObject.activeSelf;
        if (copy.activeSelf != bar) copy.SetActive(bar);
        if (!bar) return;

        foreach ((Transform s, Transform t) in nodes)
        {
            if (s == null || t == null) continue;
            // The copy's root is switched only by the check above, so the per-node pass skips it.
            if (t.gameObject != copy && t.gameObject.activeSelf != s.gameObject.activeSelf)
            {
                t.gameObject.SetActive(s.gameObject.activeSelf);
            }
            t.localPosition = s.localPosition;
            t.localRotation = s.localRotation;
            t.localScale = s.localScale;
            if (s is RectTransform srt && t is RectTransform trt && trt.sizeDelta != srt.sizeDelta)
            {
                trt.sizeDelta = srt.sizeDelta;
            }
        }
        foreach ((SpriteRenderer live, SpriteRenderer clone) in sprites)
        {
            if (live == null || clone == null) continue;
            clone.enabled = live.enabled;
            clone.sprite = live.sprite;
            clone.flipX = live.flipX;
            clone.flipY = live.flipY;
            Color tint = live.color;
            // Alpha scales the live alpha, so a bar at 0.8 gives a ghost at 0.4.
            tint.a *= Alpha;
            clone.color = tint;
        }
        foreach ((TMP_Text live, TMP_Text clone) in texts)
        {
            if (live == null || clone == null) continue;
            // Each property is set only when it differs, because setting TMP properties marks the
            // text for a rebuild even when the value is the same.
            if (clone.enabled != live.enabled) clone.enabled = live.enabled;
            if (clone.font != live.font) clone.font = live.font;
            if (clone.fontStyle != live.fontStyle) clone.fontStyle = live.fontStyle;
            if (clone.fontSharedMaterial != live.fontSharedMaterial) clone.fontSharedMaterial = live.fontSharedMaterial;
            if (clone.fontSizeMin != live.fontSizeMin) clone.fontSizeMin = live.fontSizeMin;
            if (clone.fontSizeMax != live.fontSizeMax) clone.fontSizeMax = live.fontSizeMax;
            if (clone.enableAutoSizing != live.enableAutoSizing) clone.enableAutoSizing = live.enableAutoSizing;
            if (clone.textWrappingMode != live.textWrappingMode) clone.textWrappingMode = live.textWrappingMode;
            // under autofit the size is a result of the layout pass, not an input to it
            if (!clone.enableAutoSizing && clone.fontSize != live.fontSize) clone.fontSize = live.fontSize;
            if (clone.text != live.text) clone.text = live.text;
            Color tint = live.color;
            tint.a *= Alpha;
            if (clone.color != tint) clone.color = tint;
        }
    }

    /// <summary>Session override of the profile's back row bar display setting.</summary>
    private static bool? sessionShown;
}
