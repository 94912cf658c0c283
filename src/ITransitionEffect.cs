using System.Collections;

/// <summary>
/// A screen transition that captures the current frame and plays its effect over it.
/// </summary>
public interface ITransitionEffect
{
    /// <summary>Captures the screen, runs the effect and cleans up once it has finished.</summary>
    IEnumerator Play();
}
