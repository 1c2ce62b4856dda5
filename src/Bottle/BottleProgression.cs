using System.Collections.Generic;
using BuriedTreasures.Items;
using BuriedTreasures.Islands;
using HarmonyLib;
using UnityEngine;
namespace BuriedTreasures.Bottle
{
    /// <summary>
    /// What the islands you've unlocked have to offer: their baits, the (shiny) fish those baits
    /// catch, and the mini-boss baits alike. Host only in practice - it's the host's unlocks
    /// and the host's asset catalog - but nothing here needs the network.
    /// </summary>
    internal static class BottleProgression
    {
        private static readonly AccessTools.FieldRef<Creature, GameObject> EnableOnShiny =
            AccessTools.FieldRefAccess<Creature, GameObject>("_enableOnShiny");

        /// <summary>
        /// Every bait the unlocked islands (and the Mini-Boss island) have to offer, once each.
        /// Only baits with a usable index count.
        /// </summary>
        public static List<BaitInfo> UnlockedBaits()
        {
            List<BaitInfo> baits = new List<BaitInfo>();
            int unlocked = IslandRegistry.UnlockedNativeCount;
            // Islands are numbered from 1 up to the unlocked count, each with its own resource
            // folder.
            for (int i = 1; i <= unlocked; i++)
            {
                AddBaits($"Baits/island {i}", baits);
            }
            // Mini baits are always in the pool, whatever islands are unlocked.
            AddBaits("Baits/mini", baits);
            return baits;
        }
        /// <summary>
        /// The mini-bosses catchable with the unlocked baits.
        /// </summary>
        public static List<Item> UnlockedMiniBosses()
        {
            return UnlockedCatches(creature => creature.BossType == BossType.MiniBoss);
        }
        /// <summary>
        /// The ordinary fish with a shiny variant that the unlocked baits catch.
        /// <paramref name="tinyOnly"/> keeps only those no heavier than the tiny-fish limit.
        /// </summary>
        public static List<Item> UnlockedDripFish(bool tinyOnly)
        {
            float tinyLimit = Settings.Loot.TinyDripFishMaxWeight.Value;
            // Only non-boss fish that appear in the journal and have a shiny object count. With
            // tinyOnly they must also be within the weight limit.
            return UnlockedCatches(creature => creature.BossType == BossType.None
                && !creature.ExcludeFromJournal && EnableOnShiny(creature) != null
                && (!tinyOnly || ItemFields.StandardWeight.Invoke(creature) <= tinyLimit));
        }
        private static List<Item> UnlockedCatches(System.Func<Creature, bool> keep)
        {
            List<Item> caught = new List<Item>();
            foreach (BaitInfo bait in UnlockedBaits())
            {
                if (bait.ItemWeights == null)
                {
                    continue;
                }
                foreach (ItemInfoWeight weight in bait.ItemWeights)
                {
                    Item item = weight?.Fishable != null ? weight.Fishable.ItemToSpawn : null;
                    Creature creature = item != null ? item.GetComponent<Creature>() : null;
                    // Fish caught by more than one bait are listed only once.
                    if (creature != null && keep(creature) && !caught.Contains(item))
                    {
                        caught.Add(item);
                    }
                }
            }
            return caught;
        }
        private static void AddBaits(string resourcePath, List<BaitInfo> into)
        {
            IReadOnlyList<BaitInfo> all = GameInfo.AllBaits;
            foreach (BaitInfo bait in Resources.LoadAll<BaitInfo>(resourcePath))
            {
                // A bait found under more than one folder is added only once.
                if (bait == null || into.Contains(bait))
                {
                    continue;
                }
                int index = GameInfo.GetIndexOfBait(bait);
                // Only baits whose index lies within the game's bait list.
                if (index >= 0 && index < all.Count)
                {
                    into.Add(bait);
                }
            }
        }
    }
}
