/*
 * Tests that ending a session empties every per-session store, that a host-supplied setting is
 * clamped into its range or refused when unreadable, and that the host settings broadcast survives
 * a write-then-read round trip, with its count capped and bad counts rejected. Each test calls
 * Session.Start first, so it begins from a fresh session.
 */
using System;
using System.Linq;
using BuriedTreasures.Api;
using BuriedTreasures.Bottle;
using BuriedTreasures.Burying;
using BuriedTreasures.Chest;
using BuriedTreasures.Memo;
using BuriedTreasures.Memo.Messages;
using BuriedTreasures.Memo.TreasureMap;
using FishNet.Serializing;
using UnityEngine;
using Xunit;

namespace BuriedTreasures.Tests;

public class SettingsTests
{
    [Fact]
    public void J19_LeavingAGameClearsEverySessionStore()
    {
        Session.Start();
        Assert.NotEqual(Guid.Empty, BuriedTreasuresApi.BuryLootRoll(GameWorld.PlayerSpawn()));
        MemoContentStore.Set(4242, MemoMessage.Of("hello"));
        BottleLoot.Set(4242, BottleContent.Dollars(5));
        ChestSession.RecordHit(4242, Player.LocalPlayer);
        IslandOutlines.AddOutline(GameWorld.CustomIslandScene, new[] { new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1) } });
        Assert.NotEqual(0, BuriedItemStore.Count);

        // After End, every store seeded above must read as empty: no buried items, no memo, a
        // bottle of kind None, no chest credit and no traced outline.
        Session.End();
        Assert.Equal(0, BuriedItemStore.Count);
        Assert.Empty(MemoContentStore.Snapshot());
        Assert.Equal(BottleContentKind.None, BottleLoot.Take(4242).Kind);
        Assert.Null(ChestSession.TakeCredit(4242));
        Assert.False(IslandOutlines.HasBeenTraced(GameWorld.CustomIslandScene));
    }

    [Fact]
    public void AHostValueIsClampedToTheRangeAndAnUnreadableOneRefused()
    {
        Session.Start();
        var hp = Settings.TreasureChests.FlatHitpoints; // range 1..100000
        try
        {
            // 250000 lies above the 100000 ceiling, so the value is accepted but clamped down to
            // 100000.
            Assert.True(hp.ApplyHostValue("250000"));
            Assert.Equal(100000, hp.Value);
            // An unparsable string returns false and logs a line naming the section and key.
            Assert.False(hp.ApplyHostValue("lots"));
            Assert.Contains("Couldn't read the host's value \"lots\" for Treasure Chests.FlatHitpoints", Session.Log);
        }
        finally { hp.ClearHostValue(); }
        // Clearing in finally keeps the host override from leaking into other tests, and
        // afterwards Value falls back to the local config entry.
        Assert.Equal(hp.Entry.Value, hp.Value);
    }

    /// <summary>
    /// With 3 keys and 2 values, only 2 pairs arrive; with 300 of each, the reader keeps 256, and
    /// the key sent as null comes back as an empty string.
    /// </summary>
    [Theory]
    [InlineData(3, 2, 2)]
    [InlineData(300, 300, 256)]
    public void TheHostSettingsWriterSendsWhatTheReaderTakes(int keys, int values, int expected)
    {
        Session.Start();
        var sent = new HostSettingsBroadcast
        {
            Keys = Enumerable.Range(0, keys).Select(i => i == 0 ? null : "K" + i).ToArray(),
            Values = Enumerable.Range(0, values).Select(i => "V" + i).ToArray()
        };
        var writer = new Writer();
        writer.Write(sent);
        var reader = new Reader(writer.GetBuffer());
        HostSettingsBroadcast got = reader.Read<HostSettingsBroadcast>();
        // No bytes remaining shows the reader consumed exactly what the writer produced.
        Assert.Equal(0, reader.Remaining);
        Assert.Equal(expected, got.Keys.Length);
        Assert.Equal(expected, got.Values.Length);
        Assert.Equal("", got.Keys[0]);
        Assert.Equal("K1", got.Keys[1]);
        Assert.Equal("V" + (expected - 1), got.Values[expected - 1]);
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(257)]
    public void TheHostSettingsReaderRefusesABadCount(int count)
    {
        Session.Start();
        var writer = new Writer();
        // Only a count is written, and both -1 and 257 must throw before any entry is read, while
        // 256 passes in the round-trip test.
        writer.WriteInt32(count);
        var e = Assert.Throws<InvalidOperationException>(() => new Reader(writer.GetBuffer()).Read<HostSettingsBroadcast>());
        Assert.Contains($"Malformed host settings: {count} entries.", e.Message);
    }
}
