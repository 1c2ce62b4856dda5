using FishNet.Broadcast;
using UnityEngine;

namespace BuriedTreasures.Loot;

/// <summary>Host to the finder: a drip fish dropped at this position (see <see cref="DripAlert"/>).</summary>
internal struct DripFoundBroadcast : IBroadcast
{
    public Vector3 Position;
}
