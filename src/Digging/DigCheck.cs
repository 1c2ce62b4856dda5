/*
 * Holds the verdict of a dig check as an immutable value: the block reason, plus the diggable
 * surface when valid or the collider that got in the way when blocked. The factory methods keep
 * that split, so a valid check has no blocker and a blocked one has no surface.
 */
using BuriedTreasures.Api;
using UnityEngine;

namespace BuriedTreasures.Digging
{
    /// <summary>
    /// The outcome of deciding whether a point is somewhere you could bury something.
    /// </summary>
    internal readonly struct DigCheck
    {
        public readonly DigBlockReason Reason;
        public readonly Collider Surface;
        public readonly Collider Blocker;

        private DigCheck(DigBlockReason reason, Collider surface, Collider blocker)
        {
            Reason = reason;
            Surface = surface;
            Blocker = blocker;
        }

        public bool IsValid => Reason == DigBlockReason.None;

        public static DigCheck Valid(Collider surface)
            => new DigCheck(DigBlockReason.None, surface, null);

        public static DigCheck Blocked(DigBlockReason reason, Collider blocker = null)
            => new DigCheck(reason, null, blocker);
    }
}
