/// <summary>
/// A row the player changes with left and right while the cursor rests on it (a slider, a
/// chooser), instead of moving the cursor sideways.
/// </summary>
public interface IHorizontalAdjustable
{
    /// <summary>-1 for left, +1 for right.</summary>
    void Adjust(int direction);
}
