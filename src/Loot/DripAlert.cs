/*
 * Sends a position-only broadcast from the host, and each client that receives it shows the
 * caught-fish UI at that spot and plays a random shiny-catch clip. HostSend targets the finder's
 * own connection when it is active, otherwise every client. PumpClientHandlers moves the receive
 * handler whenever the current ClientManager differs from the one it last registered on, and
 * EnsureSerializers installs FishNet's writer and reader for the message type once.
 */
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace BuriedTreasures.Loot;

// Tells the player who found a drip fish about it, with the game's shiny-catch UI and sound; everyone gets it when the finder isn't connected.
internal static class DripAlert
{
    private static bool _serializersReady;
    private static ClientManager _clientHandlerOwner;

    public static void HostSend(Player finder, Vector3 position)
    {
        // Anywhere but the host, sm stays null and nothing is sent.
        ServerManager sm = NetHandlerUtil.IsHost ? InstanceFinder.ServerManager : null;
        if (sm == null) { return; }

        DripFoundBroadcast message = new DripFoundBroadcast { Position = position };
        // A null finder, a null owner or an inactive connection falls back to everyone, so the
        // alert still shows somewhere.
        if (finder != null && finder.Owner != null && finder.Owner.IsActive)
        {
            sm.Broadcast(finder.Owner, message);
        }
        else
        {
            sm.Broadcast(message);
        }
    }

    private static void OnDripFound(DripFoundBroadcast message, Channel channel)
    {
        NetHandlerUtil.Guarded("[Drip]", "drip alert", delegate
        {
            PlayerUI.CaughtFishUI(message.Position);
            AudioManager.PlayRandomGlobalClip("ShinyCreatureCaught_0", 1, 3, false, 0.5f, 0.1f);
        });
    }

    public static void PumpClientHandlers()
    {
        ClientManager current = InstanceFinder.IsClientStarted ? InstanceFinder.ClientManager : null;
        if (!NetHandlerUtil.TrySwapOwner(ref _clientHandlerOwner, current, out ClientManager old)) { return; }

        old?.UnregisterBroadcast<DripFoundBroadcast>(OnDripFound);
        current?.RegisterBroadcast<DripFoundBroadcast>(OnDripFound);
    }

    public static void EnsureSerializers()
    {
        if (_serializersReady) { return; }

        // The wire form is the Vector3 alone; writer and reader must stay in step.
        GenericWriter<DripFoundBroadcast>.SetWrite((Writer w, DripFoundBroadcast v) =>
        {
            w.WriteVector3(v.Position);
        });
        GenericReader<DripFoundBroadcast>.SetRead((Reader r) => new DripFoundBroadcast { Position = r.ReadVector3() });

        _serializersReady = true;
    }
}
