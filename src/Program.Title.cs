using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Program
{
    /// <summary>
    /// The title screen prefab (Menus/Toplevel): an overlay canvas with the StartScreen, the
    /// CanvasGroup it fades (uiGroup), and the two authored ladder buttons, NEW RUN and
    /// CONTINUE, under one menu rect. StartScreen builds the rest of the ladder (ENCYCLOPEDIA,
    /// UNLOCKS, OPTIONS, QUIT) beside them and the backdrop behind them.
    /// </summary>
    static GameObject BuildTitlePrefab()
    {
        return StandIn.CreateUIPrefab("TitleScreen", root =>
        {
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 0;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = CodeUIBuilder.ReferenceResolution;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Shrink;
            root.AddComponent<GraphicRaycaster>();
            var group = root.AddComponent<CanvasGroup>();

            RectTransform menu = CodeUIBuilder.CreateRect(root.transform, "Menu");
            CodeUIBuilder.Stretch(menu);

            GameObject newRun = TitleButton(menu, "Slay Map", "NEW RUN",
                () => StartScreen.Current?.StartSlayMapRun());
            GameObject continueRun = TitleButton(menu, "Continue", "CONTINUE",
                () => StartScreen.Current?.ContinueRun());
            // Continue sits above New Run on the ladder.
            continueRun.transform.SetAsFirstSibling();

            var start = root.AddComponent<StartScreen>();
            Set(start, "uiGroup", group);
            Set(start, "newRunButtonObject", newRun);
            Set(start, "continueButtonObject", continueRun);

            // The hand that points at the ladder row the cursor is on; it is drawn in the title's
            // canvas.
            var pointers = root.AddComponent<FieldMenuPointerManager>();
            Set(pointers, "pointerPrefab", MenuFingerPrefab());
        });
    }

    /// <summary>
    /// One authored ladder button: a clear hit area the size of a rung, a Button whose click
    /// goes to the title screen that is up, the cursor's hover target, and its word.
    /// </summary>
    static GameObject TitleButton(RectTransform parent, string name, string label, UnityEngine.Events.UnityAction onClick)
    {
        var size = new Vector2(217.06f, 87.36f);
        Image hit = CodeUIBuilder.CreatePanel(parent, name, Color.white, false, true);
        CodeUIBuilder.Place(hit.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, size);

        TextMeshProUGUI text = CodeUIBuilder.CreateText(hit.rectTransform, "Text", label, 36f, Color.white,
            TextAlignmentOptions.Center);
        text.textWrappingMode = TextWrappingModes.NoWrap;
        CodeUIBuilder.Stretch(text.rectTransform);

        var button = hit.gameObject.AddComponent<NoRightClickButton>();
        button.targetGraphic = hit;
        button.onClick.AddListener(onClick);
        hit.gameObject.AddComponent<FieldMenuTooltipTarget>();
        hit.gameObject.AddComponent<HoverSelectable>();
        return hit.gameObject;
    }

    /// <summary>
    /// The menu hand FieldMenuPointerManager clones: a finger image, the CanvasGroup it fades,
    /// and the hidden "Action" words beside it.
    /// </summary>
    static GameObject MenuFingerPrefab()
    {
        return Prefab(StandIn.CreateUIPrefab("MenuFinger", root =>
        {
            var rect = (RectTransform)root.transform;
            rect.sizeDelta = new Vector2(48f, 48f);
            var group = root.AddComponent<CanvasGroup>();
            Image finger = CodeUIBuilder.CreatePanel(rect, "Finger", Color.white, true, false);
            TextMeshProUGUI words = CodeUIBuilder.CreateText(rect, "Action", string.Empty, 26f, Color.white,
                TextAlignmentOptions.Left);
            CodeUIBuilder.Place(words.rectTransform, new Vector2(1f, 0.5f), new Vector2(0f, 0.5f), new Vector2(8f, 0f),
                new Vector2(320f, 40f));
            words.gameObject.SetActive(false);
            var pointer = root.AddComponent<FieldMenuPointer>();
            Set(pointer, "canvasGroup", group);
            Set(pointer, "pointerImage", finger);
            Set(pointer, "actionRoot", words.gameObject);
            Set(pointer, "actionText", words);
        }));
    }
}
