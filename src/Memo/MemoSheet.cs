using System;
using UnityEngine;

namespace BuriedTreasures.Memo
{
    /// <summary>
    /// The Memo card's print surface: the printed treasure map's mesh, given a flat
    /// printable area (<see cref="InkArea"/>) that is shrunk inside the mesh's front-facing
    /// bounds until every edge of it lies on the sheet.
    /// </summary>
    internal sealed class MemoSheet
    {
        /// <summary>
        /// A face counts as front-facing when its unit normal's z is at least this, so faces tilted
        /// more than about 72 degrees from +z are left out.
        /// </summary>
        private const float FrontFacingMin = 0.3f;

        /// <summary>How far in from the card's outer edge the ink must stop.</summary>
        private const float EdgeMargin = 0.008f;

        /// <summary>
        /// How far outside the ink area an edge is checked, so the ink's own edge stays a little
        /// inside the sheet rather than exactly on its rim.
        /// </summary>
        private const float EdgeClearance = 0.0015f;

        /// <summary>How finely an edge is checked against the front-facing triangles.</summary>
        private const float EdgeSampleSpacing = 0.003f;

        /// <summary>How finely the ink's area is shrunk while one of its edges is off the sheet.</summary>
        private const float ShrinkStep = 0.001f;

        /// <summary>The smallest ink area one can shrink, so that fit-inking cannot destroy it.</summary>
        private const float MinInkSize = 0.05f;

        /// <summary>How far past a triangle's edge still counts as over it - barycentric coordinates' slack.</summary>
        private const float BarycentricSlack = 0.0001f;

        /// <summary>
        /// Front-facing triangles as flat vertex triples: entries 3k, 3k+1 and 3k+2 are one
        /// triangle, so the length is always a multiple of three.
        /// </summary>
        private readonly Vector3[] _front;

        /// <summary>
        /// The other properties are set before FitInkArea runs, because the fit queries the sheet
        /// through TrySurfaceZ.
        /// </summary>
        private MemoSheet(Vector3[] front, Rect frontBounds, float topZ, float rightSign, float upSign)
        {
            _front = front;
            TopZ = topZ;
            RightSign = rightSign;
            UpSign = upSign;
            InkArea = FitInkArea(frontBounds);
        }

        /// <summary>Where the drawn map actually is, in the mesh's local xy.</summary>
        public Rect InkArea { get; }

        /// <summary>Whether the holder's right is model +x, or -x...</summary>
        public float RightSign { get; }

        /// <summary>...and whether the model's +y comes out as the holder's up, or down.</summary>
        public float UpSign { get; }

        /// <summary>
        /// The highest z of any front-facing vertex, used as the surface height wherever no
        /// triangle lies under a point.
        /// </summary>
        private float TopZ { get; }

        /// <summary>
        /// The signs only choose how holder directions map onto model axes; the fit itself is done
        /// in model xy. Throws when no triangle faces +z.
        /// </summary>
        public static MemoSheet FromMesh(Mesh mesh, float rightSign, float upSign)
        {
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;

            var front = new System.Collections.Generic.List<Vector3>();
            float minX = float.MaxValue, minY = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;

            for (int i = 0; i < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]];
                Vector3 b = vertices[triangles[i + 1]];
                Vector3 c = vertices[triangles[i + 2]];

                // Only faces that look out towards us (+z).
                Vector3 normal = Vector3.Cross(b - a, c - a);
                // Degenerate triangles are skipped before normalizing, so a zero-length normal
                // never reaches the z test.
                if (normal.sqrMagnitude < 1e-20f || normal.normalized.z < FrontFacingMin)
                    continue;

                foreach (Vector3 vertex in new[] { a, b, c })
                {
                    front.Add(vertex);
                    minX = Mathf.Min(minX, vertex.x);
                    maxX = Mathf.Max(maxX, vertex.x);
                    minY = Mathf.Min(minY, vertex.y);
                    maxY = Mathf.Max(maxY, vertex.y);
                    maxZ = Mathf.Max(maxZ, vertex.z);
                }
            }

            if (front.Count == 0)
                throw new InvalidOperationException("The Memo model has no faces towards the holder (+z).");

            // The bounds cover front-facing vertices only, so back and side faces never widen the
            // start of the fit.
            return new MemoSheet(front.ToArray(), Rect.MinMaxRect(minX, minY, maxX, maxY), maxZ, rightSign, upSign);
        }

        /// <summary>
        /// The top of the map's front at a <paramref name="point"/> in this mesh's local space,
        /// or <see cref="TopZ"/> where the point is not over the sheet.
        /// </summary>
        public float SurfaceZ(Vector2 point)
            => TrySurfaceZ(point, out float z) ? z : TopZ;

        /// <summary>
        /// A point on the <see cref="InkArea"/>: <paramref name="fromLeft"/> m to the
        /// right of its left edge and <paramref name="fromTop"/> m below its top one, as seen
        /// from the holder.
        /// </summary>
        public Vector2 HolderToMesh(float fromLeft, float fromTop)
        {
            Rect area = InkArea;
            // With RightSign negative, the holder's left is model xMax, so distances are taken
            // from that side instead.
            float x = RightSign > 0f ? area.xMin + fromLeft : area.xMax - fromLeft;
            float y = UpSign > 0f ? area.yMax - fromTop : area.yMin + fromTop;
            return new Vector2(x, y);
        }

        private bool TrySurfaceZ(Vector2 p, out float z)
        {
            bool found = false;
            z = float.MinValue;

            for (int i = 0; i < _front.Length; i += 3)
            {
                Vector3 a = _front[i], b = _front[i + 1], c = _front[i + 2];
                // Twice the signed area of the triangle projected onto xy; it is the shared
                // denominator of the barycentric weights.
                float d = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
                if (Mathf.Abs(d) < 1e-12f)
                    continue; // a near-edge-on triangle

                float wa = ((b.y - c.y) * (p.x - c.x) + (c.x - b.x) * (p.y - c.y)) / d;
                float wb = ((c.y - a.y) * (p.x - c.x) + (a.x - c.x) * (p.y - c.y)) / d;
                float wc = 1f - wa - wb;
                if (wa < -BarycentricSlack || wb < -BarycentricSlack || wc < -BarycentricSlack)
                    continue;

                // Where front faces overlap in xy, the topmost surface wins, so ink lies on top
                // rather than underneath.
                z = Mathf.Max(z, wa * a.z + wb * b.z + wc * c.z);
                found = true;
            }

            return found;
        }

        private Rect FitInkArea(Rect frontBounds)
        {
            // Example: bounds 0..0.1 in x start the ink at 0.008..0.092 before any shrinking.
            float xMin = frontBounds.xMin + EdgeMargin;
            float xMax = frontBounds.xMax - EdgeMargin;
            float yMin = frontBounds.yMin + EdgeMargin;
            float yMax = frontBounds.yMax - EdgeMargin;

            // Stops once either side reaches MinInkSize, so a sheet that never clears still keeps
            // an area at least that large rather than shrinking to nothing.
            while (xMax - xMin > MinInkSize && yMax - yMin > MinInkSize)
            {
                // Each side is taken in only if its own edge is off the sheet.
                float left = xMin - EdgeClearance, right = xMax + EdgeClearance;
                float bottom = yMin - EdgeClearance, top = yMax + EdgeClearance;

                bool leftClear = EdgeOnPaper(new Vector2(left, bottom), new Vector2(left, top));
                bool rightClear = EdgeOnPaper(new Vector2(right, bottom), new Vector2(right, top));
                bool bottomClear = EdgeOnPaper(new Vector2(left, bottom), new Vector2(right, bottom));
                bool topClear = EdgeOnPaper(new Vector2(left, top), new Vector2(right, top));

                if (leftClear && rightClear && bottomClear && topClear)
                    break;

                // Only failing sides move, 1 mm per pass, so a sheet cut away on one edge loses
                // ink only there.
                if (!leftClear) xMin += ShrinkStep;
                if (!rightClear) xMax -= ShrinkStep;
                if (!bottomClear) yMin += ShrinkStep;
                if (!topClear) yMax -= ShrinkStep;
            }

            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        /// <summary>Whether an edge of the ink area is on the map's printed sheet, end to end.</summary>
        private bool EdgeOnPaper(Vector2 from, Vector2 to)
        {
            // At least one step, so both end points are always tested. Example: a 0.09 m edge
            // gives 30 steps and 31 samples.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(from, to) / EdgeSampleSpacing));

            for (int i = 0; i <= steps; i++)
            {
                if (!TrySurfaceZ(Vector2.Lerp(from, to, (float)i / steps), out _))
                    return false;
            }

            return true;
        }
    }
}
