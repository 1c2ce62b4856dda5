// Stand-in for the game: BoomLagoon, another plug-in of the game, whose air raid flare the mod drops (AirRaids.SpawnFlare).
using System.Collections.Generic;
using BepInEx;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

namespace BoomLagoon
{
    [BepInPlugin("melrevo.howtofish.boomlagoon", "BoomLagoon", "1.0.0")]
    public class BoomLagoonPlugin : BaseUnityPlugin
    {
        private readonly HashSet<NetworkManager> _registered = new HashSet<NetworkManager>();

        private void Awake() => Logger.LogInfo("BoomLagoon 1.0.0 loaded.");

        // The flare prefab joins every NetworkManager's spawnable collection, so clients with the plug-in can spawn it.
        private void Update()
        {
            _registered.RemoveWhere(m => m == null);
            foreach (var manager in NetworkManager.Instances)
                if (manager != null && _registered.Add(manager))
                    manager.GetPrefabObjects<FishNet.Managing.Object.SinglePrefabObjects>(Explosives.AirRaids.CollectionId, true)
                        .AddObject(Explosives.AirRaids.Prefab.GetComponent<NetworkObject>(), true);
        }
    }
}

namespace BoomLagoon.Explosives
{
    public static class AirRaids
    {
        internal const ushort CollectionId = 77;
        private static Item _prefab;

        internal static Item Prefab
        {
            get
            {
                if (_prefab != null) return _prefab;
                var holder = new GameObject("BoomLagoon.Prefabs");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
                var go = new GameObject("Air Raid Flare");
                go.transform.SetParent(holder.transform, false);
                go.AddComponent<NetworkObject>();
                go.AddComponent<Rigidbody>();
                go.AddComponent<BoxCollider>().size = new Vector3(0.05f, 0.05f, 0.3f);
                return _prefab = go.AddComponent<Item>();
            }
        }

        // Host: a flare in the world; it calls an air raid in once it settles.
        public static Item SpawnFlare(Vector3 position, Quaternion rotation)
        {
            var flare = Server.SpawnItem(Prefab, position, rotation, null);
            if (flare != null) Debug.Log($"[BoomLagoon] Air raid flare lit at {position}.");
            return flare;
        }
    }
}
