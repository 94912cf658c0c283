using System;
using UnityEngine;

/// <summary>
/// Explicit battler location: side, row, column. Front row is Row == 0; back row is Row != 0.
/// </summary>
[Serializable]
public class BattlePosition
{
    public Side Side;
    /// <summary>
    /// Any nonzero row counts as back row here, including the middle rows of a deeper enemy grid.
    /// </summary>
    public int Row;
    public int Column;

    /// <summary>
    /// float.MinValue stands for no custom world position.
    /// </summary>
    public float customWorldX = float.MinValue;
    public float customWorldY = float.MinValue;

    public BattlePosition(Side side, int row, int column, float customWorldX = float.MinValue, float customWorldY = float.MinValue)
    {
        Side = side;
        Row = row;
        Column = column;
        this.customWorldX = customWorldX;
        this.customWorldY = customWorldY;
    }

    public bool IsFrontRow() => Row == 0;
    public bool IsBackRow() => Row != 0;
}
