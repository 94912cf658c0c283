// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Holds the selection and runs the input module each frame. The first enabled event system is
    /// the current one.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_EventSystems = new List<EventSystem>();

        [SerializeField] private GameObject m_FirstSelected;
        [SerializeField] private bool m_sendNavigationEvents = true;
        [SerializeField] private int m_DragThreshold = 10;

        private GameObject m_CurrentSelected;
        private bool m_SelectionGuard;
        private BaseInputModule m_CurrentInputModule;
        private readonly List<BaseInputModule> m_SystemInputModules = new List<BaseInputModule>();

        public static EventSystem current
        {
            get => s_EventSystems.Count > 0 ? s_EventSystems[0] : null;
            set
            {
                int index = s_EventSystems.IndexOf(value);
                if (index > 0)
                {
                    s_EventSystems.RemoveAt(index);
                    s_EventSystems.Insert(0, value);
                }
            }
        }

        public bool sendNavigationEvents { get => m_sendNavigationEvents; set => m_sendNavigationEvents = value; }
        public int pixelDragThreshold { get => m_DragThreshold; set => m_DragThreshold = value; }
        public GameObject firstSelectedGameObject { get => m_FirstSelected; set => m_FirstSelected = value; }
        public GameObject currentSelectedGameObject => m_CurrentSelected;
        public BaseInputModule currentInputModule => m_CurrentInputModule;
        public bool alreadySelecting => m_SelectionGuard;
        public bool isFocused => true;

        /// <summary>Collects the input modules on this object again.</summary>
        public void UpdateModules()
        {
            m_SystemInputModules.Clear();
            foreach (var module in GetComponents<BaseInputModule>())
            {
                if (module != null && module.IsActive())
                    m_SystemInputModules.Add(module);
            }
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        /// <summary>
        /// Makes the object the selection: the old one gets OnDeselect, the new one OnSelect.
        /// Selecting again while a selection is under way is refused.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }

            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected) return;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                m_SelectionGuard = false;
            }
        }

        /// <summary>
        /// Asks every enabled raycaster what lies under the pointer, nearest first: higher sort
        /// order first, then the graphic drawn last, then the nearest.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var raycaster in BaseRaycaster.s_Raycasters.ToArray())
            {
                if (raycaster == null || !raycaster.IsActive()) continue;
                raycaster.Raycast(eventData, raycastResults);
            }
            raycastResults.Sort(RaycastComparer);
        }

        private static int RaycastComparer(RaycastResult lhs, RaycastResult rhs)
        {
            if (lhs.module != rhs.module)
            {
                var lhsCam = lhs.module != null ? lhs.module.eventCamera : null;
                var rhsCam = rhs.module != null ? rhs.module.eventCamera : null;
                if (lhsCam != null && rhsCam != null && lhsCam.depth != rhsCam.depth)
                    return rhsCam.depth.CompareTo(lhsCam.depth);
                int lp = lhs.module != null ? lhs.module.sortOrderPriority : int.MinValue;
                int rp = rhs.module != null ? rhs.module.sortOrderPriority : int.MinValue;
                if (lp != rp) return rp.CompareTo(lp);
                lp = lhs.module != null ? lhs.module.renderOrderPriority : int.MinValue;
                rp = rhs.module != null ? rhs.module.renderOrderPriority : int.MinValue;
                if (lp != rp) return rp.CompareTo(lp);
            }
            if (lhs.sortingLayer != rhs.sortingLayer) return rhs.sortingLayer.CompareTo(lhs.sortingLayer);
            if (lhs.sortingOrder != rhs.sortingOrder) return rhs.sortingOrder.CompareTo(lhs.sortingOrder);
            if (lhs.depth != rhs.depth && lhs.module != null && lhs.module == rhs.module)
                return rhs.depth.CompareTo(lhs.depth);
            if (lhs.distance != rhs.distance) return lhs.distance.CompareTo(rhs.distance);
            return lhs.index.CompareTo(rhs.index);
        }

        /// <summary>True when the mouse pointer is over an object of the UI.</summary>
        public bool IsPointerOverGameObject() => IsPointerOverGameObject(PointerInputModule.kMouseLeftId);

        public bool IsPointerOverGameObject(int pointerId)
            => m_CurrentInputModule != null && m_CurrentInputModule.IsPointerOverGameObject(pointerId);

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_EventSystems.Contains(this)) s_EventSystems.Add(this);
        }

        protected override void OnDisable()
        {
            if (m_CurrentInputModule != null)
            {
                m_CurrentInputModule.DeactivateModule();
                m_CurrentInputModule = null;
            }
            s_EventSystems.Remove(this);
            base.OnDisable();
        }

        /// <summary>
        /// Each frame the current event system picks the first of its modules that wants to run
        /// and lets it process the input.
        /// </summary>
        protected virtual void Update()
        {
            if (current != this) return;

            UpdateModules();
            foreach (var module in m_SystemInputModules)
                module.UpdateModule();

            BaseInputModule next = null;
            foreach (var module in m_SystemInputModules)
            {
                if (module.IsModuleSupported() && module.ShouldActivateModule())
                {
                    next = module;
                    break;
                }
            }

            if (next != m_CurrentInputModule)
            {
                // A module switched off (as the game's cursor navigators do while they drive the
                // selection themselves) leaves the selection where it is.
                if (m_CurrentInputModule != null && next != null) m_CurrentInputModule.DeactivateModule();
                m_CurrentInputModule = next;
                if (m_CurrentInputModule != null) m_CurrentInputModule.ActivateModule();
            }

            if (m_CurrentInputModule != null) m_CurrentInputModule.Process();
        }
    }
}
