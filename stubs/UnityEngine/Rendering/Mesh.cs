// A plain stand-in for Unity's Mesh and MeshFilter, written for this game so it runs as a .NET program.
// A mesh keeps its vertices, colours and triangles and works out its bounds; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        Color[] m_Colors = Array.Empty<Color>();
        List<int[]> m_Triangles = new List<int[]>();

        public Mesh() { }

        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set { m_Vertices = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone(); }
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored here; in Unity it keeps the vertex attribute layout, which
        /// this stub doesn't track.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Colors = Array.Empty<Color>();
            m_Triangles.Clear();
            bounds = default;
        }

        // Marks the mesh for frequent updates on the graphics card; nothing to do here.
        public void MarkDynamic() { }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        /// <summary>
        /// Unity's two-argument SetTriangles also recalculates bounds, but in this stub bounds
        /// change only through RecalculateBounds, Clear or the bounds setter.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (triangles.Length % 3 != 0) throw new ArgumentException("Triangle index count must be a multiple of 3.");
            foreach (int i in triangles)
                if (i < 0 || i >= m_Vertices.Length) throw new ArgumentException("Triangle index " + i + " is out of bounds of " + m_Vertices.Length + " vertices.");
            while (m_Triangles.Count <= submesh) m_Triangles.Add(Array.Empty<int>());
            m_Triangles[submesh] = (int[])triangles.Clone();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        internal override Object CloneAsset()
        {
            var c = (Mesh)base.CloneAsset();
            c.m_Vertices = (Vector3[])m_Vertices.Clone();
            c.m_Colors = (Color[])m_Colors.Clone();
            c.m_Triangles = new List<int[]>();
            foreach (var t in m_Triangles) c.m_Triangles.Add((int[])t.Clone());
            return c;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
