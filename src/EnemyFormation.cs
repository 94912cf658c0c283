using System;
using System.Collections.Generic;

/// <summary>
/// One enemy's occupied cell within a formation, given by row and column on the battle grid.
/// </summary>
[Serializable]
public class EnemyFormationEntry
{
    /// <summary>
    /// Refers to an enemy definition by id.
    /// </summary>
    public string enemyId;
    public int row;
    public int column;
}

/// <summary>
/// A named pack of enemies with exact positions.
/// </summary>
[Serializable]
public class EnemyFormation
{
    public string id;

    /// <summary>
    /// Each entry gives its own row and column, so list order does not set placement.
    /// </summary>
    public List<EnemyFormationEntry> enemies;

}
