using System.Collections.Generic;
using BuriedTreasures.Api;
using UnityEngine;
namespace BuriedTreasures.Bottle
{
    /// <summary>
    /// Memos from bottles whose content wasn't decided when they broke: the roll is left for
    /// whoever takes the Memo up. Host only, keyed by the Memo's network object id.
    ///
    /// Undecided bottles don't survive a save.
    /// </summary>
    internal static class BottleMemos
    {
        private static readonly Dictionary<int, BottleContentKind> Undecided = new Dictionary<int, BottleContentKind>();
        /// <summary>Records what a Memo's bottle rolled to become. Host only.</summary>
        public static void HostMarkUndecided(int objectId, BottleContentKind rolled)
        {
            // Setting the same id again replaces the roll that was there.
            Undecided[objectId] = rolled;
        }
        public static void HostForget(int objectId)
        {
            Undecided.Remove(objectId);
        }
        public static void ClearAll()
        {
            Undecided.Clear();
        }
        /// <summary>
        /// On its first pickup: says what the bottle had in it, once.
        /// </summary>
        public static void HostDecide(Item memo, Player holder)
        {
            int objectId = memo.ObjectId;
            if (!Undecided.TryGetValue(objectId, out BottleContentKind rolled))
            {
                return;
            }
            // The entry is removed before anything is written, so it is decided only once even if
            // a later step fails.
            Undecided.Remove(objectId);
            // If a map can't be drawn, the memo falls through and becomes an ordinary note.
            if (rolled == BottleContentKind.TreasureMap && TryDrawTreasureMap(objectId, memo.transform.position))
            {
                Memo.Messages.MessageQueueLog.Write($"Memo {objectId} -> {holder.SteamName}: treasure map");
                return;
            }
            Memo.Messages.MemoMessage message;
            // A message addressed to the holder comes before an anonymous one.
            if (Memo.Messages.NoteSources.TryTakeAddressed(holder, out message, out Memo.Messages.PlayerMessage meant))
            {
                Plugin.Log.LogDebug($"[Memo] {holder.SteamName} picked up an undecided Memo; wrote their addressed "
                    + $"{meant} on it, from [targeted].");
                Memo.Messages.MessageQueueLog.Write($"Memo {objectId} -> {holder.SteamName}: [targeted] {meant}");
            }
            else
            {
                message = Memo.Messages.NoteSources.PickAnonymous(out string from);
                Plugin.Log.LogDebug($"[Memo] {holder.SteamName} picked up an undecided Memo; wrote {message.Text.Length} "
                    + $"characters on it, from {from}.");
                Memo.Messages.MessageQueueLog.Write($"Memo {objectId} -> {holder.SteamName}: {from}");
            }
            Memo.MemoNetwork.HostSet(objectId, message, true);
            // The read is reported only for a note. A treasure map returns before this point.
            Memo.Messages.PlayerMessageReads.Report(message.SourceId);
        }

        /// <summary>
        /// Rolls, buries, and writes a map to what's buried there.
        /// </summary>
        private static bool TryDrawTreasureMap(int objectId, Vector3 near)
        {
            if (!IslandTreasureLocator.TryFindSpot(near, out Vector3 spot))
            {
                Plugin.Log.LogWarning("[Memo] Couldn't find an island spot to bury treasure; the map Memo becomes a note.");
                return false;
            }
            // This roll only checks that the table gives something. It is thrown away and is not
            // what gets buried.
            if (Loot.LootTable.Roll(Settings.Loot.BuriedTreasure.Value).Count == 0)
            {
                Plugin.Log.LogWarning($"[Memo] [Loot] {nameof(Settings.Loot.BuriedTreasure)} resolves to nothing; the map Memo becomes a note.");
                return false;
            }
            System.Guid id = BuriedTreasures.Api.BuriedTreasuresApi.BuryLootRoll(spot);
            // An empty Guid means nothing was buried, so no map is written.
            if (id == System.Guid.Empty)
            {
                return false;
            }
            Memo.MemoNetwork.HostSet(objectId, Memo.TreasureMap.MemoTreasureMap.To(id), true);
            Plugin.Log.LogDebug($"[Memo] Drew a treasure map to a loot roll buried at {spot} ({id}).");
            return true;
        }
    }
}
