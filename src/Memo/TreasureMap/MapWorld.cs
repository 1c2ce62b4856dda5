using BuriedTreasures.Islands;
using UnityEngine;

namespace BuriedTreasures.Memo.TreasureMap;

/// <summary>
/// The world rectangle (x, z) a treasure map shows.
/// </summary>
internal static class MapWorld
{
    // Shown while no island is known yet and [TreasureMaps] WorldBounds isn't set.
    private static readonly Rect NoIslands = Rect.MinMaxRect(-500f, -500f, 500f, 500f);

    private static Rect? _islands;

    /// <summary>
    /// The overview (the WorldBounds override, else the islands fitted) narrowed to 1/<paramref name="zoom"/> of its
    /// size around the map's mark, kept inside the overview. A zoom of 1 or less, or no mark, shows the overview.
    /// </summary>
    public static Rect BoundsForMark(MemoTreasureMap map, int zoom)
    {
        Rect world = Settings.TreasureMaps.TryGetWorldBoundsOverride(out Rect set) ? set : Islands();
        if (zoom <= 1 || map == null || !map.TryGetMarkPosition(out Vector3 mark)) return world;

        float width = world.width / zoom, height = world.height / zoom;
        return new Rect(Mathf.Clamp(mark.x - width * 0.5f, world.xMin, world.xMax - width),
                        Mathf.Clamp(mark.z - height * 0.5f, world.yMin, world.yMax - height), width, height);
    }

    /// <summary>Forgets the fitted islands, for the next session's world.</summary>
    public static void Clear() => _islands = null;

    private static Rect Islands()
    {
        if (_islands.HasValue) return _islands.Value;
        // Not kept while empty: the islands may not be loaded yet.
        if (IslandRegistry.All.Count == 0) return NoIslands;

        float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
        foreach (IslandZone island in IslandRegistry.All)
        {
            minX = Mathf.Min(minX, island.Center.x - island.Radius);
            minZ = Mathf.Min(minZ, island.Center.z - island.Radius);
            maxX = Mathf.Max(maxX, island.Center.x + island.Radius);
            maxZ = Mathf.Max(maxZ, island.Center.z + island.Radius);
        }

        _islands = Rect.MinMaxRect(minX, minZ, maxX, maxZ);
        Plugin.Log.LogDebug($"[TreasureMaps] Maps show {_islands.Value} around {IslandRegistry.All.Count} island(s).");
        return _islands.Value;
    }
}
