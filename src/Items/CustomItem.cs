/*
 * Adds the mod's items to the game as clones of existing items. Each CustomItem is a fixed id, a
 * FishNet collection id and asset path hash, a base-item lookup and a build action. The registry
 * clones the base into an inactive holder and gives the clone the new id and hash. It then runs
 * the build action, inserts the result into GameInfo's tables and adds its NetworkObject to a
 * collection on each NetworkManager. Registration runs from the GameInfo.Awake postfix and again
 * on every Update, so a GameInfo that was not ready and managers created later are handled then. A
 * failure marks the item Failed, and Register skips it from then on.
 */
using System;
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BuriedTreasures.Items {
  /// <summary>
  /// One item this mod brings into the world: a fixed identity and the recipe for a
  /// prefab that is indistinguishable, from the game's side, from a native item.
  /// </summary>
  internal sealed class CustomItem {
    /// <param name="findBaseItem">
    /// Resolved at clone time, not at construction.
    /// </param>
    public CustomItem(
      byte itemId,
      ushort spawnableCollectionId,
      ulong assetPathHash,
      Func<Item> findBaseItem,
      string prefabName,
      string displayName,
      Action<Item> build
    ) {
      ItemId = itemId;
      SpawnableCollectionId = spawnableCollectionId;
      AssetPathHash = assetPathHash;
      FindBaseItem = findBaseItem;
      PrefabName = prefabName;
      DisplayName = displayName;
      Build = build;
    }

    public CustomItem(
      byte itemId,
      ushort spawnableCollectionId,
      ulong assetPathHash,
      string baseItemKey,
      string prefabName,
      string displayName,
      Action<Item> build
    )
      : this(
        itemId,
        spawnableCollectionId,
        assetPathHash,
        () => GameInfo.GetSpawnable(baseItemKey),
        prefabName,
        displayName,
        build
      ) { }

    public byte ItemId { get; }
    public ushort SpawnableCollectionId { get; }
    public ulong AssetPathHash { get; }
    public Func<Item> FindBaseItem { get; }
    public string PrefabName { get; }
    public string DisplayName { get; }
    public Action<Item> Build { get; }

    public Item Prefab { get; internal set; }

    internal bool Failed { get; set; }

    /// <summary>
    /// Matches by id alone, and only once the prefab exists, so a native item holding the same id
    /// is not taken for this one after a collision.
    /// </summary>
    public bool Is(Item item) =>
      Prefab != null && item != null && item.ID == ItemId;
  }

  /// <summary>
  /// Registers this mod's items right after GameInfo.Awake.
  /// </summary>
  [HarmonyPatch(typeof(GameInfo), "Awake")]
  internal static class CustomItemGameInfoPatch {
    private static void Postfix() => CustomItemRegistry.RegisterNow();
  }

  /// <summary>
  /// Gives a custom item its own display name wherever the game asks Item.GetName.
  /// </summary>
  [HarmonyPatch(typeof(Item), nameof(Item.GetName))]
  internal static class CustomItemNamePatch {
    private static void Postfix(Item __instance, ref string __result) {
      if (CustomItemRegistry.TryGetDisplayName(__instance, out var displayName))
        __result = displayName;
    }
  }

  internal sealed class CustomItemRegistry : MonoBehaviour {
    /// <summary>
    /// Uses the string constructor; the "map" lookup runs only when the item is cloned.
    /// </summary>
    public static readonly CustomItem Memo = new CustomItem(
      201,
      201,
      5567941517325063237UL,
      "map",
      "Memo",
      "Memo",
      BuriedTreasures.Memo.MemoModel.Apply
    );

    /// <summary>
    /// FindBase falls back to any creature if "bass" is not found.
    /// </summary>
    public static readonly CustomItem Bottle = new CustomItem(
      202,
      202,
      5571875514111775820UL,
      () => CreatureProp.FindBase("bass", "[Bottle] BaseCreatureKey"),
      "MessageBottle",
      "Message in a Bottle",
      BuriedTreasures.Bottle.BottleTemplate.Build
    );

    public static readonly CustomItem Chest = new CustomItem(
      203,
      203,
      6076010460057457492UL,
      () => CreatureProp.FindBase("bass", "[Chest] BaseCreatureKey"),
      "TreasureChest",
      "Treasure Chest",
      BuriedTreasures.Chest.ChestTemplate.Build
    );

    /// <summary>
    /// Does nothing before the registry's Awake has set _instance; Update registers later in that
    /// case.
    /// </summary>
    public static void RegisterNow() {
      if (_instance != null)
        _instance.Register();
    }

    /// <summary>
    /// The display name is null when there is no match.
    /// </summary>
    public static bool TryGetDisplayName(Item item, out string displayName) {
      CustomItem custom;
      var match = TryGet(item, out custom);
      displayName = custom?.DisplayName;
      return match;
    }

    public static bool TryGet(Item item, out CustomItem custom) {
      foreach (var candidate in Items)
        if (candidate.Is(item)) {
          custom = candidate;
          return true;
        }

      custom = null;
      return false;
    }

    /// <summary>
    /// Only built items match, as with the Item overload.
    /// </summary>
    public static bool TryGet(byte itemId, out CustomItem custom) {
      foreach (var candidate in Items)
        if (candidate.Prefab != null && candidate.ItemId == itemId) {
          custom = candidate;
          return true;
        }

      custom = null;
      return false;
    }

    private void Awake() {
      _instance = this;
    }

    private void Update() {
      Register();
    }

    /// <summary>
    /// A built item still passes through RegisterWithNetworkManagers on every call, which is how
    /// managers created later get the prefab.
    /// </summary>
    private void Register() {
      foreach (var item in Items) {
        if (item.Failed)
          continue;

        if (item.Prefab == null && !TryBuildAndRegisterItem(item))
          continue;
        RegisterWithNetworkManagers(item);
      }
    }

    private bool TryBuildAndRegisterItem(CustomItem item) {
      // Returns without Fail, so the item stays eligible and is retried.
      if (!GameInfoTables.Ready)
        return false; // GameInfo isn't up yet; retried next frame

      try {
        var baseItem = item.FindBaseItem();
        if (baseItem == null)
          return Fail(item, $"The vanilla item the {item.DisplayName} is cloned from wasn't found, so it is disabled.");

        Item existing;
        // This runs after the base lookup, so a missing base is reported even if the id is also
        // taken.
        if (GameInfoTables.TryGetExisting(item.ItemId, out existing))
          return Fail(
            item,
            $"Item id {item.ItemId} is already taken by '{existing.name}', so the {item.DisplayName} is disabled."
          );

        var template = BuildTemplate(item, baseItem);
        GameInfoTables.Insert(item.ItemId, template);
        // Prefab is set only after insertion succeeds, so any exception above leaves it null and
        // the item Failed.
        item.Prefab = template;

        Plugin.Log.LogInfo(
          $"Registered the {item.DisplayName} as item id {item.ItemId} (cloned from '{baseItem.name}')."
        );
        return true;
      } catch (Exception e) {
        return Fail(item, $"Building the {item.DisplayName} failed, so it is disabled: {e}");
      }
    }

    private Item BuildTemplate(CustomItem item, Item baseItem) {
      // Under the inactive TemplateHolder, so the clone doesn't wake while being built.
      var template = Object.Instantiate(baseItem, TemplateHolder);
      try {
        template.name = item.PrefabName;
        template.SetID(item.ItemId);

        // The clone registers under its own item id (above) and its own hash.
        var networkObject = template.GetComponent<NetworkObject>();
        GameInfoTables.SetAssetPathHash(networkObject, item.AssetPathHash);

        item.Build(template);
        return template;
      } catch {
        // On failure the half-built clone is destroyed and the exception is rethrown to
        // TryBuildAndRegisterItem, which marks the item Failed.
        Object.Destroy(template.gameObject);
        throw;
      }
    }

    private void RegisterWithNetworkManagers(CustomItem item) {
      HashSet<NetworkManager> done;
      // Each item keeps its own set of managers that already have its prefab, so no manager gets
      // the same item twice.
      if (!_registeredManagers.TryGetValue(item, out done))
        _registeredManagers[item] = done = new HashSet<NetworkManager>();

      // Forget managers that have been destroyed.
      done.RemoveWhere(stale => stale == null);

      var managers = NetworkManager.Instances;
      for (var i = 0; i < managers.Count; i++) {
        var manager = managers[i];
        if (manager == null || done.Contains(manager))
          continue;

        // The true argument asks FishNet to create the collection if it is missing; null means it
        // could not.
        var collection = manager.GetPrefabObjects<SinglePrefabObjects>(item.SpawnableCollectionId, true);
        if (collection == null) {
          Fail(
            item,
            $"FishNet refused to create spawnable collection {item.SpawnableCollectionId}; "
            + $"the {item.DisplayName} can't be spawned in multiplayer."
          );
          // Return skips the remaining managers, and the Failed flag keeps Register from trying
          // again, although Prefab stays set.
          return;
        }

        var networkObject = item.Prefab.GetComponent<NetworkObject>();
        collection.AddObject(networkObject, true, true);

        done.Add(manager);
        Plugin.Log.LogInfo(
          $"Registered the {item.DisplayName} with FishNet "
          + $"(collection {networkObject.SpawnableCollectionId}, prefab id {networkObject.PrefabId})."
        );
      }
    }

    /// <summary>
    /// Returns false so that callers can return the result of Fail directly.
    /// </summary>
    private static bool Fail(CustomItem item, string message) {
      Plugin.Log.LogError(message);
      item.Failed = true;
      return false;
    }

    private readonly Dictionary<CustomItem, HashSet<NetworkManager>> _registeredManagers
      = new Dictionary<CustomItem, HashSet<NetworkManager>>();

    /// <summary>
    /// Registration and TryGet follow this order; the first match wins.
    /// </summary>
    private static readonly CustomItem[] Items = {
      Memo,
      Bottle,
      Chest,
    };

    /// <summary>
    /// An inactive, persistent parent for the prefab templates.
    /// </summary>
    private static Transform TemplateHolder {
      get {
        // Created lazily and recreated if destroyed. DontDestroyOnLoad keeps the templates alive
        // across scene loads.
        if (_templateHolder == null) {
          var holder = new GameObject("BuriedTreasures.PrefabTemplates");
          holder.SetActive(false);
          Object.DontDestroyOnLoad(holder);
          _templateHolder = holder.transform;
        }

        return _templateHolder;
      }
    }

    private static CustomItemRegistry _instance;
    private static Transform _templateHolder;
  }
}
