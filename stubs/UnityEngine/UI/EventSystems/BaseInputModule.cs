// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Turns the input of a frame into events. The event system runs the first module on its
    /// object that wants to run.
    /// </summary>
    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour
    {
        protected List<RaycastResult> m_RaycastResultCache = new List<RaycastResult>();

        private EventSystem m_EventSystem;
        private BaseInput m_InputOverride;
        private BaseInput m_DefaultInput;
        private AxisEventData m_AxisEventData;
        private BaseEventData m_BaseEventData;

        /// <summary>The input read: the override when set, else a BaseInput on this object.</summary>
        public BaseInput input
        {
            get
            {
                if (m_InputOverride != null) return m_InputOverride;
                if (m_DefaultInput == null)
                {
                    foreach (var candidate in GetComponents<BaseInput>())
                    {
                        if (candidate != null && candidate.GetType() == typeof(BaseInput))
                        {
                            m_DefaultInput = candidate;
                            break;
                        }
                    }
                    if (m_DefaultInput == null) m_DefaultInput = gameObject.AddComponent<BaseInput>();
                }
                return m_DefaultInput;
            }
        }

        public BaseInput inputOverride { get => m_InputOverride; set => m_InputOverride = value; }

        protected EventSystem eventSystem
        {
            get
            {
                if (m_EventSystem == null) m_EventSystem = GetComponent<EventSystem>();
                return m_EventSystem;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (eventSystem != null) eventSystem.UpdateModules();
        }

        protected override void OnDisable()
        {
            if (eventSystem != null) eventSystem.UpdateModules();
            base.OnDisable();
        }

        public abstract void Process();

        /// <summary>The nearest hit that has an object.</summary>
        protected static RaycastResult FindFirstRaycast(List<RaycastResult> candidates)
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].gameObject == null) continue;
                return candidates[i];
            }
            return new RaycastResult();
        }

        protected static MoveDirection DetermineMoveDirection(float x, float y) => DetermineMoveDirection(x, y, 0.6f);

        protected static MoveDirection DetermineMoveDirection(float x, float y, float deadZone)
        {
            if (new Vector2(x, y).sqrMagnitude < deadZone * deadZone) return MoveDirection.None;
            if (Mathf.Abs(x) > Mathf.Abs(y)) return x > 0 ? MoveDirection.Right : MoveDirection.Left;
            return y > 0 ? MoveDirection.Up : MoveDirection.Down;
        }

        /// <summary>The nearest object that is a parent of (or is) both.</summary>
        protected static GameObject FindCommonRoot(GameObject g1, GameObject g2)
        {
            if (g1 == null || g2 == null) return null;
            for (Transform t1 = g1.transform; t1 != null; t1 = t1.parent)
            {
                for (Transform t2 = g2.transform; t2 != null; t2 = t2.parent)
                {
                    if (t1 == t2) return t1.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Moves the pointer's hover to a new object: exits go to the old object and its parents
        /// below the common root, enters to the new object and its parents below it. While the
        /// hover stays, a moving pointer sends OnPointerMove to everything hovered.
        /// </summary>
        protected void HandlePointerExitAndEnter(PointerEventData currentPointerData, GameObject newEnterTarget)
        {
            if (newEnterTarget == null || currentPointerData.pointerEnter == null)
            {
                foreach (var hovered in currentPointerData.hovered.ToArray())
                    ExecuteEvents.Execute(hovered, currentPointerData, ExecuteEvents.pointerExitHandler);
                currentPointerData.hovered.Clear();
                if (newEnterTarget == null)
                {
                    currentPointerData.pointerEnter = null;
                    return;
                }
            }

            if (currentPointerData.pointerEnter == newEnterTarget && newEnterTarget != null)
            {
                if (currentPointerData.IsPointerMoving())
                {
                    foreach (var hovered in currentPointerData.hovered.ToArray())
                        ExecuteEvents.Execute(hovered, currentPointerData, ExecuteEvents.pointerMoveHandler);
                }
                return;
            }

            GameObject commonRoot = FindCommonRoot(currentPointerData.pointerEnter, newEnterTarget);

            if (currentPointerData.pointerEnter != null)
            {
                for (Transform t = currentPointerData.pointerEnter.transform; t != null; t = t.parent)
                {
                    if (commonRoot != null && commonRoot.transform == t) break;
                    ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerExitHandler);
                    currentPointerData.hovered.Remove(t.gameObject);
                }
            }

            currentPointerData.pointerEnter = newEnterTarget;
            if (newEnterTarget != null)
            {
                for (Transform t = newEnterTarget.transform; t != null && t.gameObject != commonRoot; t = t.parent)
                {
                    ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerEnterHandler);
                    if (currentPointerData.IsPointerMoving())
                        ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerMoveHandler);
                    currentPointerData.hovered.Add(t.gameObject);
                }
            }
        }

        protected virtual AxisEventData GetAxisEventData(float x, float y, float moveDeadZone)
        {
            if (m_AxisEventData == null) m_AxisEventData = new AxisEventData(eventSystem);
            m_AxisEventData.Reset();
            m_AxisEventData.moveVector = new Vector2(x, y);
            m_AxisEventData.moveDir = DetermineMoveDirection(x, y, moveDeadZone);
            return m_AxisEventData;
        }

        protected virtual BaseEventData GetBaseEventData()
        {
            if (m_BaseEventData == null) m_BaseEventData = new BaseEventData(eventSystem);
            m_BaseEventData.Reset();
            return m_BaseEventData;
        }

        public virtual bool IsPointerOverGameObject(int pointerId) => false;

        public virtual bool ShouldActivateModule() => enabled && gameObject.activeInHierarchy;

        public virtual void DeactivateModule() { }

        public virtual void ActivateModule() { }

        public virtual void UpdateModule() { }

        public virtual bool IsModuleSupported() => true;
    }
}
