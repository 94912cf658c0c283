using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// A label showing the party's gold. Every counter alive is told at once whenever the gold
/// changes, so none of them polls.
/// </summary>
public class GoldCounterUI : MonoBehaviour
{
    private static readonly List<GoldCounterUI> Instances = new List<GoldCounterUI>();

    [SerializeField] private TMP_Text label;

    private void Awake()
    {
        if (label == null) label = GetComponentInChildren<TMP_Text>(true);
        Instances.Add(this);
        Show(ExpeditionState.Instance != null ? ExpeditionState.Instance.Gold : 0);
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }

    public static void UpdateAllDisplays(int gold)
    {
        foreach (GoldCounterUI counter in Instances)
        {
            // A destroyed counter compares equal to null and is skipped.
            if (counter != null) counter.Show(gold);
        }
    }

    private void Show(int gold)
    {
        if (label != null) label.text = gold.ToString();
    }
}
