using System.Collections;

/// <summary>
/// A transition that can also run backwards, bringing a fresh capture of the screen in rather
/// than taking it away.
/// </summary>
public interface IReversibleTransitionEffect : ITransitionEffect
{
    IEnumerator PlayReverse();
}
