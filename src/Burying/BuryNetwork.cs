using System;
using System.Runtime.InteropServices;
using BuriedTreasures.Api;
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Object;
using FishNet.Managing.Server;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace BuriedTreasures.Burying;

/// <summary>
/// Every change to the buried list is made on the host. Clients only send requests and mirror what
/// the host broadcasts back.
/// </summary>
internal static class BuryNetwork
{
    /// <summary>
    /// ObjectId sent when a bury names no live object, as for loot.
    /// </summary>
    public const int NoObject = -1;

    /// <summary>
    /// Set once so EnsureSerializers installs the writers and readers only once.
    /// </summary>
    private static bool _serializersReady;
    /// <summary>
    /// The managers the handlers are registered on, kept so they can be unregistered from that same
    /// manager when it changes.
    /// </summary>
    private static ServerManager _serverHandlerOwner;
    private static ClientManager _clientHandlerOwner;
    /// <summary>
    /// One sync ask per client connection; cleared whenever the client manager changes.
    /// </summary>
    private static bool _syncRequested;

    /// <summary>
    /// On the host the change is applied here and its result returned. On a client, true only means
    /// the request was sent; the outcome arrives later as a broadcast.
    /// </summary>
    private static bool HostOrSend(string tag, string refusal,
        Func<bool> applyOnHost, Action sendFromClient)
    {
        if (NetHandlerUtil.IsHost)
            return applyOnHost();

        if (!NetHandlerUtil.IsConnectedClient)
        {
            Plugin.Log.LogWarning($"{tag} {refusal}: not in a game (no host and no client connection).");
            return false;
        }

        sendFromClient();
        return true;
    }

    /// <summary>
    /// A player asks to put an item in the ground at <paramref name="worldPosition"/>.
    /// On the host that happens immediately; anywhere else the host is asked.
    /// One item means one request.
    /// </summary>
    /// <param name="liveItem">
    /// The item object on the asking player's machine. The host erases it and
    /// captures its state from it, in place of the <paramref name="state"/>
    /// that was sent. Null for loot, which has no object.
    /// </param>
    public static bool RequestBury(Guid id, Vector3 worldPosition, byte gameItemId,
        BuriedItemState state, Item liveItem)
    {
        return HostOrSend("[Bury]", "can't bury",
            () => HostBury(id, worldPosition, gameItemId, state, liveItem, "host"),
            () => InstanceFinder.ClientManager.Broadcast(new BuryRequestBroadcast
            {
                Id = id,
                WorldPosition = worldPosition,
                GameItemId = gameItemId,
                // Only map against the very object this client named; the id may
                // otherwise have been rebuilt as a different game item.
                ObjectId = liveItem != null ? liveItem.ObjectId : NoObject,
                State = state
            }));
    }

    /// <summary>
    /// The local player wants the item with this id above ground, at
    /// <paramref name="spawnPosition"/>.
    /// </summary>
    public static bool RequestDig(BuriedItem item, Vector3 spawnPosition,
        Quaternion spawnRotation)
    {
        // A catalogue item spawns from its id and needs the item to be known
        // here; a rolled loot treasure does not.
        if (!item.IsLootRoll && GameInfo.IDToItem(item.GameItemId) == null)
        {
            Plugin.Log.LogError(
                $"[Dig] Can't dig up item id {item.GameItemId}: no item is registered with that id " +
                $"(does every player have the mod that owns it?).");
            return false;
        }

        // The host checks again that the id is still buried; this side only checks that the item
        // can spawn here.
        return HostOrSend("[Dig]", "can't dig",
            () => HostDig(item.Id, spawnPosition, spawnRotation, Player.LocalPlayer, "host"),
            () => InstanceFinder.ClientManager.Broadcast(new DigRequestBroadcast
            {
                Id = item.Id,
                SpawnPosition = spawnPosition,
                SpawnRotation = spawnRotation
            }));
    }

    /// <summary>
    /// The local player wants the item with this id dropped from the list
    /// without being dug up.
    /// </summary>
    public static bool RequestRemove(Guid id)
    {
        return HostOrSend("[Bury]", "can't remove a buried item",
            () => HostRemove(id, "host"),
            () => InstanceFinder.ClientManager.Broadcast(new RemoveRequestBroadcast { Id = id }));
    }

    /// <summary>
    /// Sends every client the whole list: empty, then every item. Used when the
    /// host itself changes the list somewhere a request did not go through (an
    /// island rebase). Does nothing unhosted — a client cannot change the shared
    /// list, and its own request goes to the host like any other.
    /// </summary>
    public static void SendFullListToAll()
    {
        // The ServerManager can be gone while shutting down, even on the host.
        if (!NetHandlerUtil.IsHost || InstanceFinder.ServerManager == null)
            return;

        SendFullList(InstanceFinder.ServerManager, null);
    }

    /// <summary>
    /// Sends the whole list to <paramref name="to"/>, or to everyone when it
    /// is null. Empty first, so a client never keeps an item the list dropped.
    /// </summary>
    private static int SendFullList(ServerManager server, NetworkConnection to)
    {
        // The count returned is taken from this same snapshot, so it matches the adds that were
        // sent.
        var items = BuriedItemStore.Snapshot();
        void Send<T>(T message) where T : struct, IBroadcast
        {
            if (to == null)
                server.Broadcast(message, true);
            else
                server.Broadcast(to, message, true);
        }

        // Reset before the adds: the receiving client clears its list and rebuilds it from the
        // adds that follow.
        Send(new ListResetBroadcast());
        foreach (var item in items)
            Send(AddedMessage(item));
        // Counts items only; the reset message is one more.
        return items.Length;
    }

    /// <param name="liveItem">
    /// The item object on the host, when the request named one that still
    /// exists — see <see cref="RequestBury"/>. Null for loot.
    /// </param>
    private static bool HostBury(Guid id, Vector3 worldPosition, byte gameItemId,
        BuriedItemState state, Item liveItem, string who)
    {
        // Refused are an empty id, an id already in the list (for example a resent request), and
        // loot (byte.MaxValue) that names a live object.
        if (id == Guid.Empty || BuriedItemStore.TryGet(id, out _)
            || gameItemId == byte.MaxValue && liveItem != null)
        {
            Plugin.Log.LogWarning($"[Bury] Refused a bury from {who}: invalid or duplicate request.");
            return false;
        }

        // Take the item for real: erase it from the world and build the entry
        // from what it is on this machine rather than from the state sent.
        if (liveItem != null)
        {
            // Checked here because the item may have started being destroyed, or been picked up,
            // since the client sent its request.
            if (liveItem.IsDestroying || liveItem.IsDeinitializing || liveItem.SyncedHolder)
            {
                Plugin.Log.LogInfo($"[Bury] Refused a bury from {who}: the item is no longer loose in the world.");
                return false;
            }

            // Captured before the destroy below, while the object can still be read.
            state = BuriedItemState.CaptureFrom(liveItem);
            liveItem.DestroyItem(Items.CreatureProp.DestroyReasonPoof, byte.MaxValue);
        }

        // The result is ignored. On failure the scene name is empty, so the item keeps only its
        // world position and Rebase never moves it.
        IslandRebaser.TryStamp(worldPosition, out var islandScene, out var localPosition);

        var entry = new BuriedItem(id, worldPosition, gameItemId, state,
            islandScene, localPosition);

        BuriedItemStore.Add(entry);
        // The host's own list was updated just above; OnClient skips the host, so this echo does
        // not add the item twice.
        InstanceFinder.ServerManager?.Broadcast(AddedMessage(entry), true);

        if (Settings.Bury.LogAttempts.Value)
        {
            Plugin.Log.LogDebug($"[Bury] {who} buried item id {gameItemId} at {worldPosition} as {id} " +
                                $"({BuriedItemStore.Count} still buried).");
        }

        return true;
    }

    /// <summary>
    /// Spawns the buried item (or rolls its loot) at the asker's spawn point
    /// and drops it from the list. Refused when it isn't buried or nothing
    /// could be spawned.
    /// </summary>
    private static bool HostDig(Guid id, Vector3 spawnPosition, Quaternion spawnRotation,
        Player digger, string who)
    {
        // The losing side of two digs of one id, or a resent dig, lands here.
        if (!BuriedItemStore.TryGet(id, out var item))
        {
            Plugin.Log.LogInfo($"[Dig] Refused a dig from {who}: {id} isn't buried " +
                               "(already dug up or removed).");
            return false;
        }

        Item spawned = null;
        var spawnHeight = Settings.Digging.UnearthSpawnHeight.Value;
        Vector3 buriedAt;

        if (item.IsLootRoll)
        {
            // Rolled now, on the host, from the buried-treasure table.
            var contents = Loot.LootTable.Drop(Settings.Loot.BuriedTreasure.Value, spawnPosition,
                spawnRotation, spawnHeight, digger, Loot.LootTable.IslandMoney, "Dig");
            // The entry is not unearthed, so the treasure can be dug again.
            if (!contents.HasValue)
                // Nothing dropped; it stays in the ground.
                return false;
        }
        else
        {
            spawned = Items.LooseItemSpawner.Spawn(item.GameItemId,
                spawnPosition, spawnRotation, spawnHeight, "Dig", item.State);
            // Same as a failed roll: the item stays buried.
            if (spawned == null)
                return false;

            // The item may not appear exactly where asked (for example because of the spawn
            // height), so clients are told where it really is.
            spawnPosition = spawned.transform.position;
        }

        // Read before the Unearth below drops the entry.
        buriedAt = item.WorldPosition;

        // Only reached once something has spawned or dropped, so a failed spawn never loses the
        // buried entry.
        BuriedItemStore.Unearth(id);

        // A buried memo gets its content back on the spawned item.
        var memo = item.State?.ToMemoContent();
        // Loot spawns no single item, so only a catalogue item can carry the memo back.
        if (memo != null && spawned != null &&
            Items.CustomItemRegistry.Memo.Is(spawned))
        {
            Memo.MemoNetwork.HostSet(spawned.ObjectId, memo, true);
        }

        // Marked with the place it was buried, not the spawn point.
        Memo.MemoNetwork.HostMarkTreasureUnearthed(id, buriedAt);

        InstanceFinder.ServerManager?.Broadcast(new ItemUnearthedBroadcast
        {
            Id = id,
            SpawnPosition = spawnPosition
        }, true);

        // The host plays the effect here; OnClient skips the host, so the broadcast does not play
        // it a second time.
        PlayUnearthFx(spawnPosition);

        Plugin.Log.LogDebug($"[Dig] {who} dug up {(item.IsLootRoll ? "a loot roll" : $"item id {item.GameItemId}")} ({id}) " +
                            $"({BuriedItemStore.Count} still buried).");
        return true;
    }

    private static bool HostRemove(Guid id, string who)
    {
        // Null when the id is not in the list; nothing is broadcast then.
        if (BuriedItemStore.Remove(id) == null)
            return false;

        InstanceFinder.ServerManager?.Broadcast(new ItemRemovedBroadcast { Id = id }, true);
        Plugin.Log.LogDebug($"[Bury] {who} removed buried item {id} ({BuriedItemStore.Count} in the list).");
        return true;
    }

    /// <summary>
    /// Runs on the host when it digs, and on each client when the unearthed
    /// broadcast arrives.
    /// </summary>
    private static void PlayUnearthFx(Vector3 spawnPosition)
    {
        // The game's own prop, not one bundled with the mod.
        ParticleManager.Play("Smoke", spawnPosition, Vector3.up);
        AudioManager.PlayClipAt("Poof", spawnPosition, true, AudioDistance.Close, 0.25f, 0.1f);
    }

    /// <summary>
    /// No island anchor goes on the wire; clients build their entries with none.
    /// </summary>
    private static ItemAddedBroadcast AddedMessage(BuriedItem item) => new()
    {
        Id = item.Id,
        WorldPosition = item.WorldPosition,
        GameItemId = item.GameItemId,
        State = item.State
    };

    // ------------------------------------------------------------------
    // Host-side request handling
    // ------------------------------------------------------------------

    private static void OnBuryRequest(NetworkConnection sender, BuryRequestBroadcast msg, Channel channel)
    {
        NetHandlerUtil.Guarded("[Bury]", "bury request", () =>
        {
            // A client always names the object it buries; only the host buries loot, which has none.
            if (msg.GameItemId == byte.MaxValue || msg.ObjectId == NoObject)
            {
                Plugin.Log.LogWarning($"[Bury] Refused a bury from {Who(sender)}: it named no item.");
                return;
            }

            Item resolved = null;
            if (msg.ObjectId != NoObject)
            {
                resolved = ResolveItem(msg.ObjectId);
                if (resolved == null)
                {
                    // Most often a client that resent its request before seeing
                    // the result, or two players reaching for one item the same
                    // moment — one of them wins and the other lands here.
                    Plugin.Log.LogInfo($"[Bury] Refused a bury from {Who(sender)}: the item is already gone.");
                    return;
                }

                // The object id may now belong to a different item, so it must match the game item
                // id the client saw.
                if (resolved.ID != msg.GameItemId)
                {
                    Plugin.Log.LogWarning($"[Bury] Refused a bury from {Who(sender)}: it named item id {msg.GameItemId}, " +
                                          $"but object {msg.ObjectId} is item id {resolved.ID}.");
                    return;
                }
            }

            // The resolved item replaces msg.State: HostBury captures the state from it and checks
            // again that it is still loose.
            HostBury(msg.Id, msg.WorldPosition, msg.GameItemId, msg.State, resolved, Who(sender));
        });
    }

    private static void OnDigRequest(NetworkConnection sender, DigRequestBroadcast msg, Channel channel)
    {
        NetHandlerUtil.Guarded("[Bury]", "dig request", () =>
            HostDig(msg.Id, msg.SpawnPosition, msg.SpawnRotation, NetHandlerUtil.PlayerOf(sender), Who(sender)));
    }

    private static void OnRemoveRequest(NetworkConnection sender, RemoveRequestBroadcast msg, Channel channel)
    {
        NetHandlerUtil.Guarded("[Bury]", "remove request", () => HostRemove(msg.Id, Who(sender)));
    }

    private static void OnSyncRequest(NetworkConnection sender, SyncRequestBroadcast msg, Channel channel)
    {
        NetHandlerUtil.Guarded("[Bury]", "sync request", () =>
        {
            var server = InstanceFinder.ServerManager;
            // A null sender leaves nobody to reply to.
            if (server == null || sender == null)
                return;

            // The host's shared settings and its memos go out with the list.
            SettingsSync.SendTo(sender);
            Memo.MemoNetwork.SendAllTo(sender);

            // Sent only to the asker, not to everyone.
            var count = SendFullList(server, sender);
            Plugin.Log.LogDebug($"[Bury] Sent {count} buried item(s) to {Who(sender)}.");
        });
    }

    /// <summary>
    /// Resolves a network object id to its <see cref="Item"/> on the host,
    /// null when it is already gone.
    /// </summary>
    private static Item ResolveItem(int objectId)
    {
        var server = InstanceFinder.ServerManager;
        // Objects that have been despawned are no longer in Spawned, so this returns null for
        // them.
        if (server == null ||
            !server.Objects.Spawned.TryGetValue(objectId, out var networkObject) ||
            networkObject == null)
            return null;

        // An object with no Item component also comes back null and is refused as gone.
        return networkObject.GetComponent<Item>();
    }

    /// <summary>
    /// -1 when there is no connection; the host's own calls pass "host" instead.
    /// </summary>
    private static string Who(NetworkConnection sender) => $"connection {sender?.ClientId ?? -1}";

    // ------------------------------------------------------------------
    // Client-side broadcast handling
    // ------------------------------------------------------------------

    private static void OnClient(string what, Action apply)
    {
        NetHandlerUtil.Guarded("[Bury]", what, () =>
        {
            // The host already applied its own broadcasts synchronously; a late
            // duplicate must not add the item to its own list twice.
            if (!NetHandlerUtil.IsHost)
                apply();
        });
    }

    private static void OnListReset(ListResetBroadcast msg, Channel channel)
    {
        // Clear on a client only; the host's list is the source and is never reset by its own
        // echo.
        OnClient("list reset", BuriedItemStore.Clear);
    }

    private static void OnItemAdded(ItemAddedBroadcast msg, Channel channel)
    {
        OnClient("item added", () => BuriedItemStore.Add(new BuriedItem(
            msg.Id, msg.WorldPosition, msg.GameItemId, msg.State,
            // Clients keep no island anchor; only the host rebases.
            null, null)));
    }

    private static void OnItemUnearthed(ItemUnearthedBroadcast msg, Channel channel)
    {
        OnClient("item unearthed", () =>
        {
            // Effects play only if the entry was still there, so a duplicate or stale unearth does
            // nothing visible.
            if (BuriedItemStore.Unearth(msg.Id) != null)
                PlayUnearthFx(msg.SpawnPosition);
        });
    }

    private static void OnItemRemoved(ItemRemovedBroadcast msg, Channel channel)
    {
        OnClient("item removed", () => BuriedItemStore.Remove(msg.Id));
    }

    /// <summary>
    /// Meant to be called repeatedly. The handlers move only when the manager that should own them
    /// changes; off the host the target is null, which only unregisters them.
    /// </summary>
    public static void PumpServerHandlers()
    {
        var target = NetHandlerUtil.IsHost ? InstanceFinder.ServerManager : null;
        if (!NetHandlerUtil.TrySwapOwner(ref _serverHandlerOwner, target, out var owner))
            return;

        if (owner != null)
        {
            owner.UnregisterBroadcast<BuryRequestBroadcast>(OnBuryRequest);
            owner.UnregisterBroadcast<DigRequestBroadcast>(OnDigRequest);
            owner.UnregisterBroadcast<RemoveRequestBroadcast>(OnRemoveRequest);
            owner.UnregisterBroadcast<SyncRequestBroadcast>(OnSyncRequest);
        }

        if (target != null)
        {
            target.RegisterBroadcast<BuryRequestBroadcast>(OnBuryRequest, true);
            target.RegisterBroadcast<DigRequestBroadcast>(OnDigRequest, true);
            target.RegisterBroadcast<RemoveRequestBroadcast>(OnRemoveRequest, true);
            target.RegisterBroadcast<SyncRequestBroadcast>(OnSyncRequest, true);
        }
    }

    public static void PumpClientHandlers()
    {
        // The host runs a client too, so these are registered there as well; OnClient keeps them
        // from acting on the host.
        var target = InstanceFinder.IsClientStarted ? InstanceFinder.ClientManager : null;
        if (NetHandlerUtil.TrySwapOwner(ref _clientHandlerOwner, target, out var owner))
        {
            if (owner != null)
            {
                owner.UnregisterBroadcast<ListResetBroadcast>(OnListReset);
                owner.UnregisterBroadcast<ItemAddedBroadcast>(OnItemAdded);
                owner.UnregisterBroadcast<ItemUnearthedBroadcast>(OnItemUnearthed);
                owner.UnregisterBroadcast<ItemRemovedBroadcast>(OnItemRemoved);
            }

            if (target != null)
            {
                target.RegisterBroadcast<ListResetBroadcast>(OnListReset);
                target.RegisterBroadcast<ItemAddedBroadcast>(OnItemAdded);
                target.RegisterBroadcast<ItemUnearthedBroadcast>(OnItemUnearthed);
                target.RegisterBroadcast<ItemRemovedBroadcast>(OnItemRemoved);
            }

            // The new connection has not asked yet; a stale guess would
            // suppress the ask below.
            _syncRequested = false;
        }

        // Sent once per connection, and only after authentication. The host never asks because it
        // holds the list itself.
        if (target != null && !_syncRequested && !NetHandlerUtil.IsHost &&
            target.Connection is { IsAuthenticated: true })
        {
            target.Broadcast(new SyncRequestBroadcast());
            _syncRequested = true;
        }
    }

    // ------------------------------------------------------------------
    // Serializers
    //
    // FishNet can generate these itself, but only for assemblies loaded as
    // game DLLs; BepInEx mods sit outside that, exactly as with Memos.
    // ------------------------------------------------------------------

    public static void EnsureSerializers()
    {
        // Each reader below must read the fields in exactly the order its writer wrote them;
        // changing one side alone breaks the message.
        if (_serializersReady)
            return;

        GenericWriter<BuryRequestBroadcast>.SetWrite((w, v) =>
        {
            w.WriteGuidAllocated(v.Id);
            w.WriteVector3(v.WorldPosition);
            w.WriteUInt8Unpacked(v.GameItemId);
            // Written as a full Int32 so that NoObject (-1) arrives unchanged.
            w.WriteInt32(v.ObjectId);
            WriteState(w, v.State);
        });
        GenericReader<BuryRequestBroadcast>.SetRead(r => new BuryRequestBroadcast
        {
            Id = r.ReadGuid(),
            WorldPosition = r.ReadVector3(),
            GameItemId = r.ReadUInt8Unpacked(),
            ObjectId = r.ReadInt32(),
            State = ReadState(r)
        });

        GenericWriter<DigRequestBroadcast>.SetWrite((w, v) =>
        {
            w.WriteGuidAllocated(v.Id);
            w.WriteVector3(v.SpawnPosition);
            w.WriteQuaternionUnpacked(v.SpawnRotation);
        });
        GenericReader<DigRequestBroadcast>.SetRead(r => new DigRequestBroadcast
        {
            Id = r.ReadGuid(),
            SpawnPosition = r.ReadVector3(),
            SpawnRotation = r.ReadQuaternionUnpacked()
        });

        GenericWriter<RemoveRequestBroadcast>.SetWrite((w, v) => w.WriteGuidAllocated(v.Id));
        GenericReader<RemoveRequestBroadcast>.SetRead(r => new RemoveRequestBroadcast { Id = r.ReadGuid() });

        // These messages carry no fields; the type of the message is the signal.
        GenericWriter<SyncRequestBroadcast>.SetWrite((w, v) => { });
        GenericReader<SyncRequestBroadcast>.SetRead(_ => default);

        GenericWriter<ListResetBroadcast>.SetWrite((w, v) => { });
        GenericReader<ListResetBroadcast>.SetRead(_ => default);

        GenericWriter<ItemAddedBroadcast>.SetWrite((w, v) =>
        {
            w.WriteGuidAllocated(v.Id);
            w.WriteVector3(v.WorldPosition);
            w.WriteUInt8Unpacked(v.GameItemId);
            WriteState(w, v.State);
        });
        GenericReader<ItemAddedBroadcast>.SetRead(r => new ItemAddedBroadcast
        {
            Id = r.ReadGuid(),
            WorldPosition = r.ReadVector3(),
            GameItemId = r.ReadUInt8Unpacked(),
            State = ReadState(r)
        });

        GenericWriter<ItemUnearthedBroadcast>.SetWrite((w, v) =>
        {
            w.WriteGuidAllocated(v.Id);
            w.WriteVector3(v.SpawnPosition);
        });
        GenericReader<ItemUnearthedBroadcast>.SetRead(r => new ItemUnearthedBroadcast
        {
            Id = r.ReadGuid(),
            SpawnPosition = r.ReadVector3()
        });

        GenericWriter<ItemRemovedBroadcast>.SetWrite((w, v) => w.WriteGuidAllocated(v.Id));
        GenericReader<ItemRemovedBroadcast>.SetRead(r => new ItemRemovedBroadcast { Id = r.ReadGuid() });

        _serializersReady = true;
    }

    private static void WriteState(Writer w, BuriedItemState s)
    {
        // A presence flag first, so a null state arrives as null rather than as an empty state.
        w.WriteBoolean(s != null);
        if (s == null)
            return;

        var saved = s.Saved;
        w.WriteSingle(saved.Cookness);
        w.WriteSingle(saved.BettingMultiplier);
        w.WriteSingle(saved.Weight);
        w.WriteSingle(saved.KillScoreMultiplier);
        w.WriteBoolean(saved.IsDripCreature);
        w.WriteUInt8Unpacked(saved.SkinIndex);
        w.WriteUInt8Unpacked(saved.Sight);
        w.WriteUInt8Unpacked(saved.BarrelAttachment);
        w.WriteUInt8Unpacked(saved.AmmoType);
        w.WriteBoolean(saved.ExtendedMag);
        w.WriteBoolean(saved.LaserSight);
        w.WriteUInt8Unpacked(saved.Sharpness);

        // Memo and treasure-map fields.
        w.WriteBoolean(s.IsMemo);
        w.WriteInt32(s.MemoMode);
        // Null is sent as empty, and the reader turns null into empty too, so MemoText is never
        // null after the trip.
        w.WriteString(s.MemoText ?? string.Empty);
        w.WriteGuidAllocated(s.TreasureMapId);
        w.WriteBoolean(s.TreasureMapUnearthed);
        // Only sent once the map's treasure has been unearthed.
        if (s.TreasureMapUnearthed)
            w.WriteVector3(s.TreasureMapUnearthedAt);
    }

    private static BuriedItemState ReadState(Reader r)
    {
        // Must match the presence flag written first in WriteState.
        if (!r.ReadBoolean())
            return null;

        var s = new BuriedItemState();
        var saved = s.Saved;
        saved.Cookness = r.ReadSingle();
        saved.BettingMultiplier = r.ReadSingle();
        saved.Weight = r.ReadSingle();
        saved.KillScoreMultiplier = r.ReadSingle();
        saved.IsDripCreature = r.ReadBoolean();
        saved.SkinIndex = r.ReadUInt8Unpacked();
        saved.Sight = r.ReadUInt8Unpacked();
        saved.BarrelAttachment = r.ReadUInt8Unpacked();
        saved.AmmoType = r.ReadUInt8Unpacked();
        saved.ExtendedMag = r.ReadBoolean();
        saved.LaserSight = r.ReadBoolean();
        saved.Sharpness = r.ReadUInt8Unpacked();

        s.IsMemo = r.ReadBoolean();
        s.MemoMode = r.ReadInt32();
        s.MemoText = r.ReadStringAllocated() ?? string.Empty;
        s.TreasureMapId = r.ReadGuid();
        s.TreasureMapUnearthed = r.ReadBoolean();
        // Reads the vector only when the flag says it was written, mirroring WriteState.
        if (s.TreasureMapUnearthed)
            s.TreasureMapUnearthedAt = r.ReadVector3();

        return s;
    }
}
