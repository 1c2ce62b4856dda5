using System;
using BuriedTreasures.Api;
using FishNet.Broadcast;
using UnityEngine;

namespace BuriedTreasures.Burying;

// The messages of BuryNetwork; their serializers are in BuryNetwork.EnsureSerializers.

/// <summary>Client to host: bury this item (ObjectId is <see cref="BuryNetwork.NoObject"/> for loot).</summary>
internal struct BuryRequestBroadcast : IBroadcast
{
    public Guid Id;
    public Vector3 WorldPosition;
    public byte GameItemId;
    public int ObjectId;
    public BuriedItemState State;
}

/// <summary>Client to host: dig this item up at the spawn point.</summary>
internal struct DigRequestBroadcast : IBroadcast
{
    public Guid Id;
    public Vector3 SpawnPosition;
    public Quaternion SpawnRotation;
}

/// <summary>Client to host: drop this item from the list.</summary>
internal struct RemoveRequestBroadcast : IBroadcast
{
    public Guid Id;
}

/// <summary>Client to host: send me the whole list (and the host settings and Memos).</summary>
internal struct SyncRequestBroadcast : IBroadcast
{
}

/// <summary>Host to clients: empty the list; the items follow.</summary>
internal struct ListResetBroadcast : IBroadcast
{
}

/// <summary>Host to clients: an item is in the list.</summary>
internal struct ItemAddedBroadcast : IBroadcast
{
    public Guid Id;
    public Vector3 WorldPosition;
    public byte GameItemId;
    public BuriedItemState State;
}

/// <summary>Host to clients: an item was dug up at the spawn point.</summary>
internal struct ItemUnearthedBroadcast : IBroadcast
{
    public Guid Id;
    public Vector3 SpawnPosition;
}

/// <summary>Host to clients: an item left the list without being dug up.</summary>
internal struct ItemRemovedBroadcast : IBroadcast
{
    public Guid Id;
}
