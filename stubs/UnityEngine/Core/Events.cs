// A plain stand-in for Unity's UnityEvent and UnityAction, written for this game so it runs as a .NET program.
// Listeners added while a prefab is being built count as wired in the editor: they are persistent, are copied
// (pointed at the clone) by Instantiate and survive RemoveAllListeners; the others are runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> m_Persistent = new List<Delegate>();
        internal readonly List<Delegate> m_Runtime = new List<Delegate>();

        protected void AddDelegate(Delegate d)
        {
            if (d == null) return;
            if (StandIn.BuildingPrefab) m_Persistent.Add(d); else m_Runtime.Add(d);
        }
        protected void RemoveDelegate(Delegate d)
        {
            int i = m_Runtime.LastIndexOf(d);
            if (i >= 0) m_Runtime.RemoveAt(i);
        }
        public void RemoveAllListeners() => m_Runtime.Clear();

        protected Delegate[] Listeners()
        {
            var all = new Delegate[m_Persistent.Count + m_Runtime.Count];
            m_Persistent.CopyTo(all, 0);
            m_Runtime.CopyTo(all, m_Persistent.Count);
            return all;
        }

        internal void CopyPersistentTo(UnityEventBase other, Func<Delegate, Delegate> retarget)
        {
            foreach (var d in m_Persistent) other.m_Persistent.Add(retarget(d));
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction call) => AddDelegate(call);
        public void RemoveListener(UnityAction call) => RemoveDelegate(call);
        public void Invoke()
        {
            foreach (UnityAction a in Listeners())
            {
                a();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0> call) => AddDelegate(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveDelegate(call);
        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> a in Listeners())
            {
                a(arg0);
            }
        }
    }
}
