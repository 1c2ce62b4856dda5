/*
 * Waits one frame plus half a second after each island scene loads, then, if that scene is still
 * loaded, asks IslandSpotCache to probe it.
 */
using System.Collections;
using BuriedTreasures.Islands;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BuriedTreasures.Bottle
{
    /// <summary>
    /// Fills <see cref="IslandSpotCache"/> for an island scene shortly after it loads.
    /// </summary>
    internal sealed class IslandSpotProber : IslandSceneWatcher
    {
        private const float SettleDelay = 0.5f;

        private bool _busy;

        protected override void OnIslandSceneLoaded(Scene scene)
        {
            // A load arriving while a probe is pending is dropped, not queued; IslandSpotCache
            // separately skips scenes already probed.
            if (!_busy) StartCoroutine(Probe(scene));
        }

        private IEnumerator Probe(Scene scene)
        {
            _busy = true;
            yield return null;
            yield return new WaitForSeconds(SettleDelay);

            if (scene.isLoaded) IslandSpotCache.ProbeLoadedIsland(scene.name);
            _busy = false;
        }
    }
}
