using UnityEngine;


/// <summary>
/// Helpers for battle formation layout.
/// 
/// Coordinate convention:
/// - Row controls front/back depth: row 0 = front, increasing row = farther back.
/// - Column controls lateral position.
/// - Enemy and player each anchor at their own origin.
/// </summary>
public static class BattleLayout
{
    public const int DefaultEnemyGridCols = 2;
    public const int DefaultEnemyGridRows = 3;

    // Grid size for enemy positioning. The formation's Lua chooses its roster grid.
    public static int EnemyGridCols { get; private set; } = DefaultEnemyGridCols;
    public static int EnemyGridRows { get; private set; } = DefaultEnemyGridRows;

    public static void UseEnemyGrid(int columns, int rows)
    {
        // Non-positive sizes fall back to the 2 by 3 default, so the slot maths never divides by
        // or multiplies with 0.
        EnemyGridCols = columns > 0 ? columns : DefaultEnemyGridCols;
        EnemyGridRows = rows > 0 ? rows : DefaultEnemyGridRows;
    }

    // Fixed spacing between adjacent slots.
    public const float RowSpacing    = 0.15f;
    public const float ColumnSpacing = 0.15f;

    public const float EnemyRowSpacing = 0.33f;
    public const float EnemyColumnSpacing = 0.3f;

    // Player side. Column steps follow PlayerAngleDeg.
    public static readonly Vector2 PlayerOrigin = new Vector2(0.636f, 0.187f);
    public static readonly float PlayerAngleDeg = 50f;

    // Enemy side. Not an exact mirror of the player side: it uses its own spacing.
    public static readonly Vector2 EnemyOrigin = new Vector2(-1f, 0.15f);

    /// <summary>
    /// Enemy slot positions for the battle camera. Row 0 is the front.
    /// </summary>
    public static Vector2 GetEnemySlotPosition(int row, int column)
    {
        return EnemyOrigin
            + new Vector2(0f, -column * EnemyColumnSpacing)
            + new Vector2((EnemyGridRows - 1 - row) * EnemyRowSpacing, 0f);
    }

    public static Vector2 GetSlotPosition(BattleUnit unit)
    {
        if (unit.Position == null)
        {
            Debug.LogWarning($"Unit {unit.UnitName} has no Position set!");
            return Vector2.zero;
        }

        if (unit.IsEnemy)
        {
            Vector2 origin = EnemyOrigin;
            Vector2 columnDelta = new Vector2(0f, -unit.Position.Column * EnemyColumnSpacing);
            Vector2 rowDelta = new Vector2((EnemyGridRows - 1 - unit.Position.Row) * EnemyRowSpacing, 0f);

            // A custom X replaces only the row offset and a custom Y only the column offset.
            // float.MinValue means unset.
            if (unit.Position.customWorldX != float.MinValue) { origin.x = unit.Position.customWorldX; rowDelta = Vector2.zero; }
            if (unit.Position.customWorldY != float.MinValue) { origin.y = unit.Position.customWorldY; columnDelta = Vector2.zero; }

            return origin + columnDelta + rowDelta;
        }

        return GetPartySlotPosition(unit.Position.Row, unit.Position.Column);
    }

    public static Vector2 GetPartySlotPosition(int row, int column)
    {
        Vector2 columnDelta = new Vector2(Mathf.Cos(PlayerAngleDeg * Mathf.Deg2Rad), -Mathf.Sin(PlayerAngleDeg * Mathf.Deg2Rad)) * ColumnSpacing;
        // Columns step along the 50 degree diagonal, about (0.096, -0.115) each, while rows add
        // only to x.
        return PlayerOrigin + new Vector2(column * columnDelta.x + row * RowSpacing, column * columnDelta.y);
    }

    public static int GetEnemyGridSlot(BattlePosition position)
    {
        // Column-major index with the back row first. Example: on a 3-row grid, row 0 and column 1
        // give 1 * 3 + 2 = 5.
        return position.Column * EnemyGridRows + (EnemyGridRows - 1 - position.Row);
    }
}
