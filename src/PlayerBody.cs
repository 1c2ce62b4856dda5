using UnityEngine;

namespace BuriedTreasures;

/// <summary>
/// Positions and facings for any player: the player's <c>Transform</c> when it has one, else the
/// transform of the player component itself.
/// </summary>
internal static class PlayerBody
{
    /// <summary>Falls back to the player component's own transform.</summary>
    public static Transform? Of(Player? player)
    {
        if (player == null) return null;
        // Unity's null check applies, so a destroyed Transform also falls back.
        return player.Transform != null ? player.Transform : player.transform;
    }

    public static Vector3 PositionOf(Player player)
    {
        var body = Of(player);
        return body != null ? body.position : Vector3.zero;
    }

    /// <summary>Eye facing (camera when there is one), flattened to the horizontal. Falls back to
    /// the body, then to world forward for a facing that has no horizontal part.</summary>
    public static Vector3 FlatForward(Player player)
    {
        var body = Of(player);
        Transform? look = player != null && player.CamObject != null ? player.CamObject : body;
        if (look == null) return Vector3.forward;
        Vector3 f = look.forward;
        f.y = 0f;
        // Looking straight up or down leaves almost no horizontal part. A squared length of 0.0001
        // is a length of 0.01.
        if (f.sqrMagnitude < 0.0001f && body != null)
        {
            f = body.forward;
            f.y = 0f;
        }
        // For example, a facing of (0.6, 0.8, 0) flattens to (0.6, 0, 0) and returns (1, 0, 0).
        return f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward;
    }
}
