using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BuriedTreasures.Api;
using BuriedTreasures.Bottle;
using BuriedTreasures.Burying;
using BuriedTreasures.Islands;
using BuriedTreasures.Items;
using BuriedTreasures.Memo.Messages;
using BuriedTreasures.Memo.TreasureMap;
using BuriedTreasures.Save;
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;

namespace BuriedTreasures.Memo
{
    /// <summary>
    /// The host owns each Memo's content (<see cref="MemoContentStore"/>) and shares it with clients in
    /// <see cref="MemoContentBroadcast"/>; clients ask for changes with <see cref="MemoSetRequestBroadcast"/>
    /// and for new Memos with <see cref="MemoSpawnRequestBroadcast"/>.
    /// </summary>
    internal static class MemoNetwork
    {
        /// <summary>
        /// Found by name prefix and parameter count through reflection. If nothing matches it stays
        /// null, and HostSpawnFor always uses the loose spawn.
        /// </summary>
        private static readonly MethodInfo BuyItemLogic = AccessTools
            .GetDeclaredMethods(typeof(Server))
            .FirstOrDefault(m => m.Name.StartsWith("RpcLogic___BuyItem", StringComparison.Ordinal) &&
                                 m.GetParameters().Length == 6);

        private const int MaxWireTextLength = 4096;
        private static bool _serializersReady;
        private static ServerManager _serverHandlerOwner;
        private static ClientManager _clientHandlerOwner;

        #region Client senders

        /// <summary>
        /// Change a Memo's content. The host writes it on the network object; a client asks the
        /// host, which refuses a request unless the Memo is in the asker's hands or within
        /// <see cref="Settings.Memos.ClientReachDistance"/>.
        /// </summary>
        /// <returns>False only when there's no game to ask: the caller can't have read the
        /// content it was trying to change, so it must not report success.</returns>
        public static bool RequestSet(Item memo, MemoContent content)
        {
            if (NetHandlerUtil.IsHost)
            {
                // Without a spawn the ObjectId doesn't identify the Memo, so nothing is stored.
                if (!memo.IsSpawned) return false;
                HostSet(memo.ObjectId, content);
                return true;
            }

            if (!NetHandlerUtil.IsConnectedClient)
            {
                Plugin.Log.LogWarning("[Memo] Can't change a Memo: not in a game.");
                return false;
            }

            InstanceFinder.ClientManager.Broadcast(new MemoSetRequestBroadcast
                { ObjectId = memo.ObjectId, Content = content });
            // True means only that the request was sent. The host may still refuse it.
            return true;
        }

        /// <summary>
        /// Give the local player a Memo showing <paramref name="content"/> at <paramref name="position"/>:
        /// the host spawns it itself, a client asks the host for it.
        /// </summary>
        /// <returns>False only when there is no game to spawn for.</returns>
        public static bool RequestSpawn(MemoContent content, Vector3 position)
        {
            if (NetHandlerUtil.IsHost)
                return HostSpawnFor(Player.LocalPlayer, content, position);

            if (!NetHandlerUtil.IsConnectedClient)
            {
                Plugin.Log.LogWarning("[Memo] Can't spawn a Memo: not in a game.");
                return false;
            }

            InstanceFinder.ClientManager.Broadcast(new MemoSpawnRequestBroadcast
                { Content = content, Position = position });
            return true;
        }

        #endregion

        #region Host side

        /// <summary>
        /// Host only. Store the content against the network id and tell every client what it now says.
        /// </summary>
        /// <param name="authoritative">False for content relayed from a client; only authoritative
        /// content marks its buried item as having a map.</param>
        public static void HostSet(int objectId, MemoContent content, bool authoritative = true)
        {
            // Checked here as well as by callers, since this is public and clients must never
            // write the store or broadcast.
            if (!NetHandlerUtil.IsHost) return;
            MemoContentStore.Set(objectId, content);

            // Record on the buried item that a map to it exists.
            if (authoritative && content is MemoTreasureMap map && BuriedItemStore.TryGet(map.BuriedItemId, out BuriedItem buried))
                buried.HasMap = true;
            InstanceFinder.ServerManager?.Broadcast(new MemoContentBroadcast
                { ObjectId = objectId, Content = content });
        }

        /// <summary>
        /// Give <paramref name="player"/> a Memo showing <paramref name="content"/>: through the native
        /// <c>BuyItem</c> rpc when it can, so the Memo lands in the player's hands, and otherwise by
        /// spawning a loose one at <paramref name="position"/>.
        ///
        /// Only <paramref name="authoritative"/> content may mark its buried item as mapped.
        /// </summary>
        public static bool HostSpawnFor(Player player, MemoContent content, Vector3 position,
            bool authoritative = true)
        {
            Item prefab = CustomItemRegistry.Memo.Prefab;
            if (!NetHandlerUtil.IsHost || prefab == null || player == null) return false;

            // Captured before the rpc runs. The rpc also receives it as an argument.
            Item before = player.Holding != null ? player.Holding.HeldItem : null;

            // Let the native purchase logic hand the Memo over.
            if (BuyItemLogic != null && Server.Instance != null && player.Holding != null)
            {
                try
                {
                    BuyItemLogic.Invoke(Server.Instance,
                        new object[] { CustomItemRegistry.Memo.ItemId, player, before, position, Quaternion.identity, true });
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Memo] Handing a Memo to a player failed; dropping it instead. " +
                        e.GetBaseException().Message);
                }

                // Compared with the item held before the rpc, so only a Memo that the rpc newly
                // put in hand counts. If the invoke threw or handed over something else, the code
                // falls through to a loose spawn.
                Item held = player.Holding.HeldItem;
                if (held != null && held != before && CustomItemRegistry.Memo.Is(held) && held.IsSpawned)
                {
                    HostSet(held.ObjectId, content, authoritative);
                    return true;
                }
            }

            Item fallback = LooseItemSpawner.Spawn(prefab, position, Quaternion.identity,
                Settings.Api.SpawnHeight.Value, "Memo");
            if (fallback == null) return false;
            HostSet(fallback.ObjectId, content, authoritative);
            return true;
        }

        /// <summary>
        /// Forget one Memo's content on the host, and tell the clients to drop it too. Called when the
        /// Memo stops on the server, so that content can't accumulate forever in the host's store.
        /// </summary>
        public static void HostForget(int objectId)
        {
            if (!NetHandlerUtil.IsHost) return;
            BottleMemos.HostForget(objectId);
            // BottleMemos is told first, so it runs even for a Memo with no stored content. A Memo
            // without content needs no broadcast.
            if (MemoContentStore.Get(objectId) == null) return;
            // A null content is broadcast as Blank, so clients drop their copy too.
            HostSet(objectId, null);
        }
        #endregion

        #region Host hooks

        /// <summary>
        /// Host only. Mark every map to <paramref name="buriedItemId"/> as dug up at <paramref name="at"/>:
        /// the Memos in the store, the maps held by live buried items, and the saved ones.
        /// </summary>
        public static void HostMarkTreasureUnearthed(Guid buriedItemId, Vector3 at)
        {
            // An empty id belongs to no buried item, so there is nothing to mark.
            if (buriedItemId == Guid.Empty) return;
            foreach (KeyValuePair<int, MemoContent> e in MemoContentStore.Snapshot())
            {
                // Only maps still waiting on this buried item are rewritten. Maps already dug up
                // keep their first position.
                if (!(e.Value is MemoTreasureMap map) || !map.IsWaitingOn(buriedItemId)) continue;
                HostSet(e.Key, map.AsUnearthed(at));
            }

            // Maps kept in the state of a live buried item.
            foreach (BuriedItem live in BuriedItemStore.Live)
                live.State?.MarkTreasureMapUnearthed(buriedItemId, at);

            // Maps in saved data.
            PersistencePatches.HostMarkSavedMapsUnearthed(buriedItemId, at);
        }
        #endregion

        #region Host senders

        /// <summary>
        /// Host only: send <paramref name="connection"/> all Memo content and island outlines, after
        /// telling it to drop whatever it held before.
        /// </summary>
        public static void SendAllTo(NetworkConnection connection)
        {
            ServerManager server = InstanceFinder.ServerManager;
            if (!NetHandlerUtil.IsHost || server == null || connection == null) return;

            // First, so the client isn't mixing the host's ids with whatever it left over.
            server.Broadcast(connection, new MemoResetBroadcast());
            foreach (KeyValuePair<int, MemoContent> e in MemoContentStore.Snapshot())
                server.Broadcast(connection, new MemoContentBroadcast { ObjectId = e.Key, Content = e.Value });

            // Then the coastlines of the islands that aren't native scenes.
            foreach (KeyValuePair<string, Vector2[][]> o in IslandOutlines.Snapshot())
            {
                // Native scenes are skipped, and so are outlines with no rings.
                if (IslandOutlines.IsNativeScene(o.Key) || o.Value.Length == 0) continue;
                server.Broadcast(connection, new IslandOutlineBroadcast
                    { SceneName = o.Key, Rings = Capped(o.Value) });
            }
        }

        /// <summary>
        /// Host only: send every client the outline of <paramref name="sceneName"/>, if one is known.
        /// </summary>
        public static void HostShareOutline(string sceneName)
        {
            ServerManager server = InstanceFinder.ServerManager;
            if (!NetHandlerUtil.IsHost || server == null || IslandOutlines.IsNativeScene(sceneName)) return;
            foreach (KeyValuePair<string, Vector2[][]> o in IslandOutlines.Snapshot())
                if (o.Key == sceneName && o.Value.Length != 0)
                {
                    // Sent to every client. The loop stops at the first matching scene.
                    server.Broadcast(new IslandOutlineBroadcast { SceneName = sceneName, Rings = Capped(o.Value) });
                    return;
                }
        }

        /// <summary>
        /// The largest rings that fit inside the wire's per-array cap: a longer chain would make
        /// <see cref="IslandOutlineBroadcast"/> throw on send or read, losing the whole outline with it.
        /// </summary>
        private static Vector2[][] Capped(Vector2[][] rings)
        {
            int total = 0;
            foreach (Vector2[] ring in rings)
                total += ring.Length;
            // Most outlines fit and are sent unchanged.
            if (total <= MaxOutlinePoints) return rings;

            // Keep the longest rings and drop the smaller ones until everything fits.
            List<Vector2[]> kept = new List<Vector2[]>(rings);
            // Rings are sorted longest first, and the loop stops at the first ring that doesn't
            // fit. With a cap of 4000 and rings of 3000, 1500 and 200 points, only the 3000 ring
            // is kept. 3000 + 1500 overflows, so the loop stops there and the 200 ring is dropped
            // as well.
            kept.Sort((a, b) => b.Length.CompareTo(a.Length));
            int count = 0, points = 0;
            while (count < kept.Count && points + kept[count].Length <= MaxOutlinePoints)
                points += kept[count++].Length;
            Plugin.Log.LogWarning($"[Memo] A traced coastline has {total} points; sending its {count} largest ring(s) only.");
            return kept.GetRange(0, count).ToArray();
        }

        #endregion

        #region Host handlers

        /// <summary>
        /// Only the host may write a coordinates note, since holding one unlocks its island.
        /// </summary>
        private static bool RefuseCoordinates(NetworkConnection sender, MemoContent content)
        {
            if (!(content is MemoMessage message) || !message.IsCoordinates) return false;
            Plugin.Log.LogInfo($"[Memo] Refused coordinates from connection {sender?.ClientId ?? -1}: " +
                               "only the host can write a note that unlocks an island.");
            return true;
        }

        private static void OnSetRequest(NetworkConnection sender, MemoSetRequestBroadcast msg, Channel channel)
        {
            NetHandlerUtil.Guarded("[Memo]", "set request", () =>
            {
                // Refused before the object lookup, so coordinates are refused for any object id.
                if (RefuseCoordinates(sender, msg.Content)) return;

                // Only a spawned Memo may be changed; any other networked object is refused.
                ServerManager server = InstanceFinder.ServerManager;
                // Assigned inside the condition, so memo is set only once the object is known to
                // be spawned.
                Item memo = null;
                if (server == null || !server.Objects.Spawned.TryGetValue(msg.ObjectId, out NetworkObject networked) ||
                    networked == null || !CustomItemRegistry.Memo.Is(memo = networked.GetComponent<Item>()))
                {
                    Plugin.Log.LogInfo($"[Memo] Refused a change from connection {sender?.ClientId ?? -1}: " +
                                       $"object {msg.ObjectId} isn't a Memo.");
                    return;
                }

                // The sender must hold the Memo or be within reach of it.
                if (!MayTouch(sender, memo)) return;
                // Relayed client content is not authoritative, so a client can never mark a buried
                // item as mapped.
                HostSet(msg.ObjectId, msg.Content, authoritative: false);
            });
        }

        private static void OnSpawnRequest(NetworkConnection sender, MemoSpawnRequestBroadcast msg, Channel channel)
        {
            NetHandlerUtil.Guarded("[Memo]", "spawn request", () =>
            {
                // A connection without a player has no position to check the request against, so
                // it is refused.
                Player player = NetHandlerUtil.PlayerOf(sender);
                if (player == null)
                {
                    Plugin.Log.LogInfo($"[Memo] Refused a Memo for connection {sender?.ClientId ?? -1}: it has no player.");
                    return;
                }
                // The order matters here. The rate-limit slot is claimed last, so a refused null
                // or coordinates request doesn't use up the connection's cooldown.
                if (msg.Content == null || RefuseCoordinates(sender, msg.Content) || !ClaimSpawnSlot(sender)) return;

                // Use the requested position only if it is within reach of the asker; otherwise put the
                // Memo where the asker stands.
                Vector3 at = PlayerBody.PositionOf(player);
                float reach = Settings.Memos.ClientReachDistance.Value;
                // Comparing squared lengths avoids a square root. With a reach of 5, any position
                // within 25 squared units of the asker is accepted.
                Vector3 position = (msg.Position - at).sqrMagnitude <= reach * reach ? msg.Position : at;

                // The position has already been limited to the asker's reach. The Memo may still
                // land in the player's hands instead of at that position.
                if (HostSpawnFor(player, msg.Content, position, authoritative: false))
                    Plugin.Log.LogDebug($"[Memo] Gave connection {sender.ClientId} a Memo showing {msg.Content}.");
            });
        }

        /// <summary>
        /// A client may change the Memo it is holding, or one nobody holds that is within reach.
        /// </summary>
        private static bool MayTouch(NetworkConnection sender, Item memo)
        {
            Player player = NetHandlerUtil.PlayerOf(sender);
            if (player == null)
            {
                Plugin.Log.LogInfo($"[Memo] Refused a change from connection {sender?.ClientId ?? -1}: it has no player.");
                return false;
            }

            // SyncedHolder is who holds the Memo as the host sees it.
            Player holder = memo.SyncedHolder;
            // Unity's bool conversion is false both for no holder and for a destroyed Player.
            if (holder)
            {
                if (holder == player) return true;
                Plugin.Log.LogInfo($"[Memo] Refused a change from connection {sender.ClientId}: " +
                                   $"Memo {memo.ObjectId} is held by another player.");
                return false;
            }

            float reach = Settings.Memos.ClientReachDistance.Value;
            // A Memo nobody holds is measured from the player's body to the Memo's transform.
            float distance = Vector3.Distance(PlayerBody.PositionOf(player), memo.transform.position);
            if (distance <= reach) return true;
            Plugin.Log.LogInfo($"[Memo] Refused a change from connection {sender.ClientId}: " +
                $"Memo {memo.ObjectId} is {distance:F0} m away (reach {reach:F0} m).");
            return false;
        }

        private const int MaxOutlinePoints = 4000;
        /// <summary>How often one connection may get a Memo out of thin air.</summary>
        private const float SpawnCooldownSeconds = 1f;
        /// <summary>
        /// Keyed by connection. The map is emptied when the server handlers move to another
        /// ServerManager.
        /// </summary>
        private static readonly Dictionary<NetworkConnection, float> NextSpawnAllowed = new Dictionary<NetworkConnection, float>();

        /// <summary>Host-side rate limit: one spawned Memo per <see cref="SpawnCooldownSeconds"/> for
        /// each connection.</summary>
        private static bool ClaimSpawnSlot(NetworkConnection sender)
        {
            if (sender == null) return false;
            // Real time since startup ignores time scale, so a paused or slowed game doesn't
            // stretch the cooldown.
            float now = Time.realtimeSinceStartup;
            if (NextSpawnAllowed.TryGetValue(sender, out float ready) && now < ready)
            {
                Plugin.Log.LogInfo($"[Memo] Refused a Memo for connection {sender.ClientId}: " +
                                   $"asking too fast (one every {SpawnCooldownSeconds:F0} s).");
                return false;
            }
            // The next allowed time is written only on success. Refused requests don't push the
            // window further out.
            NextSpawnAllowed[sender] = now + SpawnCooldownSeconds;
            return true;
        }

        private static void OnContent(MemoContentBroadcast msg, Channel channel)
        {
            NetHandlerUtil.Guarded("[Memo]", "content update", () =>
            {
                // The host already wrote this into its own store before broadcasting it.
                if (!NetHandlerUtil.IsHost) MemoContentStore.Set(msg.ObjectId, msg.Content);
            });
        }

        private static void OnIslandOutline(IslandOutlineBroadcast msg, Channel channel)
        {
            NetHandlerUtil.Guarded("[Memo]", "island outline", () =>
            {
                // The host keeps its own outlines. Native scenes and unnamed ones are ignored.
                if (NetHandlerUtil.IsHost || IslandOutlines.IsNativeScene(msg.SceneName) ||
                    string.IsNullOrEmpty(msg.SceneName)) return;
                IslandOutlines.AddOutline(msg.SceneName, msg.Rings);
                Plugin.Log.LogDebug($"[Memo] Got {msg.Rings?.Length ?? 0} coastline ring(s) for " +
                                    $"'{msg.SceneName}' from the host.");
            });
        }

        private static void OnReset(MemoResetBroadcast msg, Channel channel)
        {
            NetHandlerUtil.Guarded("[Memo]", "reset", () =>
            {
                // Only clients clear the store. The host's store is the source of what is being
                // resent.
                if (!NetHandlerUtil.IsHost) MemoContentStore.Clear();
            });
        }

        #endregion

        #region Handler pump

        /// <summary>
        /// Keep the server-side request handlers on whichever ServerManager belongs to the current host
        /// session. The instance is swapped when the host's NetworkManager is replaced between realms.
        /// </summary>
        public static void PumpServerHandlers()
        {
            ServerManager server = NetHandlerUtil.IsHost ? InstanceFinder.ServerManager : null;
            // Nothing is done unless TrySwapOwner reports a change of owner. This keeps handlers
            // from being registered twice on the same manager.
            if (!NetHandlerUtil.TrySwapOwner(ref _serverHandlerOwner, server, out ServerManager previous))
                return;

            if (previous != null)
            {
                previous.UnregisterBroadcast<MemoSetRequestBroadcast>(OnSetRequest);
                previous.UnregisterBroadcast<MemoSpawnRequestBroadcast>(OnSpawnRequest);
                // Connections from the previous server can't ask again. Clearing the map stops
                // their entries from building up across sessions.
                NextSpawnAllowed.Clear();
            }
            if (server != null)
            {
                server.RegisterBroadcast<MemoSetRequestBroadcast>(OnSetRequest);
                server.RegisterBroadcast<MemoSpawnRequestBroadcast>(OnSpawnRequest);
            }
        }

        /// <summary>
        /// Keep the client-side content handlers on whichever ClientManager belongs to the current
        /// client session, so Memo content from the host keeps arriving after the client is replaced.
        /// </summary>
        public static void PumpClientHandlers()
        {
            // When the client isn't started, the target is null, and the old handlers are only
            // removed.
            ClientManager client = InstanceFinder.IsClientStarted ? InstanceFinder.ClientManager : null;
            if (!NetHandlerUtil.TrySwapOwner(ref _clientHandlerOwner, client, out ClientManager previous))
                return;

            if (previous != null)
            {
                previous.UnregisterBroadcast<MemoContentBroadcast>(OnContent);
                previous.UnregisterBroadcast<MemoResetBroadcast>(OnReset);
                previous.UnregisterBroadcast<IslandOutlineBroadcast>(OnIslandOutline);
            }
            if (client != null)
            {
                client.RegisterBroadcast<MemoContentBroadcast>(OnContent);
                client.RegisterBroadcast<MemoResetBroadcast>(OnReset);
                client.RegisterBroadcast<IslandOutlineBroadcast>(OnIslandOutline);
            }
        }

        #endregion

        #region Serializers

        /// <summary>
        /// Process-global generic serializers for the Memo broadcasts; idempotent.
        /// </summary>
        public static void EnsureSerializers()
        {
            // The flag is set only after every serializer is registered. If a registration throws,
            // the next call starts again from the top.
            if (_serializersReady) return;
            GenericWriter<MemoSetRequestBroadcast>.SetWrite((w, v) =>
            {
                w.WriteInt32(v.ObjectId);
                WriteContent(w, v.Content);
            });
            GenericReader<MemoSetRequestBroadcast>.SetRead(r => new MemoSetRequestBroadcast
                { ObjectId = r.ReadInt32(), Content = ReadContent(r) });

            GenericWriter<MemoSpawnRequestBroadcast>.SetWrite((w, v) =>
            {
                WriteContent(w, v.Content);
                w.WriteVector3(v.Position);
            });
            GenericReader<MemoSpawnRequestBroadcast>.SetRead(r => new MemoSpawnRequestBroadcast
                { Content = ReadContent(r), Position = r.ReadVector3() });

            GenericWriter<MemoContentBroadcast>.SetWrite((w, v) =>
            {
                w.WriteInt32(v.ObjectId);
                WriteContent(w, v.Content);
            });
            GenericReader<MemoContentBroadcast>.SetRead(r => new MemoContentBroadcast
                { ObjectId = r.ReadInt32(), Content = ReadContent(r) });

            // The reset message carries no payload.
            GenericWriter<MemoResetBroadcast>.SetWrite((w, v) => { });
            GenericReader<MemoResetBroadcast>.SetRead(r => default);

            GenericWriter<IslandOutlineBroadcast>.SetWrite((w, v) =>
            {
                // The scene name is clipped to the wire's text cap.
                w.WriteString(Clip(v.SceneName));
                // Null rings are written as a count of zero, which the reader accepts.
                Vector2[][] rings = v.Rings ?? new Vector2[0][];
                w.WriteInt32(rings.Length);
                foreach (Vector2[] ring in rings)
                {
                    w.WriteInt32(ring.Length);
                    foreach (Vector2 p in ring) w.WriteVector2(p);
                }
            });
            GenericReader<IslandOutlineBroadcast>.SetRead(r =>
            {
                // The scene name is read before the counts, matching the writer's order.
                string sceneName = r.ReadStringAllocated();

                // An oversized count must fail the reader, not the allocation.
                int ringCount = r.ReadInt32();
                // The ring count is checked before the array is made, so a corrupt or hostile
                // count throws here instead of allocating a huge array. Every ring is bounded by
                // the same point cap, which keeps the count at or below MaxOutlinePoints.
                if (ringCount < 0 || ringCount > MaxOutlinePoints)
                    throw new InvalidOperationException($"Malformed island outline: {ringCount} rings.");
                Vector2[][] rings = new Vector2[ringCount][];
                long points = 0;
                for (int i = 0; i < ringCount; i++)
                {
                    int pointCount = r.ReadInt32();
                    // Points are added up over all rings before the check, so the cap covers the
                    // whole outline and not each ring. A negative count is refused before it
                    // reaches the array size.
                    points += pointCount;
                    if (pointCount < 0 || points > MaxOutlinePoints)
                        throw new InvalidOperationException($"Malformed island outline: {points} points for '{sceneName}'.");
                    rings[i] = new Vector2[pointCount];
                    for (int j = 0; j < pointCount; j++) rings[i][j] = r.ReadVector2();
                }
                return new IslandOutlineBroadcast { SceneName = sceneName, Rings = rings };
            });

            _serializersReady = true;
        }

        /// <summary>
        /// Null goes as mode <see cref="MemoMode.Blank"/> alone; a text note adds its text, a coordinates
        /// note also the island number and name it unlocks, and a map its buried item and, once dug,
        /// where it was dug up.
        /// </summary>
        private static void WriteContent(Writer w, MemoContent content)
        {
            if (content == null)
            {
                w.WriteUInt8Unpacked((byte)MemoMode.Blank);
                return;
            }

            // The mode byte always comes first. ReadContent switches on it to decide what follows,
            // so each branch here must match its reader case field for field.
            w.WriteUInt8Unpacked((byte)content.Mode);
            if (content is MemoMessage message)
            {
                w.WriteString(Clip(message.Text));
                if (message.IsCoordinates)
                {
                    w.WriteUInt8Unpacked(message.IslandNumber);
                    w.WriteString(Clip(message.IslandName));
                }
            }
            else if (content is MemoTreasureMap map)
            {
                w.WriteGuidAllocated(map.BuriedItemId);
                bool dug = map.IsUnearthed;
                w.WriteBoolean(dug);
                if (dug) w.WriteVector3(map.UnearthedAt);
            }
        }

        private static MemoContent ReadContent(Reader r)
        {
            MemoMode mode = (MemoMode)r.ReadUInt8Unpacked();
            switch (mode)
            {
                // A null content is written as Blank and read back as null, so clearing a Memo
                // survives the round trip.
                case MemoMode.Blank:      return null;
                case MemoMode.Text:       return MemoMessage.Of(r.ReadStringAllocated());
                case MemoMode.Coordinates:
                {
                    string text = r.ReadStringAllocated();
                    // C# evaluates arguments left to right, so the island number is read before
                    // the island name. Together with reading the text first, this matches the
                    // order WriteContent writes them in.
                    return MemoMessage.CoordinatesFromWire(r.ReadUInt8Unpacked(), r.ReadStringAllocated(), text);
                }
                case MemoMode.Map:
                {
                    Guid id = r.ReadGuid();
                    bool dug = r.ReadBoolean();
                    // The position is on the wire only when dug is true. Reading it only in that
                    // branch keeps the stream aligned.
                    return dug ? MemoTreasureMap.Dug(id, r.ReadVector3()) : MemoTreasureMap.To(id);
                }
                default:
                    // An unknown mode can't be skipped, because its payload length is unknown.
                    // Throwing fails the whole message.
                    throw new InvalidOperationException($"Malformed Memo content: mode {(int)mode}.");
            }
        }

        /// <summary>Wire-level length cap for strings: longer text is truncated.</summary>
        private static string Clip(string text)
        {
            text = text ?? string.Empty;
            // For example, a 5000-character text goes out as its first 4096 characters. Null is
            // sent as empty.
            return text.Length <= MaxWireTextLength ? text : text.Substring(0, MaxWireTextLength);
        }

        #endregion
    }

    /// <summary>
    /// When a Memo stops on the server, its content is dropped from the host's store.
    /// </summary>
    [HarmonyPatch(typeof(Item), "OnStopServer")]
    internal static class MemoDespawnPatch
    {
        private static void Postfix(Item __instance)
        {
            if (!CustomItemRegistry.Memo.Is(__instance)) return;
            MemoNetwork.HostForget(__instance.ObjectId);
        }
    }

    /// <summary>Open the bottle and claim the island the moment a player actually holds the memo.</summary>
    [HarmonyPatch(typeof(Item), "SetSyncedHolder")]
    internal static class MemoPickUpPatch
    {
        private static void Postfix(Item __instance, Player newHolder)
        {
            // Only the server settles what a pick-up does.
            if (!InstanceFinder.IsServerStarted || !newHolder || !CustomItemRegistry.Memo.Is(__instance) ||
                !__instance.IsSpawned || __instance.SyncedHolder != newHolder) return;

            // The id is kept before the bottle logic runs, and both later steps use it.
            int objectId = __instance.ObjectId;

            // Let the bottle logic decide what this pick-up means.
            BottleMemos.HostDecide(__instance, newHolder);

            // Claiming unlocks the island and rewrites the note as a plain one, so a second
            // pick-up doesn't unlock the island again.
            ClaimCoordinates(objectId, newHolder);
            ReportRead(objectId);
        }

        /// <summary>
        /// Unlock the island a coordinates note names the moment it is in a hand, and turn the note
        /// into a plain one.
        /// </summary>
        private static void ClaimCoordinates(int objectId, Player holder)
        {
            // Only coordinates notes unlock an island. Anything else is left as it is.
            if (!(MemoContentStore.Get(objectId) is MemoMessage message) || !message.IsCoordinates) return;
            IslandRegistry.Unlock(message.IslandNumber);
            MemoNetwork.HostSet(objectId, message.AsClaimedNote());
            Plugin.Log.LogDebug($"[Memo] {holder.SteamName} picked up {message}; the Memo is now a plain note.");
        }

        private static void ReportRead(int objectId)
        {
            // Only messages are reported. Maps and empty Memos are not.
            if (MemoContentStore.Get(objectId) is MemoMessage message)
                PlayerMessageReads.Report(message.SourceId);
        }
    }
}
