using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BuriedTreasures.Api;
using BuriedTreasures.Burying;
using BuriedTreasures.Items;
using BuriedTreasures.Memo;
using BuriedTreasures.Memo.Messages;
using BuriedTreasures.Memo.TreasureMap;
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Save;

/// <summary>
/// The host's side record beside the game's save: every buried item, every Memo's content with
/// where that Memo is, and the carried items <see cref="SaveHiding"/> keeps. Written after the game
/// saves, read once when it loads.
/// </summary>
internal static class PersistencePatches
{
    private static readonly AccessTools.FieldRef<PlayerInventory, SavedPlayer?> InventoryToLoadFrom =
        AccessTools.FieldRefAccess<PlayerInventory, SavedPlayer?>("_toLoadFrom");

    /// <summary>The save being loaded; null until the game loads one, so a new game never reads an old record.</summary>
    private static SaveManager.ServerSaveObject? _save;
    private static bool _loaded;

    /// <summary>Memo records of each player's hand and pockets, by SteamId: loaded ones until that
    /// player's inventory loads, then the ones of their last save.</summary>
    private static readonly Dictionary<string, List<MemoRecord>> MemosByPlayer = new();
    /// <summary>Loaded Memo records of the world, until the game spawns their Memo.</summary>
    private static readonly List<MemoRecord> WorldMemos = new();
    /// <summary>During a save: each Memo's saved entry and its record, a world record until a player claims it.</summary>
    private static readonly Dictionary<SavedItem, MemoRecord> Saving = new();
    /// <summary>During a load: Memos set up from the save, given their content once spawned.</summary>
    private static readonly List<(Item Memo, MemoRecord Record)> Restored = new();
    private static SavedPlayer? _loadingPlayer;

    private static string SidePath => Path.ChangeExtension(SaveManager.SavePath, ".buriedtreasures.json");

    /// <summary>
    /// Reads the side record of the save being loaded, once: the buried list is replaced with its
    /// items, the carried items go to <see cref="SaveHiding"/>, and the Memo records wait for their Memos.
    /// </summary>
    public static void EnsureLoaded()
    {
        if (_loaded || _save == null || !NetHandlerUtil.IsHost) return;
        _loaded = true;

        var data = Read();
        var items = new List<BuriedItem>();
        foreach (var record in data.BuriedItems)
        {
            if (!record.Dug && Guid.TryParse(record.Id, out var id)) items.Add(ItemOf(id, record));
        }
        BuriedItemStore.Replace(items);
        BuryNetwork.SendFullListToAll();
        SaveHiding.Load(data, _save);

        MemosByPlayer.Clear();
        WorldMemos.Clear();
        foreach (var memo in data.Memos)
        {
            if (memo.Slot == MemoRecord.WorldSlot)
            {
                WorldMemos.Add(memo);
            }
            else if (memo.SteamId != null)
            {
                if (!MemosByPlayer.TryGetValue(memo.SteamId, out var list)) MemosByPlayer[memo.SteamId] = list = new List<MemoRecord>();
                list.Add(memo);
            }
        }
        Plugin.Log.LogInfo($"[Save] Loaded {items.Count} buried item(s) and {data.Memos.Count} Memo(s) from {SidePath}.");
    }

    /// <summary>
    /// Saved maps that still wait on <paramref name="buriedItemId"/> now show it dug up at <paramref name="at"/>.
    /// </summary>
    public static void HostMarkSavedMapsUnearthed(Guid buriedItemId, Vector3 at)
    {
        var mapId = buriedItemId.ToString();
        foreach (var record in WorldMemos.Concat(MemosByPlayer.Values.SelectMany(list => list)))
        {
            if (record.Mode != MemoRecord.MapMode || record.Unearthed || record.MapId != mapId) continue;
            record.Unearthed = true;
            record.DugX = at.x;
            record.DugY = at.y;
            record.DugZ = at.z;
        }
    }

    /// <summary>Forgets everything of this session's save, so none of it reaches the next.</summary>
    public static void ClearSession()
    {
        _save = null;
        _loaded = false;
        _loadingPlayer = null;
        MemosByPlayer.Clear();
        WorldMemos.Clear();
        Saving.Clear();
        Restored.Clear();
        SaveHiding.ClearSession();
    }

    private static PersistenceData Read()
    {
        // No record (a save written without the mod) is an empty one.
        if (!File.Exists(SidePath)) return new PersistenceData();
        try
        {
            return JsonUtility.FromJson<PersistenceData>(File.ReadAllText(SidePath)) ?? new PersistenceData();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Save] Couldn't read {SidePath}; buried items and Memos start empty. {e.Message}");
            return new PersistenceData();
        }
    }

    private static void Write()
    {
        EnsureLoaded();
        var data = new PersistenceData();
        foreach (var item in BuriedItemStore.Snapshot()) data.BuriedItems.Add(RecordOf(item));
        // What no player claimed lies in the world.
        data.Memos.AddRange(Saving.Values);
        Saving.Clear();
        foreach (var memos in MemosByPlayer.Values) data.Memos.AddRange(memos);
        SaveHiding.Capture(data);
        try
        {
            File.WriteAllText(SidePath, JsonUtility.ToJson(data, true));
            Plugin.Log.LogInfo($"[Save] Wrote {data.BuriedItems.Count} buried item(s) and {data.Memos.Count} Memo(s) to {SidePath}.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[Save] Couldn't write {SidePath}: {e.Message}");
        }
    }

    private static BuriedItemRecord RecordOf(BuriedItem item)
    {
        var record = new BuriedItemRecord
        {
            Id = item.Id.ToString(), X = item.WorldPosition.x, Y = item.WorldPosition.y, Z = item.WorldPosition.z,
            ItemId = item.GameItemId, HasMap = item.HasMap, IslandScene = item.IslandScene,
            LocalX = item.LocalPosition.x, LocalY = item.LocalPosition.y, LocalZ = item.LocalPosition.z,
        };
        var state = item.State;
        if (state == null) return record;

        var saved = state.Saved;
        record.HasState = true;
        record.Cookness = saved.Cookness;
        record.BettingMultiplier = saved.BettingMultiplier;
        record.Weight = saved.Weight;
        record.KillScoreMultiplier = saved.KillScoreMultiplier;
        record.IsDrip = saved.IsDripCreature;
        record.SkinIndex = saved.SkinIndex;
        record.Sight = saved.Sight;
        record.BarrelAttachment = saved.BarrelAttachment;
        record.AmmoType = saved.AmmoType;
        record.ExtendedMag = saved.ExtendedMag;
        record.LaserSight = saved.LaserSight;
        record.Sharpness = saved.Sharpness;
        record.IsMemo = state.IsMemo;
        record.MemoMode = state.MemoMode;
        record.MemoText = state.MemoText;
        record.TreasureMapId = state.TreasureMapId.ToString();
        record.TreasureMapUnearthed = state.TreasureMapUnearthed;
        record.TreasureMapDugX = state.TreasureMapUnearthedAt.x;
        record.TreasureMapDugY = state.TreasureMapUnearthedAt.y;
        record.TreasureMapDugZ = state.TreasureMapUnearthedAt.z;
        return record;
    }

    private static BuriedItem ItemOf(Guid id, BuriedItemRecord record)
    {
        BuriedItemState? state = null;
        if (record.HasState)
        {
            state = new BuriedItemState
            {
                IsMemo = record.IsMemo,
                MemoMode = record.MemoMode,
                MemoText = record.MemoText ?? string.Empty,
                TreasureMapId = Guid.TryParse(record.TreasureMapId, out var mapId) ? mapId : Guid.Empty,
                TreasureMapUnearthed = record.TreasureMapUnearthed,
                TreasureMapUnearthedAt = new Vector3(record.TreasureMapDugX, record.TreasureMapDugY, record.TreasureMapDugZ),
            };
            var saved = state.Saved;
            saved.ItemID = (byte)record.ItemId;
            saved.Cookness = record.Cookness;
            saved.BettingMultiplier = record.BettingMultiplier;
            saved.Weight = record.Weight;
            saved.KillScoreMultiplier = record.KillScoreMultiplier;
            saved.IsDripCreature = record.IsDrip;
            saved.SkinIndex = record.SkinIndex;
            saved.Sight = record.Sight;
            saved.BarrelAttachment = record.BarrelAttachment;
            saved.AmmoType = record.AmmoType;
            saved.ExtendedMag = record.ExtendedMag;
            saved.LaserSight = record.LaserSight;
            saved.Sharpness = record.Sharpness;
        }

        return new BuriedItem(id, new Vector3(record.X, record.Y, record.Z), (byte)record.ItemId, state,
            record.IslandScene, new Vector3(record.LocalX, record.LocalY, record.LocalZ)) { HasMap = record.HasMap };
    }

    private static MemoRecord RecordOf(MemoContent content, Vector3 at)
    {
        var record = new MemoRecord { Slot = MemoRecord.WorldSlot, X = at.x, Y = at.y, Z = at.z, Mode = (int)content.Mode };
        if (content is MemoTreasureMap map)
        {
            record.MapId = map.BuriedItemId.ToString();
            record.Unearthed = map.IsUnearthed;
            record.DugX = map.UnearthedAt.x;
            record.DugY = map.UnearthedAt.y;
            record.DugZ = map.UnearthedAt.z;
        }
        else if (content is MemoMessage message)
        {
            record.Text = message.Text;
            record.IslandNumber = message.IslandNumber;
            record.IslandName = message.IslandName;
        }
        return record;
    }

    private static MemoContent? ContentOf(MemoRecord record) => record.Mode switch
    {
        MemoRecord.MapMode when Guid.TryParse(record.MapId, out var id) => record.Unearthed
            ? MemoTreasureMap.Dug(id, new Vector3(record.DugX, record.DugY, record.DugZ))
            : MemoTreasureMap.To(id),
        MemoRecord.TextMode => MemoMessage.Of(record.Text),
        MemoRecord.CoordinatesMode => MemoMessage.CoordinatesFromWire((byte)record.IslandNumber, record.IslandName, record.Text),
        _ => null,
    };

    /// <summary>The spawned Memos of a load get their content.</summary>
    private static void FlushRestored()
    {
        foreach (var (memo, record) in Restored)
        {
            if (memo != null && memo.IsSpawned) MemoNetwork.HostSet(memo.ObjectId, ContentOf(record));
        }
        Restored.Clear();
    }

    [HarmonyPatch(typeof(SaveManager), "SaveGame")]
    private static class SaveGamePatch
    {
        private static void Postfix()
        {
            if (NetHandlerUtil.IsHost) Write();
        }
    }

    /// <summary>Notes each Memo with content the game saves, as lying where it is until a player claims it.</summary>
    [HarmonyPatch(typeof(SaveManager), "ItemToSavedItem")]
    private static class ItemToSavedItemPatch
    {
        private static void Postfix(Item item, SavedItem __result)
        {
            if (!NetHandlerUtil.IsHost || __result == null || !CustomItemRegistry.Memo.Is(item) || !item.IsSpawned) return;
            if (MemoContentStore.Get(item.ObjectId) is { } content) Saving[__result] = RecordOf(content, item.transform.position);
        }
    }

    /// <summary>
    /// Claims the player's Memos: in hand or by pocket slot. Runs before <see cref="SaveHiding"/>
    /// takes the hidden pockets out of the save.
    /// </summary>
    [HarmonyPatch(typeof(SaveManager), "SavePlayer")]
    private static class SavePlayerPatch
    {
        [HarmonyPriority(Priority.High)]
        private static void Postfix(Player player)
        {
            if (player == null || !NetHandlerUtil.IsHost) return;
            EnsureLoaded();
            var save = SaveManager.GetSavedPlayer(player.SteamID);
            if (save == null) return;

            var steamId = player.SteamID.ToString();
            var memos = new List<MemoRecord>();
            void Claim(SavedItem? saved, int slot)
            {
                if (saved == null || !Saving.Remove(saved, out var record)) return;
                record.SteamId = steamId;
                record.Slot = slot;
                memos.Add(record);
            }

            Claim(save.HeldItem, MemoRecord.HeldSlot);
            if (save.InventoryItems != null)
            {
                foreach (var saved in save.InventoryItems) Claim(saved, saved?.InventorySlot ?? 0);
            }
            MemosByPlayer[steamId] = memos;
        }
    }

    [HarmonyPatch(typeof(SaveManager), "LoadSave")]
    private static class LoadSavePatch
    {
        /// <summary>The record is read once the game has taken this save on, at the first item or player it loads.</summary>
        private static void Prefix(SaveManager.ServerSaveObject save)
        {
            _save = save;
            _loaded = false;
        }

        private static void Postfix() => EnsureLoaded();
    }

    [HarmonyPatch(typeof(ItemManager), "SpawnSavedItem")]
    private static class SpawnSavedItemPatch
    {
        private static void Prefix() => EnsureLoaded();

        private static void Finalizer() => FlushRestored();
    }

    [HarmonyPatch(typeof(PlayerInventory), "LoadFromSave")]
    private static class LoadInventoryPatch
    {
        private static void Prefix(PlayerInventory __instance)
        {
            EnsureLoaded();
            _loadingPlayer = InventoryToLoadFrom(__instance);
        }

        /// <summary>A record whose Memo didn't come back with the player is dropped.</summary>
        private static void Finalizer()
        {
            if (_loadingPlayer != null) MemosByPlayer.Remove(_loadingPlayer.SteamID.ToString());
            _loadingPlayer = null;
            FlushRestored();
        }
    }

    /// <summary>
    /// Matches a Memo the save sets up to its record: a player's by hand or pocket slot, a world
    /// one by where it is placed.
    /// </summary>
    [HarmonyPatch(typeof(Item), "LoadFromSave")]
    private static class MemoLoadPatch
    {
        private static void Postfix(Item __instance, SavedItem savedItem)
        {
            if (!_loaded || savedItem == null || !CustomItemRegistry.Memo.Is(__instance)) return;

            var records = WorldMemos;
            Predicate<MemoRecord> match;
            if (_loadingPlayer != null)
            {
                if (!MemosByPlayer.TryGetValue(_loadingPlayer.SteamID.ToString(), out records)) return;
                int slot = savedItem == _loadingPlayer.HeldItem ? MemoRecord.HeldSlot : savedItem.InventorySlot;
                match = r => r.Slot == slot;
            }
            else
            {
                var at = __instance.transform.position;
                match = r => (new Vector3(r.X, r.Y, r.Z) - at).sqrMagnitude < 0.01f;
            }

            var record = records.Find(match);
            if (record == null) return;
            records.Remove(record);
            Restored.Add((__instance, record));
        }
    }
}
