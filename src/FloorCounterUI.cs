/*
 * Shows the current floor number in a text label, prefixed with the ascension level when it is
 * above zero. The first instance to wake becomes Instance and fills the label from
 * ExpeditionState, or from 0 if there is none.
 */
using UnityEngine;
using UnityEngine.Serialization;
using TMPro;

public class FloorCounterUI : MonoBehaviour
{
    public static FloorCounterUI Instance { get; private set; }
    [SerializeField, FormerlySerializedAs("roomText")] private TextMeshProUGUI floorText;

    private void Awake()
    {
        // The first instance keeps the slot; later ones still update their own label but aren't
        // reachable through Instance.
        if (Instance == null)
            Instance = this;

        UpdateDisplay(ExpeditionState.Instance != null ? ExpeditionState.Instance.currentFloorNumber : 0);
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    public void UpdateDisplay(int floorNumber)
    {
        if (floorText == null)
            return;

        int ascension = ExpeditionState.Instance != null ? ExpeditionState.Instance.AscensionLevel : 0;
        // Example: ascension 2 on floor 5 shows "A2 - Floor 5"; ascension 0 shows "Floor 5".
        floorText.text = ascension > 0
            ? $"A{ascension} - Floor {floorNumber}"
            : $"Floor {floorNumber}";
    }
}
