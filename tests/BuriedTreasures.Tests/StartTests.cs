/*
 * Checks that loading the plugin logs its version, writes a config file with the four sections and
 * a SpawnIntervalSeconds of 42, leaves out "Old Stuff" and "12345", and turns bottle spawning off.
 */
using System.IO;
using Xunit;

namespace BuriedTreasures.Tests;

public class StartTests
{
    [Fact]
    public void J1_LoadingThePluginWritesTheConfigAndStartsItsParts()
    {
        Session.Start();
        Assert.Contains("BuriedTreasures 1.3.9 loaded.", Session.LoadLog);
        string cfg = File.ReadAllText(Session.ConfigFile);
        foreach (string section in new[] { "[Loot]", "[Treasure Chests]", "[Bottles]", "[Twitch]" })
            Assert.Contains(section, cfg);
        Assert.Contains("SpawnIntervalSeconds = 42", cfg);
        Assert.DoesNotContain("Old Stuff", cfg);
        Assert.DoesNotContain("12345", cfg);
        Assert.False(Settings.Bottles.SpawnEnabled.Value);
    }
}
