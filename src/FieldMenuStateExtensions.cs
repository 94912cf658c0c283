/*
 * Returns true for the six field menu states that act on a selected party member (Status,
 * Passives, Equipment, Jobs, Abilities, PickSigil) and false for any other state.
 */
using UnityEngine;

public static class FieldMenuStateExtensions
{
    public static bool RequiresSelectedUnit(this FieldMenu.FieldMenuState state)
    {
        return state == FieldMenu.FieldMenuState.Status
            || state == FieldMenu.FieldMenuState.Passives
            || state == FieldMenu.FieldMenuState.Equipment
            || state == FieldMenu.FieldMenuState.Jobs
            || state == FieldMenu.FieldMenuState.Abilities
            || state == FieldMenu.FieldMenuState.PickSigil;
    }
}
