/// <summary>The commands the member-page walk clicks through.</summary>
public static partial class HarnessMemberPages
{
    /// <summary>The group's four commands in the menu's own order, each with the page it opens.</summary>
    static readonly (string Label, FieldMenu.FieldMenuState State)[] GroupButtons =
    {
        ("Status", FieldMenu.FieldMenuState.Status), ("Passives", FieldMenu.FieldMenuState.Passives),
        ("Actives", FieldMenu.FieldMenuState.Abilities), ("Jobs", FieldMenu.FieldMenuState.Jobs),
    };
}
