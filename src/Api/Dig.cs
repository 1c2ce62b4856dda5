using UnityEngine;

namespace BuriedTreasures.Api
{
    /// <summary>
    /// Why a spot isn't diggable ground; <see cref="None"/> when it is.
    /// </summary>
    public enum DigBlockReason
    {
        None,
        NoPlayer,
        Dead,
        OnBoat,
        NotGrounded,
        StandingOnSomethingElse,
        FloorOutOfReach,
        Obstructed,
        NotGround,
        Structure,
        OpenSpaceBelow,
    }

    public enum DigStatus
    {
        /// <summary>The ground can't be dug; see <see cref="DigResult.BlockReason"/>.</summary>
        InvalidGround,
        /// <summary>Diggable ground, but nothing buried within reach.</summary>
        NothingBuried,
        /// <summary>The nearest buried item was asked up (on a client: the host was asked).</summary>
        Unearthed,
        /// <summary>Something was buried in reach, but it couldn't be dug up.</summary>
        Failed,
    }

    /// <summary>
    /// The outcome of a dig, with a message for the player.
    /// </summary>
    public readonly struct DigResult
    {
        internal DigResult(DigStatus status, string message,
            DigBlockReason blockReason = DigBlockReason.None, Collider blocker = null)
        {
            Status = status;
            Message = message;
            BlockReason = blockReason;
            Blocker = blocker;
        }

        public DigStatus Status { get; }
        public string Message { get; }
        public DigBlockReason BlockReason { get; }

        /// <summary>What the ground check ran into, when it named something.</summary>
        public Collider Blocker { get; }

        public bool IsValidGround => Status != DigStatus.InvalidGround;
        public bool IsSuccess => Status == DigStatus.Unearthed;
    }
}
