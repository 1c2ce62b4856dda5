// The example host: does the part of BepInEx's loader and the game that starts the plug-in, through the stand-ins.
// dotnet run --project examples/Host -- [--host PORT | --join PORT] [--seconds N] [--config DIR] [--boomlagoon]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

ushort host = 0, join = 0;
float seconds = 30f;
string config = Path.Combine(Directory.GetCurrentDirectory(), "host-config");
var plugins = new List<Type> { typeof(BuriedTreasures.Plugin) };
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--host": host = ushort.Parse(args[++i]); break;
        case "--join": join = ushort.Parse(args[++i]); break;
        case "--seconds": seconds = float.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
        case "--config": config = Path.GetFullPath(args[++i]); break;
        case "--boomlagoon": plugins.Add(typeof(BoomLagoon.BoomLagoonPlugin)); break;
        default: Console.Error.WriteLine($"Unknown argument {args[i]}"); return 2;
    }
}

Directory.CreateDirectory(config);
Paths.ConfigPath = config;
Application.persistentDataPath = Path.Combine(config, join > 0 ? $"client-{join}" : "save");
Chainloader.Start(plugins.ToArray());
if (join > 0)
{
    if (!GameWorld.Join("127.0.0.1", join)) { Console.Error.WriteLine($"Couldn't join 127.0.0.1:{join}"); return 1; }
}
else GameWorld.Build(host);

// Frames run at real time, so a second process can join while this one runs.
var clock = Stopwatch.StartNew();
while (Time.time < seconds)
{
    Engine.Frame();
    var ahead = Time.time - clock.Elapsed.TotalSeconds;
    if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
}
GameWorld.Destroy();
Engine.Frame();
return 0;
