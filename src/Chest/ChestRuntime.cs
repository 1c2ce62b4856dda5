/*
 * Credits the last player who hit a server-side chest or bottle, and pays out when a chest dies.
 * Prefixes on normal hits and explosion hits record the attacker in ChestSession by object id. The
 * chest death postfix claims the death once, works out the reward, drops loot credited to whoever
 * last hit the chest, and destroys it. A LocalHit prefix replaces a chest's local hit response
 * with just the extra impact sound.
 */
using System.Collections.Generic;
using BuriedTreasures.Api;
using BuriedTreasures.Items;
using BuriedTreasures.Loot;
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Chest
{
    internal static class ChestSession
    {
        /// <summary>
        /// Last hitter per object id; a later hit overwrites the entry, and TakeCredit or ClearAll
        /// removes it.
        /// </summary>
        private static readonly Dictionary<int, Player> LastAttacker = new Dictionary<int, Player>();

        public static void RecordHit(int objectId, Player player)
        {
            // A hit with no player keeps the earlier credit rather than erasing it.
            if (player != null)
            {
                LastAttacker[objectId] = player;
            }
        }

        public static Player TakeCredit(int objectId)
        {
            // Gives null when no hit was recorded; the entry is removed either way, so a reused id
            // starts with no credit.
            LastAttacker.TryGetValue(objectId, out Player player);
            LastAttacker.Remove(objectId);
            return player;
        }

        public static void ClearAll()
        {
            LastAttacker.Clear();
        }

        public static bool Tracks(Creature creature)
        {
            // Only server-side chests and bottles are tracked.
            return creature.IsServerInitialized && (CustomItemRegistry.Chest.Is(creature) || CustomItemRegistry.Bottle.Is(creature));
        }
    }

    [HarmonyPatch(typeof(Item), "LocalHit")]
    internal static class ChestNoKnockbackPatch
    {
        private static bool Prefix(Item __instance)
        {
            if (!CustomItemRegistry.Chest.Is(__instance))
            {
                return true; // another item: run LocalHit unchanged
            }

            AudioImpactManager.PlayExtraImpactSound(__instance);
            return false; // chests only get the impact sound
        }
    }

    [HarmonyPatch(typeof(Creature), "ObserverHit")]
    internal static class ChestHitCreditPatch
    {
        private static void Prefix(Creature __instance, Player playerWhoHit)
        {
            if (ChestSession.Tracks(__instance))
            {
                ChestSession.RecordHit(__instance.ObjectId, playerWhoHit);
            }
        }
    }

    [HarmonyPatch(typeof(Creature), "ObserverExplosionHit")]
    internal static class ChestExplosionCreditPatch
    {
        private static void Prefix(Creature __instance, Player player)
        {
            if (ChestSession.Tracks(__instance))
            {
                ChestSession.RecordHit(__instance.ObjectId, player);
            }
        }
    }

    [HarmonyPatch(typeof(Creature), "OnDeath")]
    internal static class ChestOnDeathPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Creature __instance)
        {
            if (!CustomItemRegistry.Chest.Is(__instance) || !__instance.IsServerInitialized)
            {
                return;
            }

            int objectId = __instance.ObjectId;
            // ClaimOnce stops a repeated OnDeath for the same object from dropping loot twice.
            if (!CreaturePropDeath.ClaimOnce(objectId))
            {
                return;
            }

            MoneyReward reward = ChestScaling.Reward();
            Plugin.Log.LogDebug($"[Chest] Reward {reward} ({ChestScaling.Describe()}).");

            // TakeCredit uses up the recorded attacker, who gets credit for the drop, or null when
            // nobody hit the chest.
            BottleContent loot = LootTable.Drop(Settings.Loot.TreasureChest.Value, __instance.transform.position, __instance.transform.rotation, Settings.Loot.DropHeight.Value, ChestSession.TakeCredit(objectId), reward, "Chest");
            PaidOutFx.HostDestroy(__instance, loot, CreatureProp.DestroyReasonImmediate);
        }
    }
}
