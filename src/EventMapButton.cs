using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The MAP plate in the event screen's corner: the View Map key's prompt and the word MAP. It
/// shows while the event waits for a choice and the room has a map to peek at; a click opens
/// the peek the way the key does.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class EventMapButton : MonoBehaviour, IPointerClickHandler
{
    private static readonly Vector2 PlateSize = new Vector2(190f, 64f);

    private Image plate;
    private Image prompt;
    private TextMeshProUGUI word;

    public static EventMapButton Create(RectTransform parent, TMP_FontAsset font)
    {
        Image plate = NesWindow.Create(parent, "Map Plate", true);
        CodeUIBuilder.Place(plate.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f),
            new Vector2(-36f, 28f), PlateSize);

        var button = plate.gameObject.AddComponent<EventMapButton>();
        button.plate = plate;

        button.prompt = CodeUIBuilder.CreatePanel(plate.transform, "Prompt", Color.white, false, false);
        button.prompt.preserveAspect = true;
        CodeUIBuilder.Place(button.prompt.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
            new Vector2(18f, 0f), new Vector2(40f, 40f));

        button.word = CodeUIBuilder.CreateText(plate.transform, "Label", "MAP", 32f, Color.white,
            TextAlignmentOptions.Left);
        if (font != null) button.word.font = font;
        button.word.textWrappingMode = TextWrappingModes.NoWrap;
        RectTransform wordRect = button.word.rectTransform;
        wordRect.anchorMin = Vector2.zero;
        wordRect.anchorMax = Vector2.one;
        wordRect.offsetMin = new Vector2(70f, 0f);
        wordRect.offsetMax = new Vector2(-12f, 0f);

        button.Refresh();
        return button;
    }

    private void LateUpdate()
    {
        Refresh();
    }

    /// <summary>Shown only while the map can be opened; the prompt follows the device in use.</summary>
    private void Refresh()
    {
        EventScreenController screen = EventScreenController.Instance;
        bool shown = screen != null && screen.IsTakingInput && !screen.IsMapOpen && BattleMapPeek.IsAvailable;
        if (plate != null && plate.enabled != shown) plate.enabled = shown;
        if (word != null && word.enabled != shown) word.enabled = shown;
        if (prompt != null)
        {
            if (shown) InputIconLibrary.Apply(prompt, KeyBindingManager.GameAction.ViewMap);
            else prompt.enabled = false;
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
        if (plate == null || !plate.enabled) return;
        EventScreenController.Instance?.OpenMap();
    }
}
