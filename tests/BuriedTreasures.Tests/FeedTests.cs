/*
 * Integration tests for the note feeds and Twitch events, run against a stub messages service
 * started as a child process, plus helpers that other test classes share. MessagesServiceProcess
 * writes the service's JSON data files into a temporary folder, starts the service on a loopback
 * port and keeps its console output, so a test can check which requests it answered and with what
 * status. CloudValues rewrites the cloud cache file so the plug-in's settings point at that
 * service, and restores the old file on dispose. Each test starts a session, lays the cloud values
 * over it, then uses FramesUntil to step the engine until the expected requests show up in the
 * service output. Because both objects are declared with `using var`, they are disposed in reverse
 * order: the cloud values are put back before the service process is killed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using BepInEx.Bootstrap;
using BuriedTreasures.Api;
using BuriedTreasures.Bottle;
using BuriedTreasures.Items;
using BuriedTreasures.Loot;
using BuriedTreasures.Memo;
using BuriedTreasures.Memo.Messages;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BuriedTreasures.Tests;

public class FeedTests
{
    [Fact]
    public void J16_FeedsFillThePoolsQueueNotesPerPlayerAndReportReads()
    {
        // The three data files hold one player message, one message keyed by the id
        // GameWorld.SteamIdBase + 1, and one curated line. The targeted note must reach the local
        // player first in PickUpNote, so that key has to match the holder's id.
        using var service = new MessagesServiceProcess(
            ("messages.json", "[{\"id\": \"m1\", \"message\": \"Bite at dawn.\", \"author\": \"Skipper\"}]"),
            ("targeted.json", $"{{\"{GameWorld.SteamIdBase + 1}\": [{{\"id\": \"t1\", \"message\": \"Happy birthday!\", \"author\": \"Crew\"}}]}}"),
            ("curated.json", "{\"messages\": [\"The tide remembers.\"]}"));
        Session.Start();
        // Player messages are switched on, and both URLs point at the stub service; the curated
        // feed uses a path under /feed/. The log check below matches only on the base URL, so the
        // longer address still satisfies Contains.
        using var cloud = new CloudValues(("Memos.PlayerMessagesEnabled", "true"), ("Memos.PlayerMessagesUrl", service.Url),
            ("Memos.MessagesUrl", service.Url + "/feed/buriedtreasures-messages.json"));
        // The plug-in starts the note sources once, after its cloud values are in; started again they use the service.
        NoteSources.Begin(TestWorld.Plugin);
        BottleApi.SpawnBottle(GameWorld.PlayerSpawn() + new Vector3(0, 0, 40));
        // Each pool must be filled before the first note is taken: one player message, one queued
        // targeted message, and the curated log line.
        TestWorld.FramesUntil(() => PlayerMessageFeed.Count == 1 && TargetedMessageFeed.QueuedTotal == 1 &&
                                    Session.Log.Contains("[curated] 1 message(s) from " + service.Url));

        // Addressed to the holder first, then the player messages, then the curated lines.
        Assert.Equal("Happy birthday!\n- Crew", PickUpNote());
        // A feed note reads as the message, a newline, then "- " and the author. The curated line
        // has no author and so has no second line.
        Assert.Equal("Bite at dawn.\n- Skipper", PickUpNote());
        Assert.Equal("The tide remembers.", PickUpNote());
        // Every read note that carries an id is reported with a POST to /message_read/<id>. The
        // curated line has no id, so only t1 and m1 are expected. The service prints each request
        // with its status, so a 200 here means the read was accepted.
        TestWorld.FramesUntil(() => service.Saw("POST /message_read/t1 -> 200") && service.Saw("POST /message_read/m1 -> 200"));
    }

    [Fact]
    public void J17_TwitchEventsAreSpawnedNearTheHostAndReportedDone()
    {
        // The events are keyed by the link code ABCD12: a note with text and author, a map, and a
        // chest.
        using var service = new MessagesServiceProcess(("twitch.json", "{\"ABCD12\": [" +
            "{\"id\": \"e1\", \"kind\": \"note\", \"message\": \"Greetings from chat!\", \"author\": \"viewer42\"}, " +
            "{\"id\": \"e2\", \"kind\": \"map\"}, {\"id\": \"e3\", \"kind\": \"chest\"}]}"));
        Session.Start();
        // Only the player-messages URL is set, and the Twitch requests go to the same service.
        using var cloud = new CloudValues(("Memos.PlayerMessagesUrl", service.Url));
        var linkCode = Settings.Twitch.LinkCode.Entry;
        // The link code is a real setting, so its earlier value is kept and restored in finally;
        // otherwise later tests would keep polling this code.
        string saved = linkCode.Value;
        try
        {
            // The code is written with a dash and a space, yet the requests go to ABCD12, so the
            // setting is normalised before use. Changing the value is enough to make the polling
            // start.
            linkCode.Value = "AB-CD 12";
            // e3 is the last of the three events, so the loop waits for its report. The assert
            // below then checks the two earlier reports.
            TestWorld.FramesUntil(() => service.Saw("POST /twitch_event_done/ABCD12/e3 -> 200"));
        }
        finally { linkCode.Value = saved; }

        // The service answers 200 only when it removed the event.
        Assert.True(service.Saw("POST /twitch_event_done/ABCD12/e1 -> 200") && service.Saw("POST /twitch_event_done/ABCD12/e2 -> 200"));
        Vector3 host = PlayerBody.PositionOf(Player.LocalPlayer);
        // Each bottle or chest in the scene counts as a gift. All of them must lie within 20 m of
        // the host.
        Item[] gifts = Object.FindObjectsByType<Item>(FindObjectsSortMode.None)
            .Where(i => CustomItemRegistry.Bottle.Is(i) || CustomItemRegistry.Chest.Is(i)).ToArray();
        Assert.All(gifts, g => Assert.InRange(Vector3.Distance(g.transform.position, host), 0f, 20f));
        // Only e3 becomes a chest; the note event and the map event each arrive inside a bottle.
        Assert.Single(gifts, CustomItemRegistry.Chest.Is);
        // BottleLoot.Take reads each bottle's content by object id. Sorting by Kind puts Note
        // before TreasureMap, which the next assert relies on.
        BottleContent[] contents = gifts.Where(CustomItemRegistry.Bottle.Is).Select(b => BottleLoot.Take(b.ObjectId))
            .OrderBy(c => c.Kind).ToArray();
        Assert.Equal(new[] { BottleContentKind.Note, BottleContentKind.TreasureMap }, contents.Select(c => c.Kind));
        Assert.Equal("Greetings from chat!\n- viewer42", contents[0].Text);
    }

    /// <summary>
    /// Each call drops a new Note memo and makes the local player its holder. Taking the memo is
    /// the step that fills in its text, so successive calls draw successive notes in the order the
    /// feeds give them.
    /// </summary>
    private static string PickUpNote()
    {
        Item memo = TestWorld.DropMemo(BottleContent.Note(), GameWorld.PlayerSpawn());
        memo.SetSyncedHolder(Player.LocalPlayer);
        return Assert.IsType<MemoMessage>(MemoContentStore.Get(memo.ObjectId)).Text;
    }
}

/// <summary>Helpers of the Memo and feed tests.</summary>
internal static class TestWorld
{
    /// <summary>
    /// The running plug-in instance is found through the BepInEx chainloader by its GUID.
    /// </summary>
    public static Plugin Plugin => (Plugin)Chainloader.PluginInfos[Plugin.PluginGuid].Instance;

    /// <summary>Runs frames until <paramref name="done"/>, for up to 30 s of real time (web answers arrive meanwhile).</summary>
    public static void FramesUntil(Func<bool> done, [CallerArgumentExpression(nameof(done))] string what = null)
    {
        var clock = Stopwatch.StartNew();
        // The condition is checked before each frame, so a condition that already holds returns at
        // once without stepping the engine.
        while (!done())
        {
            // When the loop times out, the message shows the caller's own lambda text, taken
            // through CallerArgumentExpression, followed by the whole session log.
            Assert.True(clock.Elapsed.TotalSeconds < 30, $"Timed out waiting for {what}.\n{Session.Log}");
            Engine.Frame();
            // The short sleep gives real time to the web requests that answer off the game loop.
            Thread.Sleep(1);
        }
    }

    /// <summary>The Memo the host drops for <paramref name="content"/>, as a broken bottle drops it.</summary>
    public static Item DropMemo(BottleContent content, Vector3 at)
    {
        // The memos present before the spawn are noted, so Single below finds exactly the one that
        // was added. Zero new memos or more than one fails the test.
        Item[] before = Memos();
        Assert.True(LootSpawner.TrySpawn(content, at, Quaternion.identity, 0.5f, Player.LocalPlayer, new MoneyReward(0, 0), "Test"));
        return Memos().Except(before).Single();
    }

    public static Item[] Memos() => Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Where(CustomItemRegistry.Memo.Is).ToArray();
}

/// <summary>Cloud values laid over the cached ones for a test (through the cache file, as at start), put back on dispose.</summary>
internal sealed class CloudValues : IDisposable
{
    /// <summary>
    /// This holds the cache file's text from before the test, or "{}" when no file existed. Dispose
    /// writes it back.
    /// </summary>
    private readonly string _saved;

    public CloudValues(params (string Key, string Value)[] values)
    {
        _saved = File.Exists(Session.CloudCache) ? File.ReadAllText(Session.CloudCache) : "{}";
        JsonObject root = JsonNode.Parse(_saved)!.AsObject();
        // An existing "settings" object is reused; otherwise a new one is created and attached to
        // the root.
        var settings = root["settings"] as JsonObject ?? (JsonObject)(root["settings"] = new JsonObject());
        // Each value is stored as a JSON string, even "true". A key that is already present is
        // overwritten.
        foreach (var (key, value) in values) settings[key] = value;
        Apply(root.ToJsonString());
    }

    public void Dispose() => Apply(_saved);

    /// <summary>
    /// First the file is written, then the cache is reloaded from it, and only then are the values
    /// applied to the plug-in's config. Swapping the steps would apply the old values.
    /// </summary>
    private static void Apply(string json)
    {
        File.WriteAllText(Session.CloudCache, json);
        CloudSettings.LoadCache();
        Settings.ApplyCloudValues(TestWorld.Plugin.Config);
    }
}

/// <summary>stubs/MessagesService as a child process on a free loopback port, over a data folder of its own; killed on dispose.</summary>
internal sealed class MessagesServiceProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();
    /// <summary>
    /// Each instance gets a new temporary folder, which is deleted on dispose.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("bt-messages-").FullName;

    public MessagesServiceProcess(params (string File, string Json)[] files)
    {
        foreach (var (file, json) in files) File.WriteAllText(Path.Combine(_data, file), json);
        // Binding to port 0 lets the OS pick a free port. The listener is then stopped, so the
        // service can bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = "http://127.0.0.1:" + port;
        // DOTNET_HOST_PATH, when set, names the dotnet host running the tests; otherwise "dotnet"
        // is found on the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardOutput = true, UseShellExecute = false };
        // The service receives three arguments: the path of its DLL beside the test binaries, the
        // port, and the data folder.
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "MessagesService.dll"), port.ToString(), _data })
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        // Output lines arrive on another thread, so every access to the buffer locks on it, and
        // Saw does the same.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        // The constructor waits up to 20 s for the "listening on" line. If it never appears, it
        // kills the process, deletes the folder and throws, so no test runs against a dead
        // service.
        var clock = Stopwatch.StartNew();
        while (!Saw("listening on") && clock.Elapsed.TotalSeconds < 20) Thread.Sleep(20);
        if (!Saw("listening on")) { Dispose(); throw new InvalidOperationException("The messages service didn't start."); }
    }

    public string Url { get; }

    /// <summary>Whether the service printed <paramref name="text"/> (it prints every request and its answer).</summary>
    public bool Saw(string text)
    {
        // The search runs over all output printed so far. A line seen once stays seen, so a later
        // check can also match an earlier request.
        lock (_output) return _output.ToString().Contains(text);
    }

    public void Dispose()
    {
        try
        {
            // The process is killed only if it is still running, and then given up to 5 s to exit.
            // The finally block frees the handle and deletes the data folder even if the kill
            // throws.
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit(5000);
        }
        finally
        {
            _process.Dispose();
            Directory.Delete(_data, true);
        }
    }
}
