using UnityEngine;

namespace BuriedTreasures.Bottle
{
    /// <summary>
    /// Chooses bottle spawn spots around a player by raycasting down for water.
    /// </summary>
    internal static class OpenWaterFinder
    {
        // Drop from high above the chosen water column, then check the path from there down to just above the water.
        private const float SkyProbeHeight = 200f;
        // Stop the probe this far above the water surface.
        const float SurfaceSkin = 0.25f;
        // Spawn this far above the water surface.
        const float SpawnLift = 0.2f;

        /// <summary>
        /// True when a random point in the ring between the two distances around
        /// <paramref name="origin"/> has nothing solid above its water surface. Tries up to
        /// <paramref name="attempts"/> points.
        /// </summary>
        public static bool TryFind(Vector3 origin, float minDistance, float maxDistance, int attempts,
            out Vector3 spawnPosition)
        {
            spawnPosition = default;

            // Swapped min and max values are put back in order, and a negative distance is clamped
            // to 0.
            var inner = Mathf.Max(0f, Mathf.Min(minDistance, maxDistance));
            var outer = Mathf.Max(inner, Mathf.Max(minDistance, maxDistance));

            var total = Mathf.Max(1, attempts);
            for (var i = 0; i < total; i++)
            {
                var angle = Random.value * Mathf.PI * 2f;
                // Lerping the squared radii and then taking the root makes points uniform over the
                // ring's area. Example: inner 20 and outer 40 with a random value of 0.5 gives
                // sqrt(1000), about 31.6, not 30.
                var radius = Mathf.Sqrt(Mathf.Lerp(inner * inner, outer * outer, Random.value));
                var x = origin.x + Mathf.Cos(angle) * radius;
                var z = origin.z + Mathf.Sin(angle) * radius;

                if (IsClearWaterColumn(x, z, out spawnPosition)) return true;
            }

            spawnPosition = default;
            return false;
        }

        private static bool IsClearWaterColumn(float x, float z, out Vector3 spawnPosition)
        {
            spawnPosition = default;

            var waterHeight = WaterManager.GetWaterHeight(new Vector3(x, 0f, z));

            // Anything solid above the water surface (ship hull, island, pillar) blocks the spot.
            if (Physics.Raycast(new Vector3(x, waterHeight + SkyProbeHeight, z), Vector3.down,
                    SkyProbeHeight - SurfaceSkin, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return false;

            // The spawn point sits 0.2 m above the water, just under the height where the
            // clearance ray stops.
            spawnPosition = new Vector3(x, waterHeight + SpawnLift, z);
            return true;
        }
    }
}
