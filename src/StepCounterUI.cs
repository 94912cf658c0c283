/*
 * Shows the current floor's step count against a maximum, colouring it once the count goes over.
 * Every live instance registers in a shared list so the static methods can update all counters at
 * once. The gameplay setting for step counters shows or hides each panel, and text is only
 * rewritten while counters are enabled.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class StepCounterUI : MonoBehaviour
{
    /// <summary>
    /// Filled in Awake and emptied in OnDestroy; the static update methods iterate it.
    /// </summary>
    public static readonly List<StepCounterUI> Instances = new List<StepCounterUI>();
    public static StepCounterUI Instance => Instances.Count > 0 ? Instances[0] : null;

	public static bool AreCountersEnabled
	{
		get
		{
			// Counters default to shown when the settings or the gameplay options are unavailable.
			return MasterSettings.Instance?.gameplayOptions?.showStepCounter ?? true;
		}
	}

    [SerializeField] private TextMeshProUGUI stepText;
    [SerializeField] private int maxSteps = 20;
    [SerializeField] private Color exceededColor = Color.red;

    /// <summary>
    /// Falls back to this object itself when left unassigned, so hiding the panel can deactivate
    /// the counter's own GameObject.
    /// </summary>
    [SerializeField] private GameObject stepPanel;

    private Color normalColor;

    private void Awake()
    {
        if (!Instances.Contains(this))
            Instances.Add(this);

        ResolveStepPanel();

        if (stepText != null)
            normalColor = stepText.color;

        ApplyVisibility();

        int initialSteps = ExpeditionState.Instance != null
            ? ExpeditionState.Instance.floorStepCount
            : 0;
        UpdateDisplay(initialSteps);
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }

    public void UpdateDisplay(int steps)
    {
        ApplyVisibility();

        // While counters are disabled the text is left unchanged; it is rewritten on the next call
        // after they are re-enabled.
        if (!AreCountersEnabled)
            return;

        if (stepText != null)
        {
            stepText.text = $"{steps} / {maxSteps}";
            // Only counts strictly above the limit use exceededColor: with maxSteps 20, "20 / 20"
            // keeps the normal colour and "21 / 20" turns exceededColor.
            stepText.color = steps > maxSteps
                ? exceededColor
                : normalColor;
        }
    }

    public void SetMaxSteps(int steps)
    {
        maxSteps = steps;

        if (!AreCountersEnabled)
        {
            ApplyVisibility();
            return;
        }

        // Re-reads the live step count, so the new maximum shows with the current steps.
        int currentSteps = ExpeditionState.Instance != null
            ? ExpeditionState.Instance.floorStepCount
            : 0;
        UpdateDisplay(currentSteps);
    }

    public int MaxSteps => maxSteps;

    public static void UpdateAllDisplays(int steps)
    {
        foreach (var counter in Instances)
            counter.UpdateDisplay(steps);
    }

    public static void SetAllMaxSteps(int steps)
    {
        foreach (var counter in Instances)
            counter.SetMaxSteps(steps);
    }

	public static void RefreshAllVisibility()
	{
		foreach (var counter in Instances)
			counter.ApplyVisibility();
	}

	private void ApplyVisibility()
	{
		ResolveStepPanel();

		if (stepPanel == null)
			return;

		bool shouldShow = AreCountersEnabled;
		// SetActive is only called when the state actually changes.
		if (stepPanel.activeSelf != shouldShow)
			stepPanel.SetActive(shouldShow);
	}

	private void ResolveStepPanel()
	{
		if (stepPanel == null)
			stepPanel = gameObject;
	}
}
