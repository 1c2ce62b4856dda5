using UnityEngine;

namespace BuriedTreasures.Models;

/// <summary>
/// A tangent frame for a surface whose material has a normal map.
/// </summary>
internal static class MeshTangents
{
    /// <summary>Any tangent frame around a surface normal; shading keys on the normal, not the tangent.</summary>
    public static Vector4 ForNormal(Vector3 normal)
    {
        // A zero or near-zero normal falls back to forward, so the tangent is never built from
        // NaN.
        normal = normal.sqrMagnitude > 1e-12f ? normal.normalized : Vector3.forward;
        // Up is swapped for right near the poles, since a cross product with a nearly parallel
        // axis would be close to zero.
        var reference = Mathf.Abs(Vector3.Dot(normal, Vector3.up)) < 0.99f ? Vector3.up : Vector3.right;
        var tangent = Vector3.Cross(reference, normal).normalized;
        // The w of -1 fixes the bitangent's handedness for every vertex alike.
        return new Vector4(tangent.x, tangent.y, tangent.z, -1f);
    }
}
