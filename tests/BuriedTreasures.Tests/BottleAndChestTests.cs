/*
 * Checks what happens when a floating bottle or a treasure chest is broken: the effects and sounds
 * logged, loot rolled from the [Loot] settings and paid as dollars to whoever holds the credit. It
 * also checks how a chest's hit points, worth and colour follow island progress, player count and
 * damage taken. Set switches a loot setting to Dollars and returns an undo that each test runs in
 * finally, so the change can't reach other tests.
 */
using System;
using BuriedTreasures.Api;
using BuriedTreasures.Chest;
using UnityEngine;
using Xunit;

namespace BuriedTreasures.Tests;

public class BottleAndChestTests
{
    private static readonly Vector3 Offshore = new(0f, 0f, 100f);

    [Fact]
    public void J5_AShotBottleShattersAndDropsItsLootRerollingWhatCantDrop()
    {
        Session.Start();
        Action undo = Set(Settings.Loot.Bottle, "Dollars");
        try
        {
            Player shooter = Player.LocalPlayer;
            int dollars = MoneyManager.GetMoney(Currency.Dollars);
            // No BoomLagoon here: the flare can't drop, so the [Loot] Bottle roll takes over.
            Item bottle = BottleApi.SpawnBottle(Offshore, BottleContent.AirRaidFlare());
            Session.Frames(2);
            bottle.Creature.ObserverHit(shooter, 5, Vector3.forward, true);
            Session.Frames(2);
            Assert.Contains("[VFX] WaterSplash", Session.Log);
            Assert.Contains("[Audio] Poof", Session.Log);
            Assert.True(Session.Log.Contains("first roll was AirRaidFlare"), Session.Log);
            // [Loot] DollarsPerIsland (25) x the 2 islands a fresh save has, credited to the shooter.
            Assert.Equal(dollars + 50, MoneyManager.GetMoney(Currency.Dollars));
            Assert.Contains($"credited to {shooter.SteamName}", Session.Log);
            // Unity's overloaded equality makes a destroyed object compare equal to null, so this
            // checks the bottle was destroyed.
            Assert.True(bottle == null);
        }
        finally { undo(); }
    }

    [Fact]
    public void J6_AChestScalesLiveReddensAndPaysItsKillerInCoins()
    {
        Session.Start();
        Action undo = Set(Settings.Loot.TreasureChest, "Dollars");
        Player hitter = Player.LocalPlayer, second = null;
        try
        {
            var chest = (Creature)ChestApi.SpawnChest(Offshore);
            Session.Frames(2);
            Assert.Equal(85 * 20, chest.MaxHp); // island 2's DPS x SecondsToBreak x 1 player
            chest.ObserverHit(hitter, 850, Vector3.up * 100f, false);
            // At half health the gold fittings' hue must fall below 0.6 of the unhurt spawnable's
            // hue, so the colour follows damage.
            Assert.True(Hue(chest) < Hue(GameInfo.GetSpawnable("treasurechest")) * 0.6f);

            // Unlocking island 3 and adding a second player rescale the live chest: 267 x 20 x 2
            // gives 10680 max hp.
            OnlineIslandManager.Instance.UnlockIsland(3);
            second = Player.Create("Second", 2, GameWorld.PlayerSpawn(1), false);
            Assert.Equal(267 * 20 * 2, chest.MaxHp);
            Assert.Equal(267 * 20, chest._hp.Value); // still half
            Assert.Equal(375 * 2, chest.Worth);     // 40 x island 3's 9.375 x 2 players

            int dollars = MoneyManager.GetMoney(Currency.Dollars);
            chest.ObserverHit(null, 100000, Vector3.zero, true); // a nameless last hit keeps the credit
            Session.Frames(2);
            Assert.Equal(dollars + 750, MoneyManager.GetMoney(Currency.Dollars));
            Assert.Contains($"credited to {hitter.SteamName}", Session.Log);
            Assert.DoesNotContain("Kill bonuses", Session.Log);
            Assert.DoesNotContain("knocked back", Session.Log);
            // The coin burst is found among all particle systems by its effect name.
            var coins = Array.Find(UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None), p => p.name == CoinBurst.EffectName);
            Assert.Equal(Settings.TreasureChests.BreakCoins.Value, coins.particleCount);
            Assert.Contains("[Audio] Sell_01", Session.Log);
        }
        finally
        {
            undo();
            // The second player is destroyed at once so a two-player session can't carry into the
            // next test.
            if (second != null) UnityEngine.Object.DestroyImmediate(second.gameObject);
        }
    }

    // The hue of the chest's gold fittings in the palette its metal material draws with.
    private static float Hue(Item chest)
    {
        var renderer = chest.transform.Find("ChestModel").GetComponent<MeshRenderer>();
        var palette = (Texture2D)renderer.sharedMaterials[1].GetTexture("_Colors");
        // GoldUv is scaled to pixel coordinates and truncated: a u of 0.5 on a 16-pixel-wide
        // palette reads column 8; only the hue of that pixel is kept.
        Color.RGBToHSV(palette.GetPixel((int)(ChestModel.GoldUv.x * palette.width), (int)(ChestModel.GoldUv.y * palette.height)), out float hue, out _, out _);
        return hue;
    }

    private static Action Set<T>(Setting<T> setting, T value)
    {
        T was = setting.Entry.Value;
        setting.Entry.Value = value;
        return () => setting.Entry.Value = was;
    }
}
