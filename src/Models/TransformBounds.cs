using UnityEngine;

namespace BuriedTreasures.Models;

/// <summary>
/// Converts bounds between spaces; used where a mesh box must be expressed in another transform's
/// local space.
/// </summary>
internal static class TransformBounds
{
    /// <summary>
    /// Transforms a source-local bounds by target.InverseTransformPoint(source.TransformPoint(p)) for each of the
    /// eight corners and unions the results. Exact for axis-aligned transforms.
    /// </summary>
    public static Bounds LocalTo(Transform target, Transform source, Bounds local)
    {
        // Seeded with the transformed min corner so the union does not include the target's
        // origin.
        var result = new Bounds(target.InverseTransformPoint(source.TransformPoint(local.min)), Vector3.zero);
        for (var i = 0; i < 8; i++)
        {
            var corner = new Vector3(
                (i & 1) == 0 ? local.min.x : local.max.x,
                (i & 2) == 0 ? local.min.y : local.max.y,
                (i & 4) == 0 ? local.min.z : local.max.z);
            result.Encapsulate(target.InverseTransformPoint(source.TransformPoint(corner)));
        }
        return result;
    }
}
