/*
 * Builds a log suffix naming a collider's object, tag and layer, or an empty string without one,
 * so callers can always append it.
 */
using UnityEngine;

namespace BuriedTreasures.Digging;

internal static class DigLog
{
    public static string DescribeBlocker(Collider blocker) =>
        blocker == null
            ? string.Empty
            : " (blocked by '" + blocker.name + "', tag " + blocker.tag + ", layer " +
              LayerMask.LayerToName(blocker.gameObject.layer) + ")";
}
