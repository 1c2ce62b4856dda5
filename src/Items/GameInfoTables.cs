using System.Collections.Generic;
using System.Reflection;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Items {
  internal static class GameInfoTables {
    /// <summary>
    /// True once GameInfo has its instance.
    /// </summary>
    public static bool Ready => InstanceField != null && InstanceField.GetValue(null) != null;

    /// <summary>
    /// The item already using <paramref name="id"/>, for the collision check;
    /// Null when the slot is free.
    /// </summary>
    public static bool TryGetExisting(byte id, out Item existing) =>
      ((Dictionary<byte, Item>)AllItemsField.GetValue(null)).TryGetValue(id, out existing);

    /// <summary>
    /// Publishes a freshly built prefab in GameInfo's item, id and name tables.
    /// </summary>
    public static void Insert(byte id, Item prefab) {
      ((Dictionary<byte, Item>)AllItemsField.GetValue(null))[id] = prefab;
      ((Dictionary<byte, Item>)IdToSpawnableField.GetValue(null))[id] = prefab;
      ((Dictionary<string, Item>)NameToSpawnableField.GetValue(null))[prefab.name.Replace(" ", "").ToLowerInvariant()] = prefab;
    }

    /// <summary>
    /// Gives a clone its own FishNet registration identity.
    /// </summary>
    public static void SetAssetPathHash(NetworkObject networkObject, ulong assetPathHash) {
      // Skipped without an error if NetworkObject has no SetAssetPathHash, in which case the clone
      // keeps the base item's hash.
      SetAssetPathHashMethod?.Invoke(networkObject, new object[] { assetPathHash });
    }

    /// <summary>
    /// GameInfo._instance.
    /// </summary>
    private static readonly FieldInfo InstanceField = AccessTools.Field(typeof(GameInfo), "_instance");
    private static readonly FieldInfo AllItemsField = AccessTools.Field(typeof(GameInfo), "_allItems");
    private static readonly FieldInfo IdToSpawnableField = AccessTools.Field(typeof(GameInfo), "_idToSpawnable");
    private static readonly FieldInfo NameToSpawnableField = AccessTools.Field(typeof(GameInfo), "_nameToSpawnable");
    private static readonly MethodInfo SetAssetPathHashMethod
      = AccessTools.Method(typeof(NetworkObject), "SetAssetPathHash");
  }
}
