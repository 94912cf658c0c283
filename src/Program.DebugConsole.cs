using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Program
{
    /// <summary>
    /// The developer console, for the Game scene: its own top-most canvas holding the panel it
    /// toggles on its key (hidden at start), the scrolling log and the one-line input under it.
    /// It keeps itself across scene loads. <paramref name="startCommands"/> are the lines it runs
    /// once at its Start, the way the scene's list is set in the editor.
    /// </summary>
    static GameObject BuildDebugConsole(List<string> startCommands = null)
    {
        var root = new GameObject("DebugConsole");
        Canvas canvas = CodeUIBuilder.CreateCanvas(root.transform, "DebugConsoleCanvas", 30000);

        Image panel = CodeUIBuilder.CreatePanel(canvas.transform, "ConsolePanel", new Color(0f, 0f, 0f, 0.85f), true);
        RectTransform panelRect = panel.rectTransform;
        panelRect.anchorMin = new Vector2(0f, 0.5f);
        panelRect.anchorMax = Vector2.one;

        // The log: a viewport over a content rect the text fills, scrolled to the newest line.
        RectTransform viewport = CodeUIBuilder.CreateRect(panelRect, "Viewport");
        viewport.anchorMin = Vector2.zero;
        viewport.anchorMax = Vector2.one;
        viewport.offsetMin = new Vector2(16f, 72f);
        viewport.offsetMax = new Vector2(-16f, -16f);
        viewport.gameObject.AddComponent<RectMask2D>();

        TextMeshProUGUI log = CodeUIBuilder.CreateText(viewport, "Log", string.Empty, 24f, Color.white,
            TextAlignmentOptions.BottomLeft);
        RectTransform content = log.rectTransform;
        content.anchorMin = new Vector2(0f, 0f);
        content.anchorMax = new Vector2(1f, 0f);
        content.pivot = new Vector2(0.5f, 0f);
        content.sizeDelta = new Vector2(0f, 400f);
        log.enableWordWrapping = true;

        var scroll = panel.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;

        // The input line along the panel's foot.
        Image inputBack = CodeUIBuilder.CreatePanel(panelRect, "Input", new Color(0.15f, 0.15f, 0.15f, 1f), false, true);
        RectTransform inputRect = inputBack.rectTransform;
        inputRect.anchorMin = Vector2.zero;
        inputRect.anchorMax = new Vector2(1f, 0f);
        inputRect.pivot = new Vector2(0.5f, 0f);
        inputRect.offsetMin = new Vector2(16f, 12f);
        inputRect.offsetMax = new Vector2(-16f, 60f);
        TextMeshProUGUI typed = CodeUIBuilder.CreateText(inputRect, "Text", string.Empty, 24f, Color.white,
            TextAlignmentOptions.Left);
        CodeUIBuilder.Stretch(typed.rectTransform);
        var input = inputBack.gameObject.AddComponent<TMP_InputField>();
        input.textComponent = typed;

        var console = root.AddComponent<DebugConsole>();
        Set(console, "consolePanel", panel.gameObject);
        Set(console, "inputField", input);
        Set(console, "logOutput", log);
        Set(console, "scrollRect", scroll);
        Set(console, "startCommands", startCommands ?? new List<string>());
        return root;
    }
}
