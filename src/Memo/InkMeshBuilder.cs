/*
 * Accumulates ink geometry in parallel lists and copies it into a Unity Mesh. Line is the core
 * stroke: it cuts a segment into short steps, drapes both edge vertices of each step onto the
 * paper through the sheet, and stitches them into quads. Polyline, Cross and Check only call Line,
 * while Disc adds an undraped fan at the origin. WriteTo leaves the lists as they are, so a caller
 * must Clear before building a fresh set of strokes, or the old strokes are written again.
 */
using System.Collections.Generic;
using BuriedTreasures.Models;
using UnityEngine;
using UnityEngine.Rendering;
namespace BuriedTreasures.Memo
{
    /// <summary>
    /// Builds a flat triangle mesh out of 2D strokes which lie on the paper.
    /// Every stroke vertex takes the paper's height under it plus a small lift,
    /// and each stroke is a triangle strip with no end caps.
    /// </summary>
    internal sealed class InkMeshBuilder
    {
        private const float MaxStep = 0.005f;

        private readonly MemoSheet _sheet;
        /// <summary>
        /// Vertices, normals and UVs share one index per vertex, and _triangles holds index triples
        /// into them.
        /// </summary>
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Vector3> _normals = new List<Vector3>();
        private readonly List<Vector2> _uvs = new List<Vector2>();
        private readonly List<int> _triangles = new List<int>();

        public InkMeshBuilder(MemoSheet sheet)
        {
            _sheet = sheet;
        }

        public bool IsEmpty => _triangles.Count == 0;

        public void Clear()
        {
            _vertices.Clear();
            _normals.Clear();
            _uvs.Clear();
            _triangles.Clear();
        }

        public void Line(Vector2 a, Vector2 b, float width, float lift, Vector2 uv)
        {
            Vector2 along = b - a;
            float length = along.magnitude;
            // Near-zero segments are skipped, which also keeps the division by length below
            // finite.
            if (length < 1e-6f)
            {
                return;
            }

            // Perpendicular to the segment with length width/2: for a=(0,0), b=(0.012,0) and width
            // 0.004, half is (0,0.012)*(0.002/0.012) = (0,0.002).
            Vector2 half = new Vector2(-along.y, along.x) * (width * 0.5f / length);
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / MaxStep));
            int start = _vertices.Count;

            // Builds steps+1 pairs, with the even index on the +half side and the odd index on the
            // -half side; the example above gives 8 vertices.
            for (int i = 0; i <= steps; i++)
            {
                Vector2 point = a + along * ((float) i / steps);
                AddDraped(point + half, lift, uv);
                AddDraped(point - half, lift, uv);
            }

            for (int i = 0; i < steps; i++)
            {
                // Quad i joins pair i (left, left+1) with pair i+1 (left+2, left+3), so 3 steps
                // give 6 triangles.
                int left = start + 2 * i;
                AddTriangle(left, left + 1, left + 3);
                AddTriangle(left, left + 3, left + 2);
            }
        }

        public void Polyline(IReadOnlyList<Vector2> points, float width, float lift, Vector2 uv)
        {
            // Fewer than two points draw nothing. Each segment is its own strip, so corners get no
            // join geometry.
            for (int i = 0; i < points.Count - 1; i++)
            {
                Line(points[i], points[i + 1], width, lift, uv);
            }
        }

        /// <summary>An X, `size` across.</summary>
        public void Cross(Vector2 center, float size, float width, float lift, Vector2 uv)
        {
            float half = size * 0.5f;
            Line(center + new Vector2(-half, -half), center + new Vector2(half, half), width, lift, uv);
            Line(center + new Vector2(-half, half), center + new Vector2(half, -half), width, lift, uv);
        }

        /// <summary>
        /// A check mark, `size` across. `upSign` follows
        /// <see cref="MemoSheet.UpSign"/> so it opens upwards on the sheet.
        /// </summary>
        public void Check(Vector2 center, float size, float width, float lift, Vector2 uv, float upSign)
        {
            float half = size * 0.5f;
            // With size 1 and upSign 1 the points sit at (-0.5,0), (-0.125,-0.5) and (0.5,0.5)
            // around the center: a short stroke down, then a long one up.
            Vector2[] points =
            {
                center + new Vector2(-half, 0f),
                center + new Vector2(-half * 0.25f, -half * upSign),
                center + new Vector2(half, half * upSign),
            };
            Polyline(points, width, lift, uv);
        }

        /// <summary>
        /// A flat disc on the XY plane with the given radius. Normal faces +Z.
        /// </summary>
        public void Disc(float radius, Vector2 uv, int segments = 16)
        {
            // The fan has a center vertex and then `segments` rim vertices at z 0, none draped.
            // With 16 segments that is 17 vertices and 16 triangles, and the modulo joins the last
            // triangle back to the first rim vertex.
            int centerIndex = _vertices.Count;
            AddVertex(Vector3.zero, uv);

            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                AddVertex(new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f), uv);
            }

            for (int i = 0; i < segments; i++)
            {
                AddTriangle(centerIndex, centerIndex + 1 + i, centerIndex + 1 + (i + 1) % segments);
            }
        }

        public void WriteTo(Mesh mesh)
        {
            // Clearing first means an empty builder leaves the mesh empty rather than holding
            // older ink.
            mesh.Clear();

            if (IsEmpty)
            {
                return;
            }

            List<Vector4> tangents = new List<Vector4>(_normals.Count);
            foreach (Vector3 normal in _normals)
            {
                tangents.Add(MeshTangents.ForNormal(normal));
            }

            // 16-bit indices address only 65536 vertices, so larger builds switch to 32-bit.
            mesh.indexFormat = _vertices.Count > ushort.MaxValue
                ? IndexFormat.UInt32
                : IndexFormat.UInt16;
            mesh.SetVertices(_vertices);
            mesh.SetNormals(_normals);
            mesh.SetTangents(tangents);
            mesh.SetUVs(0, _uvs);
            mesh.SetTriangles(_triangles, 0);
            mesh.RecalculateBounds();
        }

        private void AddDraped(Vector2 point, float lift, Vector2 uv)
        {
            AddVertex(new Vector3(point.x, point.y, _sheet.SurfaceZ(point) + lift), uv);
        }

        private void AddVertex(Vector3 position, Vector2 uv)
        {
            _vertices.Add(position);
            _normals.Add(Vector3.forward);
            _uvs.Add(uv);
        }

        // Every triangle is wound to face +Z.
        private void AddTriangle(int a, int b, int c)
        {
            // The order is chosen from the z of the cross product, which depends only on x and y,
            // so strips face +Z whichever way a line runs. Degenerate triangles with a z of 0 keep
            // their order.
            if (Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]).z < 0f)
            {
                (b, c) = (c, b);
            }

            _triangles.Add(a);
            _triangles.Add(b);
            _triangles.Add(c);
        }
    }
}
