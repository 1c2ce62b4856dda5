using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using BuriedTreasures.Items;
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Save;

/// <summary>
/// Hides every Buried Treasures item from the vanilla save by marking its entry as not existing, and
/// reveals those entries again while the save is loaded.
///
/// The host's carried items are also kept in a sidecar record, each tagged with a fingerprint of the
/// player's save so a changed save invalidates a stale entry.
/// </summary>
internal static class SaveHiding
{
    /// <summary>
    /// Set on load when the side record predates version 2; such records carry no per-player
    /// fingerprint, so every player is then treated as covered.
    /// </summary>
    private static bool _legacySideFile;

    /// <summary>
    /// Whether this save entry is the item.
    /// </summary>
    public static bool Holds(SavedItem? saved, CustomItem custom)
        => saved != null && saved.ItemID == custom.ItemId;

    /// <summary>
    /// True only for an entry the save marks as not existing whose id belongs to a registered
    /// custom item; a vanilla item saved as absent is not treated as hidden.
    /// </summary>
    private static bool TryGetHidden(SavedItem? saved, out CustomItem custom)
    {
        custom = null!;
        return saved != null && !saved.Exists && CustomItemRegistry.TryGet(saved.ItemID, out custom);
    }

    internal static void Capture(PersistenceData data)
    {
        // Only records kept on load, or written by a save since, are carried into the new side
        // record.
        data.Carried.AddRange(Carried.Values);
    }

    /// <summary>
    /// Keeps a carried record only if its player's current vanilla save still fingerprints the
    /// same, or the record is legacy and has no fingerprint; otherwise that save was rewritten
    /// without this mod and the record is stale.
    /// </summary>
    internal static void Load(PersistenceData loaded, SaveManager.ServerSaveObject save)
    {
        Carried.Clear();
        _legacySideFile = loaded.Version < 2;
        var dropped = 0;
        foreach (var item in loaded.Carried)
        {
            // An id that does not parse as a number, or a player missing from the save, counts as
            // dropped.
            var saved = ulong.TryParse(item.SteamId, out var steamId)
                ? SaveManager.GetSavedPlayer(steamId)
                : null;
            if (saved != null && (_legacySideFile || Fingerprint(saved) == item.Fingerprint))
            {
                // A legacy record takes the save's fingerprint now, so it still holds once
                // written into a version 2 record.
                if (_legacySideFile) item.Fingerprint = Fingerprint(saved);
                Carried[item.SteamId] = item;
            }
            else
            {
                dropped++;
            }
        }

        if (dropped > 0)
        {
            Plugin.Log.LogInfo($"[Save] {dropped} player(s) were saved without BuriedTreasures since; their modded items are gone.");
        }
    }

    internal static bool CarriedItemsSurvived(string steamId)
        // Legacy side files are not tagged per player, so while one is loaded every player counts as covered.
        => _legacySideFile || Carried.ContainsKey(steamId);

    /// <summary>
    /// The fingerprint must be built the same way on save and on load; adding, removing or
    /// reordering a field makes every existing record look stale and be dropped.
    /// </summary>
    private static string Fingerprint(SavedPlayer save)
    {
        var text = new StringBuilder();
        // A null tutorial flag and a false one both give 0.
        text.Append(save.Health).Append(',').Append(save.Fullness).Append(',')
            .Append(save.ExtraSlots).Append(',').Append(save.WishboneIndex).Append(',')
            .Append(save.HasFinishedTutorial == true ? 1 : 0);
        Append(text, save.HeldItem);
        if (save.InventoryItems != null)
        {
            foreach (var item in save.InventoryItems)
            {
                Append(text, item);
            }
        }

        // The owned baits are save state too, so a change to them also invalidates the record.
        text.Append(" |");
        if (save.OwnedBaits != null)
        {
            foreach (var baitId in save.OwnedBaits)
            {
                text.Append(baitId).Append(',');
            }
        }
        return text.ToString();
    }

    private static void Append(StringBuilder text, SavedItem? saved)
    {
        // The separator goes in even for a null entry, so an empty slot still shifts the text and
        // the position of each entry matters.
        text.Append(" |");
        if (saved != null)
        {
            text.Append(saved.Exists == true ? 1 : 0).Append(':').Append(saved.ItemID).Append(':').Append(saved.InventorySlot);
        }
    }

    /// <summary>
    /// Called between sessions so one save's records and legacy flag do not leak into the next.
    /// </summary>
    internal static void ClearSession()
    {
        Carried.Clear();
        _legacySideFile = false;
    }

    private static readonly AccessTools.FieldRef<PlayerInventory, SavedPlayer?> InventoryToLoadFrom =
        AccessTools.FieldRefAccess<PlayerInventory, SavedPlayer?>("_toLoadFrom");
    private static readonly Dictionary<string, CarriedItemsRecord> Carried = new();

    /// <summary>
    /// Masks the item for a vanilla save.
    /// </summary>
    [HarmonyPatch(typeof(SaveManager), "ItemToSavedItem")]
    private static class ItemToSavedItemPatch
    {
        private static void Postfix(Item item, SavedItem __result)
        {
            // Only entries that exist are masked, so an already absent entry stays as the game
            // wrote it.
            if (__result != null && __result.Exists && CustomItemRegistry.TryGet(item, out _))
            {
                __result.Exists = false;
            }
        }
    }

    [HarmonyPatch(typeof(SaveManager), "SavePlayer")]
    private static class SavePlayerPatch
    {
        private static void Postfix(Player player)
        {
            // Only the host keeps the side record; clients never write it.
            if (player == null || !NetHandlerUtil.IsHost) return;

            // Records must be loaded before this save replaces one, or a later load would
            // overwrite the new entry.
            PersistencePatches.EnsureLoaded();

            var save = SaveManager.GetSavedPlayer(player.SteamID);
            if (save == null) return;

            var steamId = player.SteamID.ToString();
            var record = new CarriedItemsRecord { SteamId = steamId };
            // Move hidden treasures out of the pockets into the sidecar record.
            save.InventoryItems?.RemoveAll(saved =>
            {
                // Hidden custom entries are taken out of the vanilla list, so the stock save never
                // holds them even as absent.
                if (saved == null || saved.Exists || !CustomItemRegistry.TryGet(saved.ItemID, out _))
                {
                    return false;
                }
                record.PocketItems.Add(JsonUtility.ToJson(saved));
                return true;
            });

            // A hidden held item stays in the save itself, but still needs a record so its
            // fingerprint marks the save as written with this mod.
            if (record.PocketItems.Count == 0 && !TryGetHidden(save.HeldItem, out _))
            {
                // Removing the entry keeps a record from an earlier save from surviving once the
                // player carries nothing custom.
                Carried.Remove(steamId);
                return;
            }

            // Taken after the pockets were stripped, so it matches what the vanilla save now holds
            // when it is loaded back.
            record.Fingerprint = Fingerprint(save);
            Carried[steamId] = record;
        }
    }

    /// <summary>
    /// What was changed in a save for loading, so it can be put back once loading is done.
    /// </summary>
    private sealed class InventoryLoadState
    {
        public SavedPlayer Save = null!;
        public List<SavedItem>? OriginalItems;
        public bool HeldRevealed;
        public bool HeldHidden;
    }

    [HarmonyPatch(typeof(PlayerInventory), "LoadFromSave")]
    private static class LoadInventoryPatch
    {
        /// <summary>
        /// The state is passed only when something changed, so the finalizer has nothing to undo
        /// otherwise.
        /// </summary>
        private static void Prefix(PlayerInventory __instance, out InventoryLoadState? __state)
        {
            __state = null;
            PersistencePatches.EnsureLoaded();
            var save = InventoryToLoadFrom(__instance);
            if (save == null) return;

            var state = new InventoryLoadState { Save = save };

            // Merge the host's sidecar pockets into the inventory: the vanilla save may have stripped them.
            if (save.InventoryItems != null)
            {
                var revealed = new List<SavedItem>(save.InventoryItems.Count);
                var occupied = new HashSet<byte>();
                var added = false;
                foreach (var saved in save.InventoryItems)
                {
                    // Unknown ids are dropped from the list handed to the game; the flag forces
                    // the filtered list to be used even when no sidecar item is added.
                    if (saved == null || GameInfo.GetSpawnable(saved.ItemID) == null)
                    {
                        Plugin.Log.LogWarning($"[Save] Skipped unknown item id {saved?.ItemID} in pocket {saved?.InventorySlot} of player {save.SteamID}.");
                        added = true;
                        continue;
                    }
                    revealed.Add(saved);
                    occupied.Add(saved.InventorySlot);
                }

                if (Carried.TryGetValue(save.SteamID.ToString(), out var carried))
                {
                    foreach (var json in carried.PocketItems)
                    {
                        // Entries are stored as JSON strings and deserialized fresh each load, so
                        // setting Exists below does not touch the stored record.
                        var carriedItem = JsonUtility.FromJson<SavedItem>(json);
                        // Skip a sidecar entry whose slot the save already fills.
                        if (TryGetHidden(carriedItem, out _) && occupied.Add(carriedItem.InventorySlot))
                        {
                            carriedItem.Exists = true;
                            revealed.Add(carriedItem);
                            added = true;
                        }
                    }
                }

                if (added)
                {
                    // The saved list is swapped only for the duration of loading and put back
                    // afterwards, so a save written later still sees the original list.
                    state.OriginalItems = save.InventoryItems;
                    save.InventoryItems = revealed;
                }
            }

            var held = save.HeldItem;
            if (TryGetHidden(held, out _))
            {
                held.Exists = true;
                state.HeldRevealed = true;
            }
            else if (held != null && held.Exists && GameInfo.GetSpawnable(held.ItemID) == null)
            {
                Plugin.Log.LogWarning($"[Save] Skipped unknown held item id {held.ItemID} of player {save.SteamID}.");
                held.Exists = false;
                state.HeldHidden = true;
            }

            if (state.OriginalItems != null || state.HeldRevealed || state.HeldHidden)
            {
                __state = state;
            }
        }

        /// <summary>
        /// A finalizer runs even when loading throws, so the save is always put back in its hidden
        /// form.
        /// </summary>
        private static void Finalizer(InventoryLoadState? __state)
        {
            if (__state == null) return;
            if (__state.OriginalItems != null)
            {
                __state.Save.InventoryItems = __state.OriginalItems;
            }
            if (__state.HeldRevealed)
            {
                // Revealing and hiding are exclusive in the prefix, so at most one of these two
                // restores runs.
                __state.Save.HeldItem.Exists = false;
            }
            if (__state.HeldHidden)
            {
                __state.Save.HeldItem.Exists = true;
            }
        }
    }

    /// <summary>
    /// Reveals a hidden scene item while it is spawned from the save, and hides it again afterwards.
    /// </summary>
    [HarmonyPatch(typeof(ItemManager), "SpawnSavedItem")]
    private static class LoadWorldItemPatch
    {
        private static void Prefix(SavedWorldItem savedItem, out SavedItem? __state)
        {
            __state = null;
            // Only hidden custom items are touched; the same entry object is handed to the
            // finalizer, which sets it back to absent.
            if (!TryGetHidden(savedItem?.Item, out _)) return;

            savedItem!.Item!.Exists = true;
            __state = savedItem.Item;
        }

        private static void Finalizer(SavedItem? __state)
        {
            if (__state != null)
            {
                __state.Exists = false;
            }
        }
    }
}
