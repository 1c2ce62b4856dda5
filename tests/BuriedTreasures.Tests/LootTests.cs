/*
 * Tests of the loot table: parsing table strings, weighted ordering of a roll, rerolling past
 * entries that cannot drop, the effect each kind of drop leaves, bait unlocking, and chest scaling
 * by island and player count. Each test starts a new session. Drops land at Ashore, and Set
 * returns an undo Action, as it does in ItemTests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BuriedTreasures.Api;
using BuriedTreasures.Bottle;
using BuriedTreasures.Chest;
using BuriedTreasures.Loot;
using UnityEngine;
using Xunit;

namespace BuriedTreasures.Tests;

public class LootTests
{
    // On island 1, a few metres from where the player stands.
    private static readonly Vector3 Ashore = new(6f, 0f, 32f);

    /// <summary>
    /// The expected contents are the sorted ToString values of the roll, joined by "|". Roll order
    /// plays no part here; each valid entry must appear exactly once.
    /// </summary>
    [Theory]
    [InlineData("TreasureMap:3, memonote:2, BAIT, MiniBoss:1", "Bait|MiniBoss|Note|TreasureMap")]
    [InlineData("Money, Euro:0.5, TinyDripFish, DripFish:2, Explosion, AirRaidFlare",
        "AirRaidFlare|AnyDripFish|Dollars (scaled to islands)|Euros (scaled to islands)|Explosion|TinyDripFish")]
    // Ids and spawn names (spaces ignored); zero, negative or nonsense weights count as 1; unknown names,
    // ids naming no item and blanks are skipped.
    [InlineData("4, Ground Bait:2, shovel:-1, Knife:lots, 99:5, Bogus, , :3", "Item 3|Item 4|Item 5|Item 6")]
    [InlineData("", "")]
    public void Roll_ParsesTheTableIntoEachValidEntryOnce(string table, string expected)
    {
        Session.Start();
        List<BottleContent> roll = LootTable.Roll(table);
        // Ordinal sorting keeps the comparison independent of culture, since names like "Item 3"
        // and "AirRaidFlare" sort by plain character codes.
        Assert.Equal(expected, string.Join("|", roll.Select(c => c.ToString()).OrderBy(s => s, StringComparer.Ordinal)));
    }

    [Theory]
    [InlineData("Rock:6, Knife:3, Shovel:1", 0.6, 0.75)]
    [InlineData("Rock:0, Knife:nonsense, Shovel", 1 / 3.0, 0.5)]
    public void Roll_OrdersByWeightedDrawsWithoutReplacement(string table, double rockFirst, double knifeAfterRock)
    {
        Session.Start();
        // A fixed seed makes the 4000 rolls the same on each run, so the ±0.03 and ±0.05
        // tolerances do not flake.
        UnityEngine.Random.InitState(7);
        int rolls = 4000, first = 0, knifeNext = 0;
        for (int i = 0; i < rolls; i++)
        {
            List<BottleContent> roll = LootTable.Roll(table);
            // The test reads GameItemId 8 as Rock and 6 as Knife. Rolls that do not start with
            // Rock are skipped, so knifeNext / first is the chance of Knife second given Rock
            // first.
            if (roll[0].GameItemId != 8) continue;
            first++;
            if (roll[1].GameItemId == 6) knifeNext++;
        }
        Assert.InRange(first / (double)rolls, rockFirst - 0.03, rockFirst + 0.03);
        Assert.InRange(knifeNext / (double)first, knifeAfterRock - 0.05, knifeAfterRock + 0.05);
    }

    [Theory]
    [InlineData("AirRaidFlare")]    // BoomLagoon isn't installed
    [InlineData("Dollars")]         // the reward comes to nothing
    [InlineData("Item 99")]         // no such item
    [InlineData("MiniBoss")]        // a boss fight is already on
    public void Drop_RerollsPastWhatCantDropRightNow(string first)
    {
        Session.Start();
        // A sharkling spawned ashore makes a boss fight already be on, so the MiniBoss entry
        // cannot drop.
        if (first == "MiniBoss") Assert.NotNull(SpawnAshore("sharkling"));
        // Id 99 is built directly, because TryParse would skip an id that names no item.
        BottleContent content = first == "Item 99" ? BottleContent.Item(99) : Parse(first);
        // The forced first content is refused. The single-entry table "Rock" is then rolled once
        // more, and that reroll gives Item 8.
        BottleContent dropped = LootTable.Drop("Rock", Ashore, Quaternion.identity, 0.15f, null, new MoneyReward(0, 0), "Test", content);
        Assert.Equal("Item 8", dropped.ToString());
        Assert.Contains($"(Item 8 after 1 reroll(s); first roll was {content}.)", Session.Log);
    }

    [Theory]
    [InlineData("AirRaidFlare, Bogus", "no entry in \"AirRaidFlare, Bogus\" could be dropped right now")]
    [InlineData("Bogus", "\"Bogus\" resolves to nothing")]
    public void Drop_GivesNothingWhenNoEntryCanDrop(string table, string logged)
    {
        Session.Start();
        // Drop returns no value, rather than a default content, when nothing can drop; the reason
        // goes to the log.
        Assert.False(LootTable.Drop(table, Ashore, Quaternion.identity, 0.15f, null, new MoneyReward(1, 1), "Test").HasValue);
        Assert.Contains(logged, Session.Log);
    }

    [Theory]
    [InlineData("RandomBait")]
    [InlineData("MiniBoss")]
    [InlineData("TinyDripFish")]
    [InlineData("Explosion")]
    [InlineData("Euro")]
    public void Drop_EachKindLeavesWhatItStandsFor(string token)
    {
        Session.Start();
        Player finder = Player.LocalPlayer;
        // The euro balance and the set of spawned items are recorded first, so each case can check
        // exactly what the drop added.
        int euros = MoneyManager.GetMoney(Currency.Euro);
        HashSet<Item> before = Spawned();
        BottleContent content = Parse(token);
        // MoneyReward(50, 7) is passed, so a Euro drop must add 7 euros and no item.
        Assert.Equal(content.ToString(), LootTable.Drop(token, Ashore, Quaternion.identity, 0.15f, finder, new MoneyReward(50, 7), "Test").ToString());
        // Two frames let the network spawn of the dropped item finish before the scene is
        // searched.
        Session.Frames(2);
        List<Item> added = Spawned().Except(before).ToList();
        switch (token)
        {
            case "RandomBait": // dressed as a bait of islands 1-2 or the mini-boss island
                Assert.Contains(Assert.IsType<GroundBait>(Assert.Single(added)).GetName(), new[] { "Worm", "Shrimp", "Squid", "Shark Chum", "Eel Trap" });
                break;
            case "MiniBoss":
                Assert.Equal(BossType.MiniBoss, Assert.IsAssignableFrom<Creature>(Assert.Single(added)).BossType);
                break;
            case "TinyDripFish": // the one unlocked shiny fish under TinyDripFishMaxWeight, dead and dripping
                var fish = Assert.IsAssignableFrom<Creature>(Assert.Single(added));
                Assert.Equal("Sardine", fish.GetName());
                Assert.True(fish.IsDead && fish.IsDrip);
                Assert.Contains("[UI] Shiny catch", Session.Log);
                break;
            case "Explosion":
                var dynamite = Assert.IsType<Explosive>(Assert.Single(added));
                Assert.True(dynamite.IsActivated);
                Assert.Same(finder, dynamite.Activator);
                break;
            case "Euro":
                Assert.Empty(added);
                Assert.Equal(euros + 7, MoneyManager.GetMoney(Currency.Euro));
                break;
        }
    }

    [Fact]
    public void AnUnlockedIslandOffersEachBaitInItsFolderEvenTheGamesFirst()
    {
        Session.Start();
        BaitInfo first = GameInfo.AllBaits[0];
        // The game's first bait is registered under island 1's resource folder. UnlockedBaits must
        // then offer it.
        Resources.Register("Baits/island 1/" + first.name, first);
        Assert.Contains(first, BottleProgression.UnlockedBaits());
    }

    /// <summary>
    /// The expected numbers in rows 1 to 3 follow from the data. Row 1: 48 × 20 s = 960 HP and 40 ×
    /// 1 = 40 dollars. Row 2, with three players: 85 × 20 × 3 = 5100 HP and 40 × 2.5 × 3 = 300
    /// dollars. Row 3, island 7 past the five entries, uses the last entry: 320 × 20 = 6400 HP and
    /// 40 × 93.75 = 3750 dollars.
    /// </summary>
    [Theory]
    // scaled, island, players, HpScalePerIsland, DollarRewardPerIsland -> HP, dollars, euros
    // (SecondsToBreak 20, BaseMoneyReward 40, FlatHitpoints 2000, FlatReward 2500, FlatEuroReward 15)
    [InlineData(true, 1, 1, "48, 85, 267, 267, 320", "1, 2.5, 9.375, 31.25, 93.75", 960, 40, 4)]
    [InlineData(true, 2, 3, "48, 85, 267, 267, 320", "1, 2.5, 9.375, 31.25, 93.75", 5100, 300, 18)]
    [InlineData(true, 7, 1, "48, 85, 267, 267, 320", "1, 2.5, 9.375, 31.25, 93.75", 6400, 3750, 20)]
    [InlineData(true, 3, 1, "100, x, 50", "3, -1", 2000, 120, 8)]
    [InlineData(true, 2, 2, " , ", "none", 4000, 2500, 12)]
    [InlineData(false, 4, 3, "48, 85, 267, 267, 320", "1, 2.5, 9.375, 31.25, 93.75", 2000, 2500, 15)]
    public void ChestScaling_FollowsTheHighestIslandAndThePlayerCount(
        bool scaled, byte island, int players, string hpList, string dollarList, int hp, int dollars, int euros)
    {
        Session.Start();
        var extra = new List<Player>();
        Action undo = Set(Settings.TreasureChests.ScaleWithProgress, scaled) + Set(Settings.TreasureChests.HpScalePerIsland, hpList)
                      + Set(Settings.TreasureChests.DollarRewardPerIsland, dollarList);
        try
        {
            // The highest unlocked island is written straight into the manager's synced field.
            OnlineIslandManager.Instance._maxIslandUnlocked.Value = island;
            // Extra players get ids 1 and up, so the total matches the count. They are destroyed
            // in finally, so later tests see only the local player.
            for (int i = 1; i < players; i++) extra.Add(Player.Create("Extra" + i, (ulong)i, GameWorld.PlayerSpawn(i), false));
            Assert.Equal(players, PlayerManager.Players.Count);
            Assert.Equal(hp, ChestScaling.BaseMaxHp());
            MoneyReward reward = ChestScaling.Reward();
            Assert.Equal((dollars, euros), (reward.Dollars, reward.Euros));
        }
        finally
        {
            undo();
            foreach (Player p in extra) UnityEngine.Object.DestroyImmediate(p.gameObject);
        }
    }

    private static BottleContent Parse(string token)
    {
        // TryParse must succeed, so a bad token fails here instead of later in the test.
        Assert.True(LootTable.TryParse(token, out BottleContent content));
        return content;
    }

    /// <summary>
    /// Spawns the game item with that spawn key as a loose item at Ashore.
    /// </summary>
    private static Item SpawnAshore(string key)
        => Items.LooseItemSpawner.Spawn(GameInfo.GetSpawnable(key), Ashore, Quaternion.identity, 0.15f, "Test");

    private static HashSet<Item> Spawned() =>
        UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Where(i => i.IsSpawned).ToHashSet();

    private static Action Set<T>(Setting<T> setting, T value)
    {
        T was = setting.Entry.Value;
        setting.Entry.Value = value;
        return () => setting.Entry.Value = was;
    }
}
