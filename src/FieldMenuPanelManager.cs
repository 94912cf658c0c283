/*
 * Maps each field menu state to the sub-panels serialized for it and slides panels in and out when
 * the state changes. Initialize must run first: it rebuilds the map from the bindings and
 * deactivates every bound panel. TransitionTo hides tracked panels that are not in the new state
 * and shows the new state's panels. activePanelsByType tracks one shown panel per PanelType.
 * IsAnyPanelSliding and HideAllImmediate walk every binding, including an equipment panel's
 * submenu, rather than just the tracked panels.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class FieldMenuPanelManager : MonoBehaviour
{
    [SerializeField]
    private List<StatePanelBinding> panelBindings;

    /// <summary>
    /// Bindings that share a state merge into one list, in binding order.
    /// </summary>
    private Dictionary<FieldMenu.FieldMenuState, List<FieldMenuSubPanel>> stateToPanels = new();
    /// <summary>
    /// One slot per PanelType; if a state lists two panels of the same type, the later one is the
    /// one tracked.
    /// </summary>
    private Dictionary<PanelType, FieldMenuSubPanel> activePanelsByType = new();

    public void Initialize()
    {
        stateToPanels.Clear();
        activePanelsByType.Clear();

        foreach (var binding in panelBindings)
        {
            if (!stateToPanels.ContainsKey(binding.state))
                stateToPanels[binding.state] = new List<FieldMenuSubPanel>();

            foreach (var panel in binding.panels)
            {
                stateToPanels[binding.state].Add(panel);
                panel.gameObject.SetActive(false); // Start hidden
            }
        }
    }

    public bool TryGetPanelsForState(FieldMenu.FieldMenuState state, out List<FieldMenuSubPanel> list)
    {
        return stateToPanels.TryGetValue(state, out list);
    }

    public void TransitionTo(FieldMenu.FieldMenuState newState)
    {

        // An unmapped state logs a warning and leaves the current panels as they are.
        if (!stateToPanels.TryGetValue(newState, out var newPanels))
        {
            Debug.LogWarning($"[FieldMenuPanelManager] No panels assigned for state: {newState}");
            return;
        }

        HashSet<FieldMenuSubPanel> newPanelSet = new HashSet<FieldMenuSubPanel>(newPanels);

        // Hide any currently active panel that's not part of the new state
        List<PanelType> toRemove = new List<PanelType>();

        foreach (var kvp in activePanelsByType)
        {
            FieldMenuSubPanel current = kvp.Value;

            // A panel shared by the old and new states is kept, so it does not slide out and back
            // in.
            if (!newPanelSet.Contains(current))
            {
                current.Hide();
                toRemove.Add(kvp.Key);
            }
        }

        foreach (var key in toRemove)
            activePanelsByType.Remove(key);

        // Show new panels
        foreach (var panel in newPanels)
        {
            PanelType type = panel.Type;

            // Shows the panel when its type is untracked, a different panel holds the type, or the
            // tracked panel is off its target. For example, a panel caught mid slide-out slides
            // back in.
            if (!activePanelsByType.TryGetValue(type, out var existing) || existing != panel || !panel.IsAtTargetPosition())
            {
                panel.Show();
                activePanelsByType[type] = panel;
            }
        }
    }

    /// <summary>
    /// True if any bound panel, or an equipment panel's submenu, is mid-slide, whether or not the
    /// panel is tracked.
    /// </summary>
    public bool IsAnyPanelSliding
    {
        get
        {
            if (panelBindings == null) return false;
            foreach (var binding in panelBindings)
            {
                if (binding.panels == null) continue;
                foreach (var panel in binding.panels)
                {
                    if (panel == null) continue;
                    if (panel.IsSliding) return true;
                    // The equipment slot submenu slides independently
                    // of the main panel, so it must count here too.
                    if (panel is EquipmentPanel ep
                        && ep.submenuPanel != null
                        && ep.submenuPanel.IsSliding)
                        return true;
                }
            }
            return false;
        }
    }

    public void HideAll()
    {
        foreach (var panel in activePanelsByType.Values)
        {
            panel.Hide();
        }

        // Tracking is cleared at once, while the slide-outs are still running.
        activePanelsByType.Clear();
    }

    public void HideAllImmediate()
    {
        // Truly immediate: cancel any in-flight slide coroutines and
        // deactivate every panel AND its equipment submenu. Iterates
        // the full panel bindings rather than activePanelsByType so
        // nothing is missed even if a state transition is half-done.
        var seen = new HashSet<FieldMenuSubPanel>();
        if (panelBindings != null)
        {
            foreach (var binding in panelBindings)
            {
                if (binding.panels == null) continue;
                foreach (var panel in binding.panels)
                {
                    // The seen set skips panels bound to more than one state, so each is handled
                    // once.
                    if (panel == null || !seen.Add(panel)) continue;

                    // Stopping the slide coroutines first keeps an in-flight AnimatePanel from
                    // reactivating the panel.
                    panel.StopAllCoroutines();

                    if (panel is EquipmentPanel ep && ep.submenuPanel != null)
                        ep.submenuPanel.HideImmediate();

                    panel.gameObject.SetActive(false);
                }
            }
        }
        activePanelsByType.Clear();
    }
}
