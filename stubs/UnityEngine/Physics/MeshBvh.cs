// Stand-in for the Unity engine (UnityEngine): a bounding-volume tree over a mesh's triangles, so ray casts against large mesh colliders stay fast.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal sealed class MeshBvh
    {
        // Built from these exact arrays; the mesh replaces (never edits) them, so a changed mesh gets a new tree.
        private readonly Vector3[] m_Vertices;
        private readonly List<int[]> m_SubMeshes;
        private readonly float[] m_Tri;   // 9 floats (three corners) per triangle, in tree order
        private readonly int[] m_Face;    // the mesh's triangle index of each slot
        private readonly float[] m_Box;   // 6 floats (min, max) per node
        private readonly int[] m_A, m_N;  // leaf: first slot and count; inner: right child (left is next) and 0
        private int m_Nodes;

        internal static MeshBvh For(Mesh mesh)
        {
            var bvh = mesh.m_Bvh;
            if (bvh == null || bvh.m_Vertices != mesh.m_Vertices || bvh.m_SubMeshes != mesh.m_SubMeshes) mesh.m_Bvh = bvh = new MeshBvh(mesh);
            return bvh;
        }

        private MeshBvh(Mesh mesh)
        {
            m_Vertices = mesh.m_Vertices;
            m_SubMeshes = mesh.m_SubMeshes;
            var corners = new List<int>();
            foreach (var t in m_SubMeshes) for (int i = 0; i + 2 < t.Length; i += 3) corners.AddRange(new[] { t[i], t[i + 1], t[i + 2] });
            int n = corners.Count / 3;
            var order = new int[n];
            var centre = new float[n * 3];
            for (int f = 0; f < n; f++)
            {
                order[f] = f;
                for (int k = 0; k < 3; k++)
                {
                    var v = m_Vertices[corners[f * 3 + k]];
                    centre[f * 3] += v.x / 3f; centre[f * 3 + 1] += v.y / 3f; centre[f * 3 + 2] += v.z / 3f;
                }
            }
            m_Box = new float[Math.Max(1, 2 * n) * 6];
            m_A = new int[Math.Max(1, 2 * n)];
            m_N = new int[m_A.Length];
            Build(order, centre, corners, 0, n, new float[n]);
            m_Tri = new float[n * 9];
            m_Face = order;
            for (int s = 0; s < n; s++)
                for (int k = 0; k < 3; k++)
                {
                    var v = m_Vertices[corners[order[s] * 3 + k]];
                    m_Tri[s * 9 + k * 3] = v.x; m_Tri[s * 9 + k * 3 + 1] = v.y; m_Tri[s * 9 + k * 3 + 2] = v.z;
                }
        }

        private void Build(int[] order, float[] centre, List<int> corners, int lo, int hi, float[] keys)
        {
            int node = m_Nodes++;
            float[] b = { float.MaxValue, float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, float.MinValue };
            float[] c = (float[])b.Clone();
            for (int s = lo; s < hi; s++)
            {
                int f = order[s];
                for (int k = 0; k < 3; k++)
                {
                    var v = m_Vertices[corners[f * 3 + k]];
                    b[0] = Math.Min(b[0], v.x); b[1] = Math.Min(b[1], v.y); b[2] = Math.Min(b[2], v.z);
                    b[3] = Math.Max(b[3], v.x); b[4] = Math.Max(b[4], v.y); b[5] = Math.Max(b[5], v.z);
                }
                for (int a = 0; a < 3; a++) { c[a] = Math.Min(c[a], centre[f * 3 + a]); c[a + 3] = Math.Max(c[a + 3], centre[f * 3 + a]); }
            }
            Array.Copy(b, 0, m_Box, node * 6, 6);
            if (hi - lo <= 4) { m_A[node] = lo; m_N[node] = hi - lo; return; }
            int axis = 0;
            for (int a = 1; a < 3; a++) if (c[a + 3] - c[a] > c[axis + 3] - c[axis]) axis = a;
            for (int s = lo; s < hi; s++) keys[s] = centre[order[s] * 3 + axis];
            Array.Sort(keys, order, lo, hi - lo);
            int mid = (lo + hi) / 2;
            Build(order, centre, corners, lo, mid, keys);
            m_A[node] = m_Nodes;
            Build(order, centre, corners, mid, hi, keys);
        }

        /// <summary>Nearest front face (det &gt; 0, clockwise seen from the ray) hit by o + t*d with t in [0, tMax]; the normal is local and unnormalized.</summary>
        internal bool Raycast(Vector3 o, Vector3 d, float tMax, out float t, out int face, out Vector3 normal)
        {
            t = tMax; face = -1; normal = default;
            if (m_Face.Length == 0) return false;
            float ix = 1f / d.x, iy = 1f / d.y, iz = 1f / d.z;
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                int node = stack.Pop(), bo = node * 6;
                float t0 = 0f, t1 = t;
                if (!SlabAxis(o.x, ix, m_Box[bo], m_Box[bo + 3], ref t0, ref t1) || !SlabAxis(o.y, iy, m_Box[bo + 1], m_Box[bo + 4], ref t0, ref t1)
                    || !SlabAxis(o.z, iz, m_Box[bo + 2], m_Box[bo + 5], ref t0, ref t1)) continue;
                if (m_N[node] == 0) { stack.Push(m_A[node]); stack.Push(node + 1); continue; }
                for (int s = m_A[node], end = s + m_N[node]; s < end; s++)
                {
                    int p = s * 9;
                    float ax = m_Tri[p], ay = m_Tri[p + 1], az = m_Tri[p + 2];
                    float e1x = m_Tri[p + 3] - ax, e1y = m_Tri[p + 4] - ay, e1z = m_Tri[p + 5] - az;
                    float e2x = m_Tri[p + 6] - ax, e2y = m_Tri[p + 7] - ay, e2z = m_Tri[p + 8] - az;
                    float px = d.y * e2z - d.z * e2y, py = d.z * e2x - d.x * e2z, pz = d.x * e2y - d.y * e2x;
                    float det = e1x * px + e1y * py + e1z * pz;
                    // Back faces are always skipped here. Unity skips them only while
                    // Physics.queriesHitBackfaces is false, its default.
                    if (det <= 0f) continue;
                    float sx = o.x - ax, sy = o.y - ay, sz = o.z - az;
                    float u = sx * px + sy * py + sz * pz;
                    if (u < 0f || u > det) continue;
                    float qx = sy * e1z - sz * e1y, qy = sz * e1x - sx * e1z, qz = sx * e1y - sy * e1x;
                    float w = d.x * qx + d.y * qy + d.z * qz;
                    if (w < 0f || u + w > det) continue;
                    float th = (e2x * qx + e2y * qy + e2z * qz) / det;
                    if (th < 0f || th > t) continue;
                    t = th; face = m_Face[s];
                    normal = new Vector3(e1y * e2z - e1z * e2y, e1z * e2x - e1x * e2z, e1x * e2y - e1y * e2x);
                }
            }
            return face >= 0;
        }

        private static bool SlabAxis(float o, float inv, float min, float max, ref float t0, ref float t1)
        {
            if (float.IsInfinity(inv)) return o >= min && o <= max;
            float a = (min - o) * inv, b = (max - o) * inv;
            if (a > b) (a, b) = (b, a);
            if (a > t0) t0 = a;
            if (b < t1) t1 = b;
            return t0 <= t1;
        }
    }
}
