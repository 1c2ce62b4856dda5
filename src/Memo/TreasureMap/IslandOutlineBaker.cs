using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using BuriedTreasures.Islands;

namespace BuriedTreasures.Memo.TreasureMap
{
    /// <summary>
    /// Traces the coastline of a custom map island when its scene loads, by casting rays
    /// down onto its mesh colliders over a grid.
    /// </summary>
    internal sealed class IslandOutlineBaker : IslandSceneWatcher
    {
        /// <summary>World-xz distance a coastline may deviate by.</summary>
        private const float Epsilon = 2.5f;

        /// <summary>Ground patches smaller than this are dropped.</summary>
        private const float MinComponentArea = 100f;

        /// <summary>Downward cast rays per frame.</summary>
        private const int RaysPerFrame = 3000;

        /// <summary>A map whose outline would cast more rays than this is simply left without one.</summary>
        private const long MaxCells = 500_000;

        /// <summary>How far above the terrain's top a measurement casts from.</summary>
        private const float ProbeMargin = 5f;

        /// <summary>
        /// Set for the whole of a trace; while set, further island scenes are ignored rather than
        /// queued.
        /// </summary>
        private bool _busy;

        protected override void OnIslandSceneLoaded(Scene scene)
        {
            // The coastline isn't drawn at all with DrawIslands off - so
            // there's no reason to measure for it.
            if (!Settings.TreasureMaps.DrawIslands.Value)
                return;

            // Native islands use baked outlines; an earlier trace, even one that found no land, is
            // never repeated.
            if (IslandOutlines.IsNativeScene(scene.name) || IslandOutlines.HasBeenTraced(scene.name))
                return;

            if (_busy) return; // never two at once

            StartCoroutine(Generate(scene));
        }

        private IEnumerator Generate(Scene scene)
        {
            _busy = true;

            // Let the loading run first.
            yield return null;
            yield return null;

            if (!scene.isLoaded || !TryGetLandBounds(scene, out Bounds bounds))
            {
                // A null entry still marks the scene as traced, so it is not tried again on the
                // next load.
                IslandOutlines.AddOutline(scene.name, null);
                _busy = false;
                yield break;
            }

            float cell = Mathf.Max(1f, Settings.TreasureMaps.IslandOutlineCellSize.Value);
            float water = Settings.TreasureMaps.IslandOutlineWaterLevel.Value;
            // One extra cell of margin on each side keeps land off the grid's edge, so every
            // coastline closes on water.
            float originX = bounds.min.x - cell, originZ = bounds.min.z - cell;
            float maxX = bounds.max.x + cell, maxZ = bounds.max.z + cell;

            // Downward rays, cast from above the land's top.
            float rayStart = bounds.max.y + ProbeMargin;
            // Reaches 5 m below the lowest collider bound, since the ray starts 5 m above the top.
            float rayDistance = bounds.max.y - bounds.min.y + 10f;

            int nx = Mathf.CeilToInt((maxX - originX) / cell), nz = Mathf.CeilToInt((maxZ - originZ) / cell);
            // The product is taken as long so a huge grid can't overflow int before the limit
            // check. Example: cell 2 over 1000x1000 m gives about 502x502, past 500,000.
            if (nx <= 0 || nz <= 0 || (long)nx * nz > MaxCells)
            {
                Plugin.Log.LogWarning($"[Memo] Custom map '{scene.name}' is too large or empty to trace ({nx}x{nz} cells); skipping its coastline.");
                IslandOutlines.AddOutline(scene.name, null);
                _busy = false;
                yield break;
            }

            var occupancy = new bool[nx, nz];
            var budget = 0;

            for (int i = 0; i < nx; i++)
            {
                for (int j = 0; j < nz; j++)
                {
                    occupancy[i, j] = SampleLand(scene,
                        originX + (i + 0.5f) * cell,
                        originZ + (j + 0.5f) * cell,
                        rayStart, rayDistance, water);

                    // Spreads the casting over frames, RaysPerFrame at a time, so a large map
                    // doesn't stall a single frame.
                    if (++budget >= RaysPerFrame)
                    {
                        budget = 0;
                        yield return null;
                    }
                }
            }

            // The scene may have unloaded during the yielded frames; then nothing is stored, so a
            // later load traces again.
            if (!scene.isLoaded)
            {
                _busy = false;
                yield break;
            }

            try
            {
                // Converts the area threshold to cells. Example: cell 2 gives ceil(100/4) = 25
                // cells.
                int minCells = Mathf.CeilToInt(MinComponentArea / (cell * cell));
                var rings = IslandOutlineTracer.Trace(occupancy, originX, originZ, cell, minCells, Epsilon);

                IslandOutlines.AddOutline(scene.name, rings);
                Plugin.Log.LogDebug($"[Memo] Traced {rings.Count} coastline ring(s) for custom map '{scene.name}'.");
                MemoNetwork.HostShareOutline(scene.name);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Memo] Couldn't trace a coastline for custom map '{scene.name}': {ex.Message}");
                IslandOutlines.AddOutline(scene.name, null);
            }

            _busy = false;
        }

        private bool SampleLand(Scene scene, float x, float z, float rayStart, float distance, float water)
        {
            int count = Physics.RaycastNonAlloc(new Vector3(x, rayStart, z), Vector3.down, _hits, distance, Physics.AllLayers, QueryTriggerInteraction.Ignore);

            float highest = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                Collider col = _hits[i].collider;
                // Only this scene's mesh colliders count, so other scenes' objects and non-mesh
                // colliders can't turn water into land.
                if (col == null || col.gameObject.scene != scene || col is not MeshCollider)
                    continue;

                if (_hits[i].point.y > highest)
                    highest = _hits[i].point.y;
            }

            // Land only where the highest hit is above the water level; no hit leaves
            // float.MinValue, which counts as water.
            return highest > water;
        }

        /// <summary>The combined bounds of every enabled mesh collider in a scene.</summary>
        private static bool TryGetLandBounds(Scene scene, out Bounds bounds)
        {
            bounds = default;
            bool found = false;

            foreach (GameObject root in scene.GetRootGameObjects())
            {
                foreach (MeshCollider obj in root.GetComponentsInChildren<MeshCollider>())
                {
                    if (!obj.enabled || obj.sharedMesh == null)
                        continue;

                    if (!found)
                    {
                        bounds = obj.bounds;
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(obj.bounds);
                    }
                }
            }

            return found;
        }

        // Pre-allocated and reused for every cast.
        private readonly RaycastHit[] _hits = new RaycastHit[32];
    }
}
