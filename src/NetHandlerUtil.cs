using System;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Object;

namespace BuriedTreasures;

/// <summary>
/// Shared pieces of the server/client handler plumbing: guarded handler invocation, the host / connected-client checks, and
/// the owner swap.
/// </summary>
internal static class NetHandlerUtil
{
    /// <summary>The game treats the host as a client too.</summary>
    public static bool IsHost => InstanceFinder.IsServerStarted;

    /// <summary>A client (the host also is one).</summary>
    public static bool IsConnectedClient => InstanceFinder.IsClientStarted && InstanceFinder.ClientManager != null;

    /// <summary>The player that owns this connection, or null.</summary>
    public static Player? PlayerOf(NetworkConnection connection)
    {
        if (connection == null) return null;
        // The first player with this connection wins, and null slots are skipped.
        foreach (var p in PlayerManager.Players)
            if (p != null && p.Owner == connection) return p;
        return null;
    }

    /// <summary>A network handler that can't throw: what it throws is logged instead.</summary>
    public static void Guarded(string tag, string what, Action handler)
    {
        // Every exception stops here, so a failing handler never reaches the caller.
        try { handler(); }
        catch (Exception e) { Plugin.Log.LogError($"{tag} Handling a {what} failed: {e}"); }
    }

    /// <summary>
    /// Replaces <paramref name="owner"/> with <paramref name="current"/> and hands back the old one in
    /// <paramref name="previous"/>. Returns false when they were already the same object.
    /// </summary>
    public static bool TrySwapOwner<T>(ref T? owner, T? current, out T? previous) where T : class
    {
        // previous is the old owner even when nothing changes.
        previous = owner;
        // This compares identity, not Equals. Two equal but distinct objects still swap, and null
        // to null returns false.
        if (ReferenceEquals(current, owner)) return false;
        owner = current;
        return true;
    }
}
