using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A read-only look at the run's map from inside a fight or an event: every node as its icon,
/// the routes between them, the path walked so far lit, and the node the party stands on
/// marked, with a BACK button. Held up and down scroll the map along its length.
/// </summary>
public class BattleMapPeek
{
    private const int DefaultSortingOrder = 1510;
    private const float PanelWidth = 1100f;
    private const float PanelHeight = 900f;
    private const float Padding = 32f;
    private const float TitleHeight = 64f;
    private const float NodeSize = 56f;
    private const float LayerSpacing = 120f;
    private const float ColumnSpacing = 130f;
    private const float LineWidth = 4f;
    private static readonly Vector2 BackSize = new Vector2(240f, 60f);
    private const float ScrollSpeed = 0.6f;

    private static readonly Color RouteColor = new Color(1f, 1f, 1f, 0.35f);
    private static readonly Color UnvisitedColor = new Color(0.72f, 0.72f, 0.72f, 1f);

    private GameObject root;
    private ScrollRect scroll;

    /// <summary>There is a map to look at: a map run is under way.</summary>
    public static bool IsAvailable => ExpeditionState.Instance != null && ExpeditionState.Instance.currentSlayMap != null
                                      && ExpeditionState.Instance.currentSlayMap.nodes != null;

    public bool IsOpen => root != null;

    /// <summary>
    /// Builds the peek on its own canvas under the given parent, drawn above what opened it.
    /// False when there is no map to show.
    /// </summary>
    public bool Open(Transform parent, Color buttonColor, Color highlightColor, Action onBack, int sortingOrder = DefaultSortingOrder)
    {
        Close();
        if (parent == null || !IsAvailable) return false;
        Map.Map map = ExpeditionState.Instance.currentSlayMap;

        Canvas canvas = CodeUIBuilder.CreateCanvas(parent, "MapPeek", sortingOrder);
        root = canvas.gameObject;
        Image scrim = CodeUIBuilder.CreatePanel(canvas.transform, "Backdrop", new Color(0f, 0f, 0f, 0.5f), true, true);
        CodeUIBuilder.AddHoverBlocker(scrim);

        Image background = CodeUIBuilder.CreatePanel(canvas.transform, "Window", new Color(0f, 0f, 0f, 0.9f), false, true);
        NesWindow.Restyle(background);
        RectTransform window = background.rectTransform;
        CodeUIBuilder.Place(window, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
            new Vector2(PanelWidth, PanelHeight));

        RectTransform viewport = CodeUIBuilder.CreateTitledViewport(window, "MAP", PanelWidth, Padding,
            TitleHeight, BackSize.y);

        RectTransform content = CodeUIBuilder.CreateRect(viewport, "Nodes");
        content.anchorMin = new Vector2(0.5f, 0f);
        content.anchorMax = new Vector2(0.5f, 0f);
        content.pivot = new Vector2(0.5f, 0f);
        DrawMap(content, map, highlightColor);

        // Opens on where the party stands: the walked part of the map.
        scroll = CodeUIBuilder.AddScrollAndBack(window, viewport, content, WalkedShare(map), Padding, BackSize,
            buttonColor, highlightColor, onBack);
        return true;
    }

    private static void DrawMap(RectTransform content, Map.Map map, Color highlightColor)
    {
        int layers = 0, columns = 0;
        foreach (Map.Node node in map.nodes)
        {
            layers = Mathf.Max(layers, node.point.y + 1);
            columns = Mathf.Max(columns, node.point.x + 1);
        }
        content.sizeDelta = new Vector2(Mathf.Max(1, columns) * ColumnSpacing, Mathf.Max(1, layers) * LayerSpacing);

        var walked = new HashSet<Vector2Int>(map.path ?? new List<Vector2Int>());
        Vector2Int? here = map.path != null && map.path.Count > 0 ? map.path[map.path.Count - 1] : (Vector2Int?)null;

        Vector2 Place(Vector2Int point) => new Vector2((point.x - (columns - 1) * 0.5f) * ColumnSpacing,
            (point.y + 0.5f) * LayerSpacing);

        // Routes first, so the icons sit on top of them.
        foreach (Map.Node node in map.nodes)
        {
            foreach (Vector2Int next in node.outgoing)
            {
                bool taken = walked.Contains(node.point) && walked.Contains(next);
                Vector2 from = Place(node.point), to = Place(next);
                Image line = CodeUIBuilder.CreatePanel(content, "Route", taken ? highlightColor : RouteColor, false, false);
                RectTransform rect = line.rectTransform;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(Vector2.Distance(from, to), LineWidth);
                rect.anchoredPosition = (from + to) * 0.5f;
                rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(to.y - from.y, to.x - from.x) * Mathf.Rad2Deg);
            }
        }

        foreach (Map.Node node in map.nodes)
        {
            Image icon = CodeUIBuilder.CreatePanel(content, "Node " + node.point.x + "," + node.point.y, Color.white, false, false);
            icon.sprite = Map.MapIconLibrary.GetIconForType(node.nodeType);
            icon.preserveAspect = true;
            icon.color = walked.Contains(node.point) ? Color.white : UnvisitedColor;
            CodeUIBuilder.Place(icon.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0.5f),
                Place(node.point), new Vector2(NodeSize, NodeSize));
            if (here.HasValue && here.Value == node.point)
            {
                // A ring in the highlight colour marks where the party stands.
                Image mark = CodeUIBuilder.CreatePanel(icon.rectTransform, "Here", highlightColor, false, false);
                mark.sprite = NesWindow.FrameSprite;
                mark.type = Image.Type.Sliced;
                mark.fillCenter = false;
                CodeUIBuilder.Stretch(mark.rectTransform);
                mark.rectTransform.offsetMin = new Vector2(-8f, -8f);
                mark.rectTransform.offsetMax = new Vector2(8f, 8f);
            }
        }
    }

    private static float WalkedShare(Map.Map map)
    {
        int layers = 0;
        foreach (Map.Node node in map.nodes) layers = Mathf.Max(layers, node.point.y + 1);
        if (layers <= 1 || map.path == null || map.path.Count == 0) return 0f;
        return Mathf.Clamp01((float)map.path[map.path.Count - 1].y / (layers - 1));
    }

    /// <summary>One frame of the open peek: held up scrolls toward the boss, held down back toward the start.</summary>
    public void Tick() => CodeUIBuilder.ScrollByHeldKeys(scroll, ScrollSpeed);

    public void Close()
    {
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
        scroll = null;
    }
}
