/// <summary>
/// Run-wide flags of the unit command layer. <see cref="threatenedGlitchDialogueEvent"/> records
/// that the threatened-glitch dialogue has already played, so it plays once per expedition.
/// </summary>
public static class UnitCommandManager
{
    public static bool threatenedGlitchDialogueEvent;
}
