/*
 * Drops groundbait dressed as one of the baits from the unlocked islands. The bait is encoded in
 * the item's skin byte as SkinBase plus the bait's index in GameInfo.AllBaits, and that byte is
 * the only state that carries the disguise. HostSpawnRandom writes the byte, and MarkedBait reads
 * it back. Dress uses MarkedBait to point the private bait field and the matching meshes at that
 * bait. The patches re-run Dress when a client starts the item and after a load restores the byte,
 * and they replace the item's name with the bait's name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BuriedTreasures.Items;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
namespace BuriedTreasures.Bottle
{
    /// <summary>
    /// Groundbait dressed as a bait you've unlocked. Locked species don't enter into it.
    /// </summary>
    internal static class BottleBait
    {
        private const string GroundBaitKey = "groundbait";
        /// <summary>
        /// Skin values at or above this mark a disguise. For example, bait index 5 gives skin 181,
        /// and MarkedBait turns 181 back into index 5. Because the skin is a byte, only indices up
        /// to 79 fit.
        /// </summary>
        private const byte SkinBase = 176;
        /// <summary>
        /// Gives read and write access to GroundBait's private _bait. Dress reads it to find the
        /// current bait and writes it to retarget the lure.
        /// </summary>
        private static readonly AccessTools.FieldRef<GroundBait, BaitInfo> BaitField =
            AccessTools.FieldRefAccess<GroundBait, BaitInfo>("_bait");
        private static readonly AccessTools.FieldRef<Item, bool> IgnoredByCloseDotsField =
            AccessTools.FieldRefAccess<Item, bool>("_ignoredByCloseDots");
        /// <summary>
        /// Picks from the unlocked islands' catches and drops the matching bait. Null if the game
        /// has no groundbait, or there's nothing to give out yet.
        /// </summary>
        public static Item HostSpawnRandom(Vector3 pos, Quaternion rot, float heightOffset, string tag)
        {
            Item groundBait = GameInfo.GetSpawnable(GroundBaitKey);
            if (!groundBait)
            {
                Plugin.Log.LogWarning($"[{tag}] Can't drop a bait: the game has no '{GroundBaitKey}' item.");
                return null;
            }
            // UnlockedBaits builds a new list on every call, so removing drawn entries here
            // changes nothing else. Each candidate leaves the pool once it is drawn, so the loop
            // ends after at most one pass over the baits.
            List<BaitInfo> pool = BottleProgression.UnlockedBaits();
            while (pool.Count > 0)
            {
                int i = Random.Range(0, pool.Count);
                BaitInfo bait = pool[i];
                pool.RemoveAt(i);
                int index = GameInfo.GetIndexOfBait(bait);
                int skin = SkinBase + index;
                int baitCount = GameInfo.AllBaits.Count;
                // Index 0 is rejected because MarkedBait treats skin == SkinBase as no bait, so a
                // bait at index 0 could never be read back. An index past the list or a skin above
                // 255 would not round-trip through the byte either.
                if (index <= 0 || index >= baitCount || skin > byte.MaxValue)
                {
                    Plugin.Log.LogDebug($"[{tag}] Skipping bait '{bait.name}': it has no usable index ({index}).");
                    continue;
                }
                // The callback writes the skin before calling Dress, because Dress does nothing
                // until the skin marks a bait.
                Item fresh = LooseItemSpawner.Spawn(groundBait, pos, rot, heightOffset, tag,
                    (Item it) =>
                    {
                        it._curSkin.Value = (byte)skin;
                        Dress(it);
                    });
                // A failed spawn ends the attempt at once; the remaining baits in the pool are not
                // tried.
                if (!fresh)
                {
                    return null;
                }
                Plugin.Log.LogInfo($"[{tag}] Bait '{fresh.GetName()}' ({bait.name}, index {index}).");
                return fresh;
            }
            Plugin.Log.LogDebug($"[{tag}] Rolled a bait, but the unlocked islands have none to give.");
            return null;
        }
        /// <summary>Which bait a ground bait is dressed as; null if it isn't one.</summary>
        public static BaitInfo MarkedBait(Item item)
        {
            // Items that are not groundbait, and skins below SkinBase (including an unset 0), are
            // ordinary items.
            if (item is not GroundBait || item.CurSkin < SkinBase)
            {
                return null;
            }
            int index = item.CurSkin - SkinBase;
            IReadOnlyList<BaitInfo> baits = GameInfo.AllBaits;
            // Uses the same range as the spawn check, so only indices that HostSpawnRandom could
            // have written map back to a bait.
            return index <= 0 || index >= baits.Count ? null : baits[index];
        }
        /// <summary>
        /// Applies the disguise: retargets the catch table and swaps the visible meshes so the lure
        /// looks like the bait. Runs on every client from OnStartClient, and re-runs after a load.
        /// </summary>
        public static void Dress(Item item)
        {
            BaitInfo bait = MarkedBait(item);
            if (bait == null)
            {
                return;
            }
            // This flag is cleared before the already-dressed check, so it is reset on every call,
            // even when nothing else changes.
            IgnoredByCloseDotsField.Invoke(item) = false;
            GroundBait groundBait = (GroundBait)item;
            BaitInfo current = BaitField.Invoke(groundBait);
            // Dress runs several times for the same item: from the spawn callback, from
            // OnStartClient and after a load. This early exit keeps those repeat calls from
            // swapping the meshes again.
            if (current == bait)
            {
                return;
            }
            try
            {
                Mesh previous = current != null ? current.Mesh : null;
                // The field is assigned before the mesh swap, so the catch table is retargeted
                // even when the visuals below are skipped or throw.
                BaitField.Invoke(groundBait) = bait;
                // Without the old mesh there is no way to tell which filters show the bait, so
                // only the catch table changes.
                if (bait.Mesh == null || previous == null)
                {
                    return;
                }
                foreach (MeshFilter filter in groundBait.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Only filters that show the previous bait's mesh are replaced. Other parts of
                    // the model keep their own meshes.
                    if (filter.sharedMesh != previous)
                    {
                        continue;
                    }
                    filter.sharedMesh = bait.Mesh;
                    BoxCollider box = filter.GetComponent<BoxCollider>();
                    if (box != null)
                    {
                        // The box collider on the same object is refitted to the new mesh's bounds
                        // so that it matches what is drawn.
                        box.center = bait.Mesh.bounds.center;
                        box.size = bait.Mesh.bounds.size;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Bait] Couldn't dress a ground bait as '{bait.name}': {e}");
            }
        }
    }

    [HarmonyPatch(typeof(Item), "OnStartClient")]
    internal static class BottleBaitSpawnPatch
    {
        /// <summary>
        /// As a prefix, Dress runs before Item.OnStartClient itself.
        /// </summary>
        private static void Prefix(Item __instance)
        {
            BottleBait.Dress(__instance);
        }
    }

    /// <summary>A loaded ground bait gets its saved skin back, and with it its disguise.</summary>
    [HarmonyPatch(typeof(Item), "LoadFromSave")]
    internal static class BottleBaitLoadPatch
    {
        private static void Postfix(Item __instance, SavedItem savedItem)
        {
            // A saved skin of 0 means no disguise was stored, so the item keeps whatever skin
            // loading gave it.
            if (__instance is not GroundBait || savedItem == null || savedItem.SkinIndex == 0)
            {
                return;
            }
            // The saved skin is written back first, because Dress reads the disguise only from the
            // skin.
            __instance._curSkin.Value = savedItem.SkinIndex;
            BottleBait.Dress(__instance);
        }
    }

    /// <summary>A dressed ground bait goes by the name of the bait it's dressed as.</summary>
    [HarmonyPatch(typeof(Item), "GetName")]
    internal static class BottleBaitNamePatch
    {
        private static readonly MethodInfo NameLocalizedGetter =
            AccessTools.PropertyGetter(typeof(BaitInfo), "NameLocalized");
        private static readonly AccessTools.FieldRef<BaitInfo, string> PlainNameField =
            AccessTools.FieldRefAccess<BaitInfo, string>("_name");
        /// <summary>
        /// Looked up once from the runtime type of the first localized value, then reused for every
        /// bait.
        /// </summary>
        private static MethodInfo _getLocalizedString;
        private static void Postfix(Item __instance, ref string __result)
        {
            BaitInfo bait = BottleBait.MarkedBait(__instance);
            if (bait == null)
            {
                return;
            }
            string name = LocalizedName(bait);
            // Falls back to the bait's plain _name. If both names are empty, the game's own name
            // stands.
            if (string.IsNullOrEmpty(name))
            {
                name = PlainNameField.Invoke(bait);
            }
            if (!string.IsNullOrEmpty(name))
            {
                __result = name;
            }
        }
        private static string LocalizedName(BaitInfo bait)
        {
            try
            {
                object localized = NameLocalizedGetter?.Invoke(bait, null);
                if (localized == null)
                {
                    return null;
                }
                if (_getLocalizedString == null)
                {
                    _getLocalizedString = localized.GetType().GetMethod("GetLocalizedString", Type.EmptyTypes);
                }
                return _getLocalizedString?.Invoke(localized, null) as string;
            }
            catch (Exception)
            {
                // Any reflection or localization failure yields null, which sends the caller to
                // the plain-name fallback.
                return null;
            }
        }
    }
}
