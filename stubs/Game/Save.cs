// Stand-in for the game: the host's save (SaveManager and its saved records), written to and read from a JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using FishNet;
using UnityEngine;

[Serializable]
public class SavedItem
{
    public byte ItemID;
    public bool Exists;
    public byte InventorySlot;
    public float Cookness;
    public float BettingMultiplier = 1f;
    public float KillScoreMultiplier = 1f;
    public byte SkinIndex;
    public bool IsDripCreature;
    public float Weight = 1f;
    public byte Sight, BarrelAttachment, AmmoType;
    public bool ExtendedMag, LaserSight;
    public byte Sharpness;
}

[Serializable]
public class SavedWorldItem
{
    public SavedItem Item;
    public Vector3 Position;
    public Quaternion Rotation = Quaternion.identity;
}

[Serializable]
public class SavedPlayer
{
    public ulong SteamID;
    public float Health = 100f;
    public float Fullness = 100f;
    public byte ExtraSlots;
    public byte WishboneIndex;
    public bool? HasFinishedTutorial;
    public SavedItem HeldItem;
    public List<SavedItem> InventoryItems = new List<SavedItem>();
    public List<byte> OwnedBaits = new List<byte>();
}

// The host saves with SaveGame and loads with LoadGame (a player who spawns later loads from the loaded save).
public class SaveManager : MonoBehaviour
{
    [Serializable]
    public class ServerSaveObject
    {
        public byte MaxIslandUnlocked = 2;
        public List<SavedWorldItem> WorldItems = new List<SavedWorldItem>();
        public List<SavedPlayer> Players = new List<SavedPlayer>();
    }

    public static string SaveSlot = "save0";
    public static string SavePath => Path.Combine(Application.persistentDataPath, "Saves", SaveSlot + ".json");
    // The save being written, or the one loaded.
    public static ServerSaveObject Current { get; private set; }
    private static readonly HashSet<Player> Loaded = new HashSet<Player>();

    private void OnDestroy()
    {
        Current = null;
        Loaded.Clear();
    }

    // Host: the world's loose items and every player, into the save file.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveGame()
    {
        if (!InstanceFinder.IsServerStarted) { Debug.LogWarning("[Game] Only the host saves."); return; }
        var save = Current = new ServerSaveObject { MaxIslandUnlocked = OnlineIslandManager.MaxIslandUnlocked };
        foreach (var item in FindObjectsByType<Item>(FindObjectsSortMode.None))
            if (item.IsServerInitialized && item.SyncedHolder == null && !item.IsDestroying)
                save.WorldItems.Add(new SavedWorldItem { Item = ItemToSavedItem(item), Position = item.transform.position, Rotation = item.transform.rotation });
        foreach (var player in PlayerManager.Players)
            if (player.IsServerInitialized) SavePlayer(player);
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
        File.WriteAllText(SavePath, JsonUtility.ToJson(save, true));
        Debug.Log($"[Game] Saved {save.WorldItems.Count} item(s) and {save.Players.Count} player(s) to {SavePath}.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static SavedItem ItemToSavedItem(Item item)
    {
        if (item == null) return new SavedItem();
        var saved = new SavedItem
        {
            ItemID = item.ID, Exists = true, Cookness = item.Cookness, BettingMultiplier = item.BettingMultiplier,
            KillScoreMultiplier = item.KillScoreMultiplier, SkinIndex = item.CurSkin
        };
        if (item.Creature != null) { saved.IsDripCreature = item.Creature.IsDrip; saved.Weight = item.Creature.RandomizedWeight; }
        if (item.Weapon != null && item.Weapon.Attachments != null)
        {
            var a = item.Weapon.Attachments;
            saved.Sight = a.Sight; saved.BarrelAttachment = a.BarrelAttachment; saved.AmmoType = a.AmmoType;
            saved.ExtendedMag = a.ExtendedMag; saved.LaserSight = a.LaserSight;
        }
        if (item.Melee != null) saved.Sharpness = item.Melee.SharpnessIndex;
        return saved;
    }

    // Host: the player's vitals, held item and pockets, replacing their entry in the current save.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SavePlayer(Player player)
    {
        if (player == null) return;
        var inventory = player.Inventory;
        var saved = new SavedPlayer { SteamID = player.SteamID, Health = player.Vitals.Health, Fullness = player.Vitals.Fullness };
        if (inventory != null)
        {
            saved.ExtraSlots = inventory.ExtraSlots;
            saved.WishboneIndex = inventory.WishboneIndex;
            saved.HasFinishedTutorial = inventory.HasFinishedTutorial;
            saved.OwnedBaits.AddRange(inventory.OwnedBaits);
            for (int slot = 0; slot < inventory.Slots.Length; slot++)
            {
                if (inventory.Slots[slot] == null) continue;
                var item = ItemToSavedItem(inventory.Slots[slot]);
                item.InventorySlot = (byte)slot;
                saved.InventoryItems.Add(item);
            }
        }
        var held = player.Holding != null ? player.Holding.HeldItem : null;
        if (held != null) saved.HeldItem = ItemToSavedItem(held);
        Current ??= new ServerSaveObject();
        Current.Players.RemoveAll(p => p.SteamID == saved.SteamID);
        Current.Players.Add(saved);
    }

    public static SavedPlayer GetSavedPlayer(ulong steamId) => Current?.Players.Find(p => p.SteamID == steamId);

    // Host: reads the save file and loads it; false when there is none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool LoadGame()
    {
        if (!InstanceFinder.IsServerStarted || !File.Exists(SavePath)) return false;
        LoadSave(JsonUtility.FromJson<ServerSaveObject>(File.ReadAllText(SavePath)));
        return true;
    }

    // Host: islands, world items, then the players already here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadSave(ServerSaveObject save)
    {
        Current = save;
        Loaded.Clear();
        if (OnlineIslandManager.Instance != null) OnlineIslandManager.Instance.UnlockIsland(save.MaxIslandUnlocked);
        foreach (var world in save.WorldItems) ItemManager.SpawnSavedItem(world);
        foreach (var player in PlayerManager.Players.ToArray()) LoadPlayer(player);
        Debug.Log($"[Game] Loaded {save.WorldItems.Count} item(s) and {save.Players.Count} player(s).");
    }

    // Host: a player's inventory from the loaded save, once.
    internal static void LoadPlayer(Player player)
    {
        if (Current == null || player == null || !player.IsServerInitialized || player.Inventory == null || !Loaded.Add(player)) return;
        var saved = GetSavedPlayer(player.SteamID);
        if (saved == null) return;
        player.Inventory._toLoadFrom = saved;
        player.Inventory.LoadFromSave();
    }
}
