using System;
using BuriedTreasures.Burying;
using BuriedTreasures.Digging;
using UnityEngine;

namespace BuriedTreasures.Api
{
    /// <summary>
    /// Burying and digging, for other plug-ins and for the mod itself. A client's requests go to
    /// the host, which applies them; the events fire on every machine as its list changes.
    /// </summary>
    public static class BuriedTreasuresApi
    {
        /// <summary>An item went into the list: buried here, or a host's copy arrived.</summary>
        public static event Action<BuriedItem> ItemBuried;

        /// <summary>An item was dug up.</summary>
        public static event Action<BuriedItem> ItemUnearthed;

        /// <summary>An item was dropped from the list without being dug up.</summary>
        public static event Action<BuriedItem> ItemRemoved;

        /// <summary>The whole list was swapped (a load, a session end, a host's full list).</summary>
        public static event Action BuriedItemsReset;

        /// <summary>
        /// Takes a loose item out of the world and buries it where it lies, with its state.
        /// </summary>
        /// <returns>The buried item's id, or <see cref="Guid.Empty"/> when refused or not in a
        /// game. On a client the id is the one the host is asked to bury it under.</returns>
        public static Guid BuryItem(Item item)
        {
            if (item == null)
                return Guid.Empty;

            var id = Guid.NewGuid();
            return BuryNetwork.RequestBury(id, item.transform.position, item.ID,
                BuriedItemState.CaptureFrom(item), item) ? id : Guid.Empty;
        }

        /// <summary>
        /// Buries a roll of the [Loot] BuriedTreasure table at <paramref name="worldPosition"/>; what
        /// it holds is rolled when it is dug up. Host only.
        /// </summary>
        public static Guid BuryLootRoll(Vector3 worldPosition)
        {
            var id = Guid.NewGuid();
            return BuryNetwork.RequestBury(id, worldPosition, byte.MaxValue, null, null) ? id : Guid.Empty;
        }

        /// <summary>
        /// Digs where a strike met <paramref name="surface"/>: the nearest buried item within
        /// [Digging] StrikeAcceptedRange of <paramref name="point"/> comes up there.
        /// </summary>
        public static DigResult DigAt(Vector3 point, Collider surface)
            => DigUp(DigProbe.EvaluateSurface(surface, point, Player.LocalPlayer), point,
                Settings.Digging.StrikeAcceptedRange.Value);

        /// <summary>
        /// Digs under the local player, whose footprint must be diggable ground: the nearest buried
        /// item within [Digging] AcceptedRange of <paramref name="feet"/> comes up there.
        /// </summary>
        public static DigResult Dig(Vector3 feet)
            => DigUp(DigProbe.Evaluate(Player.LocalPlayer), feet, Settings.Digging.AcceptedRange.Value);

        /// <summary>
        /// Host only: digs up every buried item within <paramref name="radius"/> of
        /// <paramref name="center"/>, each where it lay.
        /// </summary>
        /// <returns>How many came up.</returns>
        public static int UnearthAllWithin(Vector3 center, float radius)
        {
            if (!NetHandlerUtil.IsHost)
                return 0;

            var count = 0;
            foreach (var item in BuriedItemStore.Snapshot())
            {
                if ((item.WorldPosition - center).sqrMagnitude <= radius * radius
                    && BuryNetwork.RequestDig(item, item.WorldPosition, Quaternion.identity))
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Drops a buried item from the list without digging it up.
        /// </summary>
        /// <returns>False when it isn't buried or there is no game; on a client, true means the
        /// host was asked.</returns>
        public static bool Remove(Guid id) => BuryNetwork.RequestRemove(id);

        private static DigResult DigUp(DigCheck ground, Vector3 point, float range)
        {
            if (!ground.IsValid)
                return new DigResult(DigStatus.InvalidGround, $"You can't dig here ({ground.Reason}).",
                    ground.Reason, ground.Blocker);

            BuriedItem nearest = null;
            var best = range * range;
            foreach (var item in BuriedItemStore.Live)
            {
                var distance = (item.WorldPosition - point).sqrMagnitude;
                if (distance <= best)
                {
                    best = distance;
                    nearest = item;
                }
            }

            if (nearest == null)
                return new DigResult(DigStatus.NothingBuried, "Nothing is buried here.");

            if (!BuryNetwork.RequestDig(nearest, point, Quaternion.identity))
                return new DigResult(DigStatus.Failed, "Something is buried here, but it won't come up.");

            var name = nearest.IsLootRoll ? "a buried treasure" : GameInfo.IDToItem(nearest.GameItemId).GetName();
            return new DigResult(DigStatus.Unearthed, $"You dug up {name}!");
        }

        internal static void RaiseItemBuried(BuriedItem item) => ItemBuried?.Invoke(item);

        internal static void RaiseItemUnearthed(BuriedItem item) => ItemUnearthed?.Invoke(item);

        internal static void RaiseItemRemoved(BuriedItem item) => ItemRemoved?.Invoke(item);

        internal static void RaiseBuriedItemsReset() => BuriedItemsReset?.Invoke();
    }
}
