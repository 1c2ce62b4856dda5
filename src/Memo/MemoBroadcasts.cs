using FishNet.Broadcast;
using UnityEngine;

namespace BuriedTreasures.Memo
{
    // The messages of MemoNetwork; their serializers are in MemoNetwork.EnsureSerializers.

    /// <summary>Client to host: this Memo should now show this content.</summary>
    internal struct MemoSetRequestBroadcast : IBroadcast
    {
        public int ObjectId;
        public MemoContent Content;
    }

    /// <summary>Client to host: give me a Memo showing this content, near this position.</summary>
    internal struct MemoSpawnRequestBroadcast : IBroadcast
    {
        public MemoContent Content;
        public Vector3 Position;
    }

    /// <summary>Host to clients: what a Memo shows; null content means blank.</summary>
    internal struct MemoContentBroadcast : IBroadcast
    {
        public int ObjectId;
        public MemoContent Content;
    }

    /// <summary>Host to a client: drop every Memo content; the host's follow.</summary>
    internal struct MemoResetBroadcast : IBroadcast
    {
    }

    /// <summary>Host to clients: the traced coastline rings of a custom island scene.</summary>
    internal struct IslandOutlineBroadcast : IBroadcast
    {
        public string SceneName;
        public Vector2[][] Rings;
    }
}
