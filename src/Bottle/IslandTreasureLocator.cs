/*
 * Casts rays straight down at random points inside island zones and accepts the nearest hit on a
 * static collider when DigProbe calls it diggable and it stands above the water. TryFindSpot
 * probes unlocked islands and stores each hit in IslandSpotCache, falling back to that cache when
 * probing fails. CacheLoadedIslandSpots fills the cache from random zones. Both share one static
 * hit buffer.
 */
using System.Collections.Generic;
using BuriedTreasures.Digging;
using BuriedTreasures.Islands;
using UnityEngine;

namespace BuriedTreasures.Bottle
{
    /// <summary>
    /// Finds diggable ground above the water on islands by raycasting down onto them, and hands
    /// what it finds to <see cref="IslandSpotCache"/>.
    /// </summary>
    internal static class IslandTreasureLocator
    {
        private const float ProbeHeight = 150f;
        private const float ProbeDistance = 300f;
        private const float MinHeightAboveWater = 0.1f;

        /// <summary>
        /// RaycastNonAlloc fills at most 32 entries, so any further colliders under a probe point
        /// are left out.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        /// <summary>
        /// A diggable spot on the unlocked island containing <paramref name="near"/>, or else on
        /// the nearest unlocked islands; falls back to a cached spot when probing finds nothing.
        /// </summary>
        public static bool TryFindSpot(Vector3 near, out Vector3 worldCoordinate)
        {
            worldCoordinate = default;

            var unlocked = IslandRegistry.Unlocked();
            var attempts = Mathf.Max(1, Settings.TreasureMaps.BurySearchAttempts.Value);
            var radius = Mathf.Max(1f, Settings.TreasureMaps.BurySearchRadius.Value);

            // When near lies in an unlocked zone, only that zone is probed; otherwise the unlocked
            // zones are tried nearest first.
            var zones = IslandRegistry.TryGetContaining(near, out var containing)
                        && IslandRegistry.IsUnlocked(containing.Index)
                ? new List<IslandZone> { containing }
                : SortedByDistance(unlocked, near);

            for (var i = 0; i < attempts && zones.Count > 0; i++)
            {
                // The modulo cycles the zones: with 3 zones and 8 attempts, zones 0,1,2,0,1,2,0,1
                // are probed.
                var zone = zones[i % zones.Count];
                if (!TryProbe(zone, radius, out var hit)) continue;

                // The result of Add is ignored, so the spot is returned even when the bucket is
                // full or a cached spot lies within 3 m.
                IslandSpotCache.Add(zone.Center, hit);
                worldCoordinate = hit;
                return true;
            }

            if (IslandSpotCache.TryGetNearest(near, out worldCoordinate))
            {
                Plugin.Log.LogDebug(
                    $"[Treasure] No loaded island to probe; burying on a cached island spot at {worldCoordinate}.");
                return true;
            }

            Plugin.Log.LogWarning(unlocked.Count == 0
                ? "[Treasure] No island zones found and nothing cached to bury treasure in."
                : "[Treasure] No diggable island spot found and nothing cached to fall back on.");
            return false;
        }

        /// <summary>
        /// Probes random islands until <paramref name="targetSpots"/> new spots are cached or
        /// <paramref name="maxAttempts"/> probes are spent. Returns how many were cached.
        /// </summary>
        public static int CacheLoadedIslandSpots(int targetSpots, int maxAttempts)
        {
            // Locked zones are included too; TryGetNearest leaves locked islands out when reading.
            var zones = new List<IslandZone>(IslandRegistry.All);
            if (zones.Count == 0) return 0;

            var radius = Mathf.Max(1f, Settings.TreasureMaps.BurySearchRadius.Value);
            var added = 0;
            for (var attempt = 0; attempt < maxAttempts && added < targetSpots; attempt++)
            {
                var zone = zones[Random.Range(0, zones.Count)];
                // An attempt counts only when the cache accepts the spot, so a hit near a known
                // spot spends an attempt without adding.
                if (TryProbe(zone, radius, out var hit) && IslandSpotCache.Add(zone.Center, hit)) added++;
            }

            return added;
        }

        private static bool TryProbe(IslandZone zone, float searchRadius, out Vector3 hitPoint)
        {
            hitPoint = default;

            // The square root of a uniform value spreads points evenly over the disc's area rather
            // than bunching them at the centre.
            var distance = Mathf.Min(searchRadius, zone.Radius) * Mathf.Sqrt(Random.value);
            var angle = Random.value * Mathf.PI * 2f;
            var x = zone.Center.x + Mathf.Cos(angle) * distance;
            var z = zone.Center.z + Mathf.Sin(angle) * distance;

            // Rays start 150 above the zone centre and run 300 down, reaching ground up to 150
            // below the centre; triggers are ignored.
            var count = Physics.RaycastNonAlloc(new Vector3(x, zone.Center.y + ProbeHeight, z), Vector3.down, Hits,
                ProbeDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);

            // The nearest hit that isn't an item, a player or a moving body.
            var nearest = default(RaycastHit);
            var found = false;
            for (var i = 0; i < count; i++)
            {
                if (IsTransient(Hits[i].collider)) continue;
                // RaycastNonAlloc returns hits in no set order, so the nearest is picked by
                // comparing distances.
                if (found && Hits[i].distance >= nearest.distance) continue;
                nearest = Hits[i];
                found = true;
            }

            if (!found || !DigProbe.IsDiggableGround(nearest.collider, nearest.point) || !IsAboveWater(nearest.point))
                return false;

            hitPoint = nearest.point;
            return true;
        }

        private static bool IsTransient(Collider collider)
        {
            // Items, player body parts and non-kinematic rigidbodies are passed over so the ray
            // settles on the ground beneath them.
            if (ItemManager.Get(collider) != null) return true;
            if (PlayerManager.GetPlayerFromBodyPart(collider.transform) != null) return true;

            var body = collider.attachedRigidbody;
            return body != null && !body.isKinematic;
        }

        /// <summary>
        /// Water height is sampled at the point's x and z; ground less than 0.1 above it is
        /// rejected.
        /// </summary>
        private static bool IsAboveWater(Vector3 point) =>
            point.y >= WaterManager.GetWaterHeight(new Vector3(point.x, 0f, point.z)) + MinHeightAboveWater;

        private static List<IslandZone> SortedByDistance(List<IslandZone> zones, Vector3 point)
        {
            var sorted = new List<IslandZone>(zones);
            sorted.Sort((a, b) => (a.Center - point).sqrMagnitude.CompareTo((b.Center - point).sqrMagnitude));
            return sorted;
        }
    }
}
