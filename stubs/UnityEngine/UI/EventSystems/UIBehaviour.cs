// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Base of the UI components. The life-cycle messages are protected virtuals here, so the
    /// game's components override them and the engine loop finds them by reflection.
    /// </summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        /// <summary>True while the component is enabled on an active object.</summary>
        public virtual bool IsActive() => isActiveAndEnabled;

        /// <summary>True once the object has been destroyed.</summary>
        public bool IsDestroyed() => this == null;

        /// <summary>Called by the layout code when the RectTransform's size has changed.</summary>
        protected virtual void OnRectTransformDimensionsChange() { }
    }
}
