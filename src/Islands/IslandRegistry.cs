/*
 * Reads islands from the game's IslandManager through private fields, caches them as flat circular
 * zones, and answers which islands are unlocked and which island holds a point. Zones are built on
 * first use of All, and rebuilt when the cache is empty or after Clear. Unlock state comes from
 * OnlineIslandManager.MaxIslandUnlocked, compared against zone indexes. Indexes at or above the
 * native count always count as unlocked.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Islands
{
    internal readonly struct IslandZone
    {
        public IslandZone(int index, Vector3 center, float radius)
        {
            Index = index;
            Center = center;
            Radius = radius;
        }

        public int Index { get; }
        public Vector3 Center { get; }
        public float Radius { get; }

        /// <summary>
        /// The distance is horizontal and squared, ignoring height; a point at (3, 50, 4) from a
        /// centre at the origin gives 25.
        /// </summary>
        public float FlatSqrDistance(Vector3 point)
        {
            return new Vector2(point.x - Center.x, point.z - Center.z).sqrMagnitude;
        }
    }

    internal static class IslandRegistry
    {
        private static readonly FieldInfo IslandManagerInstanceField =
            AccessTools.Field(typeof(IslandManager), "_instance");
        private static readonly FieldInfo IslandInfosField =
            AccessTools.Field(typeof(IslandManager), "_islandInfos");
        private static readonly FieldInfo SpawnPositionField =
            AccessTools.Field(typeof(IslandInfo), "_spawnPosition");

        /// <summary>
        /// The unlocked count used when there is no OnlineIslandManager.
        /// </summary>
        private const int FreshSaveUnlocked = 2;

        private const int NativeIslandCount = 5;

        /// <summary>
        /// The radius used when the spawn object has no sphere collider.
        /// </summary>
        private const float FallbackIslandRadius = 240f;

        private static List<IslandZone> _all;

        public static IReadOnlyList<IslandZone> All
        {
            get
            {
                // An empty cache is collected again on every access, so a read made before islands
                // exist tries again later.
                if (_all == null || _all.Count == 0)
                    _all = Collect();
                return _all;
            }
        }

        public static int UnlockedCount
        {
            get
            {
                return OnlineIslandManager.Instance != null
                    ? OnlineIslandManager.MaxIslandUnlocked
                    : FreshSaveUnlocked;
            }
        }

        public static int UnlockedNativeCount => Mathf.Clamp(UnlockedCount, 0, NativeIslandCount);

        /// <summary>
        /// With an unlocked count of 2, indexes 0 and 1 are unlocked, 2 to 4 are locked, and 5 and
        /// above are unlocked.
        /// </summary>
        public static bool IsUnlocked(int index) => index >= NativeIslandCount || index < UnlockedCount;

        public static bool Unlock(byte islandNumber)
        {
            OnlineIslandManager manager = OnlineIslandManager.Instance;
            // Only the host, with an initialised island manager, can unlock.
            if (manager == null || !manager.IsServerInitialized)
            {
                Plugin.Log.LogWarning($"[Islands] Can't unlock island {islandNumber}: not the host, or no island manager yet.");
                return false;
            }

            byte known = OnlineIslandManager.MaxIslandUnlocked;
            // With islands 1 to 3 known, a request for 3 or lower returns false without calling
            // the manager.
            if (islandNumber <= known)
            {
                Plugin.Log.LogDebug($"[Islands] Island {islandNumber} was already known (islands 1-{known}).");
                return false;
            }

            manager.UnlockIsland(islandNumber);
            Plugin.Log.LogInfo($"[Islands] Unlocked island {islandNumber} (was 1-{known}).");
            return true;
        }

        public static List<IslandZone> Unlocked()
        {
            List<IslandZone> result = new List<IslandZone>();
            foreach (IslandZone island in All)
            {
                if (IsUnlocked(island.Index))
                    result.Add(island);
            }
            return result;
        }

        /// <summary>
        /// The island whose enterable area holds <paramref name="point"/>, if any.
        /// </summary>
        /// <remarks>
        /// When several islands overlap, the one whose centre is nearest wins.
        /// </remarks>
        public static bool TryGetContaining(Vector3 point, out IslandZone island)
        {
            island = default;
            bool found = false;
            float best = float.MaxValue;

            foreach (IslandZone candidate in All)
            {
                float sqrDistance = candidate.FlatSqrDistance(point);
                float radius = candidate.Radius;
                // A candidate is skipped if the point lies outside its radius or it is no closer
                // than the best so far; on an equal distance the earlier island stays.
                if (sqrDistance > radius * radius || sqrDistance >= best)
                    continue;

                island = candidate;
                best = sqrDistance;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Whether <paramref name="point"/> is on dry land that has been released to play.
        /// </summary>
        public static bool IsUnlockedAt(Vector3 point)
        {
            // A point on no island counts as unlocked.
            return !TryGetContaining(point, out IslandZone island) || IsUnlocked(island.Index);
        }

        /// <summary>
        /// How far an island's spawn point lies from its archived position, or false if that can't be read.
        /// </summary>
        public static bool TryGetMovedOffset(int index, out Vector3 offset)
        {
            offset = default;
            if (index < 0 || index >= NativeIslandCount || !TryGetIslandInfos(out IslandInfo[] islands)
                || index >= islands.Length || islands[index] is not { } info)
                return false;
            // The offset is the live spawn object's position minus the archived island position.
            if ((SpawnPositionField?.GetValue(info) as GameObject) is not { } enterable || enterable == null)
                return false;

            offset = enterable.transform.position - info.ArchivedIslandPosition;
            return true;
        }

        public static void Clear() => _all = null;

        private static bool TryGetIslandInfos(out IslandInfo[] islands)
        {
            islands = null;
            // _instance is a static field, hence the null target.
            if (IslandManagerInstanceField?.GetValue(null) is IslandManager manager && manager != null)
                return (islands = IslandInfosField?.GetValue(manager) as IslandInfo[]) != null;
            return false;
        }

        private static List<IslandZone> Collect()
        {
            List<IslandZone> zones = new List<IslandZone>();

            if (!TryGetIslandInfos(out IslandInfo[] islands))
                return zones;

            for (int i = 0; i < islands.Length; i++)
            {
                IslandInfo info = islands[i];
                if (info == null || !(SpawnPositionField?.GetValue(info) is GameObject spawn) || spawn == null)
                    continue;

                float radius = FallbackIslandRadius;
                SphereCollider sphere = spawn.GetComponent<SphereCollider>();
                if (sphere != null)
                {
                    Vector3 scale = spawn.transform.lossyScale;
                    // The larger horizontal scale is used; a radius of 100 at scale (2, 1, 3)
                    // gives 300.
                    radius = sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                }

                // The index is the position in the game's array, kept even when earlier entries
                // were skipped.
                zones.Add(new IslandZone(i, spawn.transform.position, radius));
            }

            if (zones.Count > 0)
                Plugin.Log.LogDebug($"[Islands] Cached {zones.Count} island zone(s).");
            return zones;
        }
    }
}
