using System;
using System.Collections.Generic;

/// <summary>
/// One line of the field menu's panel table: a menu state and the sub-panels shown in it.
/// </summary>
[Serializable]
public class StatePanelBinding
{
    public FieldMenu.FieldMenuState state;
    public List<FieldMenuSubPanel> panels = new List<FieldMenuSubPanel>();
}
