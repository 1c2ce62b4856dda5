using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using BuriedTreasures.Islands;

namespace BuriedTreasures.Memo.TreasureMap
{
    /// <summary>
    /// Island coastlines: the five base-game islands' baked outlines, shifted to wherever
    /// those islands now sit, plus the outlines traced at runtime for custom maps.
    /// </summary>
    internal static class IslandOutlines
    {
        private const string ResourceName = "BuriedTreasures.Props.Islands.outline";

        /// <summary>
        /// Island is a zero-based native island index, or -1 for a ring not tied to any native
        /// island, which is never shifted.
        /// </summary>
        private struct BakedRing
        {
            public int Island;
            public Vector2[] Points;
        }

        private static readonly char[] Whitespace = [' ', '\t'];

        // The five base-game islands' scene names.
        private static readonly HashSet<string> NativeScenes = ["Island1", "Island2", "Island3", "Island4", "Island5"];

        private static BakedRing[] _bakedAuthored;
        private static Vector2[][] _baked;
        /// <summary>
        /// Cache of baked plus runtime rings; cleared whenever runtime outlines change.
        /// </summary>
        private static Vector2[][] _combined;

        /// <summary>Whether <paramref name="sceneName"/> is one of the five base-game islands.</summary>
        public static bool IsNativeScene(string sceneName)
            => sceneName != null && NativeScenes.Contains(sceneName);

        /// <summary>The five base-game islands' outlines, placed where their islands sit;
        /// null while an island's position isn't known yet.</summary>
        private static Vector2[][] Baked => _baked ?? (_baked = Place(_bakedAuthored ?? (_bakedAuthored = Load())));

        /// <summary>Every outline - the five native islands' and the custom maps'.</summary>
        public static Vector2[][] Rings
        {
            get
            {
                if (_combined != null)
                    return _combined;

                Vector2[][] baked = Baked;
                var rings = new List<Vector2[]>((baked?.Length ?? 0) + _runtime.Count);
                if (baked != null)
                    rings.AddRange(baked);

                foreach (Vector2[][] sceneRings in _runtime.Values)
                    rings.AddRange(sceneRings);

                // Cache the combined sequence once the native islands are placed.
                Vector2[][] combined = [.. rings];
                // While the native islands are unplaced, the list is rebuilt on every read, so it
                // picks them up once their offsets are known.
                if (baked != null)
                {
                    _combined = combined;
                }

                return combined;
            }
        }

        /// <summary>Whether a coastline has been traced (possibly as none) for <paramref name="sceneName"/>.</summary>
        public static bool HasBeenTraced(string sceneName)
            => sceneName != null && _runtime.ContainsKey(sceneName);

        public static void AddOutline(string sceneName, IEnumerable<Vector2[]> rings)
        {
            if (sceneName == null)
                return;

            List<Vector2[]> traced = [];
            if (rings != null)
            {
                foreach (Vector2[] ring in rings)
                {
                    // Rings with fewer than three points can't enclose land and are dropped.
                    if (ring != null && ring.Length >= 3)
                        traced.Add(ring);
                }
            }

            // Stored even when empty: the scene was traced and found no land.
            _runtime[sceneName] = [.. traced];
            // Drops the cached list, so the next read of Rings includes this scene.
            _combined = null;
        }

        /// <summary>Every outline traced this session, keyed by scene name.</summary>
        public static KeyValuePair<string, Vector2[][]>[] Snapshot()
        {
            var entries = new KeyValuePair<string, Vector2[][]>[_runtime.Count];
            int index = 0;
            foreach (KeyValuePair<string, Vector2[][]> entry in _runtime)
                entries[index++] = entry;

            return entries;
        }

        /// <summary>Forgets every outline traced this session. Baked native outlines are untouched.</summary>
        public static void ClearRuntime()
        {
            if (_runtime.Count == 0)
            {
                return;
            }

            _runtime.Clear();
            _combined = null;
        }

        /// <summary>Shifts each native ring by how far its island has moved; null while an
        /// island's offset isn't known.</summary>
        private static Vector2[][] Place(BakedRing[] authored)
        {
            var rings = new Vector2[authored.Length][];
            HashSet<int> moved = [];
            for (int i = 0; i < authored.Length; i++)
            {
                BakedRing ring = authored[i];
                Vector3 offset = Vector3.zero;
                // One unknown offset makes the whole result null, so islands are never drawn half
                // placed.
                if (ring.Island >= 0 && !IslandRegistry.TryGetMovedOffset(ring.Island, out offset))
                    return null; // island's offset not known yet

                var xz = new Vector2(offset.x, offset.z);
                // The moved set keeps the log to one line per island, even when an island has
                // several rings.
                if (xz != Vector2.zero && moved.Add(ring.Island))
                {
                    Plugin.Log.LogDebug($"[Memo] Island{ring.Island + 1} has moved {xz} since its coastline was baked; drawing it there.");
                }

                rings[i] = new Vector2[ring.Points.Length];
                for (int j = 0; j < ring.Points.Length; j++)
                    rings[i][j] = ring.Points[j] + xz;
            }

            return rings;
        }

        private static BakedRing[] Load()
        {
            Stream stream = EmbeddedResources.Open(ResourceName);
            if (stream == null)
            {
                Plugin.Log.LogWarning($"[Memo] Island outline data '{ResourceName}' is missing; the map won't draw coastlines.");
                return [];
            }

            var rings = new List<BakedRing>();
            List<Vector2> ring = null;
            int island = -1;

            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string trimmed = line.Trim();
                    if (trimmed.Length == 0 || trimmed[0] == '#')
                        continue;

                    string[] fields = trimmed.Split(Whitespace, StringSplitOptions.RemoveEmptyEntries);
                    // "poly" starts a new ring and closes the previous one; "IslandN" names give
                    // index N-1, any other name gives -1.
                    if (fields[0] == "poly")
                    {
                        Flush(rings, island, ring);
                        ring = new List<Vector2>();
                        island = fields.Length >= 2 && IsNativeScene(fields[1])
                            ? int.Parse(fields[1]["Island".Length..], CultureInfo.InvariantCulture) - 1
                            : -1;
                        continue;
                    }

                    // Point lines seen before any "poly", or ones that don't parse, are skipped
                    // rather than failing the load.
                    if (ring != null && fields.Length >= 2
                        && float.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                        && float.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                    {
                        ring.Add(new Vector2(x, z));
                    }
                }
            }

            // The last ring has no following "poly" to close it, so it is flushed here.
            Flush(rings, island, ring);
            return [.. rings];
        }

        private static void Flush(List<BakedRing> rings, int island, List<Vector2> ring)
        {
            if (ring != null && ring.Count >= 3)
                rings.Add(new BakedRing { Island = island, Points = ring.ToArray() });
        }

        private static readonly Dictionary<string, Vector2[][]> _runtime = [];
    }
}
