using System.Collections.Generic;
using System.Linq;
using BuriedTreasures.Api;
using BuriedTreasures.Bottle;
using BuriedTreasures.Burying;
using BuriedTreasures.Digging;
using BuriedTreasures.Memo;
using BuriedTreasures.Memo.TreasureMap;
using FishNet;
using UnityEngine;
using Xunit;

namespace BuriedTreasures.Tests;

public class IslandTests
{
    [Fact]
    public void J14_AnIslandLoadCachesItsDiggableSpotsAndMovesItsBuriedItemsAlong()
    {
        Session.Start();
        // A probe still pending from a session that ended too soon drops this session's first load: load again.
        Session.Frames(40);
        GameWorld.LoadIsland(1);
        Session.Frames(40);
        Assert.True(IslandSpotCache.TryGetNearest(GameWorld.IslandOrigin(1), out Vector3 spot));
        Assert.True(Physics.Raycast(spot + Vector3.up, Vector3.down, out RaycastHit hit, 2f));
        Assert.True(DigProbe.IsDiggableGround(hit.collider, hit.point));
        Assert.True(spot.y > 0.1f && (spot - GameWorld.IslandOrigin(1)).magnitude < GameWorld.ZoneRadius);

        Vector3 local = new(10f, 3f, 20f), moved = new(300f, 0f, -200f);
        BuriedTreasuresApi.BuryLootRoll(GameWorld.IslandOrigin(1) + local);
        GameWorld.LoadIsland(1, moved);
        Session.Frames(4);
        BuriedItem item = Assert.Single(BuriedItemStore.Snapshot());
        Assert.True((item.WorldPosition - (moved + local)).magnitude < 0.01f);
    }

    [Fact]
    public void ACustomIslandsCoastlineIsTracedAndSentToEveryClient()
    {
        Session.Start();
        var received = new List<IslandOutlineBroadcast>();
        InstanceFinder.ClientManager.RegisterBroadcast<IslandOutlineBroadcast>((message, _) => received.Add(message));

        GameWorld.LoadCustomIsland();
        Session.Frames(12);
        Assert.True(IslandOutlines.HasBeenTraced(GameWorld.CustomIslandScene));
        Vector2[] ring = Assert.Single(IslandOutlines.Snapshot().Single(o => o.Key == GameWorld.CustomIslandScene).Value);
        // The ground (x stretched 1.6) meets IslandOutlineWaterLevel -1 at 1.118 x its ellipse.
        foreach (Vector2 p in ring)
        {
            float x = (p.x - GameWorld.CustomIslandCenter.x) / (GameWorld.CoastRadius * 1.6f), z = p.y / GameWorld.CoastRadius;
            Assert.InRange(Mathf.Sqrt(x * x + z * z), 1.0f, 1.25f);
        }
        Assert.True(ring.Length >= 8);
        IslandOutlineBroadcast shared = Assert.Single(received);
        Assert.Equal(GameWorld.CustomIslandScene, shared.SceneName);
        Assert.Equal(ring, Assert.Single(shared.Rings));
    }

    /// <summary>Rows run along x, characters along z; '#' is land. Cells of 2 m from (100, 50); the land's main square is
    /// <paramref name="size"/> cells across.</summary>
    [Theory]
    [InlineData(new[] { "#####", "#####", "##.##", "#####", "#####" }, 5, 2)] // a lake rings too
    [InlineData(new[] { "###..", "###..", "###..", ".....", "....#" }, 3, 1)] // a stray cell is dropped
    [InlineData(new[] { "###", "###", "###" }, 3, 1)] // land reaching the grid's edge closes
    [InlineData(new[] { "###...", "###...", "###...", "...###", "...###", "...###" }, 3, 2)] // land touching only at a corner rings apart
    public void TheTracerRingsTheLandThatIsLeft(string[] rows, int size, int rings)
    {
        var occupancy = new bool[rows.Length, rows[0].Length];
        for (int i = 0; i < rows.Length; i++)
            for (int j = 0; j < rows[i].Length; j++) occupancy[i, j] = rows[i][j] == '#';

        List<Vector2[]> traced = IslandOutlineTracer.Trace(occupancy, 100f, 50f, 2f, 2, 0.1f);
        Assert.Equal(rings, traced.Count);
        Vector2[] outer = traced.OrderByDescending(r => r.Max(p => p.x) - r.Min(p => p.x)).First();
        Assert.InRange(outer.Length, 4, 5); // the corners, and where the walk began
        Assert.Equal(new Vector2(100f, 50f), new Vector2(outer.Min(p => p.x), outer.Min(p => p.y)));
        Assert.Equal(new Vector2(100f + 2f * size, 50f + 2f * size), new Vector2(outer.Max(p => p.x), outer.Max(p => p.y)));
    }
}
