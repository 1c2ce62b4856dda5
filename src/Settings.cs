/*
 * Declares the plugin's settings as static groups of setting fields, binds them to a BepInEx
 * config file, and keeps host-controlled values in step across a FishNet multiplayer game. Bind
 * must run once with the config. It swaps each bound field for an entry-backed instance, carries
 * values over from renamed keys, drops unclaimed lines, forces a few entries back to their
 * defaults, and overlays cloud values. Every bound host setting is collected in a shared list.
 * SettingsSync serializes that list into a key/value broadcast on the host. On a client, each
 * HostSetting holds the received copy until the client leaves, and ValuesChanged is raised
 * whenever effective values may shift.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BuriedTreasures
{
    /// <summary>
    /// Each nested group holds static setting fields. Whatever instance a field starts with
    /// supplies, through its Default, the default that its config entry is bound with. The Bind*
    /// methods then overwrite those fields with entry-backed instances.
    /// </summary>
    internal static class Settings
    {
        // Notes appended to a host setting's description; both show up in the config file.
        private const string HostNote = " [Host setting: in multiplayer everyone uses the host's value.]";
        private const string HostOnlyNote = " [Host only: only the host's value matters.]";
        /// <summary>
        /// Shared wording appended to each of the three loot-table descriptions in BindLoot, so the
        /// config file explains the format beside every table.
        /// </summary>
        private const string LootTableFormat = " Comma-separated \"name:weight\" entries; one" +
                                               " is picked, a higher weight being likelier, and" +
                                               " one that can't drop right now is rerolled." +
                                               " A name is an item's spawn name or id, or" +
                                               " TreasureMap, MemoNote, RandomBait, MiniBoss," +
                                               " Dollars, Euro, TinyDripFish, AnyDripFish," +
                                               " Explosion (a lit dynamite), AirRaidFlare" +
                                               " (needs BoomLagoon).";

        // Every bound host setting, so SettingsSync can ship them to the other players.
        private static readonly List<IHostSetting> HostSettingList = new List<IHostSetting>();

        /// <summary>
        /// Read-only view over the list that Host fills, in binding order. Snapshot, IsHostSetting,
        /// OnHostSettings and RevertToLocal all walk it.
        /// </summary>
        public static IReadOnlyList<IHostSetting> HostSettings => HostSettingList;

        /// <summary>
        /// Order matters here. Every binding must exist before DropUnusedLines, because any line
        /// still unclaimed then is treated as dead. ApplyForcedDefaults runs after carry-over, so
        /// it overrides a carried old value. Cloud values go last so they win over the file, and
        /// the Changed handler reapplies them on every later cloud update.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            BindDigging(config);
            BindBury(config);
            BindMemos(config);
            BindTreasureMaps(config);
            BindLoot(config);
            BindTreasureChests(config);
            BindBottles(config);
            BindTwitch(config);
            BindApi(config);
            DropUnusedLines(config);
            ApplyForcedDefaults(config);
            ApplyCloudValues(config);
            CloudSettings.Changed += () => ApplyCloudValues(config);
        }

        // Overlays each setting the current cloud config sets (host settings too, for their
        // own-value field) onto this machine's config, then saves it if anything changed.
        internal static void ApplyCloudValues(ConfigFile config)
        {
            var changed = false;
            // Walks every nested group by reflection rather than a fixed list, so any static field
            // implementing ICloudSetting is picked up without extra code.
            foreach (var group in typeof(Settings).GetNestedTypes(BindingFlags.NonPublic |
                                                                   BindingFlags.Public))
            {
                foreach (var fieldInfo in group.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
                {
                    // The name passed is the C# class and field name, not the config section and
                    // key. For example, the chest reward is looked up as
                    // "TreasureChests.FlatReward" although its file section is "Treasure Chests".
                    // The |= keeps applying the rest after one reports a change.
                    if (fieldInfo.GetValue(null) is ICloudSetting setting)
                        changed |= setting.ApplyCloudValue($"{group.Name}.{fieldInfo.Name}");
                }
            }

            if (changed)
                config.Save();
        }

        // Entries this build means never to change, put back to their defaults no matter what
        // an older build's saved file says.
        private static void ApplyForcedDefaults(ConfigFile config)
        {
            // The non-short-circuit | checks and resets all four entries even after an earlier one
            // returns true, and one save then covers them.
            var changed = ResetToDefault(Settings.TreasureChests.FlatReward.Entry) |
                          ResetToDefault(Settings.Loot.Bottle.Entry) |
                          ResetToDefault(Settings.Loot.TreasureChest.Entry) |
                          ResetToDefault(Settings.Loot.BuriedTreasure.Entry);
            if (changed)
                config.Save();
        }

        /// <summary>
        /// Returns true only when the entry exists and holds something other than its default.
        /// object.Equals compares boxed values by value, so a boxed int 2500 matches a default of
        /// 2500.
        /// </summary>
        private static bool ResetToDefault(ConfigEntryBase entry)
        {
            if (entry == null || Equals(entry.BoxedValue, entry.DefaultValue))
                return false;

            Plugin.Log.LogInfo($"[Settings] Resetting {entry.Definition} to its default ({entry.DefaultValue}); " +
                               $"it was {entry.BoxedValue}.");
            entry.BoxedValue = entry.DefaultValue;
            return true;
        }

        private static void BindTwitch(ConfigFile config)
        {
            // Personal, so each machine keeps its own code and it never enters HostSettings.
            Personal(config, "Twitch", "LinkCode", ref Twitch.LinkCode,
                "From the game's own 'Your code' screen, or blank for no opted-in chatters.");
        }

        private static void BindApi(ConfigFile config) { }

        private static void BindDigging(ConfigFile config) { }

        private static void BindBury(ConfigFile config) { }

        private static void BindMemos(ConfigFile config) { }

        private static void BindTreasureMaps(ConfigFile config) { }

        /// <summary>
        /// All three tables are Personal, so they stay out of HostSettings and are not broadcast.
        /// Each carries its value over from its old key, but ApplyForcedDefaults later puts all
        /// three back to their defaults.
        /// </summary>
        private static void BindLoot(ConfigFile config)
        {
            Personal(config, "Loot", "Bottle", ref Loot.Bottle,
                "What a Message in a Bottle drops." + LootTableFormat + HostOnlyNote,
                formerly: "Bottle Contents.Table");
            Personal(config, "Loot", "TreasureChest", ref Loot.TreasureChest,
                "What a Treasure Chest drops." + LootTableFormat + HostOnlyNote,
                formerly: "TreasureChests.LootTable");
            Personal(config, "Loot", "BuriedTreasure", ref Loot.BuriedTreasure,
                "What you dig up at a treasure map's X." + LootTableFormat + HostOnlyNote,
                formerly: "TreasureMaps.Treasure");
        }

        /// <summary>
        /// Each Host call appends to HostSettingList, so this order is the order in which these
        /// keys appear in the broadcast.
        /// </summary>
        private static void BindTreasureChests(ConfigFile config)
        {
            Host(config, "Treasure Chests", "ScaleWithProgress", ref TreasureChests.ScaleWithProgress,
                "On: a chest's HP and money grow with the highest unlocked island and the player" +
                " count, updating live (a damaged chest keeps its fraction of health)." +
                " Off: the Flat... values below apply instead." + HostNote,
                formerly: "TreasureChests.ScaleWithProgress");
            Host(config, "Treasure Chests", "HpScalePerIsland", ref TreasureChests.HpScalePerIsland,
                "Scaled HP: one player's sustained damage per second with the best weapon each" +
                " island (1, 2, 3, ...) adds to the shop. The strongest value up to the highest" +
                " unlocked island is used; the last entry covers any island past the list." +
                " Defaults: Knife, Pistol, SMG, SMG, Assault Rifle." + HostNote,
                formerly: "Treasure Chests.WeaponDpsPerIsland");
            // The range clamps the local entry and, through ApplyHostValue, a value received from
            // the host.
            Host(config, "Treasure Chests", "FlatHitpoints", ref TreasureChests.FlatHitpoints,
                "With ScaleWithProgress off: a chest's HP. The game's own health multiplier" +
                " still applies on top." + HostNote,
                new AcceptableValueRange<int>(1, 100000),
                formerly: "TreasureChests.Hitpoints");
            Host(config, "Treasure Chests", "BaseMoneyReward", ref TreasureChests.BaseMoneyReward,
                "Scaled money: paid = this x the highest unlocked island's entry in" +
                " DollarRewardPerIsland (a Dollars roll) or EuroRewardPerIsland (a Euro roll)" +
                " x players." + HostNote,
                new AcceptableValueRange<int>(0, 100000));
            Host(config, "Treasure Chests", "DollarRewardPerIsland", ref TreasureChests.DollarRewardPerIsland,
                "Scaled money: BaseMoneyReward multiplier for a Dollars roll, per island (1, 2, 3, ...);" +
                " the last entry covers any island past the list. Defaults pay a quarter of that" +
                " stage's weapon prices." + HostNote);
            Host(config, "Treasure Chests", "EuroRewardPerIsland", ref TreasureChests.EuroRewardPerIsland,
                "Scaled money: BaseMoneyReward multiplier for a Euro roll, per island; the last entry" +
                " covers any island past the list. Far below the dollar ones, as a euro is worth far" +
                " more." + HostNote);
            Host(config, "Treasure Chests", "FlatReward", ref TreasureChests.FlatReward,
                "With ScaleWithProgress off: what a Dollars roll pays, and the worth the kill feed" +
                " announces. 0 pays nothing (the roll moves on to the next entry)." + HostNote,
                new AcceptableValueRange<int>(0, 250000),
                formerly: "TreasureChests.Reward");
            Host(config, "Treasure Chests", "FlatEuroReward", ref TreasureChests.FlatEuroReward,
                "With ScaleWithProgress off: what a Euro roll pays. 0 pays nothing (the roll moves on" +
                " to the next entry)." + HostNote,
                new AcceptableValueRange<int>(0, 100000));
        }

        private static void BindBottles(ConfigFile config)
        {
            Personal(config, "Bottles", "SpawnEnabled", ref Bottles.SpawnEnabled,
                "Keep dropping Messages in a Bottle on open water near the host," +
                " one every SpawnIntervalSeconds. What each one drops when shot is" +
                " [Loot] Bottle." + HostOnlyNote,
                formerly: "Bottle Spawn.Enabled");
            Personal(config, "Bottles", "SpawnIntervalSeconds", ref Bottles.SpawnIntervalSeconds,
                "Seconds between bottle drops." + HostOnlyNote,
                new AcceptableValueRange<float>(5f, 3600f),
                formerly: "Bottle Spawn.IntervalSeconds");
            Personal(config, "Bottles", "MaxBottlesAtOnce", ref Bottles.MaxBottlesAtOnce,
                "Most dropped bottles out at once; shooting or despawning one frees a slot." +
                " 0 = no limit." + HostOnlyNote,
                new AcceptableValueRange<int>(0, 100),
                formerly: "Bottle Spawn.MaxAlive");
        }

        /// <summary>
        /// Replaces the caller's static field with an entry-backed HostSetting, carries over any
        /// old key, then registers the setting for syncing. The ref is needed because the group
        /// fields themselves are being swapped out.
        /// </summary>
        private static void Host<T>(
            ConfigFile config,
            string section,
            string key,
            ref HostSetting<T> field,
            string description,
            AcceptableValueBase range = null,
            string formerly = null)
        {
            field = new HostSetting<T>(config.Bind(
                section,
                key,
                field.Default,
                new ConfigDescription(description, range)));
            CarryOver(config, field.Entry, formerly);
            HostSettingList.Add(field);
        }

        /// <summary>
        /// Same as Host but without registration in HostSettingList, so the value stays local to
        /// this machine.
        /// </summary>
        private static void Personal<T>(
            ConfigFile config,
            string section,
            string key,
            ref Setting<T> field,
            string description,
            AcceptableValueBase range = null,
            string formerly = null)
        {
            field = new Setting<T>(config.Bind(
                section,
                key,
                field.Default,
                new ConfigDescription(description, range)));
            CarryOver(config, field.Entry, formerly);
        }

        // BepInEx keeps lines from the file that no binding claims (a renamed or removed
        // section/key) in a private dictionary, re-saving them when any entry saves. Nothing
        // reads those leftovers once a key is renamed, so clear the dictionary to drop the
        // dead lines from our config file.
        private static readonly PropertyInfo OrphanedEntries = typeof(ConfigFile).GetProperty(
            "OrphanedEntries", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// Set when CarryOver moved an old line. DropUnusedLines then still saves even if carrying
        /// over emptied the orphan dictionary.
        /// </summary>
        private static bool _carriedOver;

        /// <summary>
        /// If the reflected property was not found, OrphanedEntries is null and only the
        /// _carriedOver branch can save.
        /// </summary>
        private static void DropUnusedLines(ConfigFile config)
        {
            if (OrphanedEntries?.GetValue(config) is Dictionary<ConfigDefinition, string> orphans
                && orphans.Count > 0)
            {
                Plugin.Log.LogInfo($"[Settings] Removing {orphans.Count} unused line(s) from the config file: " +
                                   $"{string.Join(", ", orphans.Keys)}.");
                orphans.Clear();

                // Write the file now rather than on the next settings change.
                config.Save();
            }
            else if (_carriedOver)
            {
                // Every orphan was consumed by CarryOver, but the file on disk still holds the old
                // keys until it is written.
                config.Save();
            }
        }

        // When a setting's key is renamed, an older config file still holds its old line, which
        // no binding claims; carry its value over to the new key so the option doesn't reset to
        // its default on upgrade. 'formerly' is the previous key as 'Section.Key'.
        private static void CarryOver(ConfigFile config, ConfigEntryBase entry, string formerly)
        {
            // Does nothing without a former key or when the orphan dictionary can't be reached.
            if (formerly == null
                || OrphanedEntries?.GetValue(config) is not Dictionary<ConfigDefinition, string> orphans)
                return;

            // Splits at the last dot, so the section may itself contain dots. For example, "Bottle
            // Contents.Table" gives section "Bottle Contents" and key "Table". The formerly text
            // must therefore contain a dot.
            var separator = formerly.LastIndexOf('.');
            var oldDefinition = new ConfigDefinition(
                formerly.Substring(0, separator),
                formerly.Substring(separator + 1));
            if (!orphans.TryGetValue(oldDefinition, out var oldValue))
                return;

            // The orphan is removed before conversion, so an old value that fails to parse is
            // still dropped rather than kept as a dead line.
            orphans.Remove(oldDefinition);
            _carriedOver = true;
            try
            {
                // Parses the old text with the new entry's own type converter. A failure leaves
                // the entry at its current value and only logs.
                entry.SetSerializedValue(oldValue);
                Plugin.Log.LogInfo($"[Settings] Carried {oldDefinition} over to its new name, " +
                                   $"{entry.Definition} ({oldValue}).");
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning($"[Settings] Couldn't carry {oldDefinition} = \"{oldValue}\" " +
                                      $"over to {entry.Definition}: {error.Message}");
            }
        }


        internal static class Digging
        {
            // StructureStepSounds holds comma-separated step-sound names, matched ignoring case;
            // the parsed set is kept until the setting's text changes.
            private static string _cachedStructureStepSoundsRaw;
            private static HashSet<string> _cachedStructureStepSounds;

            /// <summary>
            /// Rebuilds the set only when the setting's text differs from the cached text, so
            /// repeated calls cost one hash lookup. For example, "Footstep_Wood_V,
            /// footstep_metal_v" splits and trims to two names, and Contains("FOOTSTEP_METAL_V") is
            /// true because the set ignores case.
            /// </summary>
            public static bool IsStructureStepSound(string stepSound)
            {
                // Null counts as empty, and splitting empty text yields a set holding just the
                // empty string.
                var raw = StructureStepSounds.Value ?? string.Empty;

                if (_cachedStructureStepSounds == null || _cachedStructureStepSoundsRaw != raw)
                {
                    _cachedStructureStepSounds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var name in raw.Split(','))
                        _cachedStructureStepSounds.Add(name.Trim());
                    _cachedStructureStepSoundsRaw = raw;
                }

                return _cachedStructureStepSounds.Contains(stepSound);
            }

            /// <summary>
            /// These group fields are built from a value rather than a ConfigEntry.
            /// </summary>
            public static HostSetting<float> AcceptedRange =
                new HostSetting<float>(1.5f);

            public static HostSetting<bool> UnearthWithStrikes =
                new HostSetting<bool>(true);

            public static HostSetting<float> StrikeAcceptedRange =
                new HostSetting<float>(1f);

            public static HostSetting<float> MaxStrikeDistance =
                new HostSetting<float>(250f);

            public static HostSetting<bool> DigUnderFootOnMiss =
                new HostSetting<bool>(true);

            public static HostSetting<bool> UnearthWithExplosions =
                new HostSetting<bool>(true);

            public static HostSetting<float> ExplosionRadiusScale =
                new HostSetting<float>(0.6f);

            public static HostSetting<float> MaxFloorGap =
                new HostSetting<float>(0.5f);

            public static HostSetting<float> FootprintScale =
                new HostSetting<float>(0.6f);

            public static HostSetting<float> UndersideCheckDepth =
                new HostSetting<float>(3f);

            public static HostSetting<string> StructureStepSounds =
                new HostSetting<string>("Footstep_Wood_V, Footstep_Metal_V, Footstep_Inside_V");

            public static HostSetting<float> CooldownSeconds =
                new HostSetting<float>(0.1f);

            public static HostSetting<float> UnearthSpawnHeight =
                new HostSetting<float>(1f);

            public static Setting<bool> ShowFeedback =
                new Setting<bool>(false);

            public static Setting<bool> LogAttempts =
                new Setting<bool>(false);

            public static Setting<bool> PlaySound =
                new Setting<bool>(false);

            public static Setting<float> SoundVolume =
                new Setting<float>(1f);
        }

        internal static class Bury
        {
            public static HostSetting<bool> Enabled =
                new HostSetting<bool>(true);

            public static Setting<string> PromptLabel =
                new Setting<string>("Bury");

            public static Setting<bool> LogAttempts =
                new Setting<bool>(false);
        }

        internal static class Memos
        {
            public static HostSetting<float> TextHeight =
                new HostSetting<float>(0.011f);

            public static HostSetting<float> ClientReachDistance =
                new HostSetting<float>(10f);

            public static Setting<string> Messages =
                new Setting<string>(
                    "");

            public static Setting<string> MessagesUrl =
                new Setting<string>(
                    "https://content.example/feed/buriedtreasures-messages.json");

            public static Setting<bool> PlayerMessagesEnabled =
                new Setting<bool>(
                    false);

            public static Setting<bool> TargetedMessagesEnabled =
                new Setting<bool>(
                    true);

            public static Setting<bool> LogMessageQueues =
                new Setting<bool>(
                    false);

            public static Setting<string> PlayerMessagesUrl =
                new Setting<string>(
                    "https://messages.example");
        }

        internal static class TreasureMaps
        {
            /// <summary>
            /// Holds the last malformed text that was warned about, so the warning repeats only
            /// after the value changes.
            /// </summary>
            private static string _warnedWorldBounds;

            // Parses 'WorldBounds' into Unity's XZ world rect. False when the setting is blank
            // or isn't a well-formed 'minX, minZ, maxX, maxZ' (a malformed one warns once per
            // change), leaving the overview to fit the islands.
            public static bool TryGetWorldBoundsOverride(out Rect bounds)
            {
                // The out value is assigned up front, so callers get a default Rect on every false
                // return.
                bounds = default;
                var value = WorldBounds.Value?.Trim() ?? string.Empty;
                if (value.Length == 0)
                    return false;

                var parts = value.Split(',');
                // Needs exactly four parts with strictly larger maxima. For example, "-500, -400,
                // 500, 600" passes, while "0, 0, 0, 10" fails for zero width.
                if (parts.Length == 4
                    && TryParse(parts[0], out var minX) && TryParse(parts[1], out var minZ)
                    && TryParse(parts[2], out var maxX) && TryParse(parts[3], out var maxZ)
                    && maxX > minX && maxZ > minZ)
                {
                    // Rect has no Z, so world Z sits on the rect's y axis. The example above gives
                    // x -500, y -400, with width and height both 1000.
                    bounds = Rect.MinMaxRect(minX, minZ, maxX, maxZ);
                    return true;
                }

                if (_warnedWorldBounds != value)
                {
                    _warnedWorldBounds = value;
                    Plugin.Log.LogWarning($"[TreasureMaps] WorldBounds = \"{value}\" isn't " +
                                          "\"minX, minZ, maxX, maxZ\"; fitting the islands instead.");
                }

                return false;
            }

            /// <summary>
            /// Invariant culture keeps '.' as the decimal point whatever the machine's locale.
            /// Commas never reach here, since the text was already split on them.
            /// </summary>
            private static bool TryParse(string text, out float value)
                => float.TryParse(text.Trim(), NumberStyles.Float,
                                  CultureInfo.InvariantCulture, out value);

            public static HostSetting<float> GridCellSize =
                new HostSetting<float>(21f);

            public static HostSetting<string> WorldBounds =
                new HostSetting<string>("");

            public static HostSetting<int> MapZoom =
                new HostSetting<int>(10);

            public static HostSetting<bool> DrawIslands =
                new HostSetting<bool>(
                    true);

            public static HostSetting<float> IslandOutlineCellSize =
                new HostSetting<float>(3f);

            public static HostSetting<float> IslandOutlineWaterLevel =
                new HostSetting<float>(-1f);

            public static Setting<float> BurySearchRadius =
                new Setting<float>(140f);

            public static Setting<int> BurySearchAttempts =
                new Setting<int>(40);
        }

        internal static class Loot
        {
            /// <summary>
            /// With weights 3, 2, 1, 1, 1, 1 summing to 9, a TreasureMap gets 3 chances in 9 under
            /// the weighting that LootTableFormat describes.
            /// </summary>
            public static Setting<string> Bottle =
                new Setting<string>(
                    "TreasureMap:3, MemoNote:2, RandomBait:1, Explosion:1, TinyDripFish:1, AirRaidFlare:1");

            public static Setting<string> TreasureChest =
                new Setting<string>(
                    "Dollars:2, Euro:2, AnyDripFish:3, MiniBoss:1, TreasureMap:1");

            public static Setting<string> BuriedTreasure =
                new Setting<string>(
                    "TreasureChest:1");

            public static Setting<int> DollarsPerIsland =
                new Setting<int>(25);

            public static Setting<int> EurosPerIsland =
                new Setting<int>(1);

            public static Setting<float> DropHeight =
                new Setting<float>(0.15f);

            public static Setting<float> TinyDripFishMaxWeight =
                new Setting<float>(
                    0.5f);
        }

        internal static class TreasureChests
        {
            public static HostSetting<bool> ScaleWithProgress =
                new HostSetting<bool>(
                    true);

            public static HostSetting<float> SecondsToBreak =
                new HostSetting<float>(
                    20f);

            /// <summary>
            /// One comma-separated number per island, kept as a single string setting.
            /// </summary>
            public static HostSetting<string> HpScalePerIsland =
                new HostSetting<string>("48, 85, 267, 267, 320");

            public static HostSetting<int> FlatHitpoints =
                new HostSetting<int>(2000);

            public static HostSetting<int> BaseMoneyReward =
                new HostSetting<int>(
                    40);

            /// <summary>
            /// By the formula in the BaseMoneyReward description, a Dollars roll on island 3 with
            /// two players pays 40 x 9.375 x 2 = 750.
            /// </summary>
            public static HostSetting<string> DollarRewardPerIsland =
                new HostSetting<string>("1, 2.5, 9.375, 31.25, 93.75");

            public static HostSetting<string> EuroRewardPerIsland =
                new HostSetting<string>("0.1, 0.15, 0.2, 0.3, 0.5");

            /// <summary>
            /// ApplyForcedDefaults resets this to its default on every Bind, so an edited value in
            /// the file does not survive a restart.
            /// </summary>
            public static HostSetting<int> FlatReward =
                new HostSetting<int>(2500);

            public static HostSetting<int> FlatEuroReward =
                new HostSetting<int>(15);

            public static Setting<string> BreakSound =
                new Setting<string>("Sell_01");

            public static Setting<string> BreakVfx =
                new Setting<string>("GoldCoins");

            public static Setting<int> BreakCoins =
                new Setting<int>(20);

            public static Setting<bool> FloatOnWater =
                new Setting<bool>(true);
        }

        internal static class Bottles
        {
            public static Setting<bool> SpawnEnabled =
                new Setting<bool>(
                    true);

            public static Setting<float> SpawnIntervalSeconds =
                new Setting<float>(300f);

            public static Setting<float> SpawnMinDistance =
                new Setting<float>(
                    15f);

            public static Setting<float> SpawnMaxDistance =
                new Setting<float>(
                    75f);

            /// <summary>
            /// Bound with a range of 0 to 100, and 0 means no limit according to its description.
            /// </summary>
            public static Setting<int> MaxBottlesAtOnce =
                new Setting<int>(3);

            public static Setting<float> DespawnDistance =
                new Setting<float>(240f);

            public static Setting<int> PlacementAttempts =
                new Setting<int>(50);

            public static Setting<bool> FloatOnWater =
                new Setting<bool>(true);

            public static Setting<float> SwimSpeed =
                new Setting<float>(
                    0.2f);

            public static Setting<string> ShatterSound =
                new Setting<string>(
                    "Poof");

            public static Setting<string> ShatterVfx =
                new Setting<string>(
                    "WaterSplash");
        }

        internal static class Twitch
        {
            // from the game's own 'Your code' screen, or blank for no opted-in chatters
            public static Setting<string> LinkCode =
                new Setting<string>(
                    "");
        }

        internal static class Api
        {
            public static Setting<float> SpawnHeight =
                new Setting<float>(0.5f);
        }
    }

    // A setting every player in a multiplayer game uses the host's value of. While a host's
    // copy has arrived it overrides this machine's own value.
    internal sealed class HostSetting<T> : Setting<T>, IHostSetting
    {
        /// <summary>
        /// _hostValue counts only while _hasHostValue is set. The flag, not a null check, marks
        /// presence, so a host value of false or 0 still overrides.
        /// </summary>
        private T _hostValue;
        private bool _hasHostValue;

        public HostSetting(ConfigEntry<T> entry) : base(entry)
        {
        }

        /// <summary>
        /// Used by the group field initializers.
        /// </summary>
        public HostSetting(T fixedValue) : base(fixedValue)
        {
        }

        /// <summary>
        /// Every reader of Value sees the host copy while one is held and the local value
        /// otherwise.
        /// </summary>
        public override T Value => _hasHostValue ? _hostValue : OwnValue;

        /// <summary>
        /// The matching key used on both sides of the broadcast, such as "Treasure
        /// Chests.FlatHitpoints". Host and client line up only when both bind the same section and
        /// key.
        /// </summary>
        public string Key => Entry.Definition.Section + "." + Entry.Definition.Key;

        ConfigEntryBase IHostSetting.Entry => Entry;

        /// <summary>
        /// Always sends this machine's own value, never a received host copy.
        /// </summary>
        public string SerializeLocal()
            => TomlTypeConverter.ConvertToString(OwnValue, typeof(T));

        public bool ApplyHostValue(string serialized)
        {
            try
            {
                // Text that can't convert to T throws here and lands in the catch.
                var value = TomlTypeConverter.ConvertToValue(serialized, typeof(T));
                var acceptable = Entry.Description?.AcceptableValues;
                // Clamps to this machine's acceptable values. For example, a FlatHitpoints of
                // 500000 from the host becomes 100000.
                if (acceptable != null)
                    value = acceptable.Clamp(value);
                _hostValue = (T)value;
                _hasHostValue = true;
                return true;
            }
            catch (Exception error)
            {
                // On failure any previously held host value stays. OnHostSettings clears it when
                // this returns false.
                Plugin.Log.LogWarning($"[Settings] Couldn't read the host's value \"{serialized}\" for {Key}; " +
                                      $"using this machine's own. {error.Message}");
                return false;
            }
        }

        public void ClearHostValue()
        {
            _hasHostValue = false;
            // Resetting to default also releases a held reference-type value.
            _hostValue = default;
        }
    }

    // Ships the host's values of every host setting to the players in its game, and on a
    // client applies the copy it receives until it leaves that game.
    internal static class SettingsSync
    {
        /// <summary>
        /// Cap on entries per broadcast, enforced by both the writer and the reader below.
        /// </summary>
        private const int MaxWireEntries = 256;

        /// <summary>
        /// Guards EnsureSerializers so the FishNet write and read delegates are installed once.
        /// </summary>
        private static bool _serializerReady;
        /// <summary>
        /// The ClientManager that OnHostSettings is registered on, kept so it can be unregistered
        /// when the client stops or changes.
        /// </summary>
        private static FishNet.Managing.Client.ClientManager _clientHandlerOwner;
        /// <summary>
        /// Set once a host broadcast has been handled, so RevertToLocal has work to do only after
        /// that.
        /// </summary>
        private static bool _usingHostValues;

        // Fires when any setting's effective value may have changed: a host-setting copy
        // arriving or leaving, a local edit of any setting, or a config reload.
        public static event Action ValuesChanged;

        // Settings edited in-game push to everyone at once, not only at the next join.
        public static void Watch(ConfigFile config)
        {
            // Only a change to a host setting is broadcast. A personal edit just raises
            // ValuesChanged.
            config.SettingChanged += (_, args) =>
            {
                if (NetHandlerUtil.IsHost && IsHostSetting(args.ChangedSetting))
                    SendToAll();
                ValuesChanged?.Invoke();
            };
            config.ConfigReloaded += (_, _) =>
            {
                // A reload may have touched any entry, so it resends without checking which.
                if (NetHandlerUtil.IsHost)
                    SendToAll();
                ValuesChanged?.Invoke();
            };

            CloudSettings.Changed += () =>
            {
                if (NetHandlerUtil.IsHost)
                    SendToAll();
                ValuesChanged?.Invoke();
            };
        }

        /// <summary>
        /// Sends to one connection. Nothing is sent when this machine isn't host or no server
        /// manager exists.
        /// </summary>
        public static void SendTo(FishNet.Connection.NetworkConnection connection)
        {
            var sm = FishNet.InstanceFinder.ServerManager;
            if (NetHandlerUtil.IsHost && sm != null && connection != null)
                sm.Broadcast(connection, Snapshot());
        }

        private static void SendToAll()
        {
            // There is no IsHost check here, because every caller checks it first.
            var serverManager = FishNet.InstanceFinder.ServerManager;
            if (serverManager == null)
                return;

            serverManager.Broadcast(Snapshot());
            Plugin.Log.LogDebug("[Settings] A host setting changed; sent the host settings to every player.");
        }

        private static HostSettingsBroadcast Snapshot()
        {
            var settings = Settings.HostSettings;
            // Two parallel arrays: Keys[i] names the setting whose serialized own value is
            // Values[i].
            var message = new HostSettingsBroadcast
            {
                Keys = new string[settings.Count],
                Values = new string[settings.Count]
            };
            for (var i = 0; i < settings.Count; i++)
            {
                message.Keys[i] = settings[i].Key;
                message.Values[i] = settings[i].SerializeLocal();
            }

            return message;
        }

        /// <summary>
        /// Compares entry references, so only the exact ConfigEntry bound in Host counts.
        /// </summary>
        private static bool IsHostSetting(ConfigEntryBase entry)
        {
            foreach (var setting in Settings.HostSettings)
            {
                if (setting.Entry == entry)
                    return true;
            }

            return false;
        }

        private static void OnHostSettings(HostSettingsBroadcast msg, FishNet.Transporting.Channel channel)
        {
            NetHandlerUtil.Guarded("[Settings]", "host settings", () =>
            {
                // The host ignores its own broadcast, and a message missing either array is
                // dropped whole.
                if (NetHandlerUtil.IsHost || msg.Keys == null || msg.Values == null)
                    return;

                var received = new Dictionary<string, string>(StringComparer.Ordinal);
                // Pairs entries only up to the shorter array. A repeated key keeps its last value.
                for (var i = 0; i < msg.Keys.Length && i < msg.Values.Length; i++)
                    received[msg.Keys[i]] = msg.Values[i];

                var applied = 0;
                // Every local host setting is visited. One the host didn't send, or sent
                // unreadable, falls back to this machine's value instead of keeping an older host
                // copy.
                foreach (var setting in Settings.HostSettings)
                {
                    if (received.TryGetValue(setting.Key, out var serialized)
                        && setting.ApplyHostValue(serialized))
                    {
                        applied++;
                    }
                    else
                    {
                        setting.ClearHostValue();
                    }
                }

                // Set even when nothing applied, so leaving the game still clears any held values.
                _usingHostValues = true;
                Plugin.Log.LogInfo($"[Settings] Using the host's values for {applied} host setting(s).");
                ValuesChanged?.Invoke();
            });
        }

        private static void RevertToLocal()
        {
            if (!_usingHostValues)
                return;

            foreach (var setting in Settings.HostSettings)
                setting.ClearHostValue();
            _usingHostValues = false;

            Plugin.Log.LogInfo("[Settings] Left the host's game; back to this machine's own settings.");
            ValuesChanged?.Invoke();
        }

        public static void PumpClientHandlers()
        {
            // Null while no client is running, which makes the swap below unregister the old
            // manager and revert.
            var clientManager = FishNet.InstanceFinder.IsClientStarted ? FishNet.InstanceFinder.ClientManager : null;
            // Carries on only when TrySwapOwner returns true, handing back the previous manager as
            // stale.
            if (!NetHandlerUtil.TrySwapOwner(ref _clientHandlerOwner, clientManager, out var stale))
                return;

            // Unregisters from the previous manager first, so the handler is not left on a manager
            // that is no longer current.
            stale?.UnregisterBroadcast<HostSettingsBroadcast>(OnHostSettings);
            clientManager?.RegisterBroadcast<HostSettingsBroadcast>(OnHostSettings);

            // With no client there is no host game, so every host copy is dropped.
            if (clientManager == null)
                RevertToLocal();
        }

        public static void EnsureSerializers()
        {
            if (_serializerReady)
                return;

            FishNet.Serializing.GenericWriter<HostSettingsBroadcast>.SetWrite((writer, v) =>
            {
                // Writes at most MaxWireEntries pairs and no more than the shorter array holds.
                // For example, 300 keys with 300 values send only the first 256, and nulls go out
                // as empty strings.
                var count = Math.Min(Math.Min(v.Keys?.Length ?? 0, v.Values?.Length ?? 0), MaxWireEntries);
                writer.WriteInt32(count);
                for (var i = 0; i < count; i++)
                {
                    writer.WriteString(v.Keys[i] ?? string.Empty);
                    writer.WriteString(v.Values[i] ?? string.Empty);
                }
            });
            FishNet.Serializing.GenericReader<HostSettingsBroadcast>.SetRead(reader =>
            {
                var count = reader.ReadInt32();
                // Rejects a negative or oversized count before allocating arrays of that size.
                if (count < 0 || count > MaxWireEntries)
                    throw new InvalidOperationException($"Malformed host settings: {count} entries.");

                var keys = new string[count];
                var values = new string[count];
                for (var i = 0; i < count; i++)
                {
                    keys[i] = reader.ReadStringAllocated() ?? string.Empty;
                    values[i] = reader.ReadStringAllocated() ?? string.Empty;
                }

                return new HostSettingsBroadcast { Keys = keys, Values = values };
            });
            // Set only after both delegates are installed.
            _serializerReady = true;
        }
    }
}
