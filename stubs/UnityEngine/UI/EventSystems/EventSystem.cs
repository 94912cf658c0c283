// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Holds the selection and runs an input module each frame. The event system enabled first
    /// is the current one. It runs after the scripts of the default order, so an input module
    /// that one of them switches on or off in its Update is heeded in the same frame.
    /// </summary>
    [DefaultExecutionOrder(1)]
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Enabled = new List<EventSystem>();

        GameObject m_Selected;
        bool m_Selecting;
        BaseInputModule m_Running;

        public static EventSystem current => s_Enabled.Count > 0 ? s_Enabled[0] : null;

        public bool sendNavigationEvents { get; set; } = true;
        public GameObject currentSelectedGameObject => m_Selected;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        /// <summary>
        /// The old selection gets OnDeselect, the new one OnSelect. A selection asked for from
        /// inside those handlers is refused.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData data)
        {
            if (m_Selecting)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            if (selected == m_Selected) return;
            m_Selecting = true;
            try
            {
                ExecuteEvents.Execute(m_Selected, data, ExecuteEvents.deselectHandler);
                m_Selected = selected;
                ExecuteEvents.Execute(m_Selected, data, ExecuteEvents.selectHandler);
            }
            finally { m_Selecting = false; }
        }

        /// <summary>Everything under the pointer that the enabled raycasters hit, the front-most first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var raycaster in BaseRaycaster.s_Raycasters.ToArray())
                if (raycaster != null && raycaster.IsActive()) raycaster.Raycast(eventData, raycastResults);
            raycastResults.Sort(FrontFirst);
        }

        // Between raycasters: the camera drawn later, then the overlay canvas sorted higher. Then the
        // higher sorting layer and order, the graphic drawn later on the same canvas, the nearer
        // hit, and the order they were found in.
        static int FrontFirst(RaycastResult a, RaycastResult b)
        {
            if (a.module != b.module)
            {
                Camera ca = a.module != null ? a.module.eventCamera : null, cb = b.module != null ? b.module.eventCamera : null;
                if (ca != null && cb != null && ca.depth != cb.depth) return cb.depth.CompareTo(ca.depth);
                int order = Overlay(b).CompareTo(Overlay(a));
                if (order != 0) return order;
            }
            if (a.sortingLayer != b.sortingLayer) return b.sortingLayer.CompareTo(a.sortingLayer);
            if (a.sortingOrder != b.sortingOrder) return b.sortingOrder.CompareTo(a.sortingOrder);
            if (a.module != null && a.module == b.module && a.depth != b.depth) return b.depth.CompareTo(a.depth);
            if (a.distance != b.distance) return a.distance.CompareTo(b.distance);
            return a.index.CompareTo(b.index);
        }

        static int Overlay(RaycastResult r) => r.module != null ? r.module.OverlayOrder : int.MinValue;

        /// <summary>True when the mouse is over an object of the UI.</summary>
        public bool IsPointerOverGameObject() => m_Running != null && m_Running.PointerIsOverSomething;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Enabled.Contains(this)) s_Enabled.Add(this);
        }

        protected override void OnDisable()
        {
            if (m_Running != null) m_Running.Stopped();
            m_Running = null;
            s_Enabled.Remove(this);
            base.OnDisable();
        }

        // The current event system runs the first enabled module on its object.
        protected virtual void Update()
        {
            if (current != this) return;
            BaseInputModule module = null;
            foreach (var m in GetComponents<BaseInputModule>())
                if (m.IsActive()) { module = m; break; }
            Run(module);
            if (m_Running != null) m_Running.Process();
        }

        // A module switched off (as the game's cursor navigators do while they drive the
        // selection themselves) leaves the selection where it is.
        void Run(BaseInputModule module)
        {
            if (module == m_Running) return;
            if (m_Running != null && module != null) m_Running.Stopped();
            m_Running = module;
        }
    }
}
