using System.Collections.Generic;
using BuriedTreasures.Islands;
using UnityEngine;

namespace BuriedTreasures.Bottle
{
    /// <summary>
    /// Host-memory cache of diggable island spots, bucketed per island. Filled when islands are
    /// probed; read by callers that need a spot on an island without probing it themselves.
    /// </summary>
    internal static class IslandSpotCache
    {
        /// <summary>
        /// Once a bucket holds 48 spots, Add refuses new ones, so memory per island stays bounded.
        /// </summary>
        private const int MaxPerIsland = 48;       // bounds the cache on a long busy save
        private const float MinSpacing = 3f;
        /// <summary>
        /// Centres closer than the 5 m grid can share a key and merge into one bucket.
        /// </summary>
        private const float KeyResolution = 5f;    // metres; neighbouring islands' centres round apart

        // How many spots to mine the instant an island's scene loads, and how many probes that
        // may take at most.
        private const int TargetSpots = 24;
        private const int MaxProbeAttempts = 240;

        /// <summary>
        /// The key comes from Key(). Each bucket's centre is the first one seen for that key,
        /// stored in Centers.
        /// </summary>
        private static readonly Dictionary<long, List<Vector3>> Buckets =
            new Dictionary<long, List<Vector3>>();

        // Each bucket's island centre, for the nearest-island lookup.
        private static readonly Dictionary<long, Vector3> Centers = new Dictionary<long, Vector3>();

        // Scenes already probed, so a repeated load doesn't probe again.
        private static readonly HashSet<string> ProbedScenes = new HashSet<string>();

        /// <summary>Spots currently held across all islands.</summary>
        private static int Count
        {
            get
            {
                var sum = 0;
                // This walks every bucket, so it is only cheap enough for logging.
                foreach (var bucket in Buckets.Values) sum += bucket.Count;
                return sum;
            }
        }

        /// <summary>
        /// Called when an island's scene finishes loading: cache what we can of that island
        /// NOW, so a drop there before anyone has buried treasure isn't a gamble.
        /// </summary>
        public static void ProbeLoadedIsland(string sceneName)
        {
            // A scene is marked probed even if probing caches nothing, so it is never retried
            // until Clear.
            if (!ProbedScenes.Add(sceneName)) return; // already probed

            var added = IslandTreasureLocator.CacheLoadedIslandSpots(TargetSpots, MaxProbeAttempts);
            if (added > 0)
                Plugin.Log.LogDebug(
                    $"[Treasure] Cached {added} diggable spot(s) on '{sceneName}' for map bottles ({Count} total).");
        }

        /// <summary>
        /// Caches a spot for the island centred at <paramref name="islandCenter"/>. False once the
        /// island's bucket is full, or a spot within <see cref="MinSpacing"/> is already held.
        /// </summary>
        public static bool Add(Vector3 islandCenter, Vector3 spot)
        {
            var key = Key(islandCenter);
            if (!Buckets.TryGetValue(key, out var bucket))
            {
                bucket = new List<Vector3>();
                Buckets[key] = bucket;
                // Centers is only written when a bucket is created, so Buckets and Centers always
                // share the same keys.
                Centers[key] = islandCenter;
            }

            if (bucket.Count >= MaxPerIsland) return false;

            var spacing = MinSpacing * MinSpacing;
            foreach (var known in bucket)
                if ((known - spot).sqrMagnitude < spacing) return false; // nothing new here

            bucket.Add(spot);
            return true;
        }

        /// <summary>
        /// A random cached spot on the unlocked island closest to <paramref name="reference"/>.
        /// Returns false when nothing is cached for an unlocked island.
        /// </summary>
        public static bool TryGetNearest(Vector3 reference, out Vector3 spot)
        {
            spot = default;

            List<Vector3> nearest = null;
            var best = float.MaxValue;
            foreach (var pair in Buckets)
            {
                if (pair.Value.Count == 0) continue;
                // Spots may be cached for locked islands. They are filtered out here, when read.
                if (!IslandRegistry.IsUnlockedAt(Centers[pair.Key])) continue; // locked zone: never chart it
                var d = (Centers[pair.Key] - reference).sqrMagnitude;
                // On a tie the bucket met first is kept.
                if (d >= best) continue;
                best = d;
                nearest = pair.Value;
            }

            if (nearest == null) return false;

            spot = nearest[Random.Range(0, nearest.Count)];
            return true;
        }

        /// <summary>
        /// Empties the cache and forgets which scenes were probed.
        /// </summary>
        public static void Clear()
        {
            Buckets.Clear();
            Centers.Clear();
            ProbedScenes.Clear();
        }

        /// <summary>
        /// Bucket per island: the island centre rounded to a grid of <see cref="KeyResolution"/>.
        /// </summary>
        private static long Key(Vector3 center)
        {
            var x = Mathf.RoundToInt(center.x / KeyResolution);
            var z = Mathf.RoundToInt(center.z / KeyResolution);
            // x goes in the high 32 bits and z, cast to uint, in the low 32 bits, so a negative z
            // does not sign-extend over x. Example: centre (12, y, -7) gives x = 2 and z = -1, so
            // the key is (2 << 32) ^ 0xFFFFFFFF.
            return ((long)x << 32) ^ (uint)z;
        }
    }
}
