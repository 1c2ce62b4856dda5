using System.Collections;
using System.Collections.Generic;
using BuriedTreasures.Api;
using BuriedTreasures.Islands;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BuriedTreasures.Burying;

/// <summary>
/// Puts buried items back where they were actually buried after the island
/// they lie on has been moved under them.
///
/// Each item buried on an island keeps that island's scene and its offset from
/// the island's origin. When the island's scene loads again with the island
/// somewhere else, the items on it are moved along with it.
/// </summary>
internal sealed class IslandRebaser : IslandSceneWatcher
{
    /// <summary>Below this an item is treated as unmoved: float noise.</summary>
    private const float Epsilon = 0.01f;

    /// <summary>
    /// Past this distance from the island's origin a buried point is not
    /// anchored to the island.
    /// </summary>
    private const float MaxAnchorDistance = 240f;

    /// <summary>
    /// Started as a coroutine because the island needs a couple of frames to settle after loading.
    /// </summary>
    protected override void OnIslandSceneLoaded(Scene scene)
    {
        StartCoroutine(RebaseWhenReady(scene));
    }

    /// <summary>
    /// Two frames, not one, so the island has settled into its final
    /// position before it is compared against.
    /// </summary>
    private IEnumerator RebaseWhenReady(Scene scene)
    {
        yield return null;
        yield return null;

        // The scene may have unloaded during the wait. Only the host rebases; clients receive the
        // corrected list from it.
        if (!scene.isLoaded || !NetHandlerUtil.IsHost)
            yield break;

        Rebase(scene.name);
    }

    /// <summary>
    /// The island as the game currently has it, and the name its scene is
    /// stored under; both must be there for an item to belong to it.
    /// </summary>
    private static bool TryGetCurrent(out string sceneName, out Vector3 origin)
    {
        sceneName = null;
        origin = Vector3.zero;

        var island = Island.CurIsland;
        if (island == null)
            return false;

        sceneName = island.gameObject.scene.name;
        if (string.IsNullOrEmpty(sceneName))
            return false;

        origin = island.transform.position;
        return true;
    }

    /// <summary>
    /// Stamps a buried point with the current island and its offset from it;
    /// false, with an empty scene name, when there is no island or the point
    /// is too far from it.
    /// </summary>
    public static bool TryStamp(Vector3 worldPosition, out string sceneName, out Vector3 localPosition)
    {
        localPosition = Vector3.zero;
        if (!TryGetCurrent(out sceneName, out var origin))
        {
            sceneName = string.Empty;
            return false;
        }

        var local = worldPosition - origin;
        // For example, an offset of (200, 0, 150) has a magnitude of 250, which is past 240, so
        // that point is not anchored.
        if (local.magnitude > MaxAnchorDistance)
        {
            // Somewhere that is not on this island; held as a plain world
            // position rather than attached to something far away.
            sceneName = string.Empty;
            return false;
        }

        localPosition = local;
        return true;
    }

    private static void Rebase(string sceneName)
    {
        // The island live now must be the one whose scene just loaded; otherwise the origin
        // belongs to a different island.
        if (!TryGetCurrent(out var liveScene, out var origin) || liveScene != sceneName)
            return;

        var moved = new List<BuriedItem>();
        var biggest = 0f;

        foreach (var item in BuriedItemStore.Live)
        {
            if (item.IslandScene != sceneName)
                continue;

            // For example, with origin (100,0,0), local offset (5,0,5) and stored world position
            // (55,0,5), the target is (105,0,5) and the shift is 50.
            var shift = (origin + item.LocalPosition - item.WorldPosition).magnitude;
            if (shift <= Epsilon)
                continue;

            item.RebaseTo(origin);
            biggest = Mathf.Max(biggest, shift);
            moved.Add(item);
        }

        if (moved.Count == 0)
            return;

        Plugin.Log.LogInfo($"[Bury] {sceneName} has moved since {moved.Count} item(s) were buried " +
                           $"in it (by up to {biggest:F1} m); put them back where they were dug in.");

        // The entries were changed through RebaseTo rather than Add or Remove, so the revision is
        // bumped by hand.
        BuriedItemStore.BumpRevision();

        // Clients keep no island anchor and have no per-item move message, so the whole list is
        // sent again.
        BuryNetwork.SendFullListToAll();
    }
}
