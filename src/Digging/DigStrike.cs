/*
 * Turns a tool strike or a shot into a dig attempt for the local player. OnGroundStruck handles a
 * hit on a surface, and OnStrikeMissed digs at the player's feet when nothing was hit. Both check
 * the settings and a shared cooldown, then ask the API to dig. On valid ground they start the
 * cooldown, play the sound, log if enabled and show the message on the held item. Invalid ground
 * leaves the cooldown untouched, so the player can retry at once.
 */
using BuriedTreasures.Api;
using UnityEngine;

namespace BuriedTreasures.Digging
{
    internal static class DigStrike
    {
        /// <summary>
        /// The Time.time from which the next attempt is allowed; it starts at zero, so the first
        /// attempt is always ready.
        /// </summary>
        private static float _nextAttemptTime;

        private static bool CooldownReady => Time.time >= _nextAttemptTime;

        private static void ConsumeCooldown()
        {
            // For example, a dig at time 10 with a 0.5 s cooldown blocks attempts until 10.5.
            _nextAttemptTime = Time.time + Settings.Digging.CooldownSeconds.Value;
        }

        /// <summary>
        /// What the probe saw, for the log.
        /// </summary>
        private static string DescribeBlocker(Collider blocker)
        {
            return blocker == null
                ? string.Empty
                : $" (blocked by '{blocker.name}', tag {blocker.tag}, layer {LayerMask.LayerToName(blocker.gameObject.layer)})";
        }

        public static void OnGroundStruck(DigSource source, Collider surface, Vector3 hitPoint, Vector3 surfaceNormal)
        {
            if (surface == null)
                return;

            bool isShovel = source == DigSource.Shovel;
            // Non-shovel sources dig only when unearthing with strikes is turned on.
            if (!isShovel && !Settings.Digging.UnearthWithStrikes.Value)
                return;

            Player player = Player.LocalPlayer;
            if (player == null)
                return;

            if (!CooldownReady)
                return;

            if (!isShovel)
            {
                float farthest = Settings.Digging.MaxStrikeDistance.Value;
                // Squared distances are compared; a 3 m limit compares against 9.
                if ((hitPoint - player.Movement.CurFeetWorldPos).sqrMagnitude > farthest * farthest)
                    return;
            }

            DigResult result = BuriedTreasuresApi.DigAt(hitPoint, surface);
            if (!result.IsValidGround)
            {
                // Only the InvalidGround status is logged here; other statuses that aren't valid
                // ground return silently.
                if (Settings.Digging.LogAttempts.Value && result.Status == DigStatus.InvalidGround)
                    Plugin.Log.LogInfo($"[Dig] {source} at {hitPoint} isn't diggable ({result.BlockReason})"
                                       + DescribeBlocker(result.Blocker));
                return;
            }

            // The cooldown starts only once the ground was valid.
            ConsumeCooldown();
            DigFx.Play(hitPoint, surfaceNormal);

            if (Settings.Digging.LogAttempts.Value)
                Plugin.Log.LogInfo($"[Dig] {source} at {hitPoint}: {result.Status} -- {result.Message}");

            ShowFeedback(source, result);
        }

        /// <summary>
        /// Digs under the player's own feet when a strike found nothing under the crosshair.
        /// </summary>
        public static void OnStrikeMissed(DigSource source)
        {
            if (source != DigSource.Shovel && !Settings.Digging.UnearthWithStrikes.Value)
                return;
            if (!Settings.Digging.DigUnderFootOnMiss.Value)
                return;

            Player player = Player.LocalPlayer;
            if (player == null || !CooldownReady)
                return;

            Vector3 feet = player.Movement.CurFeetWorldPos;
            DigResult result = BuriedTreasuresApi.Dig(feet);
            if (!result.IsValidGround)
            {
                if (Settings.Digging.LogAttempts.Value && result.Status == DigStatus.InvalidGround)
                    Plugin.Log.LogInfo($"[Dig] {source} missed, and the ground underfoot isn't diggable "
                                       + $"({result.BlockReason}){DescribeBlocker(result.Blocker)}");
                return;
            }

            ConsumeCooldown();
            DigFx.PlayUnderFeet(feet);

            if (Settings.Digging.LogAttempts.Value)
                Plugin.Log.LogInfo($"[Dig] {source} missed; dug underfoot at {feet}: {result.Status} -- {result.Message}");

            ShowFeedback(source, result);
        }

        private static void ShowFeedback(DigSource source, DigResult result)
        {
            if (!Settings.Digging.ShowFeedback.Value || string.IsNullOrEmpty(result.Message))
                return;
            // Shots show feedback only on success; other sources show failure messages too.
            if (source == DigSource.Shot && !result.IsSuccess)
                return;

            // The message is shown against the held item, so nothing appears when the hands are
            // empty.
            Item held = Player.LocalPlayer?.Holding?.HeldItem;
            if (held != null)
                PlayerUI.ShowInspectInfo(held, result.Message);
        }
    }
}
