/*
 * Spawns networked items on the server, dropped onto ground under a point. The id and
 * BuriedItemState overloads lead into the callback overload. It instantiates the prefab under the
 * server's dynamic objects holder, runs the callback, then spawns the object through FishNet's
 * ServerManager. The drop point is the highest Level-tagged surface within 4 m above or below the
 * origin, raised by the height offset.
 */
using BuriedTreasures.Api;
using FishNet;
using UnityEngine;

namespace BuriedTreasures.Items
{
    internal static class LooseItemSpawner
    {
        private const float GroundSnapReach = 4f;

        public static Item Spawn(byte gameItemId, Vector3 origin, Quaternion rotation,
            float heightOffset, string logTag, BuriedItemState state = null)
        {
            // An unknown id logs and returns null.
            Item prefab = GameInfo.IDToItem(gameItemId);
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"[{logTag}] Can't spawn item id {gameItemId}: it isn't registered " +
                                      "(does every player have the mod that owns it?).");
                return null;
            }
            return Spawn(prefab, origin, rotation, heightOffset, logTag, state);
        }

        public static Item Spawn(Item prefab, Vector3 origin, Quaternion rotation,
            float heightOffset, string logTag, BuriedItemState state = null)
        {
            // A memo has nothing to apply.
            return Spawn(prefab, origin, rotation, heightOffset, logTag,
                state == null || state.IsMemo ? null : (System.Action<Item>)state.ApplyBeforeSpawn);
        }

        public static Item Spawn(Item prefab, Vector3 origin, Quaternion rotation,
            float heightOffset, string logTag, System.Action<Item> beforeSpawn)
        {
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"[{logTag}] Can't spawn: the item isn't registered.");
                return null;
            }

            // Both the FishNet server manager and the game's Server instance are needed; without
            // either, nothing is instantiated.
            if (InstanceFinder.ServerManager == null || Server.Instance == null)
            {
                Plugin.Log.LogWarning($"[{logTag}] No server to spawn '{prefab.name}'.");
                return null;
            }

            Vector3 point = DropPoint(origin, heightOffset);
            Item item = Object.Instantiate(prefab, point, rotation, Server.Instance.DynamicObjectsHolder);

            // Before the spawn is announced, so the clients that receive it already know what this is.
            beforeSpawn?.Invoke(item);

            // Called after the callback, so the spawned object already carries what the callback
            // set.
            InstanceFinder.ServerManager.Spawn(item.gameObject);
            return item;
        }

        public static Vector3 DropPoint(Vector3 origin, float heightOffset)
        {
            return GroundUnder(origin) + Vector3.up * heightOffset;
        }

        private static readonly RaycastHit[] GroundHits = new RaycastHit[16];

        private static Vector3 GroundUnder(Vector3 origin)
        {
            // The ray starts 4 m above the origin and runs 8 m, reaching 4 m below it.
            int hits = Physics.RaycastNonAlloc(origin + Vector3.up * GroundSnapReach, Vector3.down,
                GroundHits, GroundSnapReach * 2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);

            bool found = false;
            float highest = float.NegativeInfinity;
            for (int i = 0; i < hits; i++)
            {
                Collider col = GroundHits[i].collider;
                if (col == null || !col.CompareTag("Level"))
                    continue;
                // Items and player body parts are skipped, even when they are Level-tagged.
                if (ItemManager.Get(col) != null || PlayerManager.GetPlayerFromBodyPart(col.transform) != null)
                    continue;
                // The highest hit wins; hits at y 1.2 and 3.0 give 3.0.
                if (GroundHits[i].point.y <= highest)
                    continue;
                highest = GroundHits[i].point.y;
                found = true;
            }

            // With no valid ground, the origin is used as is, height included.
            return found ? new Vector3(origin.x, highest, origin.z) : origin;
        }
    }
}
