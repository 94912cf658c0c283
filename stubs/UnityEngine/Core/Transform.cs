// A plain stand-in for Unity's Transform, written for this game so it runs as a .NET program.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        internal virtual void CopyFrom(Transform o)
        {
            m_LocalPosition = o.m_LocalPosition; m_LocalRotation = o.m_LocalRotation; m_LocalScale = o.m_LocalScale;
            m_Parent = o.m_Parent;
            m_Children.AddRange(o.m_Children);
            foreach (var c in m_Children) c.m_Parent = this;
            if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(o)] = this;
        }

        internal virtual void CopyLocalValues(Transform o)
        {
            m_LocalPosition = o.m_LocalPosition; m_LocalRotation = o.m_LocalRotation; m_LocalScale = o.m_LocalScale;
        }

        // Attaches a fresh clone without any life-cycle messages (the cloner sends them afterwards).
        internal void SetParentSilently(Transform p)
        {
            m_Parent = p;
            if (p != null) p.m_Children.Add(this);
            else StandIn.AddRoot(m_GameObject, -1);
        }

        // ---- local values ----
        public virtual Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => m_LocalRotation = Quaternion.Euler(value); }

        // ---- world values ----
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPosition, m_LocalRotation, m_LocalScale);
                return m_Parent != null ? m_Parent.localToWorldMatrix * m : m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => m_Parent != null ? m_Parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = m_Parent != null ? m_Parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => m_Parent != null ? m_Parent.rotation * m_LocalRotation : m_LocalRotation;
            set => m_LocalRotation = m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * value : value;
        }
        /// <summary>
        /// This stub multiplies the parent's scale by the local scale axis by axis and ignores
        /// rotation. Unity derives lossyScale from the world matrix, so under a rotated,
        /// non-uniformly scaled parent the two results can differ.
        /// </summary>
        public Vector3 lossyScale => m_Parent != null ? Vector3.Scale(m_Parent.lossyScale, m_LocalScale) : m_LocalScale;

        /// <summary>
        /// The right setter here builds the rotation with Quaternion.LookRotation from cross
        /// products with Vector3.up, unlike Unity, which sets rotation to
        /// Quaternion.FromToRotation(Vector3.right, value). The roll about the new right axis can
        /// therefore differ from Unity's.
        /// </summary>
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.LookRotation(Vector3.Cross(value, Vector3.up) == Vector3.zero ? Vector3.forward : Vector3.Cross(value, Vector3.up), Vector3.Cross(Vector3.Cross(value, Vector3.up), value)); }
        /// <summary>
        /// The up setter here builds the rotation with Quaternion.LookRotation from the cross
        /// product of Vector3.right and the value, unlike Unity, which sets rotation to
        /// Quaternion.FromToRotation(Vector3.up, value).
        /// </summary>
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.right, value) == Vector3.zero ? Vector3.forward : Vector3.Cross(Vector3.right, value), value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { rotation = rot; position = pos; }
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) m_LocalRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // ---- hierarchy ----
        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (m_Destroyed || p == m_Parent) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot set the parent of " + name + " to one of its own children."); return; }
            Vector3 wp = default, ws = default; Quaternion wr = default;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            var go = m_GameObject;
            bool before = go.activeInHierarchy;
            var old = m_Parent;
            int oldScene = root.m_GameObject.m_SceneHandle;
            if (old != null) old.m_Children.Remove(this);
            else StandIn.RemoveRoot(go);
            m_Parent = p;
            if (p != null) { p.m_Children.Add(this); go.m_PrefabAsset = false; }
            else StandIn.AddRoot(go, oldScene);
            if (worldPositionStays)
            {
                rotation = wr;
                if (m_Parent != null)
                {
                    Vector3 ps = m_Parent.lossyScale;
                    m_LocalScale = new Vector3(ps.x != 0 ? ws.x / ps.x : ws.x, ps.y != 0 ? ws.y / ps.y : ws.y, ps.z != 0 ? ws.z / ps.z : ws.z);
                }
                else m_LocalScale = ws;
                position = wp;
            }
            bool after = go.activeInHierarchy;
            if (before != after) StandIn.HierarchyActiveChanged(go, after);
            if (old != null) StandIn.ChildrenChanged(old);
            if (p != null) StandIn.ChildrenChanged(p);
        }

        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }
        public bool IsChildOf(Transform p)
        {
            if (p == null) return false;
            for (var t = this; t != null; t = t.m_Parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in cur.m_Children) if (c.name == part && !c.m_Destroyed) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        List<Transform> Siblings => m_Parent != null ? m_Parent.m_Children : StandIn.RootTransforms(this);
        public int GetSiblingIndex() { var s = Siblings; return s == null ? 0 : s.IndexOf(this); }
        public void SetSiblingIndex(int index)
        {
            var s = Siblings; if (s == null) return;
            s.Remove(this);
            if (index < 0) index = 0;
            if (index > s.Count) index = s.Count;
            s.Insert(index, this);
            if (m_Parent != null) StandIn.ChildrenChanged(m_Parent);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() { var s = Siblings; SetSiblingIndex(s == null ? 0 : s.Count); }

        public IEnumerator GetEnumerator() => new ChildEnumerator(this);
        sealed class ChildEnumerator : IEnumerator
        {
            readonly Transform t; int i = -1;
            public ChildEnumerator(Transform t) { this.t = t; }
            public object Current => t.GetChild(i);
            public bool MoveNext() => ++i < t.childCount;
            public void Reset() => i = -1;
        }
    }

    public enum Space { World = 0, Self = 1 }

    public class UnityException : System.Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}
