using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BuriedTreasures.Tests;

/// <summary>
/// The plug-in as BepInEx loads it, once per test run (one engine, one set of Harmony patches), over a config
/// folder seeded as an older version left it; and a game session per test, as the game starts one.
/// </summary>
internal static class Session
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "bt-tests-" + Environment.ProcessId);
    public static string ConfigFile => Path.Combine(ConfigDir, Plugin.PluginGuid + ".cfg");
    public static string CloudCache => Path.Combine(ConfigDir, "melrevo.howtofish.buriedtreasures.cloud.json");

    private static readonly LogCapture Capture = new();
    private static bool _loaded;

    /// <summary>Every line the plug-in and the stand-ins printed since the last <see cref="Start"/>.</summary>
    public static string Log => Capture.Text;

    /// <summary>What was printed while the plug-in loaded.</summary>
    public static string LoadLog { get; private set; }

    /// <summary>Loads the plug-in if it isn't yet, then starts a fresh hosted session and runs a few frames.</summary>
    public static void Start(ushort port = 0)
    {
        Load();
        Capture.Clear();
        GameWorld.Build(port);
        Frames(3);
    }

    public static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        Directory.CreateDirectory(ConfigDir);
        // An older build's file: renamed keys, a line nothing binds any more, a forced default changed by hand.
        File.WriteAllText(ConfigFile, string.Join(Environment.NewLine,
            "[Bottle Spawn]", "IntervalSeconds = 42", "MaxAlive = 7", "",
            "[Old Stuff]", "Unused = 1", "",
            "[Treasure Chests]", "FlatReward = 12345", ""));
        File.WriteAllText(CloudCache, "{\"settings\": {\"Bottles.SpawnEnabled\": \"false\"}}");
        Paths.ConfigPath = ConfigDir;
        Application.persistentDataPath = Path.Combine(ConfigDir, "save");
        Console.SetOut(Capture);
        Chainloader.Start(typeof(Plugin));
        LoadLog = Capture.Text;
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Frame();
    }

    /// <summary>Leaves the session as the game does and lets the plug-in see it end.</summary>
    public static void End()
    {
        GameWorld.Destroy();
        Frames(2);
    }

    private sealed class LogCapture : StringWriter
    {
        private readonly TextWriter _console = Console.Out;
        private readonly object _gate = new();
        public string Text { get { lock (_gate) return ToString(); } }
        public void Clear() { lock (_gate) GetStringBuilder().Clear(); }
        public override void Write(char value) { lock (_gate) base.Write(value); }
        public override void Write(string value) { lock (_gate) base.Write(value); }
        public override void WriteLine(string value) { lock (_gate) base.WriteLine(value); }
    }
}
