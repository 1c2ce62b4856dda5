using System.Collections.Generic;
using UnityEngine;

namespace BuriedTreasures.Memo.TreasureMap
{
    /// <summary>
    /// Turns a grid of land/water samples into coastline polygons: drop the stray little
    /// land blobs, trace the boundaries of what's left
    /// (<see cref="TraceLoops"/>), and smooth each boundary to a tolerance
    /// (<see cref="Simplify"/>).
    /// </summary>
    internal static class IslandOutlineTracer
    {
        /// <summary>Trace <paramref name="occ"/> (cell &rarr; land?) into the coastline rings of what's left after dropping stray blobs under <paramref name="minCells"/>.</summary>
        public static List<Vector2[]> Trace(bool[,] occ, float ox, float oz, float cell, int minCells, float epsilon)
        {
            // Changes the caller's grid in place; stray blobs become water before any tracing.
            DropSmallComponents(occ, minCells);

            var results = new List<Vector2[]>();
            foreach (var loop in TraceLoops(occ, ox, oz, cell))
            {
                List<Vector2> ring = Simplify(loop, epsilon);
                if (ring.Count >= 3)
                    results.Add(ring.ToArray());
            }

            return results;
        }

        /// <summary>Zeroes 4-connected land components smaller than <paramref name="minCells"/> cells.</summary>
        private static void DropSmallComponents(bool[,] occ, int minCells)
        {
            int nx = occ.GetLength(0), nz = occ.GetLength(1);
            var labels = new int[nx, nz];
            // Label k is at sizes[k], so index 0 is taken by water and real labels start at 1.
            var sizes = new List<int> { 0 }; // label 0 = unlabelled/water
            var stack = new Stack<int>();
            int[] dx = [1, -1, 0, 0], dz = [0, 0, 1, -1];

            for (int i = 0; i < nx; i++)
            {
                for (int j = 0; j < nz; j++)
                {
                    if (!occ[i, j] || labels[i, j] != 0)
                        continue;

                    int label = sizes.Count, size = 0;
                    labels[i, j] = label;
                    // The cell is packed as i*nz+j, and x and z are recovered by division and
                    // remainder.
                    stack.Push(i * nz + j);

                    while (stack.Count > 0)
                    {
                        // The stack-based fill avoids recursion, which large land masses could run
                        // too deep.
                        int idx = stack.Pop(), x = idx / nz, z = idx % nz;
                        size++;
                        for (int d = 0; d < 4; d++)
                        {
                            int nxi = x + dx[d], nzi = z + dz[d];
                            if (nxi < 0 || nzi < 0 || nxi >= nx || nzi >= nz || !occ[nxi, nzi] || labels[nxi, nzi] != 0)
                                continue;

                            labels[nxi, nzi] = label;
                            stack.Push(nxi * nz + nzi);
                        }
                    }

                    sizes.Add(size);
                }
            }

            for (int i = 0; i < nx; i++)
                for (int j = 0; j < nz; j++)
                    if (occ[i, j] && sizes[labels[i, j]] < minCells)
                        occ[i, j] = false;
        }

        /// <summary>Traces the boundary edges of <paramref name="occ"/> into closed loops (world xz points).</summary>
        private static List<List<Vector2>> TraceLoops(bool[,] occ, float ox, float oz, float cell)
        {
            int nx = occ.GetLength(0), nz = occ.GetLength(1);
            var next = new Dictionary<long, long>();
            // A corner where land touches land only diagonally starts a second edge, kept here.
            var pinched = new Dictionary<long, long>();

            void AddEdge(int ai, int aj, int bi, int bj) =>
                (next.ContainsKey(Key(ai, aj)) ? pinched : next)[Key(ai, aj)] = Key(bi, bj);
            // Positive where the walk a -> b -> c turns toward the land.
            long Turn(long a, long b, long c) => (b / 100000 - a / 100000) * (c % 100000 - b % 100000)
                - (b % 100000 - a % 100000) * (c / 100000 - b / 100000);

            for (int i = 0; i < nx; i++)
            {
                for (int j = 0; j < nz; j++)
                {
                    if (!occ[i, j])
                        continue;

                    // Grid edges count as water, so land touching the border still gets a closed
                    // boundary.
                    bool n = i == 0 || !occ[i - 1, j], s = i == nx - 1 || !occ[i + 1, j];
                    bool w = j == 0 || !occ[i, j - 1], e = j == nz - 1 || !occ[i, j + 1];

                    // Each boundary edge runs between cell corners with land on the same side, so
                    // each corner gets one outgoing edge (two where land touches only diagonally)
                    // and the edges chain into closed loops.
                    if (n) AddEdge(i, j + 1, i, j);
                    if (s) AddEdge(i + 1, j, i + 1, j + 1);
                    if (w) AddEdge(i, j, i + 1, j);
                    if (e) AddEdge(i + 1, j + 1, i, j + 1);
                }
            }

            var loops = new List<List<Vector2>>();
            var visited = new HashSet<(long, long)>();
            foreach (long start in new List<long>(next.Keys))
            {
                if (visited.Contains((start, next[start])))
                    continue;

                var loop = new List<Vector2>();
                long current = start, previous = start;
                while (next.TryGetValue(current, out long to))
                {
                    // Where land touches only diagonally, the edge turning toward the land keeps
                    // each loop to its own land.
                    if (pinched.TryGetValue(current, out long other) && Turn(previous, current, other) > 0)
                        to = other;
                    if (!visited.Add((current, to)))
                        break;
                    // Decodes Key, which holds up to 100000 corners along j.
                    int i = (int)(current / 100000), j = (int)(current % 100000);
                    loop.Add(new Vector2(ox + i * cell, oz + j * cell));
                    previous = current;
                    current = to;
                }

                // A walk shorter than a single cell's four corners is not a ring of its own.
                if (loop.Count >= 4)
                    loops.Add(loop);
            }

            return loops;
        }

        /// <summary>
        /// Ramer-Douglas-Peucker over a closed loop, split at the vertex farthest from the
        /// first so a small ring can't collapse into a 2-vertex sliver.
        /// </summary>
        private static List<Vector2> Simplify(List<Vector2> loop, float eps)
        {
            int n = loop.Count;
            if (n < 4)
                return loop;

            // The point farthest from the start splits the loop into two open chains, since
            // Douglas-Peucker needs distinct end points.
            int anchor = 0;
            float far = -1f;
            for (int i = 1; i < n; i++)
            {
                float d = (loop[i] - loop[0]).sqrMagnitude;
                if (d > far)
                {
                    far = d;
                    anchor = i;
                }
            }

            List<Vector2> a = DouglasPeucker(loop, 0, anchor, eps);
            List<Vector2> b = DouglasPeucker(loop, anchor, n, eps);

            var result = new List<Vector2>();
            // Each chain's last point is the other's first, so it is left out to avoid doubled
            // vertices.
            for (int i = 0; i < a.Count - 1; i++) result.Add(a[i]);
            for (int i = 0; i < b.Count - 1; i++) result.Add(b[i]);
            return result;
        }

        /// <summary>
        /// Ramer-Douglas-Peucker between <paramref name="lo"/> and <paramref name="hi"/> (indices wrap):
        /// <paramref name="eps"/> is in the loop's own units.
        /// </summary>
        private static List<Vector2> DouglasPeucker(List<Vector2> pts, int lo, int hi, float eps)
        {
            int n = pts.Count;
            Vector2 a = pts[lo % n], b = pts[hi % n];
            float dx = b.x - a.x, dz = b.y - a.y, len = Mathf.Sqrt(dx * dx + dz * dz);

            float far = -1f;
            int index = -1;

            // Indices may pass n and are wrapped, so the second chain runs from anchor back to
            // point 0.
            for (int i = lo + 1; i < hi; i++)
            {
                Vector2 p = pts[i % n];
                // When the ends meet, plain distance from the end is used instead of line
                // distance.
                float dist = len < 1e-9f ? (p - a).magnitude
                    : Mathf.Abs((p.x - a.x) * dz - (p.y - a.y) * dx) / len;
                if (dist > far)
                {
                    far = dist;
                    index = i;
                }
            }

            if (far > eps && index > lo)
            {
                List<Vector2> left = DouglasPeucker(pts, lo, index, eps);
                List<Vector2> right = DouglasPeucker(pts, index, hi, eps);
                // The split point ends left and starts right, so it is removed once.
                left.RemoveAt(left.Count - 1);
                left.AddRange(right);
                return left;
            }

            return [a, b];
        }

        /// <summary>
        /// Key packs corner (i, j) into one number; j must stay under 100000 for decoding to work.
        /// </summary>
        internal static long Key(int i, int j) => i * 100000L + j;
    }
}
