using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The combat log page of the pause menu: every line the fight's <see cref="BattleLog"/> has
/// recorded, in a scrolling window that opens on the newest lines, with a BACK button. Held up
/// and down scroll it.
/// </summary>
public class BattleLogPage
{
    private const float PanelWidth = 1200f;
    private const float PanelHeight = 860f;
    private const float Padding = 32f;
    private const float TitleHeight = 64f;
    private const float LineFontSize = 28f;
    private const float LineHeight = 36f;
    private const float IndentPerDepth = 28f;
    private static readonly Vector2 BackSize = new Vector2(240f, 60f);
    // A held arrow scrolls this share of the whole log per second.
    private const float ScrollSpeed = 0.35f;

    private RectTransform panel;
    private ScrollRect scroll;

    public bool IsOpen => panel != null;

    /// <summary>How many log lines the open page draws.</summary>
    public int DrawnEntries { get; private set; }

    /// <summary>0 at the newest lines, 1 at the oldest.</summary>
    public float ScrollPosition => scroll != null ? scroll.verticalNormalizedPosition : 0f;

    /// <summary>Builds the page under the given parent. False when there is nothing to build on.</summary>
    public bool Open(Transform parent, Color buttonColor, Color highlightColor, Action onBack)
    {
        Close();
        if (parent == null) return false;

        Image background = CodeUIBuilder.CreatePanel(parent, "CombatLogPage", new Color(0f, 0f, 0f, 0.9f), false, true);
        NesWindow.Restyle(background);
        panel = background.rectTransform;
        CodeUIBuilder.Place(panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
            new Vector2(PanelWidth, PanelHeight));

        // The window onto the lines, between the title and the BACK button.
        RectTransform viewport = CodeUIBuilder.CreateTitledViewport(panel, "COMBAT LOG", PanelWidth, Padding,
            TitleHeight, BackSize.y);

        RectTransform content = CodeUIBuilder.CreateRect(viewport, "Entries");
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);

        var entries = BattleLog.Entries;
        float width = PanelWidth - Padding * 2f;
        for (int i = 0; i < entries.Count; i++)
        {
            BattleLog.Entry entry = entries[i];
            TextMeshProUGUI line = CodeUIBuilder.CreateText(content, "Line", entry.Text, LineFontSize, Color.white,
                TextAlignmentOptions.MidlineLeft);
            line.richText = true;
            float indent = Mathf.Max(0, entry.Depth) * IndentPerDepth;
            CodeUIBuilder.Place(line.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(indent, -i * LineHeight), new Vector2(width - indent, LineHeight));
        }
        DrawnEntries = entries.Count;
        content.sizeDelta = new Vector2(0f, entries.Count * LineHeight);

        // Opens on the newest lines, at the bottom.
        scroll = CodeUIBuilder.AddScrollAndBack(panel, viewport, content, 0f, Padding, BackSize,
            buttonColor, highlightColor, onBack);
        return true;
    }

    /// <summary>One frame of the open page: held up scrolls back toward the oldest lines, held down toward the newest.</summary>
    public void Tick() => CodeUIBuilder.ScrollByHeldKeys(scroll, ScrollSpeed);

    public void Close()
    {
        if (panel != null) UnityEngine.Object.Destroy(panel.gameObject);
        panel = null;
        scroll = null;
        DrawnEntries = 0;
    }
}
