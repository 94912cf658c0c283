using System.Collections.Generic;
using UnityEngine;

/// <summary>A page of the options screens (audio, gameplay, graphics, controls): opened and
/// closed by its category row, with the rows the cursor moves over.</summary>
public interface ISettingsPage
{
    IReadOnlyList<MonoBehaviour> HoverTargets { get; }
    void Open();
    void Close();
}
