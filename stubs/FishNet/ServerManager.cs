// Stand-in for FishNet: ServerManager (TCP listener on 127.0.0.1, clients, spawns, broadcasts) and the broadcast handler table.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Server
{
    public sealed class ServerObjects : ManagedObjects { }

    public sealed class ServerManager
    {
        public NetworkManager NetworkManager { get; }
        public bool Started { get; private set; }
        public ServerObjects Objects { get; } = new ServerObjects();
        /// <summary>Connected clients by ClientId, the host's own client included.</summary>
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
        public event Action<ServerConnectionStateArgs> OnServerConnectionState;
        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        private readonly BroadcastHandlers _handlers = new BroadcastHandlers();
        private TcpListener _listener;
        private int _nextClientId, _nextObjectId;
        private static readonly HashSet<Type> _unsyncable = new HashSet<Type>();

        internal ServerManager(NetworkManager manager) { NetworkManager = manager; }

        /// <summary>Starts the server; a port above 0 also listens on 127.0.0.1 for clients in other processes.</summary>
        public bool StartConnection(ushort port)
        {
            if (Started) { Debug.LogWarning("[FishNet] The server is already started."); return false; }
            if (port != 0)
            {
                try { _listener = new TcpListener(IPAddress.Loopback, port); _listener.Start(); }
                catch (Exception e) { Debug.LogError($"[FishNet] Can't listen on 127.0.0.1:{port}: {e.Message}"); _listener = null; return false; }
                TcpListener listener = _listener;
                new Thread(() => Accept(listener)) { IsBackground = true, Name = "FishNet stand-in listener" }.Start();
            }
            Started = true;
            Debug.Log(port != 0 ? $"[FishNet] Server started on 127.0.0.1:{port}." : "[FishNet] Server started (no listener).");
            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(LocalConnectionState.Started, 0));
            // Objects of the world spawn with the server, as scene objects.
            foreach (NetworkObject nob in UnityEngine.Object.FindObjectsByType<NetworkObject>(FindObjectsSortMode.None))
                if (Started && IsSceneCandidate(nob)) SpawnSceneObject(nob);
            return true;
        }

        public bool StopConnection(bool sendDisconnectMessage)
        {
            if (!Started) return false;
            _listener?.Stop();
            _listener = null;
            ClientManager client = NetworkManager.ClientManager;
            if (client.IsHostClient) client.StopConnection();
            foreach (NetworkObject nob in Objects.Snapshot()) DespawnCore(nob, true);
            foreach (NetworkConnection c in new List<NetworkConnection>(Clients.Values)) { c.IsActive = c.IsAuthenticated = false; c.Stream?.Close(); }
            Clients.Clear();
            Started = false;
            Debug.Log("[FishNet] Server stopped.");
            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(LocalConnectionState.Stopped, 0));
            return true;
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient tcp = listener.AcceptTcpClient();
                    tcp.NoDelay = true;
                    var conn = new NetworkConnection(NextClientId()) { Stream = tcp.GetStream() };
                    NetworkManager.Inbox.Enqueue(new Inbound { Connection = conn, ToServer = true, Event = Wire.Event.Connected });
                    Wire.StartReader(NetworkManager, conn.Stream, conn, true);
                }
            }
            catch (Exception) { /* listener stopped */ }
        }

        internal int NextClientId() => Interlocked.Increment(ref _nextClientId) - 1;

        internal void Receive(Inbound m)
        {
            NetworkConnection c = m.Connection;
            if (m.Event == Wire.Event.Connected) { if (Started) Accepted(c); else c.Stream?.Close(); return; }
            if (m.Event == Wire.Event.Disconnected) { Dropped(c); return; }
            if (!Started || !Clients.TryGetValue(c.ClientId, out NetworkConnection known) || known != c) return;
            var r = new Reader(m.Data) { NetworkManager = NetworkManager };
            if (r.ReadUInt8Unpacked() == Wire.Broadcast) _handlers.Dispatch(r, c);
        }

        /// <summary>A remote client: connection event, then the welcome (its id; authenticated) and every spawned object.</summary>
        private void Accepted(NetworkConnection c)
        {
            c.IsActive = true;
            Clients[c.ClientId] = c;
            Debug.Log($"[FishNet] Client {c.ClientId} connected.");
            OnRemoteConnectionState?.Invoke(c, new RemoteConnectionStateArgs(RemoteConnectionState.Started, c.ClientId, 0));
            var w = new Writer();
            w.WriteUInt8Unpacked(Wire.Welcome);
            w.WriteInt32(c.ClientId);
            Wire.Send(c.Stream, w.GetBuffer());
            // The remote client is marked authenticated right after the welcome. No authenticator
            // runs here, unlike FishNet, where a set Authenticator decides when a client counts as
            // authenticated.
            c.IsAuthenticated = true;
            foreach (NetworkObject nob in Objects.Snapshot()) Wire.Send(c.Stream, SpawnMessage(nob));
        }

        internal void AddHostClient(NetworkConnection c)
        {
            Clients[c.ClientId] = c;
            OnRemoteConnectionState?.Invoke(c, new RemoteConnectionStateArgs(RemoteConnectionState.Started, c.ClientId, 0));
        }

        /// <summary>A client left: connection event, then the objects it owned are despawned.</summary>
        internal void Dropped(NetworkConnection c)
        {
            if (!Clients.TryGetValue(c.ClientId, out NetworkConnection known) || known != c) return;
            c.Stream?.Close();
            if (c.Stream != null) Debug.Log($"[FishNet] Client {c.ClientId} disconnected.");
            OnRemoteConnectionState?.Invoke(c, new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, c.ClientId, 0));
            Clients.Remove(c.ClientId);
            foreach (NetworkObject nob in Objects.Snapshot())
                if (nob.OwnerConnection == c) DespawnCore(nob, true);
            c.IsActive = c.IsAuthenticated = false;
        }

        // ---- spawning

        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            NetworkObject nob = go != null ? go.GetComponent<NetworkObject>() : null;
            if (nob == null) { Debug.LogError($"[FishNet] Can't spawn {(go == null ? "null" : go.name)}: it has no NetworkObject."); return; }
            Spawn(nob, ownerConnection);
        }

        /// <summary>Gives an ObjectId, runs OnStartNetwork/OnStartServer (and OnStartClient on the host's client) and tells remote clients.</summary>
        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null)
        {
            if (nob == null) { Debug.LogError("[FishNet] Can't spawn a null NetworkObject."); return; }
            if (!Started) { Debug.LogWarning($"[FishNet] Can't spawn {nob.name}: the server isn't started."); return; }
            if (nob.IsSpawned) { Debug.LogWarning($"[FishNet] {nob.name} is already spawned."); return; }
            // Not from a registered prefab: a scene object, which clients find in their own world.
            if (nob.PrefabId == NetworkObject.UNSET_PREFABID_VALUE) nob.SceneId = SceneIdOf(nob);
            else nob.SceneId = 0;
            SpawnCore(nob, ownerConnection);
        }

        internal void SpawnSceneObject(NetworkObject nob)
        {
            // Unlike FishNet, which gives scene objects an id stored in the scene, this stub
            // computes the id at spawn time with SceneIdOf. Renaming or reordering objects in the
            // hierarchy therefore changes the id, and both sides must have matching hierarchies
            // for a client to find the object.
            nob.SceneId = SceneIdOf(nob);
            SpawnCore(nob, null);
        }

        private void SpawnCore(NetworkObject nob, NetworkConnection owner)
        {
            if (owner != null && !owner.IsValid) owner = null;
            nob.Initialize(NetworkManager, _nextObjectId++, owner);
            Objects.Add(nob);
            nob.Each(b => b.OnStartNetwork());
            nob.Each(b => b.OnStartServer());
            if (owner != null) nob.Each(b => b.OnOwnershipServer(NetworkManager.EmptyConnection));
            if (!Objects.Holds(nob)) return;
            if (NetworkManager.ClientManager.IsHostClient) NetworkManager.ClientManager.StartHostSide(nob);
            if (HasRemotes()) SendToRemotes(SpawnMessage(nob));
        }

        public void Despawn(GameObject go)
        {
            NetworkObject nob = go != null ? go.GetComponent<NetworkObject>() : null;
            Despawn(nob);
        }

        public void Despawn(NetworkObject nob)
        {
            if (nob == null || !nob.IsServerInitialized || nob.Manager.ServerManager != this)
            { Debug.LogWarning($"[FishNet] Can't despawn {(nob == null ? "null" : nob.name)}: it isn't spawned on this server."); return; }
            DespawnCore(nob, true);
        }

        /// <summary>OnStopServer, OnStopClient (host), OnStopNetwork; clients are told; then destroyed (a scene object is disabled).</summary>
        internal void DespawnCore(NetworkObject nob, bool destroy)
        {
            if (!Objects.Holds(nob)) return;
            nob.IsDeinitializing = true;
            nob.Each(b => b.OnStopServer());
            Objects.Remove(nob);
            ClientManager client = NetworkManager.ClientManager;
            if (client.Objects.Holds(nob)) { nob.Each(b => b.OnStopClient()); client.Objects.Remove(nob); }
            nob.Each(b => b.OnStopNetwork());
            if (HasRemotes())
            {
                var w = new Writer();
                w.WriteUInt8Unpacked(Wire.Despawn);
                w.WriteInt32(nob.ObjectId);
                SendToRemotes(w.GetBuffer());
            }
            if (!destroy || nob == null) return;
            if (nob.IsSceneObject) nob.gameObject.SetActive(false);
            else UnityEngine.Object.Destroy(nob.gameObject);
        }

        internal void SetOwner(NetworkObject nob, NetworkConnection owner)
        {
            if (owner != null && !owner.IsValid) owner = null;
            NetworkConnection prev = nob.Owner;
            if (ReferenceEquals(nob.OwnerConnection, owner)) return;
            nob.OwnerConnection = owner;
            nob.Each(b => b.OnOwnershipServer(prev));
            if (NetworkManager.ClientManager.Objects.Holds(nob)) nob.Each(b => b.OnOwnershipClient(prev));
            if (!HasRemotes()) return;
            var w = new Writer();
            w.WriteUInt8Unpacked(Wire.Ownership);
            w.WriteInt32(nob.ObjectId);
            w.WriteInt32(owner?.ClientId ?? -1);
            SendToRemotes(w.GetBuffer());
        }

        internal void SendSyncVar(SyncBase sync)
        {
            // Each SyncVar change goes to remote clients at once as its own message, rather than
            // being gathered and sent on the network tick as FishNet does.
            if (!HasRemotes()) return;
            byte[] value = SyncBytes(sync);
            if (value == null) return;
            NetworkObject nob = sync.Behaviour.NetworkObject;
            var w = new Writer();
            w.WriteUInt8Unpacked(Wire.SyncVar);
            w.WriteInt32(nob.ObjectId);
            w.WriteUInt16((ushort)Array.IndexOf(nob.NetworkBehaviours, sync.Behaviour));
            w.WriteUInt16((ushort)sync.Index);
            w.WriteBytesAndSize(value);
            SendToRemotes(w.GetBuffer());
        }

        /// <summary>Id, owner, (collection, prefab) or scene id, position, rotation and every SyncVar value.</summary>
        private byte[] SpawnMessage(NetworkObject nob)
        {
            var w = new Writer();
            w.WriteUInt8Unpacked(Wire.Spawn);
            w.WriteInt32(nob.ObjectId);
            w.WriteInt32(nob.OwnerConnection?.ClientId ?? -1);
            w.WriteUInt16(nob.SpawnableCollectionId);
            w.WriteUInt16(nob.PrefabId);
            w.WriteUInt64(nob.SceneId);
            w.WriteVector3(nob.transform.position);
            w.WriteQuaternionUnpacked(nob.transform.rotation);
            var values = new List<(int b, int s, byte[] v)>();
            NetworkBehaviour[] behaviours = nob.NetworkBehaviours;
            for (int b = 0; b < behaviours.Length; b++)
                if (behaviours[b] != null)
                    foreach (SyncBase s in behaviours[b].SyncTypes)
                        if (s != null && SyncBytes(s) is byte[] v) values.Add((b, s.Index, v));
            w.WriteInt32(values.Count);
            foreach (var (b, s, v) in values) { w.WriteUInt16((ushort)b); w.WriteUInt16((ushort)s); w.WriteBytesAndSize(v); }
            return w.GetBuffer();
        }

        private static byte[] SyncBytes(SyncBase sync)
        {
            try { var w = new Writer(); sync.WriteValue(w); return w.GetBuffer(); }
            catch (Exception e)
            {
                lock (_unsyncable)
                    if (_unsyncable.Add(sync.GetType())) Debug.LogError($"[FishNet] {sync.GetType()} isn't replicated: {e.Message}");
                return null;
            }
        }

        private bool HasRemotes()
        {
            foreach (NetworkConnection c in Clients.Values) if (c.Stream != null && c.IsAuthenticated) return true;
            return false;
        }

        private void SendToRemotes(byte[] data)
        {
            foreach (NetworkConnection c in Clients.Values) if (c.Stream != null && c.IsAuthenticated) Wire.Send(c.Stream, data);
        }

        /// <summary>Unspawned world objects that aren't prefabs (nor made from one) nor nested in another NetworkObject.</summary>
        internal static bool IsSceneCandidate(NetworkObject nob) =>
            nob != null && !nob.IsSpawned && !nob.IsDeinitializing && nob.PrefabId == NetworkObject.UNSET_PREFABID_VALUE && nob.gameObject.activeInHierarchy
            && (nob.transform.parent == null || nob.transform.parent.GetComponentInParent<NetworkObject>(true) == null);

        /// <summary>A hash of scene name and hierarchy path (names, with an index among same-named siblings).</summary>
        internal static ulong SceneIdOf(NetworkObject nob)
        {
            var path = new StringBuilder();
            for (Transform t = nob.transform; t != null; t = t.parent)
            {
                int same = 0;
                if (t.parent != null)
                    for (int i = 0, n = t.GetSiblingIndex(); i < n; i++) if (t.parent.GetChild(i).name == t.name) same++;
                path.Insert(0, "/" + t.name + "#" + same);
            }
            path.Insert(0, nob.gameObject.scene.name);
            // The path string is hashed with 64-bit FNV-1a. A result of 0 becomes 1, so a scene
            // object never ends up with SceneId 0, the value Spawn gives to prefab instances.
            ulong h = 14695981039346656037UL;
            foreach (char ch in path.ToString()) { h ^= ch; h *= 1099511628211UL; }
            return h == 0 ? 1 : h;
        }

        // ---- broadcasts

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast
            => _handlers.Add<T>(handler, requireAuthentication, (h, c, m, ch) => ((Action<NetworkConnection, T, Channel>)h)(c, m, ch));

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast => _handlers.Remove<T>(handler);

        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started) { Debug.LogWarning($"[FishNet] Can't send {typeof(T).Name}: the server isn't started."); return; }
            if (connection == null || !connection.IsActive) { Debug.LogWarning($"[FishNet] Can't send {typeof(T).Name} to an inactive connection."); return; }
            if (requireAuthenticated && !connection.IsAuthenticated) { Debug.LogWarning($"[FishNet] Can't send {typeof(T).Name} to unauthenticated client {connection.ClientId}."); return; }
            Send(connection, BroadcastHandlers.Encode(message, channel));
        }

        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started) { Debug.LogWarning($"[FishNet] Can't send {typeof(T).Name}: the server isn't started."); return; }
            byte[] data = BroadcastHandlers.Encode(message, channel);
            foreach (NetworkConnection c in Clients.Values)
                if (c.IsActive && (!requireAuthenticated || c.IsAuthenticated)) Send(c, data);
        }

        /// <summary>Over TCP, or queued for the host's own client: either way handled in a later Update.</summary>
        private void Send(NetworkConnection c, byte[] data)
        {
            // The channel is only recorded in the frame. Every message travels over the same TCP
            // stream or host queue, so Channel.Unreliable is delivered reliably and in order here,
            // unlike FishNet.
            if (c.Stream != null) Wire.Send(c.Stream, data);
            else NetworkManager.Inbox.Enqueue(new Inbound { Connection = c, ToServer = false, Data = data });
        }
    }
}

namespace FishNet.Managing
{
    /// <summary>Handlers by broadcast type name. A message is written with GenericWriter&lt;T&gt; and read back with GenericReader&lt;T&gt;.</summary>
    internal sealed class BroadcastHandlers
    {
        private sealed class Entry
        {
            public readonly List<Delegate> Handlers = new List<Delegate>();
            public bool RequireAuthentication;
            public Action<Reader, NetworkConnection, Channel, Delegate[]> Run;
        }

        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

        public static byte[] Encode<T>(T message, Channel channel)
        {
            // Broadcast types also need an explicit GenericWriter<T>.SetWrite, and receivers need
            // GenericReader<T>.SetRead. In FishNet these serializers are generated for the type.
            Action<Writer, T> write = GenericWriter<T>.Write
                ?? throw new InvalidOperationException($"[FishNet] No serializer for broadcast {typeof(T).FullName}: GenericWriter<{typeof(T).Name}>.SetWrite was never called.");
            var body = new Writer();
            write(body, message);
            var w = new Writer();
            w.WriteUInt8Unpacked(Wire.Broadcast);
            w.WriteString(typeof(T).FullName);
            w.WriteUInt8Unpacked((byte)channel);
            w.WriteBytesAndSize(body.GetBuffer());
            return w.GetBuffer();
        }

        public void Add<T>(Delegate handler, bool requireAuthentication, Action<Delegate, NetworkConnection, T, Channel> call)
        {
            if (handler == null) return;
            string key = typeof(T).FullName;
            if (!_entries.TryGetValue(key, out Entry e))
                _entries[key] = e = new Entry
                {
                    Run = (r, sender, channel, handlers) =>
                    {
                        Func<Reader, T> read = GenericReader<T>.Read;
                        if (read == null) { Debug.LogError($"[FishNet] Broadcast {key} dropped: GenericReader<{typeof(T).Name}>.SetRead was never called."); return; }
                        T message = read(r);
                        if (r.Remaining != 0) Debug.LogError($"[FishNet] The reader of {key} left {r.Remaining} of {r.Length} bytes unread.");
                        foreach (Delegate h in handlers)
                            try { call(h, sender, message, channel); }
                            catch (Exception ex) { Debug.LogError($"[FishNet] A {typeof(T).Name} handler threw: {ex}"); }
                    }
                };
            e.RequireAuthentication = requireAuthentication;
            e.Handlers.Add(handler);
        }

        public void Remove<T>(Delegate handler)
        {
            if (handler != null && _entries.TryGetValue(typeof(T).FullName, out Entry e)) e.Handlers.Remove(handler);
        }

        /// <summary>Reads the rest of a Broadcast frame and runs the handlers. sender is null on the client side.</summary>
        public void Dispatch(Reader frame, NetworkConnection sender)
        {
            string key = frame.ReadStringAllocated();
            var channel = (Channel)frame.ReadUInt8Unpacked();
            byte[] body = frame.ReadBytesAndSizeAllocated();
            if (!_entries.TryGetValue(key, out Entry e) || e.Handlers.Count == 0) return;
            if (e.RequireAuthentication && sender != null && !sender.IsAuthenticated) return;
            try { e.Run(new Reader(body) { NetworkManager = frame.NetworkManager }, sender, channel, e.Handlers.ToArray()); }
            catch (Exception ex) { Debug.LogError($"[FishNet] Reading broadcast {key} failed: {ex}"); }
        }
    }
}
