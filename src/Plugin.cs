/*
 * The BepInEx plugin entry point and the session reset. Awake wires up logging, cached cloud
 * settings, config binding, Harmony patches and the components that drive the mod, then starts a
 * coroutine for remote content. SessionReset is what NetworkInstaller calls when a session ends,
 * and it empties the per-session stores.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BuriedTreasures.Bottle;
using BuriedTreasures.Burying;
using BuriedTreasures.Chest;
using BuriedTreasures.Digging;
using BuriedTreasures.Islands;
using BuriedTreasures.Items;
using BuriedTreasures.Loot;
using BuriedTreasures.Memo;
using BuriedTreasures.Memo.TreasureMap;
using BuriedTreasures.Save;
using BuriedTreasures.Twitch;
using HarmonyLib;

namespace BuriedTreasures
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "melrevo.howtofish.buriedtreasures";
        public const string PluginName = "BuriedTreasures";
        public const string PluginVersion = "1.3.9";

        internal static ManualLogSource Log;
        private Harmony? _harmony;

        private void Awake()
        {
            // Set first, because later steps log through Plugin.Log.
            Log = Logger;
            // Runs before Settings.Bind, so the cached cloud values are already in place when Bind
            // runs.
            CloudSettings.LoadCache();
            Settings.Bind(Config);
            SettingsSync.Watch(Config);
            _harmony = new Harmony(PluginGuid);
            // Applies every Harmony patch class in this assembly.
            _harmony.PatchAll();
            gameObject.AddComponent<CustomItemRegistry>();
            gameObject.AddComponent<NetworkInstaller>();
            gameObject.AddComponent<IslandRebaser>();
            gameObject.AddComponent<IslandOutlineBaker>();
            gameObject.AddComponent<BottleSpawnScheduler>();
            gameObject.AddComponent<IslandSpotProber>();
            gameObject.AddComponent<TwitchEventFeed>();
            DigSound.Preload(this);
            BuriedTreasures.Memo.Messages.PlayerMessageReads.Begin(this);
            // A coroutine, so the web request doesn't block plugin loading.
            StartCoroutine(FetchRemoteContent());
            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private System.Collections.IEnumerator FetchRemoteContent()
        {
            // Unity runs the nested enumerator to its end, whether the fetch succeeds or fails,
            // before moving on. NoteSources therefore starts only after the cloud settings are
            // settled.
            yield return CloudSettings.Fetch();
            BuriedTreasures.Memo.Messages.NoteSources.Begin(this);
        }
    }

    /// <summary>
    /// Clears the in-memory session data when a game session ends (returning to the main menu).
    /// </summary>
    internal static class SessionReset
    {
        /// <summary>
        /// Called when a session ends, so data from one game never leaks into the next.
        /// </summary>
        public static void ClearAll()
        {
            BuriedItemStore.Clear();
            MemoContentStore.Clear();
            IslandSpotCache.Clear();
            IslandRegistry.Clear();
            BottleLoot.ClearAll();
            BottleMemos.ClearAll();
            BuriedTreasures.Memo.Messages.NoteSources.ClearSession();
            CreaturePropDeath.ClearAll();
            ChestSession.ClearAll();
            MapWorld.Clear();
            IslandOutlines.ClearRuntime();
            PersistencePatches.ClearSession();
        }
    }
}
