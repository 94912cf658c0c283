// A plain stand-in for Unity's Component, Behaviour and MonoBehaviour, written for this game so it runs as a .NET program.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        /// <summary>
        /// The tag is compared as a plain string, so a tag that was never defined just gives false
        /// here, whereas Unity reports an error when asked to compare against a tag that is not
        /// defined.
        /// </summary>
        public bool CompareTag(string t) => m_GameObject.tag == t;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>(false);

        internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.name = value; else base.SetName(value); }

        internal override void DestroyInternal() => StandIn.DestroyComponent(this);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                StandIn.EnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
        // Life-cycle bookkeeping: Awake has run; OnEnable has run without a matching OnDisable.
        internal bool m_Awoken;
        internal bool m_EnableCalled;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;
        internal StandIn.Messages m_Messages;

        public Coroutine StartCoroutine(IEnumerator routine) => CoroutineRunner.Start(this, routine, null);
        public void StopCoroutine(Coroutine routine) => CoroutineRunner.Stop(this, routine);
        public void StopAllCoroutines() => CoroutineRunner.StopAll(this);
    }
}
