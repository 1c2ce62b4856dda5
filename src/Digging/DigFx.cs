/*
 * Decides whether the local player can dig where they stand or at a struck surface, and plays the
 * dig sound. DigProbe.Evaluate first rejects on player state, then casts up to five downward rays
 * across the footprint: centre, front, back, right and left. Each ray's nearest collider that
 * isn't the digger's own goes through ClassifyFloor, and the first failing probe is returned. The
 * Hits buffer and Floors list are static, so every call reuses them, overwriting or clearing them
 * as it goes.
 */
using System.Reflection;
using BuriedTreasures.Api;
using BuriedTreasures.Items;
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Digging
{
    internal static class DigFx
    {
        /// <summary>
        /// Forwards to DigSound, which stays silent when sound is turned off or the clip hasn't
        /// loaded.
        /// </summary>
        public static void Play(Vector3 point, Vector3 normal)
        {
            DigSound.PlayAt(point);
        }

        public static void PlayUnderFeet(Vector3 feet)
        {
            DigSound.PlayAt(feet);
        }

        /// <summary>
        /// The surface normal of <paramref name="surface"/> at <paramref name="point"/>.
        /// </summary>
        /// <remarks>
        /// Falls back to world-up where there is no surface under the point.
        /// </remarks>
        public static Vector3 SurfaceNormal(Collider surface, Vector3 point)
        {
            if (surface == null)
                return Vector3.up;
            // The ray starts half a metre above the point and is 1 m long against this collider
            // alone, so it covers 0.5 m on either side of the point; a surface farther off
            // vertically gives world-up.
            Ray ray = new Ray(point + Vector3.up * 0.5f, Vector3.down);
            return surface.Raycast(ray, out RaycastHit hit, 1f) ? hit.normal : Vector3.up;
        }
    }

    internal static class DigProbe
    {
        /// <summary>
        /// Private fields read through reflection; AccessTools.Field gives null when a field isn't
        /// there, and both readers below check for that.
        /// </summary>
        private static readonly FieldInfo MovementCapsuleField =
            AccessTools.Field(typeof(PlayerMovement), "_col");
        private static readonly FieldInfo SurfaceStepSoundsField =
            AccessTools.Field(typeof(SurfaceManager), "_stepSounds");

        /// <summary>
        /// Shared result buffer for the non-allocating raycast; only as many hits as fit in it are
        /// looked at.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];
        /// <summary>
        /// Surfaces found by this evaluation's probes, used below to tell whether the movement
        /// code's ground transform was already classified.
        /// </summary>
        private static readonly System.Collections.Generic.List<Transform> Floors =
            new System.Collections.Generic.List<Transform>(5);

        /// <summary>
        /// Each ray starts this far above its foot point, so ground slightly higher than the feet
        /// is still hit.
        /// </summary>
        private const float ProbeStartHeight = 0.25f;
        /// <summary>
        /// Margin kept between the underside ray and the surface point, so the top face the point
        /// lies on doesn't count as an underside.
        /// </summary>
        private const float SurfaceSkin = 0.02f;
        /// <summary>
        /// Used when the movement capsule can't be read.
        /// </summary>
        private const float FallbackPlayerRadius = 0.3f;

        public static DigCheck Evaluate(Player player)
        {
            // Player-state checks run before any raycast, and each returns its own reason.
            if (player == null)
                return DigCheck.Blocked(DigBlockReason.NoPlayer);
            if (player.Vitals.Health <= 0)
                return DigCheck.Blocked(DigBlockReason.Dead);

            PlayerMovement movement = player.Movement;
            if (movement.OnBoat)
                return DigCheck.Blocked(DigBlockReason.OnBoat);
            if (!movement.Grounded)
                return DigCheck.Blocked(DigBlockReason.NotGrounded);

            Vector3 feet = movement.CurFeetWorldPos;
            // The capsule radius is scaled by the configured factor; for example 0.3 × 1.5 puts
            // each outer probe 0.45 m from the feet.
            float radius = FootprintRadius(movement) * Settings.Digging.FootprintScale.Value;
            Vector3 forward = PlayerBody.FlatForward(player) * radius;
            // For a horizontal forward vector, this is the horizontal vector at right angles to
            // it, with the same length.
            Vector3 right = Vector3.Cross(Vector3.up, forward);

            Floors.Clear();
            DigCheck center = default;
            // With a near-zero radius the outer offsets would all land on the centre, so only the
            // centre column is probed.
            int probes = radius > 0.001f ? 5 : 1;
            for (int i = 0; i < probes; i++)
            {
                DigCheck probed = ProbeColumn(player, feet + FootprintOffset(i, forward, right));
                // The failing probe is passed back unchanged, so its reason and blocker are what
                // the caller reports.
                if (!probed.IsValid)
                    return probed;
                // On success only the centre column's surface is returned.
                if (i == 0)
                    center = probed;
                // A valid check always carries a surface, so this can't be null here.
                Floors.Add(probed.Surface.transform);
            }

            // What the player stands on, if none of the probes found it, has to be diggable ground too.
            Transform ridden = movement.CurGroundTransform;
            if (ridden != null && !Floors.Contains(ridden))
            {
                // Only a collider on that same transform is looked at; when there is none, the dig
                // is allowed through.
                Collider sole = ridden.GetComponent<Collider>();
                if (sole != null && ClassifyFloor(sole, feet, player) != DigBlockReason.None)
                    return DigCheck.Blocked(DigBlockReason.StandingOnSomethingElse, sole);
            }

            return center;
        }

        /// <summary>
        /// Checks a single surface at a given point.
        /// </summary>
        public static DigCheck EvaluateSurface(Collider surface, Vector3 surfacePoint, Player digger)
        {
            // A missing surface is reported as out of reach rather than as not-ground.
            if (surface == null)
                return DigCheck.Blocked(DigBlockReason.FloorOutOfReach);

            DigBlockReason reason = ClassifyFloor(surface, surfacePoint, digger);
            return reason == DigBlockReason.None
                ? DigCheck.Valid(surface)
                : DigCheck.Blocked(reason, surface);
        }

        /// <summary>
        /// A null digger makes every player's body part count as an obstruction.
        /// </summary>
        public static bool IsDiggableGround(Collider collider, Vector3 surfacePoint)
            => EvaluateSurface(collider, surfacePoint, null).IsValid;

        private static DigCheck ProbeColumn(Player player, Vector3 foot)
        {
            Vector3 start = foot + Vector3.up * ProbeStartHeight;
            // The ray covers the start height plus the allowed gap; with a gap of 0.3 it reaches
            // from 0.25 m above the foot to 0.3 m below it.
            float maxDistance = ProbeStartHeight + Settings.Digging.MaxFloorGap.Value;

            int count = Physics.RaycastNonAlloc(start, Vector3.down, Hits, maxDistance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);

            // Only the nearest thing under us decides what we're standing on; the player's own limbs aren't it.
            RaycastHit nearest = default;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                if (BelongsToDigger(Hits[i].collider, player))
                    continue;
                if (!found || Hits[i].distance < nearest.distance)
                {
                    nearest = Hits[i];
                    found = true;
                }
            }

            // Nothing other than the digger's own colliders was within reach.
            if (!found)
                return DigCheck.Blocked(DigBlockReason.FloorOutOfReach);

            return EvaluateSurface(nearest.collider, nearest.point, player);
        }

        /// <summary>
        /// The checks run in order: items and other players block as Obstructed, then anything that
        /// isn't Level-tagged or is a box, sphere or capsule collider is NotGround, then
        /// structures, then open space below.
        /// </summary>
        private static DigBlockReason ClassifyFloor(Collider collider, Vector3 surfacePoint, Player digger)
        {
            if (ItemManager.Get(collider) != null)
                return DigBlockReason.Obstructed;

            Player other = PlayerManager.GetPlayerFromBodyPart(collider.transform);
            if (other != null && other != digger)
                return DigBlockReason.Obstructed;

            if (!collider.CompareTag("Level") || collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider)
                return DigBlockReason.NotGround;

            if (IsManMadeSurface(collider.transform))
                return DigBlockReason.Structure;

            if (HasUndersideBelow(collider, surfacePoint))
                return DigBlockReason.OpenSpaceBelow;

            return DigBlockReason.None;
        }

        private static bool IsManMadeSurface(Transform surface)
        {
            // The surface counts as man-made only if the SurfaceManager's private
            // transform-to-step-sound map lists it with a sound the settings call a structure
            // sound; if the map can't be read, the answer is false.
            SurfaceManager manager = SurfaceManager.Instance;
            if (manager == null || SurfaceStepSoundsField == null)
                return false;

            if (!(SurfaceStepSoundsField.GetValue(manager)
                    is System.Collections.Generic.Dictionary<Transform, string> stepSounds))
                return false;

            return stepSounds.TryGetValue(surface, out string sound)
                && Settings.Digging.IsStructureStepSound(sound);
        }

        /// <summary>
        /// Whether the collider has an underside within the check depth below the surface point.
        /// </summary>
        private static bool HasUndersideBelow(Collider collider, Vector3 surfacePoint)
        {
            float depth = Settings.Digging.UndersideCheckDepth.Value;
            // A depth no greater than the skin would leave a ray of zero or negative length, so
            // the check is skipped.
            if (depth <= SurfaceSkin)
                return false;

            // The ray casts upward from the configured depth below the point and stops SurfaceSkin
            // short of it. With a depth of 1 it covers 0.98 m, so a hit means a downward-facing
            // face of this collider, such as a thin deck's bottom, lies within that span.
            Ray ray = new Ray(surfacePoint + Vector3.down * depth, Vector3.up);
            return collider.Raycast(ray, out RaycastHit hit, depth - SurfaceSkin);
        }

        /// <summary>
        /// Anything on the player's own person must never read as the ground they are standing on.
        /// </summary>
        private static bool BelongsToDigger(Collider collider, Player player)
        {
            // Four tests: a child of the player, the same rigidbody, a body part the PlayerManager
            // maps to this player, or the item being held.
            if (collider.transform.IsChildOf(player.transform))
                return true;
            if (collider.attachedRigidbody != null && collider.attachedRigidbody == player.Rigidbody)
                return true;
            if (PlayerManager.GetPlayerFromBodyPart(collider.transform) == player)
                return true;
            Item held = player.Holding.HeldItem;
            return held != null && ItemManager.Get(collider) == held;
        }

        private static float FootprintRadius(PlayerMovement movement)
        {
            // The radius is scaled by the absolute world x scale; for example a radius of 0.5 at
            // scale 0.6 gives 0.3.
            if (MovementCapsuleField?.GetValue(movement) is CapsuleCollider capsule && capsule != null)
                return capsule.radius * Mathf.Abs(capsule.transform.lossyScale.x);
            return FallbackPlayerRadius;
        }

        private static Vector3 FootprintOffset(int probe, Vector3 forward, Vector3 right)
        {
            // Probe 0 is the centre; probes 1 to 4 are front, back, right and left.
            switch (probe)
            {
                case 1:
                    return forward;
                case 2:
                    return -forward;
                case 3:
                    return right;
                case 4:
                    return -right;
                default:
                    return Vector3.zero;
            }
        }
    }
}
