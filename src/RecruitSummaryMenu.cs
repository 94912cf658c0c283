/*
 * Builds rich-text descriptions of a party member and shows them in one text panel that scales in.
 * Each Show method starts with the bold name and a blank line, adds its sections, joins the lines
 * with newlines and passes the text to the displayer before scaling in, while Hide clears the text
 * and scales out. Stat rows come from the core stat database; gear and sigil names come from
 * GameDatabase lookups, with fallbacks when a lookup finds nothing. The execution order of -100
 * runs this Awake before scripts left at the default order of 0, so Instance is set early.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[DefaultExecutionOrder(-100)]
public class RecruitSummaryMenu : MonoBehaviour
{
    public static RecruitSummaryMenu Instance { get; private set; }

    [SerializeField]
    private AdvancedTextDisplayer textDisplayer;

    [SerializeField]
    private SmoothScaler scaler;

    private void Awake()
    {
        // Each Awake overwrites Instance, so the last menu to wake is the one used; this class
        // never clears it.
        Instance = this;

        if (scaler == null)
        {
            scaler = GetComponent<SmoothScaler>();
        }

        if (scaler != null)
        {
            scaler.ShowOnAwake = false;
        }
    }

    private void Start()
    {
        // Start clears any text and scales the panel out before first use.
        Hide();
        scaler?.ResetScale();
    }

    public void ShowSummary(PartyMember recruit)
    {
        if (recruit == null || textDisplayer == null)
        {
            return;
        }

        List<string> lines = new List<string>();
        lines.Add($"<b>{recruit.Name}</b>");
        lines.Add("");
        lines.Add("<b>Core Stats</b>");
        foreach (CoreStatJson core in GameDatabase.Instance.CoreStatDb.All)
        {
            // Ids are lowercased before lookup, so a core id "STR" is read with
            // GetFinalStat("str").
            string id = core.id.ToLowerInvariant();
            float value = recruit.GetFinalStat(id);
            // The value uses the default float formatting: 12.5 shows as "12.5" and 10 as "10".
            lines.Add($"{core.displayName}: {value}");
        }

        lines.Add("");
        lines.Add("<b>Learned Sigils</b>");
        foreach (string sigilName in GetLearnedSigils(recruit))
        {
            lines.Add("- " + sigilName);
        }

        textDisplayer.DisplayText(string.Join("\n", lines));
        scaler?.Show();
    }

    /// <summary>
    /// Same stat block as ShowSummary, without the sigil section.
    /// </summary>
    public void ShowStats(PartyMember recruit)
    {
        if (recruit == null || textDisplayer == null)
        {
            return;
        }

        List<string> lines = new List<string>();
        lines.Add($"<b>{recruit.Name}</b>");
        lines.Add("");
        lines.Add("<b>Core Stats</b>");
        foreach (CoreStatJson core in GameDatabase.Instance.CoreStatDb.All)
        {
            string id = core.id.ToLowerInvariant();
            float value = recruit.GetFinalStat(id);
            lines.Add($"{core.displayName}: {value}");
        }

        textDisplayer.DisplayText(string.Join("\n", lines));
        scaler?.Show();
    }

    /// <summary>
    /// Five fixed slots, always listed in this order, each with a name or "None".
    /// </summary>
    public void ShowEquipment(PartyMember recruit)
    {
        if (recruit == null || textDisplayer == null)
        {
            return;
        }

        List<string> lines = new List<string>();
        lines.Add($"<b>{recruit.Name}</b>");
        lines.Add("");
        lines.Add("<b>Equipment</b>");
        AddGearLine(lines, "Mainhand", recruit.Mainhand);
        AddGearLine(lines, "Offhand", recruit.Offhand);
        AddGearLine(lines, "Chest", recruit.Chest);
        AddGearLine(lines, "Relic A", recruit.RelicA);
        AddGearLine(lines, "Relic B", recruit.RelicB);

        textDisplayer.DisplayText(string.Join("\n", lines));
        scaler?.Show();
    }

    public void ShowSigils(PartyMember recruit)
    {
        if (recruit == null || textDisplayer == null)
        {
            return;
        }

        List<string> lines = new List<string>();
        lines.Add($"<b>{recruit.Name}</b>");
        lines.Add("");
        lines.Add("<b>Learned Sigils</b>");
        foreach (string sigilName in GetLearnedSigils(recruit))
        {
            lines.Add("- " + sigilName);
        }

        textDisplayer.DisplayText(string.Join("\n", lines));
        scaler?.Show();
    }

    public void Hide()
    {
        textDisplayer?.Clear();
        scaler?.Hide();
    }

    /// <summary>
    /// Writes "None" when the slot id is null or empty or the database has no item for it;
    /// otherwise the item's display name.
    /// </summary>
    private void AddGearLine(List<string> lines, string slot, string itemId)
    {
        string value = "None";
        if (!string.IsNullOrEmpty(itemId))
        {
            EquipmentJson item = GameDatabase.Instance.Get<EquipmentJson>(itemId);
            if (item != null)
            {
                value = item.displayName;
            }
        }

        lines.Add($"{slot}: {value}");
    }

    /// <summary>
    /// Lazy sequence: learned passives first, then learned actions that are not temporary, each in
    /// the dictionaries' enumeration order. When the header lookup returns null, the raw key is
    /// shown instead of a display name.
    /// </summary>
    private IEnumerable<string> GetLearnedSigils(PartyMember m)
    {
        foreach (KeyValuePair<string, PassiveInstance> kvp in m.AllKnownPassives)
        {
            if (kvp.Value.learned)
            {
                PassiveHeader header = GameDatabase.Instance.GetPassive(kvp.Key);
                yield return header?.Json.displayName ?? kvp.Key;
            }
        }

        foreach (KeyValuePair<string, ActionMember> kvp in m.AllKnownActions)
        {
            if (kvp.Value.learned && !kvp.Value.isTemporary)
            {
                ActionHeader header = GameDatabase.Instance.GetAction(kvp.Key);
                yield return header?.Json.displayName ?? kvp.Key;
            }
        }
    }
}
