/*
 * Runs after an item's synced holder is set. On the server, when a spawned memo with coordinates
 * content has really passed to the new holder, it unlocks that island. It then replaces the
 * content with a plain note of the same text.
 */
using BuriedTreasures.Islands;
using BuriedTreasures.Items;
using FishNet;
using HarmonyLib;

namespace BuriedTreasures.Memo;

[HarmonyPatch(typeof(Item), nameof(Item.SetSyncedHolder))]
internal static class MemoCoordinatesClaimPatch
{
    private static void Postfix(Item __instance, Player newHolder)
    {
        // The SyncedHolder comparison skips calls where the holder did not end up being newHolder.
        if (!InstanceFinder.IsServerStarted || newHolder == null || !CustomItemRegistry.Memo.Is(__instance) || !__instance.IsSpawned ||
            __instance.SyncedHolder != newHolder)
        {
            return;
        }

        if (MemoContentStore.Get(__instance.ObjectId) is not Messages.MemoCoordinates content)
        {
            return;
        }

        IslandRegistry.Unlock(content.IslandNumber);
        MemoNetwork.HostSet(__instance.ObjectId, content.AsClaimedNote());
        Plugin.Log.LogInfo($"[Memo] {newHolder.SteamName} picked up {content}; the Memo is now a plain note.");
    }
}
