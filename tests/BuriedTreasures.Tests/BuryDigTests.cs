/*
 * Checks burying and digging as a player does them: the look-at prompt and secondary input that
 * bury a hovered item, primary input that digs where the strike lands (bare-handed, holding item 5
 * or 7, or aimed at the sky), explosions that unearth within a scaled radius, and each reason the
 * ground under the player is refused. Spawn, Hold and Ground set the scene: items get ten frames
 * after spawning before use, and ground points come from a downward ray on the level layer.
 */
using System.Linq;
using BuriedTreasures.Api;
using BuriedTreasures.Burying;
using BuriedTreasures.Items;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BuriedTreasures.Tests;

public class BuryDigTests
{
    [Fact]
    public void J9_HoveringPromptsAndSecondaryInputBuriesTheItemWithItsState()
    {
        Session.Start();
        Player player = Player.LocalPlayer;
        Item trout = Spawn(11, Ahead(player, 1.2f));
        trout.Cookness = 0.5f;
        player.LookAt(trout.transform.position);
        Session.Frames(1);
        Assert.Equal("Bury Trout\n<sprite name=\"Mouse_Right\">", PlayerUI.LookAtText);

        player.Holding.SecondaryInput();
        Session.Frames(1);
        BuriedItem buried = Assert.Single(BuriedItemStore.Snapshot());
        Assert.Equal(11, buried.GameItemId);
        Assert.Equal(0.5f, buried.State.Saved.Cookness);
        Assert.Equal("Island1", buried.IslandScene);
        Assert.True(trout == null);
    }

    [Fact]
    public void J10_ASwingAtTheGroundDigsUpTheNearestBuriedItemThenCoolsDown()
    {
        Session.Start();
        Player player = Player.LocalPlayer;
        Vector3 first = Ground(Ahead(player, 1.2f)), second = Ground(first + Vector3.right * 1.2f);
        Item trout = Spawn(11, first);
        trout.Cookness = 0.5f;
        BuriedTreasuresApi.BuryItem(trout);
        BuriedTreasuresApi.BuryItem(Spawn(8, second));
        Hold(player, 5);

        player.LookAt(first);
        player.Holding.PrimaryInput();
        // One swing digs only the trout at the look point; the rock 1.2 m away stays buried.
        Assert.Equal(8, Assert.Single(BuriedItemStore.Snapshot()).GameItemId);
        Item dug = Live(11).Single();
        Assert.Equal(0.5f, dug.Cookness);
        Assert.True(dug.Creature.IsDead);
        Assert.Contains("[Particles] Smoke", Session.Log);
        Assert.Contains("[Audio] Poof", Session.Log);

        player.LookAt(second);
        player.Holding.PrimaryInput();
        // Straight after the first dig this swing digs nothing; once ten frames pass the same
        // swing unearths the rock.
        Assert.Equal(1, BuriedItemStore.Count);
        Session.Frames(10);
        player.Holding.PrimaryInput();
        Assert.Equal(0, BuriedItemStore.Count);
        Assert.Single(Live(8));
    }

    /// <summary>A punch and a shot dig where they land; a strike at nothing digs under the feet (a loot roll: a chest).</summary>
    [Theory]
    [InlineData("punch")]
    [InlineData("shot")]
    [InlineData("miss")]
    public void OtherStrikesDigToo(string strike)
    {
        Session.Start();
        Player player = Player.LocalPlayer;
        Vector3 spot = Ground(Ahead(player, 1.2f));
        if (strike == "miss") BuriedTreasuresApi.BuryLootRoll(player.Movement.CurFeetWorldPos + player.transform.forward * 0.5f);
        else BuriedTreasuresApi.BuryItem(Spawn(8, spot));
        // A punch uses the empty hand; a shot holds item 7 and a miss item 5. Both branches are
        // cast to byte because a conditional of two int literals is an int, which Hold's byte
        // parameter won't take.
        if (strike != "punch") Hold(player, strike == "shot" ? (byte)7 : (byte)5);
        Session.Frames(1);

        // A miss aims 10 m above the camera and 1 m forward, so the strike hits nothing and digs
        // under the feet, where the loot roll was buried.
        player.LookAt(strike == "miss" ? player.CamObject.position + Vector3.up * 10f + Vector3.forward : spot);
        player.Holding.PrimaryInput();
        Assert.Equal(0, BuriedItemStore.Count);
        Assert.Single(Live(strike == "miss" ? (byte)203 : (byte)8));
    }

    [Fact]
    public void J11_ABlastUnearthsWhatLiesWithinItsScaledRadius()
    {
        Session.Start();
        Player player = Player.LocalPlayer;
        Vector3 center = Ground(Ahead(player, 3f));
        // DamageRadius 5 scaled by ExplosionRadiusScale 0.6: 3 m.
        BuriedTreasuresApi.BuryItem(Spawn(8, Ground(center + Vector3.right * 2f)));
        BuriedTreasuresApi.BuryItem(Spawn(6, Ground(center + Vector3.left * 4f)));
        Item dynamite = Spawn(4, center);

        ExplosionManager.Instance.ServerExplode(dynamite, new ExplosionInfo { DamageRadius = 5f });
        // Measured from the blast, the rock at 2 m lies inside the 3 m radius and comes up; item 6
        // at 4 m stays buried.
        Assert.Equal(6, Assert.Single(BuriedItemStore.Snapshot()).GameItemId);
        Assert.Single(Live(8));
    }

    /// <summary>Each refusal of the ground under the player, with a buried rock in reach that must stay down.</summary>
    [Theory]
    [InlineData("dead", DigBlockReason.Dead)]
    [InlineData("boat", DigBlockReason.OnBoat)]
    [InlineData("jump", DigBlockReason.NotGrounded)]
    [InlineData("rock at the footprint's edge", DigBlockReason.Obstructed)]
    [InlineData("dock", DigBlockReason.Structure)]
    [InlineData("dock stepping as sand", DigBlockReason.OpenSpaceBelow)]
    public void DigRefusesGroundThatIsNotDiggable(string where, DigBlockReason reason)
    {
        Session.Start();
        Player player = Player.LocalPlayer;
        // Both dock cases stand the player on the dock top; the second gives the dock a sand step
        // sound, so the refusal moves from Structure to the open space below.
        if (where.StartsWith("dock"))
        {
            player.transform.position = GameWorld.DockTop;
            if (where != "dock")
                SurfaceManager.Instance.SetStepSound(Object.FindObjectsByType<MeshCollider>(FindObjectsSortMode.None)
                    .First(c => c.name == "Dock").transform, "Footstep_Sand_V");
        }
        Vector3 feet = player.Movement.CurFeetWorldPos;
        BuriedTreasuresApi.BuryLootRoll(feet);
        if (where == "dead") player.Vitals.Health = 0f;
        if (where == "boat") player.Movement.OnBoat = true;
        if (where == "jump") player.transform.position += Vector3.up * 2f;
        if (where.StartsWith("rock"))
        {
            // The footprint's radius is 0.3 m x FootprintScale 0.6: the front probe lands on the rock.
            Item rock = Spawn(8, feet + PlayerBody.FlatForward(player) * 0.25f);
            // Spawn has already let the rock settle for ten frames; making it kinematic and
            // setting its position again pins it where the probe looks, 7.5 cm up.
            rock.Rig.isKinematic = true;
            rock.transform.position = feet + PlayerBody.FlatForward(player) * 0.25f + Vector3.up * 0.075f;
        }

        // The feet are read again here, after the jump case raised the player.
        DigResult result = BuriedTreasuresApi.Dig(player.Movement.CurFeetWorldPos);
        Assert.Equal(DigStatus.InvalidGround, result.Status);
        Assert.Equal(reason, result.BlockReason);
        Assert.Equal(1, BuriedItemStore.Count);
    }

    /// <summary>
    /// Ahead is along world +Z, not the way the player faces.
    /// </summary>
    private static Vector3 Ahead(Player player, float metres) => player.transform.position + Vector3.forward * metres;

    private static Vector3 Ground(Vector3 near)
    {
        // The ray starts at height 50 and runs 100 m down, ignoring triggers; on a miss hit keeps
        // its default, so the origin is returned.
        Physics.Raycast(new Vector3(near.x, 50f, near.z), Vector3.down, out RaycastHit hit, 100f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore);
        return hit.point;
    }

    private static Item Spawn(byte id, Vector3 at)
    {
        Item item = LooseItemSpawner.Spawn(id, at, Quaternion.identity, 0.3f, "Test");
        Session.Frames(10);
        return item;
    }

    private static void Hold(Player player, byte id)
    {
        Item item = Spawn(id, player.transform.position + Vector3.back);
        player.Holding.PickUp(item);
    }

    private static Item[] Live(byte id) =>
        Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Where(i => i.ID == id && !i.IsDestroying).ToArray();
}
