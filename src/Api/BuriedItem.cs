using System;
using UnityEngine;

namespace BuriedTreasures.Api
{
    /// <summary>
    /// A buried item as callers see it: its id, position, game item id and the island scene it
    /// belongs to.
    /// </summary>
    public sealed class BuriedItem
    {
        internal BuriedItem(Guid id, Vector3 worldPosition, byte gameItemId,
                            BuriedItemState state = null, string islandScene = null,
                            Vector3? localPosition = null)
        {
            Id = id;
            WorldPosition = worldPosition;
            GameItemId = gameItemId;
            State = state;
            // A null scene becomes an empty string, so IslandScene is never null.
            IslandScene = islandScene ?? string.Empty;
            // If no local position was given, RebaseTo puts the item exactly at the island origin.
            LocalPosition = localPosition ?? Vector3.zero;
        }

        public Guid Id { get; }

        /// <summary>
        /// Where this item stands this session; follows island relocations through
        /// <see cref="RebaseTo"/>.
        /// </summary>
        public Vector3 WorldPosition { get; private set; }

        /// <summary>
        /// The name of the scene this item's island lives in; empty when not known.
        /// </summary>
        public string IslandScene { get; private set; }

        /// <summary>
        /// The item's position relative to its island, captured with <see cref="IslandScene"/>.
        /// Zero when none was given.
        /// </summary>
        public Vector3 LocalPosition { get; private set; }

        /// <summary>
        /// Follows a relocation of the island this item sits on: the new origin plus the
        /// unchanged local position is where it stands now.
        /// </summary>
        internal void RebaseTo(Vector3 islandOrigin) => WorldPosition = islandOrigin + LocalPosition;

        internal bool HasMap { get; set; }

        /// <summary>
        /// The game item id, or 255 when the item is rolled from the loot table instead.
        /// </summary>
        public byte GameItemId { get; }

        /// <summary>
        /// True when the item is rolled from the loot table rather than a specific game item.
        /// </summary>
        public bool IsLootRoll => GameItemId == 255;

        internal BuriedItemState State { get; }
    }
}
