// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
namespace UnityEngine.EventSystems
{
    /// <summary>
    /// What turns a frame's input into UI events. The event system on the same object runs the
    /// first of its enabled modules, and tells it when it stops being the one that runs.
    /// </summary>
    public abstract class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem => GetComponent<EventSystem>();

        internal abstract void Process();
        internal virtual void Stopped() { }
        internal virtual bool PointerIsOverSomething => false;
    }
}
