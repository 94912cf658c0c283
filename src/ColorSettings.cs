/*
 * Holds one UnityEngine.Color for each UI role, grouped into menus, resource bars, abilities,
 * combat numbers and the turn list. The class has no logic, so every color comes from whatever
 * fills it, and a field left unset stays at default(Color), which is transparent black.
 */
using System;
using UnityEngine;

/// <summary>
/// The game's palette (MasterSettings.colorSettings), read from Settings/color_settings.json.
/// </summary>
[Serializable]
public class ColorSettings
{
    // ---- Menus ----
    public Color topMenuColor;
    public Color bottomMenuColor;
    public Color pendingSelectionColor;
    public Color gameOverTitleColor;
    public Color nearMissColor;

    // ---- Resources: bar fills and their numbers ----
    public Color hpBarColor;
    public Color hpTextColor;
    public Color mpBarColor;
    public Color mpTextColor;
    public Color rpBarColor;
    public Color rpTextColor;
    /// <summary>
    /// The Opaque variants are separate fields beside the plain text colors; nothing here derives
    /// one from the other, so each must be given on its own.
    /// </summary>
    public Color rpTextColorOpaque;
    public Color ccBarColor;
    public Color ccTextColor;
    public Color ccTextColorOpaque;
    /// <summary>
    /// Unlike its neighbours, cdTextColorOpaque has no bar color and no plain text color beside it.
    /// </summary>
    public Color cdTextColorOpaque;
    public Color expBarColor;
    public Color expTextColor;
    public Color jpBarColor;
    public Color jpTextColor;

    // ---- Abilities, sigils and items ----
    public Color skillBarColor;
    public Color skillTextColor;
    public Color skillInfoTextColor;
    public Color skillSigilIconColor;
    public Color spellBarColor;
    public Color spellTextColor;
    public Color spellInfoTextColor;
    public Color spellSigilIconColor;
    public Color passiveFillColor;
    public Color passiveTextColor;
    public Color passiveSigilIconColor;
    public Color itemTextColor;

    // ---- Combat numbers ----
    public Color combatNumberPhysicalColor;
    public Color combatNumberMagicColor;
    public Color combatNumberTrueDamageColor;
    public Color combatNumberHealColor;
    /// <summary>
    /// Miss and immune results get their own colors, apart from the damage and heal numbers.
    /// </summary>
    public Color combatNumberMissColor;
    public Color combatNumberImmuneColor;
    public Color combatNumberOtherColor;

    // ---- Turn list ----
    public Color turnListAllyColor;
    public Color turnListAllyTextColor;
    public Color turnListEnemyColor;
    public Color turnListEnemyTextColor;
    public Color turnListSkillColor;
    public Color turnListSkillTextColor;
    public Color turnListSpellColor;
    public Color turnListSpellTextColor;
    public Color turnListCcColor;
    /// <summary>
    /// The only turn-list entry with no paired text color.
    /// </summary>
    public Color turnListNewColor;
}
