/*
 * Builds the Memo map's ink meshes from the sheet's ink area, a world-to-sheet projection and the
 * settings. BuildGrid clears the builder, then adds grid lines, coastlines from
 * IslandOutlines.Rings (only when DrawIslands is on) and the border, in that order, into that one
 * builder. DrawMark clears its own builder and adds a single check or cross. DotMesh is a separate
 * shared mesh, built once and cached in a static field.
 */
using UnityEngine;
using BuriedTreasures.Models;

namespace BuriedTreasures.Memo.TreasureMap
{
    /// <summary>
    /// The ink the Memo card prints: the coordinate grid, the island coastlines, the border,
    /// the player's location (a round dot), and the buried treasure (green check mark or
    /// red cross), all on <see cref="MemoSheet.InkArea">the sheet</see>.
    /// </summary>
    internal static class MapInk
    {
        /// <summary>Radius of the round ink dot.</summary>
        public const float DotRadius = 0.003f;

        /// <summary>
        /// The lifts rise from grid (0.0003) through coast, border and mark to the dot (0.0008), so
        /// each later kind of ink gets a larger lift than the kinds drawn before it.
        /// </summary>
        public const float DotLift = 0.0008f;

        /// <summary>Border line width.</summary>
        private const float BorderWidth = 0.0014f;
        /// <summary>Width of the x=0 and y=0 grid lines.</summary>
        private const float AxisWidth = 0.001f;
        private const float GridWidth = 0.0006f;

        /// <summary>Width of a coastline.</summary>
        private const float CoastWidth = 0.0011f;
        private const float MarkSize = 0.009f;
        private const float MarkWidth = 0.0016f;

        private const float GridLift = 0.0003f;
        private const float CoastLift = 0.00035f;
        private const float BorderLift = 0.0004f;
        private const float MarkLift = 0.0006f;

        /// <summary>How far inside the ink area's edges a grid line must be to be drawn.</summary>
        private const float BorderClearance = 0.001f;

        /// <summary>
        /// Caps the loop to at most 401 lines per axis, however small the grid cell setting is.
        /// </summary>
        private const int MaxLinesPerAxis = 400;

        private static Mesh _dot;

        /// <summary>The one ink dot, built on first use.</summary>
        public static Mesh DotMesh
        {
            get
            {
                // Unity's overloaded null check is also true for a destroyed mesh, so a destroyed
                // dot is rebuilt here.
                if (_dot == null)
                {
                    var builder = new InkMeshBuilder(null);
                    builder.Disc(DotRadius, Palette.PlayerBlue, 16);

                    // DontUnloadUnusedAsset keeps Unity's unused-asset sweep from unloading this
                    // cached mesh, which no scene object owns.
                    _dot = new Mesh { name = "MemoPlayerDot", hideFlags = HideFlags.DontUnloadUnusedAsset };
                    builder.WriteTo(_dot);
                }

                return _dot;
            }
        }

        public static void BuildGrid(InkMeshBuilder builder, MemoSheet sheet, MapProjection projection)
        {
            builder.Clear();

            DrawGrid(builder, sheet, projection, Settings.TreasureMaps.GridCellSize.Value);
            if (Settings.TreasureMaps.DrawIslands.Value)
                DrawIslands(builder, projection);
            DrawBorder(builder, sheet);
        }

        /// <summary>Draws the map's treasure mark; false if the map has none.</summary>
        public static bool DrawMark(InkMeshBuilder builder, MapProjection projection, MemoTreasureMap map)
        {
            builder.Clear();

            // No map, or a map that reports no mark position, leaves the builder empty and returns
            // false.
            if (map == null || !map.TryGetMarkPosition(out Vector3 worldPosition))
                return false;

            Vector2 at = projection.ToSheet(worldPosition.x, worldPosition.z, 0.0045f);
            // Unearthed treasure gets a green check, which also takes the projection's UpSign;
            // buried treasure gets a red cross.
            if (map.IsUnearthed)
                builder.Check(at, MarkSize, MarkWidth, MarkLift, Palette.MarkGreen, projection.UpSign);
            else
                builder.Cross(at, MarkSize, MarkWidth, MarkLift, Palette.MarkRed);
            return true;
        }

        private static void DrawGrid(InkMeshBuilder builder, MemoSheet sheet, MapProjection projection, float cellSize)
        {
            Rect area = sheet.InkArea;
            Rect window = projection.WorldWindow;

            // Grid lines sit on whole multiples of cellSize inside the window: with xMin -12.5,
            // xMax 30 and cell 10, first is -1 and last is 3, giving lines at -10, 0, 10, 20 and
            // 30.
            int first = Mathf.CeilToInt(window.xMin / cellSize);
            int last = Mathf.Min(Mathf.FloorToInt(window.xMax / cellSize), first + MaxLinesPerAxis);
            for (int n = first; n <= last; n++)
            {
                Vector2 from = projection.ToSheet(n * cellSize, window.yMin, 0f);
                Vector2 to = projection.ToSheet(n * cellSize, window.yMax, 0f);
                // A line closer than BorderClearance to either x edge of the ink area is skipped;
                // the n == 0 line is drawn darker and wider as the axis.
                if (from.x - area.xMin > BorderClearance && area.xMax - from.x > BorderClearance)
                    builder.Line(from, to, n == 0 ? AxisWidth : GridWidth, GridLift, n == 0 ? Palette.DarkInk : Palette.Ink);
            }

            // Same as the vertical lines, but for constant world z, tested against the ink area's
            // y edges.
            first = Mathf.CeilToInt(window.yMin / cellSize);
            last = Mathf.Min(Mathf.FloorToInt(window.yMax / cellSize), first + MaxLinesPerAxis);
            for (int n = first; n <= last; n++)
            {
                Vector2 from = projection.ToSheet(window.xMin, n * cellSize, 0f);
                Vector2 to = projection.ToSheet(window.xMax, n * cellSize, 0f);
                if (from.y - area.yMin > BorderClearance && area.yMax - from.y > BorderClearance)
                    builder.Line(from, to, n == 0 ? AxisWidth : GridWidth, GridLift, n == 0 ? Palette.DarkInk : Palette.Ink);
            }
        }

        private static void DrawIslands(InkMeshBuilder builder, MapProjection projection)
        {
            foreach (Vector2[] ring in IslandOutlines.Rings)
            {
                // Fewer than three points cannot form a ring, so such rings draw nothing.
                if (ring.Length < 3)
                    continue;

                // Starting from the last point makes the first segment join last to first, closing
                // the ring.
                Vector2 previous = projection.ToSheet(ring[ring.Length - 1].x, ring[ring.Length - 1].y, 0f);
                foreach (Vector2 point in ring)
                {
                    Vector2 current = projection.ToSheet(point.x, point.y, 0f);
                    builder.Line(previous, current, CoastWidth, CoastLift, Palette.DarkInk);
                    previous = current;
                }
            }
        }

        /// <summary>Lines along all four edges of the ink area.</summary>
        private static void DrawBorder(InkMeshBuilder builder, MemoSheet sheet)
        {
            Rect area = sheet.InkArea;
            Vector2[] corners =
            [
                new Vector2(area.xMin, area.yMin), new Vector2(area.xMax, area.yMin),
                new Vector2(area.xMax, area.yMax), new Vector2(area.xMin, area.yMax),
            ];

            // The modulo wraps the fourth corner back to the first, giving exactly four edges.
            for (int i = 0; i < corners.Length; i++)
                builder.Line(corners[i], corners[(i + 1) % corners.Length], BorderWidth, BorderLift, Palette.DarkInk);
        }
    }
}
