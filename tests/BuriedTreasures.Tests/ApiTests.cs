/*
 * Drives the mod's public API inside a simulated game that Session starts and steps frame by
 * frame: spawning bottles and chests, burying, digging and removing through BuriedTreasuresApi
 * with the events each step raises, and the refusals once the session has ended. Live counts the
 * items of one game id that aren't being destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BuriedTreasures.Api;
using BuriedTreasures.Burying;
using BuriedTreasures.Items;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BuriedTreasures.Tests;

public class ApiTests
{
    [Fact]
    public void J18_ABottleSpawnedWithGivenContentsDropsThemWhenBroken()
    {
        Session.Start();
        Player player = Player.LocalPlayer;
        Item bottle = BottleApi.SpawnBottle(player.transform.position + Vector3.forward * 2f, BottleContent.Item(8));
        Assert.Equal(202, bottle.ID);
        Session.Frames(5);
        Vector3 at = bottle.transform.position;

        bottle.Creature.ObserverHit(player, 10000, Vector3.zero, true);
        Session.Frames(5);
        // A rock is in no loot table: it came from the given contents.
        Item rock = Assert.Single(Live(8));
        // The rock must land within 2 m of where the bottle was before the hit.
        Assert.True((rock.transform.position - at).magnitude < 2f);
    }

    [Fact]
    public void BuryDigAndRemoveChangeTheListAndRaiseTheirEvents()
    {
        Session.Start();
        Player player = Player.LocalPlayer;
        var events = new List<string>();
        // Each handler records the event together with the game item id, so the final list checks
        // order and item at once.
        Action<BuriedItem> buried = i => events.Add("buried " + i.GameItemId), unearthed = i => events.Add("unearthed " + i.GameItemId),
            removed = i => events.Add("removed " + i.GameItemId);
        Action reset = () => events.Add("reset");
        BuriedTreasuresApi.ItemBuried += buried;
        BuriedTreasuresApi.ItemUnearthed += unearthed;
        BuriedTreasuresApi.ItemRemoved += removed;
        BuriedTreasuresApi.BuriedItemsReset += reset;
        // The events are static; the finally block unhooks the handlers so they can't record into
        // later tests.
        try
        {
            Physics.Raycast(player.transform.position + new Vector3(0f, 10f, 2f), Vector3.down, out RaycastHit ground, 20f,
                GameInfo.LevelLayer, QueryTriggerInteraction.Ignore);
            Item rock = LooseItemSpawner.Spawn(8, ground.point, Quaternion.identity, 0.3f, "Test");
            Session.Frames(5);
            Guid rockId = BuriedTreasuresApi.BuryItem(rock);
            Guid roll = BuriedTreasuresApi.BuryLootRoll(ground.point + Vector3.right * 5f);
            // Snapshot lists buried items in burial order: the rock, then the loot roll.
            Assert.Equal(new[] { rockId, roll }, BuriedItemStore.Snapshot().Select(i => i.Id));

            Assert.True(BuriedTreasuresApi.Remove(roll));
            // A second Remove of the same id returns false and raises no second removed event.
            Assert.False(BuriedTreasuresApi.Remove(roll));
            Session.Frames(10);
            DigResult dug = BuriedTreasuresApi.DigAt(ground.point, ground.collider);
            Assert.Equal(DigStatus.Unearthed, dug.Status);
            Assert.Equal("You dug up Rock!", dug.Message);
            Assert.Equal(DigStatus.NothingBuried, BuriedTreasuresApi.DigAt(ground.point, ground.collider).Status);
            Assert.Equal(0, BuriedItemStore.Count);
            Session.Frames(1);
            Assert.Single(Live(8));

            BuriedTreasuresApi.BuryLootRoll(ground.point);
            Session.End();
            // A loot roll reports game item id 255; ending the session raises reset and no removed
            // event for the roll still buried.
            Assert.Equal(new[] { "buried 8", "buried 255", "removed 255", "unearthed 8", "buried 255", "reset" }, events);
        }
        finally
        {
            BuriedTreasuresApi.ItemBuried -= buried;
            BuriedTreasuresApi.ItemUnearthed -= unearthed;
            BuriedTreasuresApi.ItemRemoved -= removed;
            BuriedTreasuresApi.BuriedItemsReset -= reset;
        }
    }

    [Fact]
    public void TheHostSpawnsAChestAndNothingSpawnsOrBuriesOutsideAGame()
    {
        Session.Start();
        Vector3 at = Player.LocalPlayer.transform.position + Vector3.forward * 3f;
        Assert.Equal(203, ChestApi.SpawnChest(at).ID);
        // Default contents are refused with an ArgumentException, and a frame later no bottle
        // (202) exists.
        Assert.Throws<ArgumentException>(() => BottleApi.SpawnBottle(at, default));
        Session.Frames(1);
        Assert.Empty(Live(202));

        Session.End();
        Assert.Null(ChestApi.SpawnChest(at));
        Assert.Null(BottleApi.SpawnBottle(at));
        Assert.Equal(Guid.Empty, BuriedTreasuresApi.BuryLootRoll(at));
        Assert.Contains("[Api] SpawnChest must be called on the host.", Session.Log);
        Assert.Contains("[Bury] can't bury: not in a game", Session.Log);
    }

    private static Item[] Live(byte id) =>
        Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Where(i => i.ID == id && !i.IsDestroying).ToArray();
}
