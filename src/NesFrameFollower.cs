using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps a window frame drawn beside a panel (see <see cref="NesWindow.WrapBeside"/>) on the
/// panel: the same anchors and rect, grown by an outset on every side, shown while the panel
/// is. It can also end the frame just under the panel's last visible row, and hide it while a
/// text it frames is empty.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class NesFrameFollower : MonoBehaviour
{
    private RectTransform frame;
    private RectTransform panel;
    private float outset;
    private RectTransform rows;
    private float rowPadding;
    private TMP_Text watched;
    private Image image;

    private readonly List<Graphic> graphics = new List<Graphic>();
    private static readonly Vector3[] Corners = new Vector3[4];

    /// <summary>Joins <paramref name="frame"/> to <paramref name="panel"/>, <paramref name="outset"/> beyond it.</summary>
    public static void Attach(RectTransform frame, RectTransform panel, float outset)
    {
        if (frame == null || panel == null) return;
        if (!frame.TryGetComponent(out NesFrameFollower follower)) follower = frame.gameObject.AddComponent<NesFrameFollower>();
        follower.frame = frame;
        follower.panel = panel;
        follower.outset = outset;
        follower.image = frame.GetComponent<Image>();
        follower.Follow();
    }

    /// <summary>Ends the frame <paramref name="padding"/> under the lowest visible row of <paramref name="rowContainer"/>.</summary>
    public void FitRows(RectTransform rowContainer, float padding)
    {
        rows = rowContainer;
        rowPadding = padding;
        Follow();
    }

    /// <summary>Hides the frame while <paramref name="text"/> has nothing to show.</summary>
    public void HideWhenEmpty(TextMeshProUGUI text)
    {
        watched = text;
        Follow();
    }

    private void LateUpdate()
    {
        Follow();
    }

    private void Follow()
    {
        if (frame == null || panel == null) return;

        frame.anchorMin = panel.anchorMin;
        frame.anchorMax = panel.anchorMax;
        frame.pivot = panel.pivot;
        Vector2 min = panel.offsetMin - new Vector2(outset, outset);
        Vector2 max = panel.offsetMax + new Vector2(outset, outset);

        if (rows != null)
        {
            // MaxValue stands for "no visible row": the frame then keeps the panel's bottom.
            float lowest = float.MaxValue;
            foreach (Transform row in rows)
            {
                if (!row.gameObject.activeInHierarchy || row is not RectTransform rowRect || !Shows(rowRect)) continue;
                rowRect.GetWorldCorners(Corners);
                lowest = Mathf.Min(lowest, panel.InverseTransformPoint(Corners[0]).y);
            }
            if (lowest < float.MaxValue)
            {
                Rect r = panel.rect;
                float bottom = Mathf.Clamp(lowest - rowPadding, r.yMin, r.yMax);
                min.y = panel.offsetMin.y + (bottom - r.yMin) - outset;
            }
        }

        // Written only when it changes, so layout is not dirtied every frame.
        if (frame.offsetMin != min) frame.offsetMin = min;
        if (frame.offsetMax != max) frame.offsetMax = max;

        bool shown = panel.gameObject.activeInHierarchy
                     && (watched == null || !string.IsNullOrEmpty(watched.text));
        if (image != null && image.enabled != shown) image.enabled = shown;
    }

    /// <summary>Whether a row shows anything: an enabled, visible graphic, a text only with words.</summary>
    private bool Shows(Transform row)
    {
        row.GetComponentsInChildren(false, graphics);
        foreach (Graphic graphic in graphics)
        {
            if (!graphic.enabled || graphic.color.a <= 0.01f) continue;
            if (graphic is not TMP_Text text || !string.IsNullOrEmpty(text.text)) return true;
        }
        return false;
    }
}
