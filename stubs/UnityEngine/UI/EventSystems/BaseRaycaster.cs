// A plain stand-in for Unity's UI package, written for this game; not Unity's code.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Finds what lies under a screen point for the event system. Every enabled raycaster is
    /// asked by EventSystem.RaycastAll.
    /// </summary>
    public abstract class BaseRaycaster : UIBehaviour
    {
        internal static readonly List<BaseRaycaster> s_Raycasters = new List<BaseRaycaster>();

        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);

        public abstract Camera eventCamera { get; }

        /// <summary>The sorting order of an overlay canvas, drawn over every camera; else the lowest.</summary>
        internal virtual int OverlayOrder => int.MinValue;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Raycasters.Contains(this)) s_Raycasters.Add(this);
        }

        protected override void OnDisable()
        {
            s_Raycasters.Remove(this);
            base.OnDisable();
        }
    }

    /// <summary>Hits the 3D colliders under the pointer, through the camera on its object.</summary>
    [RequireComponent(typeof(Camera))]
    public class PhysicsRaycaster : BaseRaycaster
    {
        private Camera m_EventCamera;

        public override Camera eventCamera
        {
            get
            {
                if (m_EventCamera == null) m_EventCamera = GetComponent<Camera>();
                return m_EventCamera != null ? m_EventCamera : Camera.main;
            }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var cam = eventCamera;
            if (cam == null) return;
            Ray ray = cam.ScreenPointToRay(eventData.position);
            var hits = new List<RaycastHit>(Physics.RaycastAll(ray));
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            for (int i = 0; i < hits.Count; i++)
            {
                if (hits[i].collider == null) continue;
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = hits[i].collider.gameObject,
                    module = this,
                    distance = hits[i].distance,
                    screenPosition = eventData.position,
                    index = resultAppendList.Count,
                    sortingLayer = 0,
                    sortingOrder = 0,
                });
            }
        }
    }

    /// <summary>Hits the 2D colliders under the pointer, through the camera on its object.</summary>
    [RequireComponent(typeof(Camera))]
    public class Physics2DRaycaster : PhysicsRaycaster
    {
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var cam = eventCamera;
            if (cam == null) return;
            Vector3 world = cam.ScreenToWorldPoint(new Vector3(eventData.position.x, eventData.position.y, cam.nearClipPlane));
            var hits = Physics2D.OverlapPointAll(new Vector2(world.x, world.y));
            foreach (var collider in hits)
            {
                if (collider == null) continue;
                var renderer = collider.GetComponent<SpriteRenderer>();
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = collider.gameObject,
                    module = this,
                    distance = Vector3.Distance(cam.transform.position, collider.transform.position),
                    worldPosition = world,
                    screenPosition = eventData.position,
                    index = resultAppendList.Count,
                    sortingLayer = renderer != null ? renderer.sortingLayerID : 0,
                    sortingOrder = renderer != null ? renderer.sortingOrder : 0,
                });
            }
        }
    }
}
