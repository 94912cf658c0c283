/// <summary>
/// Slide transition whose Direction is one unit along negative x.
/// </summary>
public class SlideLeftTransition : SlideTransitionBase
{
    protected override UnityEngine.Vector2 Direction => UnityEngine.Vector2.left;
}
