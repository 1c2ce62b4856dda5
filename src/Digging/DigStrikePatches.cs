/*
 * Reports the local player's shots, melee swings and punches to DigStrike, either as ground
 * strikes or as misses. StrikeHands uses reflection to read the private per-side _curTarget and
 * _targetHitPoint arrays of Melee and PlayerPunching. It turns a side index into the struck
 * collider and a world-space hit point. Projectile hits pass along the raycast's collider, point
 * and normal, while melee and punch hits get their normal from DigFx. StartReturning postfixes
 * report a miss only when their bool argument is true and that side holds no target.
 */
using System;
using BuriedTreasures.Items;
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Digging
{
    internal sealed class StrikeHands
    {
        private readonly System.Reflection.FieldInfo _curTarget;
        private readonly System.Reflection.FieldInfo _targetHitPoint;

        public StrikeHands(Type owner)
        {
            _curTarget = AccessTools.Field(owner, "_curTarget");
            _targetHitPoint = AccessTools.Field(owner, "_targetHitPoint");
        }

        /// <summary>
        /// Both fields have to resolve; otherwise every query returns false and no strike is
        /// reported.
        /// </summary>
        public bool IsUsable => _curTarget != null && _targetHitPoint != null;

        public bool HasTarget(object instance, int side)
        {
            if (!IsUsable || instance == null)
            {
                return false;
            }

            // True only when the side indexes the array and that slot holds a transform.
            return _curTarget.GetValue(instance) is Transform[] targets
                && side >= 0 && side < targets.Length
                && targets[side] != null;
        }

        public bool TryReadHit(object instance, int side, out Collider surface, out Vector3 hitPoint)
        {
            surface = null;
            hitPoint = default;
            if (!IsUsable || instance == null)
            {
                return false;
            }

            Transform[] targets = _curTarget.GetValue(instance) as Transform[];
            Vector3[] contactPoints = _targetHitPoint.GetValue(instance) as Vector3[];
            // Both arrays have to cover the side index, so a mismatch in their lengths gives false
            // instead of throwing.
            if (targets == null || contactPoints == null || side < 0 || side >= targets.Length || side >= contactPoints.Length)
            {
                return false;
            }

            Transform target = targets[side];
            if (target == null)
            {
                return false;
            }

            // The target's own collider is the struck surface; a target without one is skipped.
            surface = target.GetComponent<Collider>();
            if (surface == null)
            {
                return false;
            }

            // The stored contact point is in the target's local space, and TransformPoint turns it
            // into world space.
            hitPoint = target.TransformPoint(contactPoints[side]);
            return true;
        }
    }

    [HarmonyPatch(typeof(ProjectileManager), "Hit", new Type[] { typeof(Projectile), typeof(ProjectileType), typeof(RaycastHit) })]
    internal static class ProjectileStrikeDigPatch
    {
        private static void Postfix(Projectile __0, RaycastHit __2)
        {
            // Only local, non-NPC projectiles owned by the local player pass, so each client
            // reports only its own shots.
            if (__0 == null || !__0.IsLocal || __0.FromNpc || __0.Owner != Player.LocalPlayer)
            {
                return;
            }

            // A raycast with no collider has no surface to dig into.
            if (__2.collider == null)
            {
                return;
            }

            DigStrike.OnGroundStruck(DigSource.Shot, __2.collider, __2.point, __2.normal);
        }
    }

    [HarmonyPatch(typeof(Melee), "HitTarget")]
    internal static class MeleeStrikeDigPatch
    {
        internal static readonly StrikeHands Hands = new StrikeHands(typeof(Melee));

        private static void Postfix(Melee __instance, int __0)
        {
            // Only the local player's melee weapons are reported.
            if (__instance == null || __instance.Holder != Player.LocalPlayer)
            {
                return;
            }

            if (!Hands.TryReadHit(__instance, __0, out Collider surface, out Vector3 hitPoint))
            {
                return;
            }

            DigStrike.OnGroundStruck(SourceOf(__instance), surface, hitPoint, DigFx.SurfaceNormal(surface, hitPoint));
        }

        internal static DigSource SourceOf(Melee melee)
        {
            // Every melee weapon maps to Swing; the miss patch calls this too, so hits and misses
            // report the same source.
            return DigSource.Swing;
        }
    }

    [HarmonyPatch(typeof(Melee), "StartReturning")]
    internal static class MeleeMissDigPatch
    {
        private static void Postfix(Melee __instance, int __0, bool __1)
        {
            // Nothing is reported when the bool argument is false or the weapon belongs to someone
            // else.
            if (!__1 || __instance == null || __instance.Holder != Player.LocalPlayer)
            {
                return;
            }

            // A side that still holds a target went through the hit path, so it does not count as
            // a miss.
            if (MeleeStrikeDigPatch.Hands.HasTarget(__instance, __0))
            {
                return;
            }

            DigStrike.OnStrikeMissed(MeleeStrikeDigPatch.SourceOf(__instance));
        }
    }

    [HarmonyPatch(typeof(PlayerPunching), "HitTarget")]
    internal static class PunchStrikeDigPatch
    {
        internal static readonly StrikeHands Hands = new StrikeHands(typeof(PlayerPunching));

        private static readonly System.Reflection.FieldInfo PlayerField = AccessTools.Field(typeof(PlayerPunching), "_player");

        private static void Postfix(PlayerPunching __instance, int __0)
        {
            if (LocalPuncher(__instance) == null)
            {
                return;
            }

            if (!Hands.TryReadHit(__instance, __0, out Collider surface, out Vector3 hitPoint))
            {
                return;
            }

            DigStrike.OnGroundStruck(DigSource.Punch, surface, hitPoint, DigFx.SurfaceNormal(surface, hitPoint));
        }

        internal static Player LocalPuncher(PlayerPunching punching)
        {
            if (punching == null || PlayerField == null)
            {
                return null;
            }

            // The owner comes from the private _player field; anyone other than the local player
            // gives null.
            Player owner = PlayerField.GetValue(punching) as Player;
            if (owner == null || owner != Player.LocalPlayer)
            {
                return null;
            }

            return owner;
        }
    }

    [HarmonyPatch(typeof(PlayerPunching), "StartReturning")]
    internal static class PunchMissDigPatch
    {
        private static void Postfix(PlayerPunching __instance, int __0, bool __1)
        {
            // Uses the same local-owner check as the punch hit path.
            if (!__1 || PunchStrikeDigPatch.LocalPuncher(__instance) == null)
            {
                return;
            }

            // A punch side that still holds a target was handled as a hit and is not reported as a
            // miss.
            if (PunchStrikeDigPatch.Hands.HasTarget(__instance, __0))
            {
                return;
            }

            DigStrike.OnStrikeMissed(DigSource.Punch);
        }
    }
}
