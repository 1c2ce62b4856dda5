/*
 * Handles a bottle's death. Each peer running Creature.OnDeath on a registered bottle plays the
 * shatter effects. The server then claims the death once, drops loot from Settings.Loot.Bottle
 * with any content preset in BottleLoot, and destroys the bottle. When a bottle stops on the
 * server, its preset content is dropped from BottleLoot.
 */
using BuriedTreasures.Api;
using BuriedTreasures.Chest;
using BuriedTreasures.Items;
using BuriedTreasures.Loot;
using BuriedTreasures.Models;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
namespace BuriedTreasures.Bottle
{
    /// <summary>
    /// Breaks a bottle open when it dies: the shatter effects play everywhere, and the host
    /// drops what was in it.
    /// </summary>
    [HarmonyPatch(typeof(Creature), "OnDeath")]
    internal static class BottleOnDeathPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Creature __instance)
        {
            if (!CustomItemRegistry.Bottle.Is(__instance))
            {
                return;
            }
            Vector3 pos = __instance.transform.position;
            Quaternion rot = __instance.transform.rotation;
            PlayShatterFx(pos);
            // The effects above run on every peer, but the loot drop and the destroy are server
            // only.
            if (!__instance.IsServerInitialized)
            {
                return;
            }
            int objectId = __instance.ObjectId;
            // The claim keeps a repeated OnDeath for the same object from dropping the loot twice.
            if (!CreaturePropDeath.ClaimOnce(objectId))
            {
                return;
            }
            // Take removes the preset content as it reads it. Null leaves the drop to the
            // Settings.Loot.Bottle roll.
            BottleContent content = LootTable.Drop(Settings.Loot.Bottle.Value, pos, rot, Settings.Loot.DropHeight.Value, ChestSession.TakeCredit(objectId), LootTable.IslandMoney, "Bottle", BottleLoot.Take(objectId));
            PaidOutFx.HostDestroy(__instance, content, CreatureProp.DestroyReasonImmediate);
        }
        private static void PlayShatterFx(Vector3 pos)
        {
            string vfx = Settings.Bottles.ShatterVfx.Value;
            // A blank setting turns the effect off. Exceptions are logged rather than thrown,
            // because the loot drop runs after this call in Postfix.
            if (!string.IsNullOrWhiteSpace(vfx))
            {
                try
                {
                    VFXManager.Play(vfx, pos, Vector3.up);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"[Bottle] Shatter VFX '{vfx}' failed: {e}");
                }
            }
            string sound = Settings.Bottles.ShatterSound.Value;
            if (!string.IsNullOrWhiteSpace(sound))
            {
                try
                {
                    AudioManager.PlayClipAt(sound, pos, true, AudioDistance.Long, 0.6f, 0f);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"[Bottle] Shatter sound '{sound}' failed: {e}");
                }
            }
        }
    }

    /// <summary>Bottles despawned on the host take their loot set by this session with them.</summary>
    [HarmonyPatch(typeof(Item), "OnStopServer")]
    internal static class BottleDespawnPatch
    {
        private static void Postfix(Item __instance)
        {
            if (CustomItemRegistry.Bottle.Is(__instance))
            {
                // Clears the entry so it does not linger under an id that a later object could
                // receive.
                BottleLoot.Forget(__instance.ObjectId);
            }
        }
    }
}
