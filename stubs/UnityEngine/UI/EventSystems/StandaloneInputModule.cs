// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// The mouse, keyboard and pad module. Each frame: the selected object gets its update event,
    /// then (while the event system sends navigation) a move, submit or cancel from the keys, then
    /// the mouse's hover, press, click, drag and wheel events.
    /// </summary>
    public class StandaloneInputModule : BaseInputModule
    {
        const float FirstRepeat = 0.5f;     // a held direction moves again after this long...
        const float NextRepeats = 0.1f;     // ...then this often
        const float DoubleClickTime = 0.3f;
        const float DragStart = 10f;        // pixels a pressed pointer moves before it drags

        BaseInput m_Keys;
        // One record per mouse button (left, right, middle); the left one also keeps the hover.
        PointerEventData[] m_Mouse;
        readonly GameObject[] m_LastPressed = new GameObject[3];
        MoveDirection m_Held = MoveDirection.None;
        float m_NextMove;

        /// <summary>A device read in place of UnityEngine.Input (the harness's hands).</summary>
        public BaseInput inputOverride { get; set; }

        BaseInput Device
        {
            get
            {
                if (inputOverride != null) return inputOverride;
                if (m_Keys == null) m_Keys = gameObject.AddComponent<BaseInput>();
                return m_Keys;
            }
        }

        // The pointer leaves whatever it was over and the selection is dropped.
        internal override void Stopped()
        {
            if (m_Mouse != null)
                foreach (var p in m_Mouse) Hover(p, null);
            m_Mouse = null;
            eventSystem.SetSelectedGameObject(null);
        }

        internal override bool PointerIsOverSomething => m_Mouse != null && m_Mouse[0].pointerEnter != null;

        internal override void Process()
        {
            var es = eventSystem;
            bool used = Send(es.currentSelectedGameObject, ExecuteEvents.updateSelectedHandler);
            if (es.sendNavigationEvents && !used && !Navigate())
            {
                if (Device.GetButtonDown("Submit")) Send(es.currentSelectedGameObject, ExecuteEvents.submitHandler);
                if (Device.GetButtonDown("Cancel")) Send(es.currentSelectedGameObject, ExecuteEvents.cancelHandler);
            }
            if (Device.mousePresent) ProcessMouse();
        }

        bool Send<T>(GameObject target, ExecuteEvents.EventFunction<T> handler) where T : IEventSystemHandler
        {
            if (target == null) return false;
            var data = new BaseEventData(eventSystem);
            ExecuteEvents.Execute(target, data, handler);
            return data.used;
        }

        // A direction sends a move to the selection when first pushed, and again while held.
        bool Navigate()
        {
            var axes = new Vector2(Device.GetAxisRaw("Horizontal"), Device.GetAxisRaw("Vertical"));
            var dir = DirectionOf(axes);
            if (dir == MoveDirection.None) { m_Held = MoveDirection.None; return false; }
            float now = Time.unscaledTime;
            if (dir == m_Held && now < m_NextMove) return false;
            m_NextMove = now + (dir == m_Held ? NextRepeats : FirstRepeat);
            m_Held = dir;
            var data = new AxisEventData(eventSystem) { moveVector = axes, moveDir = dir };
            ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, data, ExecuteEvents.moveHandler);
            return data.used;
        }

        // The stronger axis, once it is pushed at least half way.
        static MoveDirection DirectionOf(Vector2 v)
        {
            if (Mathf.Abs(v.x) >= Mathf.Abs(v.y))
                return v.x >= 0.5f ? MoveDirection.Right : v.x <= -0.5f ? MoveDirection.Left : MoveDirection.None;
            return v.y >= 0.5f ? MoveDirection.Up : v.y <= -0.5f ? MoveDirection.Down : MoveDirection.None;
        }

        // ---- the mouse ----

        void ProcessMouse()
        {
            var es = eventSystem;
            Vector2 at = Device.mousePosition;
            if (m_Mouse == null)
            {
                m_Mouse = new PointerEventData[3];
                for (int b = 0; b < 3; b++)
                    m_Mouse[b] = new PointerEventData(es) { button = (PointerEventData.InputButton)b, position = at };
            }
            var left = m_Mouse[0];
            var hits = new List<RaycastResult>();
            es.RaycastAll(new PointerEventData(es) { position = at }, hits);
            var top = hits.Find(h => h.gameObject != null);
            foreach (var p in m_Mouse)
            {
                p.Reset();
                p.delta = at - p.position;
                p.position = at;
                p.scrollDelta = Device.mouseScrollDelta;
                p.pointerCurrentRaycast = top;
                if (p != left) p.pointerEnter = left.pointerEnter;
            }

            for (int b = 0; b < 3; b++)
            {
                PressAndRelease(m_Mouse[b], b);
                if (b == 0) Hover(left, top.gameObject);
                Drag(m_Mouse[b]);
            }
            if (left.scrollDelta != Vector2.zero)
                ExecuteEvents.ExecuteHierarchy(top.gameObject, left, ExecuteEvents.scrollHandler);
        }

        // Moves the hover to the target: what the pointer left (the old target and its parents) gets
        // OnPointerExit, what it came into OnPointerEnter; a moving pointer sends OnPointerMove.
        static void Hover(PointerEventData p, GameObject target)
        {
            bool moving = p.delta != Vector2.zero;
            if (target != null && target == p.pointerEnter)
            {
                if (moving)
                    foreach (var go in p.hovered.ToArray()) ExecuteEvents.Execute(go, p, ExecuteEvents.pointerMoveHandler);
                return;
            }
            var now = new List<GameObject>();
            for (var t = target != null ? target.transform : null; t != null; t = t.parent) now.Add(t.gameObject);
            foreach (var go in p.hovered.ToArray())
                if (!now.Contains(go)) ExecuteEvents.Execute(go, p, ExecuteEvents.pointerExitHandler);
            var before = new List<GameObject>(p.hovered);
            p.hovered.Clear();
            p.pointerEnter = target;
            foreach (var go in now)
            {
                p.hovered.Add(go);
                if (before.Contains(go)) continue;
                ExecuteEvents.Execute(go, p, ExecuteEvents.pointerEnterHandler);
                if (moving) ExecuteEvents.Execute(go, p, ExecuteEvents.pointerMoveHandler);
            }
        }

        // A press goes up from the object under the pointer to the first that takes it; letting go
        // over the same clickable object clicks it.
        void PressAndRelease(PointerEventData p, int button)
        {
            var es = eventSystem;
            var over = p.pointerCurrentRaycast.gameObject;
            if (Device.GetMouseButtonDown(button))
            {
                p.eligibleForClick = true;
                p.delta = Vector2.zero;
                p.dragging = false;
                p.useDragThreshold = true;
                p.pressPosition = p.position;
                p.pointerPressRaycast = p.pointerCurrentRaycast;
                // Pressing anything but the selection (or what selects it) drops the selection.
                if (ExecuteEvents.GetEventHandler<ISelectHandler>(over) != es.currentSelectedGameObject)
                    es.SetSelectedGameObject(null, p);

                var clickable = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                var pressed = ExecuteEvents.ExecuteHierarchy(over, p, ExecuteEvents.pointerDownHandler);
                if (pressed == null) pressed = clickable;
                float now = Time.unscaledTime;
                p.clickCount = pressed == m_LastPressed[button] && now - p.clickTime < DoubleClickTime ? p.clickCount + 1 : 1;
                p.clickTime = now;
                m_LastPressed[button] = pressed;
                p.pointerPress = pressed;
                p.pointerClick = clickable;
                p.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
                if (p.pointerDrag != null) ExecuteEvents.Execute(p.pointerDrag, p, ExecuteEvents.initializePotentialDrag);
            }
            if (!Device.GetMouseButtonUp(button)) return;

            ExecuteEvents.Execute(p.pointerPress, p, ExecuteEvents.pointerUpHandler);
            if (p.eligibleForClick && p.pointerClick != null && p.pointerClick == ExecuteEvents.GetEventHandler<IPointerClickHandler>(over))
                ExecuteEvents.Execute(p.pointerClick, p, ExecuteEvents.pointerClickHandler);
            bool dragged = p.dragging && p.pointerDrag != null;
            if (dragged) ExecuteEvents.ExecuteHierarchy(over, p, ExecuteEvents.dropHandler);
            p.eligibleForClick = false;
            p.pointerPress = null;
            p.pointerClick = null;
            if (dragged) ExecuteEvents.Execute(p.pointerDrag, p, ExecuteEvents.endDragHandler);
            p.dragging = false;
            p.pointerDrag = null;
        }

        // A pressed pointer that has moved far enough starts a drag; from then on the press no
        // longer clicks and the drag object follows each move.
        void Drag(PointerEventData p)
        {
            if (p.pointerDrag == null || p.delta == Vector2.zero) return;
            if (!p.dragging)
            {
                if (p.useDragThreshold && (p.position - p.pressPosition).magnitude < DragStart) return;
                ExecuteEvents.Execute(p.pointerDrag, p, ExecuteEvents.beginDragHandler);
                p.dragging = true;
            }
            if (p.pointerPress != p.pointerDrag)
            {
                ExecuteEvents.Execute(p.pointerPress, p, ExecuteEvents.pointerUpHandler);
                p.eligibleForClick = false;
                p.pointerPress = null;
            }
            ExecuteEvents.Execute(p.pointerDrag, p, ExecuteEvents.dragHandler);
        }
    }
}
