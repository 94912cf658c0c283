/// <summary>
/// A transition whose length in seconds can be read and changed.
/// </summary>
public interface IVariableDurationTransitionEffect
{
    float Duration { get; set; }
}
