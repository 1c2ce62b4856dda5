using BuriedTreasures.Items;
using FishNet;
using UnityEngine;

namespace BuriedTreasures.Api
{
    public static class ChestApi
    {
        /// <summary>
        /// True once the chest item prefab is registered.
        /// </summary>
        public static bool IsReady => CustomItemRegistry.Chest.Prefab != null;

        /// <summary>
        /// Drops a treasure chest at the given world position, host-only; its loot is rolled from
        /// [Loot] TreasureChest when it breaks.
        /// </summary>
        public static Item SpawnChest(Vector3 worldPosition)
        {
            if (!InstanceFinder.IsServerStarted)
            {
                Plugin.Log.LogWarning("[Api] SpawnChest must be called on the host.");
                return null;
            }

            if (!IsReady)
            {
                Plugin.Log.LogWarning("[Api] SpawnChest refused: the chest item isn't registered yet.");
                return null;
            }

            return LooseItemSpawner.Spawn(
                CustomItemRegistry.Chest.Prefab, worldPosition, Quaternion.identity,
                Settings.Api.SpawnHeight.Value, "Api");
        }
    }
}
