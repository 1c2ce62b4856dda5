using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BuriedTreasures.Api;
using BuriedTreasures.Burying;
using BuriedTreasures.Items;
using BuriedTreasures.Loot;
using BuriedTreasures.Memo;
using BuriedTreasures.Memo.Messages;
using BuriedTreasures.Memo.TreasureMap;
using FishNet;
using FishNet.Broadcast;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BuriedTreasures.Tests;

public class MultiplayerTests
{
    [Fact]
    public void J12_AJoiningProcessGetsTheHostSettingsAndCoastlinesAndTheFinderItsDripAlert()
    {
        ushort port = FreePort();
        Fresh(port);
        GameWorld.LoadCustomIsland();
        Until(() => IslandOutlines.HasBeenTraced(GameWorld.CustomIslandScene), null, "the custom island's coastline");
        int rings = IslandOutlines.Snapshot().Single(o => o.Key == GameWorld.CustomIslandScene).Value.Length;
        Assert.True(rings > 0);

        using var client = new Child("--join", port.ToString(), "--seconds", "60");
        client.Start();
        try
        {
            Until(() => client.Output.Contains($"Got {rings} coastline ring(s) for '{GameWorld.CustomIslandScene}' from the host.")
                        && client.Output.Contains($"Using the host's values for {Settings.HostSettings.Count} host setting(s)."),
                client, "the client to get the host settings and coastlines");

            Player finder = PlayerManager.Players.Single(p => p != Player.LocalPlayer && p.IsServerInitialized);
            LootTable.Drop("AnyDripFish:1", finder.transform.position + Vector3.forward * 2f, Quaternion.identity, 1f,
                finder, LootTable.IslandMoney, "Test");
            Until(() => client.Output.Contains("[UI] Shiny catch at"), client, "the drip alert on the finder's machine");
            Assert.DoesNotContain("Shiny catch", Session.Log);
        }
        finally { Session.End(); }
    }

    [Fact]
    public void J12_TheHostChecksAndAppliesAJoinedClientsRequestsAndSendsItsStateOnJoining()
    {
        ushort port = FreePort();
        using var host = new Child("--host", port.ToString(), "--seconds", "90");
        File.WriteAllText(Path.Combine(host.ConfigDir, Plugin.PluginGuid + ".cfg"),
            "[Treasure Chests]\nFlatHitpoints = 777\n\n[Bottles]\nSpawnEnabled = false\n");
        host.Start();
        Session.Load();
        Session.End();
        try
        {
            Until(() => host.Output.Contains($"Server started on 127.0.0.1:{port}"), host, "the host process");
            Assert.True(GameWorld.Join("127.0.0.1", port));
            Until(() => Player.LocalPlayer != null && Settings.TreasureChests.FlatHitpoints.Value == 777, host, "the host settings");
            Vector3 spot = Player.LocalPlayer.transform.position + Vector3.forward * 2f;

            // Twelve Memos asked for, one a second as the host allows: each lands in the client's hands and pushes the
            // one held before into its eight pockets and, once they are full, onto the ground.
            for (int n = 1; n <= 12; n++)
            {
                Assert.True(MemoNetwork.RequestSpawn(MemoMessage.Of("Note " + n), spot));
                Thread.Sleep(1100);
            }
            Until(() => new[] { 9, 10, 11 }.All(n => MemoSaying("Note " + n) is { SyncedHolder: null }), host, "three Memos on the ground");

            // The client rewrites one within reach, then buries that very object: the host takes its state, and the
            // Memo dug up carries that note.
            Item memo = MemoSaying("Note 9");
            Assert.True(MemoNetwork.RequestSet(memo, MemoMessage.Of("Gone fishing")));
            Until(() => Text(memo) == "Gone fishing", host, "the rewritten Memo");
            Guid liveId = BuriedTreasuresApi.BuryItem(memo);
            Until(() => memo == null && BuriedItemStore.TryGet(liveId, out _), host, "the Memo buried");
            Assert.True(BuriedItemStore.TryGet(liveId, out BuriedItem buried));
            Assert.Equal("Gone fishing", buried.State.MemoText);
            Assert.True(BuryNetwork.RequestDig(buried, spot, Quaternion.identity));
            Until(() => !BuriedItemStore.TryGet(liveId, out _) && (memo = MemoSaying("Gone fishing")) != null, host, "the dug-up Memo");
            int memoObject = memo.ObjectId;

            // Two more buried, one removed; digging the removed one is refused by the host.
            Guid kept = BuriedTreasuresApi.BuryItem(MemoSaying("Note 10")), removed = BuriedTreasuresApi.BuryItem(MemoSaying("Note 11"));
            Until(() => BuriedItemStore.TryGet(kept, out _) && BuriedItemStore.TryGet(removed, out _), host, "the Memos in the list");
            Assert.True(BuriedItemStore.TryGet(removed, out BuriedItem removedItem));
            Assert.True(BuryNetwork.RequestRemove(removed));
            Until(() => !BuriedItemStore.TryGet(removed, out _), host, "the removed Memo gone from the list");
            Assert.True(BuryNetwork.RequestDig(removedItem, spot, Quaternion.identity));
            Until(() => host.Output.Contains($"{removed} isn't buried"), host, "the refused dig");

            // Leaving drops everything; joining again brings back the list, the Memo's note and the settings.
            Session.End();
            Assert.Equal(0, BuriedItemStore.Count);
            Assert.Null(MemoContentStore.Get(memoObject));
            Assert.NotEqual(777, Settings.TreasureChests.FlatHitpoints.Value);
            Assert.True(GameWorld.Join("127.0.0.1", port));
            Until(() => BuriedItemStore.TryGet(kept, out _) && (MemoContentStore.Get(memoObject) as MemoMessage)?.Text == "Gone fishing"
                        && Settings.TreasureChests.FlatHitpoints.Value == 777, host, "the host's state on joining");
            Assert.Equal(1, BuriedItemStore.Count);
        }
        finally { Session.End(); }
    }

    // ---- the host's checks of a client's requests, sent through the host's own client

    [Theory]
    [InlineData("no item", "it named no item")]
    [InlineData("no object", "it named no item")]
    [InlineData("gone object", "the item is already gone")]
    [InlineData("other item", "it named item id 7, but object")]
    [InlineData("held", "the item is no longer loose in the world")]
    [InlineData("empty id", "invalid or duplicate request")]
    [InlineData("duplicate id", "invalid or duplicate request")]
    public void ABuryRequestIsRefused(string kind, string refusal)
    {
        Fresh();
        Item rock = LooseItemSpawner.Spawn(8, Player.LocalPlayer.transform.position + Vector3.forward, Quaternion.identity, 0.5f, "Test");
        var existing = Guid.NewGuid();
        Assert.True(BuryNetwork.RequestBury(existing, rock.transform.position, 8, null, null));
        if (kind == "held") Player.LocalPlayer.Holding.PickUp(rock);
        var request = new BuryRequestBroadcast { Id = Guid.NewGuid(), WorldPosition = rock.transform.position, GameItemId = 8, ObjectId = rock.ObjectId };
        switch (kind)
        {
            case "no item": request.GameItemId = byte.MaxValue; break;
            case "no object": request.ObjectId = BuryNetwork.NoObject; break;
            case "gone object": request.ObjectId = 99999; break;
            case "other item": request.GameItemId = 7; break;
            case "empty id": request.Id = Guid.Empty; break;
            case "duplicate id": request.Id = existing; break;
        }
        Ask(request);
        Assert.Contains($"[Bury] Refused a bury from connection 0: {refusal}", Session.Log);
        Assert.Equal(1, BuriedItemStore.Count);
        Assert.True(rock != null && !rock.IsDestroying);
    }

    [Fact]
    public void DigAndRemoveRequestsForAnUnknownIdChangeNothing()
    {
        Fresh();
        var known = Guid.NewGuid();
        Assert.True(BuryNetwork.RequestBury(known, GameWorld.PlayerSpawn() + Vector3.forward, 8, null, null));
        Ask(new DigRequestBroadcast { Id = Guid.NewGuid(), SpawnPosition = GameWorld.PlayerSpawn(), SpawnRotation = Quaternion.identity });
        Ask(new RemoveRequestBroadcast { Id = Guid.NewGuid() });
        Assert.Contains("isn't buried (already dug up or removed)", Session.Log);
        Assert.True(BuriedItemStore.TryGet(known, out _));
        Assert.Equal(1, BuriedItemStore.Count);
        Assert.DoesNotContain(Object.FindObjectsByType<Item>(FindObjectsSortMode.None), i => i.ID == 8 && i.IsSpawned);
    }

    [Fact]
    public void RequestsNeedAGameAndAnItemKnownHere()
    {
        Fresh();
        Assert.False(BuryNetwork.RequestDig(new BuriedItem(Guid.NewGuid(), GameWorld.PlayerSpawn(), 150), GameWorld.PlayerSpawn(), Quaternion.identity));
        Assert.Contains("Can't dig up item id 150: no item is registered", Session.Log);
        Session.End();
        Assert.False(BuryNetwork.RequestBury(Guid.NewGuid(), GameWorld.PlayerSpawn(), 8, null, null));
        Assert.False(BuryNetwork.RequestRemove(Guid.NewGuid()));
        Assert.Contains("[Bury] can't bury: not in a game", Session.Log);
        Assert.Contains("[Bury] can't remove a buried item: not in a game", Session.Log);
    }

    [Fact]
    public void AMemoHeldByAnotherPlayerCantBeChanged()
    {
        Fresh();
        Vector3 near = Player.LocalPlayer.transform.position + Vector3.forward;
        Item memo = LooseItemSpawner.Spawn(201, near, Quaternion.identity, 0.5f, "Test");
        MemoNetwork.HostSet(memo.ObjectId, MemoMessage.Of("Original"));
        Player other = Player.Create("Other", 1, near, false);
        Session.Frames(1); // spawned as a world object before it takes the Memo
        other.Holding.PickUp(memo);
        Ask(new MemoSetRequestBroadcast { ObjectId = memo.ObjectId, Content = MemoMessage.Of("Changed") });
        Assert.Contains($"Memo {memo.ObjectId} is held by another player", Session.Log);
        Assert.Equal("Original", Text(memo));
    }

    [Fact]
    public void MemoSpawnRequestsAreRateLimitedAndAnEmptyOneDoesntUseTheSlot()
    {
        Fresh();
        Vector3 near = Player.LocalPlayer.transform.position;
        Send(new MemoSpawnRequestBroadcast { Content = null, Position = near });
        Send(new MemoSpawnRequestBroadcast { Content = MemoMessage.Of("First"), Position = near });
        Send(new MemoSpawnRequestBroadcast { Content = MemoMessage.Of("Second"), Position = near });
        Session.Frames(2);
        Assert.Single(Spawned(201));
        Assert.Equal("First", Text(Spawned(201)[0]));
        Assert.Contains("asking too fast", Session.Log);
    }

    // ---- helpers

    /// <summary>Ends what ran before, so the plug-in sees that session end, then hosts a new one.</summary>
    private static void Fresh(ushort port = 0)
    {
        Session.Load();
        Session.End();
        Session.Start(port);
    }

    private static void Send<T>(T message) where T : struct, IBroadcast => InstanceFinder.ClientManager.Broadcast(message);

    private static void Ask<T>(T message) where T : struct, IBroadcast
    {
        Send(message);
        Session.Frames(2);
    }

    private static Item[] Spawned(byte id) =>
        Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Where(i => i.ID == id && i.IsSpawned && !i.IsDestroying).ToArray();

    private static string Text(Item memo) => (MemoContentStore.Get(memo.ObjectId) as MemoMessage)?.Text;

    private static Item MemoSaying(string text) => Spawned(201).FirstOrDefault(m => Text(m) == text);

    private static ushort FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs frames (which pump the network) until done, failing after a while with the other process's output.</summary>
    private static void Until(Func<bool> done, Child other, string what, double seconds = 60)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds)
                Assert.Fail($"Timed out waiting for {what}.{(other != null ? "\nThe other process printed:\n" + other.Output : "")}");
            Engine.Frame();
            Thread.Sleep(5);
        }
    }

    /// <summary>The example host in a second process, over its own config folder; killed on dispose.</summary>
    private sealed class Child : IDisposable
    {
        public readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "bt-j12-" + Guid.NewGuid().ToString("N"));
        private readonly Process _process = new();
        private readonly StringBuilder _output = new();
        private bool _started;

        public Child(params string[] args)
        {
            Directory.CreateDirectory(ConfigDir);
            _process.StartInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            _process.StartInfo.ArgumentList.Add(HostDll());
            foreach (string arg in args.Concat(new[] { "--config", ConfigDir })) _process.StartInfo.ArgumentList.Add(arg);
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        public void Start()
        {
            _process.Start();
            _started = true;
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public void Dispose()
        {
            try { if (_started && !_process.HasExited) _process.Kill(true); _process.WaitForExit(5000); }
            catch (InvalidOperationException) { }
            _process.Dispose();
            try { Directory.Delete(ConfigDir, true); } catch (Exception) { }
        }

        // Next to this build's output: examples/Host/bin/<Config>/net10.0, or <artifacts>/bin/Host/<config>.
        private static string HostDll()
        {
#if DEBUG
            const string config = "Debug";
#else
            const string config = "Release";
#endif
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                foreach (string path in new[]
                         {
                             Path.Combine(dir.FullName, "examples", "Host", "bin", config, "net10.0", "Host.dll"),
                             Path.Combine(dir.FullName, "bin", "Host", config.ToLowerInvariant(), "Host.dll"),
                         })
                    if (File.Exists(path)) return path;
            throw new FileNotFoundException("The example host isn't built (examples/Host).");
        }
    }
}
