/*
 * Turns world positions into offsets from the island the player is currently on, so a point can be
 * stored as a scene name plus a local offset. TryGetCurrent supplies the scene and island origin
 * that the other two methods build on. TryGetOrigin only gives an origin back while that same
 * scene's island is current.
 */
using BuriedTreasures.Islands;
using HarmonyLib;
using BuriedTreasures.Items;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BuriedTreasures.Burying;

internal static class IslandAnchor
{
    private const float MaxAnchorDistance = 240f;

    public static bool TryGetCurrent(out string? sceneName, out Vector3 origin)
    {
        sceneName = null;
        origin = Vector3.zero;
        var island = Island.CurIsland;
        if (island == null)
        {
            return false;
        }

        sceneName = island.gameObject.scene.name;
        if (string.IsNullOrEmpty(sceneName))
        {
            return false;
        }

        origin = island.transform.position;
        return true;
    }

    public static bool TryGetOrigin(string? sceneName, out Vector3 origin)
    {
        // TryGetCurrent writes origin even when the scenes differ, so the reset below is what
        // makes a mismatch return zero.
        if (!string.IsNullOrEmpty(sceneName) && TryGetCurrent(out var current, out origin) && current == sceneName)
        {
            return true;
        }

        origin = Vector3.zero;
        return false;
    }

    public static bool TryStamp(Vector3 worldPosition, out string? sceneName, out Vector3 localPosition)
    {
        localPosition = Vector3.zero;
        if (!TryGetCurrent(out sceneName, out var origin))
        {
            sceneName = string.Empty;
            return false;
        }

        var local = worldPosition - origin;
        // For example, an offset of (200, 0, 150) has length 250, which is over 240, so the
        // position is not stamped.
        if (local.magnitude > MaxAnchorDistance)
        {
            sceneName = string.Empty;
            return false;
        }

        localPosition = local;
        return true;
    }
}
