/*
 * Checks that saving keeps the mod's items out of the game's own save and brings them back on load
 * from a side record written beside it. Each test starts a hosted session, builds some state,
 * calls SaveManager.SaveGame, ends and restarts the session, then calls SaveManager.LoadGame and
 * inspects what returned. Loading into a fresh session means anything found afterwards came from
 * disk. Some tests edit the save or the side record between saving and loading to act out a save
 * rewritten without the mod, an older side-record version, or an unreadable file.
 */
using System;
using System.IO;
using System.Linq;
using BuriedTreasures.Api;
using BuriedTreasures.Burying;
using BuriedTreasures.Items;
using BuriedTreasures.Memo;
using BuriedTreasures.Memo.Messages;
using BuriedTreasures.Memo.TreasureMap;
using BuriedTreasures.Save;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BuriedTreasures.Tests;

public class SaveTests
{
    /// <summary>
    /// The side record sits at the game save's path with its extension swapped, so "slot.sav" gives
    /// "slot.buriedtreasures.json".
    /// </summary>
    private static string SidePath => Path.ChangeExtension(SaveManager.SavePath, ".buriedtreasures.json");

    [Fact]
    public void J13_TheModsItemsAreHiddenFromTheSaveAndComeBackOnLoad()
    {
        Session.Start();
        Player player = Player.LocalPlayer;
        Item trout = Spawn(GameInfo.IDToItem(11), player.transform.position + Vector3.forward * 2f);
        trout.Cookness = 0.5f;
        BuriedTreasuresApi.BuryItem(trout);
        Guid treasure = BuriedTreasuresApi.BuryLootRoll(player.transform.position + Vector3.right * 3f);
        player.Holding.PickUp(Memo("in hand"));
        player.Inventory.Add(Memo("in a pocket"), 2);
        player.Inventory.Add(Spawn(CustomItemRegistry.Bottle.Prefab, player.transform.position), 3);
        Item map = Spawn(CustomItemRegistry.Memo.Prefab, player.transform.position + Vector3.left * 2f);
        MemoNetwork.HostSet(map.ObjectId, MemoTreasureMap.To(treasure));
        Vector3 mapAt = map.transform.position;

        SaveManager.SaveGame();
        var save = JsonUtility.FromJson<SaveManager.ServerSaveObject>(File.ReadAllText(SaveManager.SavePath));
        SavedPlayer saved = save.Players.Single();
        // Ids above 200 are the mod's items here (201 for a Memo, 202 for a Bottle). None may
        // appear among the world items, the held item or the pockets of the game's save.
        Assert.DoesNotContain(save.WorldItems.Select(w => w.Item).Append(saved.HeldItem).Concat(saved.InventoryItems),
            i => i.Exists && i.ItemID > 200);
        // The pockets held only the mod's Memo and Bottle, so once those are hidden the saved
        // pocket list is empty.
        Assert.Empty(saved.InventoryItems);

        Session.End();
        Session.Start();
        // Nothing is buried before loading, so the checks below see only what the side record
        // restored.
        Assert.Equal(0, BuriedItemStore.Count);
        SaveManager.LoadGame();
        Session.Frames(2);
        player = Player.LocalPlayer;
        BuriedItem[] buried = BuriedItemStore.Snapshot();
        Assert.Equal(0.5f, buried.Single(b => b.GameItemId == 11).State.Saved.Cookness);
        Assert.Contains(buried, b => b.Id == treasure && b.IsLootRoll);
        // The held Memo and the pocket Memo come back in their places with their notes.
        Assert.Equal("in hand", Text(player.Holding.HeldItem));
        Assert.Equal("in a pocket", Text(player.Inventory.Slots[2]));
        // Slot 3 held the Bottle, which returns there with id 202.
        Assert.Equal(202, player.Inventory.Slots[3].ID);
        Item loaded = Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Single(i => CustomItemRegistry.Memo.Is(i) && i.SyncedHolder == null);
        // The map lying on the ground returns within 0.1 units of where it lay and still points at
        // the treasure.
        Assert.True((loaded.transform.position - mapAt).magnitude < 0.1f);
        Assert.Equal(treasure, ((MemoTreasureMap)MemoContentStore.Get(loaded.ObjectId)).BuriedItemId);
    }

    /// <summary>The map of a player who isn't back yet is marked dug in the next save when its treasure comes up.</summary>
    [Fact]
    public void ADugUpTreasureMarksTheSavedMapsOfPlayersNotHere()
    {
        Session.Start();
        Player player = Player.LocalPlayer;
        Vector3 spot = player.transform.position + Vector3.right * 3f;
        Guid treasure = BuriedTreasuresApi.BuryLootRoll(spot);
        Item map = Memo(null);
        MemoNetwork.HostSet(map.ObjectId, MemoTreasureMap.To(treasure));
        player.Holding.PickUp(map);
        SaveManager.SaveGame();

        Session.End();
        Session.Start();
        // Shifting the local player's SteamID means the saved player never rejoins, so their map
        // exists only in the side record.
        Player.LocalPlayer.SteamID += 100;
        SaveManager.LoadGame();
        Assert.Equal(1, BuriedTreasuresApi.UnearthAllWithin(spot, 1f));
        SaveManager.SaveGame();
        MemoRecord record = Side().Memos.Single();
        // The record keeps the absent player's id, SteamIdBase + 1, and gains the dig mark and the
        // dug spot's x.
        Assert.Equal((GameWorld.SteamIdBase + 1).ToString(), record.SteamId);
        Assert.True(record.Unearthed);
        Assert.Equal(spot.x, record.DugX, 0.01f);
    }

    [Fact]
    public void CarriedItemsOfASaveRewrittenWithoutTheModAreDropped()
    {
        Session.Start();
        Player player = Player.LocalPlayer;
        player.Inventory.Add(Spawn(CustomItemRegistry.Bottle.Prefab, player.transform.position), 3);
        SaveManager.SaveGame();
        // The game saved once more without the mod: the player's save changed and the side record didn't.
        var save = JsonUtility.FromJson<SaveManager.ServerSaveObject>(File.ReadAllText(SaveManager.SavePath));
        // Changing only the health makes the save differ from what the side record was written
        // against.
        save.Players[0].Health = 40f;
        File.WriteAllText(SaveManager.SavePath, JsonUtility.ToJson(save));

        Session.End();
        Session.Start();
        SaveManager.LoadGame();
        // The Bottle in slot 3 isn't restored, and the log counts the mismatched player.
        Assert.Null(Player.LocalPlayer.Inventory.Slots[3]);
        Assert.Contains("1 player(s) were saved without BuriedTreasures since", Session.Log);
    }

    [Fact]
    public void ASideRecordFromBeforeVersion2StillCarriesThePocketItems()
    {
        Session.Start();
        Player player = Player.LocalPlayer;
        player.Inventory.Add(Spawn(CustomItemRegistry.Bottle.Prefab, player.transform.position), 3);
        SaveManager.SaveGame();
        PersistenceData side = Side();
        side.Version = 1;
        // Version 1 records carry no fingerprint, so blanking them acts out an old file; the
        // pocket Bottle must still return.
        side.Carried.ForEach(c => c.Fingerprint = string.Empty);
        File.WriteAllText(SidePath, JsonUtility.ToJson(side));

        Session.End();
        Session.Start();
        SaveManager.LoadGame();
        Assert.Equal(202, Player.LocalPlayer.Inventory.Slots[3].ID);
    }

    [Fact]
    public void AnUnreadableSideRecordLoadsAsEmpty()
    {
        Session.Start();
        BuriedTreasuresApi.BuryLootRoll(Player.LocalPlayer.transform.position);
        SaveManager.SaveGame();
        File.WriteAllText(SidePath, "{ not json");

        Session.End();
        Session.Start();
        // This roll is buried before loading; the empty count afterwards shows that loading a
        // broken record replaces the store instead of adding to it.
        BuriedTreasuresApi.BuryLootRoll(Player.LocalPlayer.transform.position);
        SaveManager.LoadGame();
        Assert.Equal(0, BuriedItemStore.Count);
        Assert.Contains("[Save] Couldn't read", Session.Log);
    }

    private static PersistenceData Side() => JsonUtility.FromJson<PersistenceData>(File.ReadAllText(SidePath));

    private static Item Spawn(Item prefab, Vector3 at)
    {
        Item item = LooseItemSpawner.Spawn(prefab, at, Quaternion.identity, 0.3f, "Test");
        // Runs five frames after spawning before the item is used.
        Session.Frames(5);
        return item;
    }

    private static Item Memo(string text)
    {
        Item memo = Spawn(CustomItemRegistry.Memo.Prefab, Player.LocalPlayer.transform.position + Vector3.back);
        if (text != null) MemoNetwork.HostSet(memo.ObjectId, MemoMessage.Of(text));
        return memo;
    }

    /// <summary>
    /// The cast expects plain note content, so this helper suits only Memos set with MemoMessage.
    /// </summary>
    private static string Text(Item memo) => ((MemoMessage)MemoContentStore.Get(memo.ObjectId)).Text;
}
