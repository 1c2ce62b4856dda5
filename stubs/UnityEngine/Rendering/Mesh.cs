// Stand-in for the Unity engine (UnityEngine): meshes holding their vertex data and triangles per submesh, and the MeshFilter that carries one.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        internal Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Color[] m_Colors = new Color[0];
        private readonly Vector2[][] m_UVs = new Vector2[8][];
        internal List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        internal MeshFilter m_Owner; // the MeshFilter whose own copy this is
        internal MeshBvh m_Bvh;      // ray-cast tree, rebuilt when the arrays are replaced

        public Mesh() { }

        /// <summary>
        /// The format is only stored, so more than 65535 vertices are accepted under UInt16, unlike
        /// Unity, which rejects such vertex data with an error.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true, unlike Unity, where a mesh imported without read/write access reports false
        /// and its vertex data cannot be read from scripts.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = Copy(value); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = Copy(value); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = Copy(value); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = Copy(value); }
        public Vector2[] uv { get => UV(0); set => m_UVs[0] = Copy(value); }
        public Vector2[] uv2 { get => UV(1); set => m_UVs[1] = Copy(value); }

        /// <summary>All submeshes' triangles in order; setting it leaves one submesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var t in m_SubMeshes) all.AddRange(t); return all.ToArray(); }
            // Unlike SetTriangles, this stores indices with no range check. Unity logs an error
            // and ignores an array that references vertices past the vertex count or whose length
            // is not a multiple of three.
            set { m_SubMeshes = new List<int[]> { Copy(value) }; RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                var list = new List<int[]>(m_SubMeshes);
                while (list.Count > Math.Max(value, 0)) list.RemoveAt(list.Count - 1);
                while (list.Count < value) list.Add(new int[0]);
                m_SubMeshes = list;
            }
        }

        private static T[] Copy<T>(T[] source) => source != null ? (T[])source.Clone() : new T[0];
        private Vector2[] UV(int channel) => m_UVs[channel] != null ? (Vector2[])m_UVs[channel].Clone() : new Vector2[0];

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => m_Vertices = Copy(inVertices);
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = inTangents.ToArray();
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => m_UVs[channel] = uvs.ToArray();
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            // As in the engine, bad input is logged and ignored.
            if (submesh < 0 || submesh >= m_SubMeshes.Count) { Debug.LogError($"Failed setting triangles. Submesh index is out of bounds. (mesh '{name}')"); return; }
            var copy = new int[triangles.Length];
            for (int i = 0; i < copy.Length; i++)
            {
                copy[i] = triangles[i] + baseVertex;
                if (copy[i] < 0 || copy[i] >= m_Vertices.Length) { Debug.LogError($"Failed setting triangles. Some indices are referencing out of bounds vertices. (mesh '{name}')"); return; }
            }
            m_SubMeshes = new List<int[]>(m_SubMeshes) { [submesh] = copy };
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();

        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0]; m_Colors = new Color[0];
            for (int i = 0; i < m_UVs.Length; i++) m_UVs[i] = null;
            m_SubMeshes = new List<int[]> { new int[0] };
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Area-weighted average of the face normals around each vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = m_Vertices[tris[i]], face = Vector3.Cross(m_Vertices[tris[i + 1]] - a, m_Vertices[tris[i + 2]] - a);
                    n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        /// <summary>
        /// Does nothing here. In Unity it only hints that the vertex buffers will be updated often.
        /// </summary>
        public void MarkDynamic() { }

        internal Mesh Duplicate()
        {
            var m = new Mesh { name = name + " Instance", indexFormat = indexFormat, bounds = bounds, m_Vertices = m_Vertices, m_Normals = m_Normals,
                m_Tangents = m_Tangents, m_Colors = m_Colors, m_SubMeshes = new List<int[]>(m_SubMeshes) };
            Array.Copy(m_UVs, m.m_UVs, m_UVs.Length);
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }

        /// <summary>On first read, this filter's own copy of the shared mesh, as in the engine.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh != null && !ReferenceEquals(m_Mesh.m_Owner, this)) { m_Mesh = m_Mesh.Duplicate(); m_Mesh.m_Owner = this; }
                return m_Mesh;
            }
            set => m_Mesh = value;
        }
    }
}
