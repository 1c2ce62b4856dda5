using System;
using BuriedTreasures.Items;
using BuriedTreasures.Memo;
using BuriedTreasures.Memo.Messages;
using BuriedTreasures.Memo.TreasureMap;
using UnityEngine;

namespace BuriedTreasures.Api
{
    /// <summary>
    /// Everything about a buried item besides its prefab: the item's save data, or the content
    /// of a memo (a note or a treasure map).
    /// </summary>
    internal sealed class BuriedItemState
    {
        /// <summary>
        /// The multipliers and weight start at 1, so a state that never captures an item does not
        /// load with zeroed values.
        /// </summary>
        public readonly SavedItem Saved = new SavedItem
        {
            Exists = true,             // the host only ever captures this from a live item
            BettingMultiplier = 1f,
            Weight = 1f,
            KillScoreMultiplier = 1f,
        };

        public string MemoText = string.Empty;

        /// <summary>
        /// True when this state holds a memo's content rather than item save data.
        /// </summary>
        public bool IsMemo;

        /// <summary>
        /// IsMemo alone is not enough: a memo with mode 0 gives no content.
        /// </summary>
        private bool HasMemoContent => IsMemo && MemoMode != 0;

        /// <summary>
        /// 0 = none, 1 = treasure map, 2 = a note (<see cref="MemoText"/> is the letter).
        /// </summary>
        public int MemoMode;

        /// <summary>The buried item the treasure map points at.</summary>
        public Guid TreasureMapId;

        /// <summary>Whether the map's treasure has been dug up.</summary>
        public bool TreasureMapUnearthed;

        /// <summary>Where it was dug up.</summary>
        public Vector3 TreasureMapUnearthedAt;

        /// <summary>
        /// Captures a live item: a memo's content when it has one, otherwise the item's id,
        /// cookness, multipliers, skin, creature drip and weight, weapon attachments and melee
        /// sharpness.
        /// <para>
        /// Run host-side before the item is destroyed.
        /// </para>
        /// </summary>
        public static BuriedItemState CaptureFrom(Item item)
        {
            var state = new BuriedItemState();
            if (item == null) return state;

            // A memo carrying content is captured as that content rather than as save data.
            if (CustomItemRegistry.Memo.Is(item)
                && item.IsSpawned && MemoContentStore.Get(item.ObjectId) is { } content)
            {
                state.IsMemo = true;
                if (content is MemoTreasureMap map)
                {
                    state.MemoMode = 1;
                    state.TreasureMapId = map.BuriedItemId;
                    state.TreasureMapUnearthed = map.IsUnearthed;
                    state.TreasureMapUnearthedAt = map.UnearthedAt;
                }
                else if (content is MemoMessage message)
                {
                    state.MemoMode = 2;
                    state.MemoText = message.Text;
                }
                // When a memo is captured, Saved is left at its defaults and none of the item
                // fields are read.
                return state;
            }

            var saved = state.Saved;
            saved.ItemID          = item.ID;
            saved.Cookness        = item.Cookness;
            saved.BettingMultiplier = item.BettingMultiplier;
            saved.KillScoreMultiplier = item.KillScoreMultiplier;
            saved.SkinIndex       = item.CurSkin;

            var creature = item.Creature;
            saved.IsDripCreature  = creature != null && creature.IsDrip;
            // Non-creature items keep weight 1 and are never marked drip.
            saved.Weight          = creature != null ? creature.RandomizedWeight : 1f;

            var weapon = item.Weapon;
            if (weapon != null && weapon.Attachments != null)
            {
                saved.Sight            = weapon.Attachments.Sight;
                saved.BarrelAttachment = weapon.Attachments.BarrelAttachment;
                saved.AmmoType         = weapon.Attachments.AmmoType;
                saved.ExtendedMag      = weapon.Attachments.ExtendedMag;
                saved.LaserSight       = weapon.Attachments.LaserSight;
            }

            var melee = item.Melee;
            if (melee != null) saved.Sharpness = melee.SharpnessIndex;

            return state;
        }

        /// <summary>
        /// The content a memo carries: a note or a treasure map, or <c>null</c> when this state
        /// holds no memo content.
        /// </summary>
        public MemoContent ToMemoContent()
        {
            if (!HasMemoContent) return null;
            // Every mode except 1 is read as a note, mode 2 included.
            if (MemoMode != 1) return MemoMessage.Of(MemoText); // any mode but the map is a note

            return TreasureMapUnearthed
                ? MemoTreasureMap.Dug(TreasureMapId, TreasureMapUnearthedAt)
                : MemoTreasureMap.To(TreasureMapId);
        }

        /// <summary>
        /// Records that the treasure of the map pointing at <paramref name="buriedItemId"/> was
        /// dug up at <paramref name="at"/>. Only the first call takes effect.
        /// </summary>
        internal void MarkTreasureMapUnearthed(Guid buriedItemId, Vector3 at)
        {
            // A call for another buried item, a repeat call, or a state that is not a map changes
            // nothing.
            if (MemoMode != 1 || TreasureMapUnearthed || TreasureMapId != buriedItemId) return;
            TreasureMapUnearthed = true;
            TreasureMapUnearthedAt = at;
        }

        /// <summary>
        /// Load-path companion to <see cref="CaptureFrom"/>: overlays the saved state onto a
        /// prefab instance BEFORE it spawns.
        /// </summary>
        public void ApplyBeforeSpawn(Item item)
        {
            if (item == null) return;

            Saved.Exists = true;
            // The captured ItemID is overwritten, so the row always matches the prefab being
            // instanced.
            Saved.ItemID = item.ID;     // the save row takes the id of the prefab being spawned
            item.LoadFromSave(Saved);

            var creature = item.Creature;
            if (creature != null)
            {
                // This runs after LoadFromSave, so the drip flag is applied to a creature already
                // set up from the save.
                creature.ServerKillOnSpawn();
                if (Saved.IsDripCreature) creature.SetDrip();
            }
        }
    }
}
