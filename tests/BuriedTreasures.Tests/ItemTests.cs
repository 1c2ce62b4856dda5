/*
 * Tests of the three custom items: they must be registered as clones of game items with their own
 * meshes, and bottles and chests must behave as expected on the water. Each test starts a new
 * session and advances time with Engine.Run. Settings are changed through Set, which returns an
 * Action that restores the old value. Joining the actions with + makes one multicast delegate, so
 * a single undo() in finally restores every changed setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BuriedTreasures.Api;
using BuriedTreasures.Items;
using FishNet.Managing.Object;
using FishNet.Object;
using UnityEngine;
using Xunit;

namespace BuriedTreasures.Tests;

public class ItemTests
{
    // Open water off island 1, 60 m from where the player stands.
    private static readonly Vector3 Offshore = new(0f, 0f, 100f);

    /// <summary>
    /// Each custom id is paired with its display name and the spawn key of the game item it is
    /// cloned from.
    /// </summary>
    [Theory]
    [InlineData(201, "Memo", "map")]
    [InlineData(202, "Message in a Bottle", "bass")]
    [InlineData(203, "Treasure Chest", "bass")]
    public void J2_CustomItemsAreClonedModelledAndRegistered(byte id, string name, string baseKey)
    {
        Session.Start();
        Item prefab = GameInfo.IDToItem(id), baseItem = GameInfo.GetSpawnable(baseKey);
        Assert.True(CustomItemRegistry.TryGet(id, out CustomItem custom));
        Assert.Same(custom.Prefab, prefab);
        Assert.Same(prefab, GameInfo.GetSpawnable(custom.PrefabName));
        Assert.Equal(name, prefab.GetName());
        // The clone keeps the base item's runtime type.
        Assert.IsType(baseItem.GetType(), prefab);
        Mesh mesh = ItemFields.InventoryMesh(prefab);
        // The inventory mesh is a new mesh with more than 24 vertices, not the base item's mesh.
        Assert.NotSame(ItemFields.InventoryMesh(baseItem), mesh);
        Assert.True(mesh.vertexCount > 24);
        // In this session's (new) NetworkManager, under the item's own collection.
        NetworkObject nob = prefab.GetComponent<NetworkObject>();
        // The prefab must be found in the current session's NetworkManager, in the collection for
        // its own id, under its PrefabId.
        var collection = GameWorld.NetworkManager.GetPrefabObjects<SinglePrefabObjects>(id, false);
        Assert.Same(nob, collection.GetObject(true, nob.PrefabId));
    }

    [Fact]
    public void J3_TheHostDropsBottlesNearThePlayerUpToTheCapAndDespawnsFarOnes()
    {
        Session.Start();
        Action undo = Set(Settings.Bottles.SpawnIntervalSeconds, 5f) + Set(Settings.Bottles.MaxBottlesAtOnce, 2)
                      + Set(Settings.Bottles.SpawnEnabled, true);
        try
        {
            Engine.Run(16f); // scheduled 5 s on, then one every 5 s: 2 dropped, the third refused by the cap
            List<Item> bottles = Bottles();
            Assert.Equal(2, bottles.Count);
            Transform body = Player.LocalPlayer.Transform;
            foreach (Item bottle in bottles)
            {
                Vector3 away = bottle.transform.position - body.position;
                // Each bottle lands between 14 m and 76 m from the player, measured on the
                // horizontal plane.
                Assert.InRange(new Vector2(away.x, away.z).magnitude, 14f, 76f);
                // A ray cast down from 100 m above the bottle hits no level geometry, so the
                // bottle is over open water.
                Assert.False(Physics.Raycast(bottle.transform.position + Vector3.up * 100f, Vector3.down, 100f, GameInfo.LevelLayer));
            }
            // Moving the player 2000 m away leaves both bottles out of range at the next sweep.
            body.position += new Vector3(0f, 0f, 2000f);
            Engine.Run(6f); // the 5-second sweep: nobody within range of the first two any more
            // A despawned bottle may already read as null through Unity's destroyed-object check,
            // or may still be marked IsDestroying.
            Assert.All(bottles, b => Assert.True(b == null || b.IsDestroying));
        }
        finally { undo(); }
    }

    [Fact]
    public void J4_ABottleRidesTheWaterLineAndSwimsToThePlayerAndAChestFloats()
    {
        Session.Start();
        Vector3 player = Player.LocalPlayer.Transform.position;
        Item bottle = BottleApi.SpawnBottle(Offshore);
        Item chest = ChestApi.SpawnChest(Offshore + new Vector3(10f, 0f, 10f));
        float before = Flat(bottle.transform.position - player);
        Engine.Run(30f);
        // After 30 s the bottle sits between 0.15 m below the water line and the line itself.
        Assert.InRange(bottle.transform.position.y, -0.15f, 0f);
        // The bottle has moved more than 1 m closer to the player on the horizontal plane.
        Assert.True(Flat(bottle.transform.position - player) < before - 1f);
        Assert.InRange(chest.transform.position.y, -0.3f, 0f);
    }

    /// <summary>
    /// Distance on the horizontal plane only; the height is ignored.
    /// </summary>
    private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

    /// <summary>
    /// Only items that are spawned and not being destroyed count, so bottles already swept away are
    /// left out.
    /// </summary>
    private static List<Item> Bottles() => UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None)
        .Where(i => i.IsSpawned && !i.IsDestroying && CustomItemRegistry.Bottle.Is(i)).ToList();

    private static Action Set<T>(Setting<T> setting, T value)
    {
        T was = setting.Entry.Value;
        setting.Entry.Value = value;
        return () => setting.Entry.Value = was;
    }
}
