// Stand-in for the BepInEx loader (BepInEx, BepInEx.Bootstrap): plug-in base class, metadata, paths and a start that loads plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // An unparsable version string throws here; BepInEx's own attribute catches the parse
            // failure and leaves Version null instead.
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute.");
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
                info = new PluginInfo { Metadata = metadata };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        // Stand-in only: loads the given plug-in types as the loader does, on one manager object kept across scenes.
        public static void Start(params Type[] pluginTypes)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            // Types load in the order given, with no dependency sorting and no check for a
            // repeated GUID, whereas BepInEx sorts plug-ins by their declared dependencies and
            // skips an older copy of a GUID it already has.
            foreach (var type in pluginTypes)
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>()
                    ?? throw new ArgumentException($"{type.FullName} has no BepInPlugin attribute.");
                var info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
        }
    }
}
