/*
 * Checks the cloud settings: values taken from the cache file at start, a fetch that can't reach
 * its host and falls back, clamping and rejection when cloud values are applied to the config, and
 * the JSON reader on valid and malformed files. UseCache writes the cache file and reloads it, and
 * the fetch coroutine is run to its end through Drive.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace BuriedTreasures.Tests;

public class CloudSettingsTests
{
    // What Session seeds the cache with; put back after every test that changes it.
    private const string Seed = "{\"settings\": {\"Bottles.SpawnEnabled\": \"false\"}}";

    [Fact]
    public void J15_CachedValuesApplyAtStartAndAFailedFetchFallsBack()
    {
        Session.Start();
        Assert.Equal("false", CloudSettings.Get("Bottles.SpawnEnabled"));
        Assert.False(Settings.Bottles.SpawnEnabled.Value);
        string cache = File.ReadAllText(Session.CloudCache);
        DateTime written = File.GetLastWriteTimeUtc(Session.CloudCache);
        // The log length at this point marks where the fetch's own lines start, so older lines
        // can't satisfy the checks below.
        int changed = 0, mark = Session.Log.Length;
        Action onChanged = () => changed++;
        CloudSettings.Changed += onChanged;
        try { Drive(CloudSettings.Fetch()); }
        finally { CloudSettings.Changed -= onChanged; }

        // The content host can't be reached here: a warning, the cached values kept, the cache untouched.
        string log = Session.Log.Substring(mark);
        Assert.Contains("[Cloud settings] The request failed", log);
        Assert.Contains("using the cached cloud settings", log);
        Assert.Equal(0, changed);
        // Both the text and the last write time must be unchanged: a failed fetch doesn't rewrite
        // the cache.
        Assert.Equal(cache, File.ReadAllText(Session.CloudCache));
        Assert.Equal(written, File.GetLastWriteTimeUtc(Session.CloudCache));
        Assert.Equal("false", CloudSettings.Get("Bottles.SpawnEnabled"));
        Assert.False(Settings.Bottles.SpawnEnabled.Value);
    }

    [Fact]
    public void CloudValuesAreClampedToTheRangeSavedAndBadOnesIgnored()
    {
        Session.Start();
        // Cloud values are applied to the plugin's own ConfigFile, taken from the loaded plugin
        // instance.
        ConfigFile config = ((Plugin)Chainloader.PluginInfos[Plugin.PluginGuid].Instance).Config;
        int max = Settings.Bottles.MaxBottlesAtOnce.Entry.Value, hp = Settings.TreasureChests.FlatHitpoints.Value;
        try
        {
            UseCache("{\"settings\": {\"Bottles.MaxBottlesAtOnce\": \"250\", \"TreasureChests.FlatHitpoints\": \"lots\"," +
                     " \"Bottles.PlacementAttempts\": \"7\"}}");
            Settings.ApplyCloudValues(config);
            Assert.Equal(100, Settings.Bottles.MaxBottlesAtOnce.Value); // [Bottles] range 0..100
            Assert.Contains("MaxBottlesAtOnce = 100", File.ReadAllText(Session.ConfigFile));
            // A value that won't parse as an Int32 is logged and skipped, leaving the earlier
            // value.
            Assert.Equal(hp, Settings.TreasureChests.FlatHitpoints.Value);
            Assert.Contains("\"lots\" isn't a valid Int32 for TreasureChests.FlatHitpoints", Session.Log);
            Assert.Equal(7, Settings.Bottles.PlacementAttempts.Value); // not in the .cfg: the cloud value alone

            // Keys the next cloud file drops: a bound entry keeps its value, an unbound setting gets its default back.
            UseCache(Seed);
            Settings.ApplyCloudValues(config);
            Assert.Equal(100, Settings.Bottles.MaxBottlesAtOnce.Value);
            Assert.Equal(50, Settings.Bottles.PlacementAttempts.Value);
        }
        finally
        {
            // Reapplying Seed drops this test's cloud values, but the clamped 100 stays in the
            // bound entry, so its saved value is set back by hand.
            UseCache(Seed);
            Settings.ApplyCloudValues(config);
            Settings.Bottles.MaxBottlesAtOnce.Entry.Value = max;
        }
    }

    /// <summary>
    /// Valid cases: escapes are decoded as the expected strings show, numbers and booleans keep
    /// their raw text, a duplicate key keeps its last value, null, object and array values are
    /// skipped, and a file without settings sets nothing, so a key from the earlier cache reads as
    /// null.
    /// </summary>
    [Theory]
    [InlineData("{\"settings\": {\"A.s\": \"q\\\"b\\\\s\\/\\n\\u0041\"}}", "1 from the cache: A.s.", "A.s", "q\"b\\s/\nA")]
    [InlineData(" { \"settings\" : { \"A.n\" : -1.5e3 , \"A.t\" : true } } ", "2 from the cache: A.n, A.t.", "A.n", "-1.5e3")]
    [InlineData("{\"settings\": {\"A.d\": \"1\", \"A.d\": \"2\"}}", "1 from the cache: A.d.", "A.d", "2")]
    [InlineData("{\"settings\": {\"A.x\": null, \"A.o\": {\"k\": \"1\"}, \"A.a\": [\"1\", 2], \"A.s\": \"kept\"}}",
        "1 from the cache: A.s.", "A.s", "kept")]
    [InlineData("{\"version\": 2, \"list\": []}", "None set by the cache.", "Bottles.SpawnEnabled", null)]
    public void TheCloudJsonReaderReadsValidFiles(string json, string logged, string key, string? expected)
    {
        Session.Start();
        try
        {
            UseCache(json);
            Assert.Contains("[Cloud settings] " + logged, Session.Log);
            Assert.Equal(expected, CloudSettings.Get(key));
        }
        finally { UseCache(Seed); }
    }

    [Theory]
    [InlineData("")]
    [InlineData("{\"settings\": {\"A.b\": \"1\",}}")]
    [InlineData("{\"settings\": {\"A.b\": [\"1\",]}}")]
    [InlineData("{\"settings\": {\"A.b\": \"1\"}} x")]
    [InlineData("{\"settings\": {\"A.b\": \"1}}")]
    [InlineData("{\"settings\": {\"A.b\": tru}}")]
    [InlineData("{\"settings\": {\"A.b\": \"\\u00\"}}")]
    [InlineData("{\"settings\": {\"A.b\" \"1\"}}")]
    [InlineData("{\"settings\": \"A.b\"}")]
    [InlineData("[{\"settings\": {}}]")]
    public void TheCloudJsonReaderRefusesMalformedFilesAndKeepsTheValues(string json)
    {
        Session.Start();
        try
        {
            // Seed is loaded first so there are values to keep; the bad file must leave them in
            // place.
            UseCache(Seed);
            UseCache(json);
            Assert.Contains("The cache melrevo.howtofish.buriedtreasures.cloud.json couldn't be read; ignoring it.", Session.Log);
            Assert.Equal("false", CloudSettings.Get("Bottles.SpawnEnabled"));
        }
        finally { UseCache(Seed); }
    }

    private static void UseCache(string json)
    {
        File.WriteAllText(Session.CloudCache, json);
        CloudSettings.LoadCache();
    }

    /// <summary>Runs a coroutine to its end on this thread, waiting out each web request it yields.</summary>
    private static void Drive(IEnumerator routine)
    {
        // The 30-second deadline is set once, so it bounds the whole routine rather than each
        // request; a yielded value that isn't an AsyncOperation is passed over at once.
        DateTime until = DateTime.UtcNow.AddSeconds(30);
        while (routine.MoveNext())
            while (routine.Current is AsyncOperation op && !op.isDone)
            {
                Assert.True(DateTime.UtcNow < until, "the request never ended");
                Thread.Sleep(10);
            }
    }
}
