// Stand-in for FishNet: ClientManager (the host's own client, or a TCP client of a host in another process).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Client
{
    public sealed class ClientObjects : ManagedObjects { }

    public sealed class ClientManager
    {
        public NetworkManager NetworkManager { get; }
        public bool Started { get; private set; }
        /// <summary>This client's connection: ClientId and IsAuthenticated once the server welcomed it.</summary>
        public NetworkConnection Connection { get; private set; } = NetworkManager.EmptyConnection;
        public ClientObjects Objects { get; } = new ClientObjects();
        /// <summary>The connections this client has heard of (owners of objects), by ClientId.</summary>
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
        public event Action<ClientConnectionStateArgs> OnClientConnectionState;
        public event Action OnAuthenticated;

        internal bool IsHostClient { get; private set; }
        private Stream _stream;
        private readonly BroadcastHandlers _handlers = new BroadcastHandlers();
        private readonly List<byte[]> _pendingSpawns = new List<byte[]>();
        private readonly HashSet<int> _warned = new HashSet<int>();

        internal ClientManager(NetworkManager manager) { NetworkManager = manager; }

        /// <summary>The host's own client: needs this NetworkManager's server started.</summary>
        public bool StartConnection()
        {
            if (Started) { Debug.LogWarning("[FishNet] The client is already started."); return false; }
            Server.ServerManager server = NetworkManager.ServerManager;
            // FishNet's StartConnection() starts the client through the transport whether or not a
            // server runs in this process; this stub refuses unless this process's server is
            // started.
            if (!server.Started)
            { Debug.LogError("[FishNet] StartConnection() needs this process's server started; join another process with StartConnection(address, port)."); return false; }
            Connection = new NetworkConnection(server.NextClientId()) { IsActive = true, IsAuthenticated = true, IsLocalClient = true };
            IsHostClient = Started = true;
            // FishNet reports the Starting state before Started; this stub raises only Started.
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(LocalConnectionState.Started, 0));
            server.AddHostClient(Connection);
            foreach (NetworkObject nob in server.Objects.Snapshot()) StartHostSide(nob);
            OnAuthenticated?.Invoke();
            return true;
        }

        /// <summary>Joins a host over TCP (retrying for up to 5 s while it comes up). Spawns and broadcasts arrive in later Updates.</summary>
        public bool StartConnection(string address, ushort port)
        {
            if (NetworkManager.ServerManager.Started) return StartConnection();
            if (Started) { Debug.LogWarning("[FishNet] The client is already started."); return false; }
            TcpClient tcp = null;
            // FishNet's StartConnection(address, port) returns at once and connects in the
            // background; this stub blocks the calling thread, retrying every 100 ms for up to 5
            // s.
            DateTime until = DateTime.UtcNow.AddSeconds(5);
            while (tcp == null)
            {
                try { tcp = new TcpClient(); tcp.Connect(address, port); }
                catch (SocketException e)
                {
                    tcp.Dispose();
                    tcp = null;
                    if (DateTime.UtcNow > until) { Debug.LogError($"[FishNet] Can't connect to {address}:{port}: {e.Message}"); return false; }
                    Thread.Sleep(100);
                }
            }
            tcp.NoDelay = true;
            _stream = tcp.GetStream();
            Connection = new NetworkConnection(-1) { IsActive = true, IsLocalClient = true };
            Started = true;
            IsHostClient = false;
            Wire.StartReader(NetworkManager, _stream, Connection, false);
            Debug.Log($"[FishNet] Connected to {address}:{port}.");
            // As in the host path, this stub raises Started alone, and only after the socket has
            // connected, where FishNet would report Starting first.
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(LocalConnectionState.Started, 0));
            return true;
        }

        /// <summary>OnStopClient for every object; a remote client destroys its copies (disables scene objects).</summary>
        public bool StopConnection()
        {
            if (!Started) return false;
            foreach (NetworkObject nob in Objects.Snapshot()) Unspawn(nob, !IsHostClient);
            _pendingSpawns.Clear();
            if (IsHostClient) NetworkManager.ServerManager.Dropped(Connection);
            else { _stream?.Close(); _stream = null; Debug.Log("[FishNet] Client stopped."); }
            Connection.IsActive = Connection.IsAuthenticated = false;
            Started = IsHostClient = false;
            Clients.Clear();
            // FishNet reports the Stopping state before Stopped; this stub raises only Stopped.
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(LocalConnectionState.Stopped, 0));
            return true;
        }

        internal void StartHostSide(NetworkObject nob)
        {
            if (Objects.Holds(nob)) return;
            Objects.Add(nob);
            nob.Each(b => b.OnStartClient());
            if (nob.OwnerConnection != null) nob.Each(b => b.OnOwnershipClient(NetworkManager.EmptyConnection));
        }

        internal void Unspawn(NetworkObject nob, bool destroy)
        {
            if (!Objects.Holds(nob)) return;
            bool remoteCopy = !nob.IsServerInitialized;
            if (remoteCopy) nob.IsDeinitializing = true;
            nob.Each(b => b.OnStopClient());
            Objects.Remove(nob);
            if (!remoteCopy) return;
            nob.Each(b => b.OnStopNetwork());
            if (!destroy || nob == null) return;
            if (nob.IsSceneObject) nob.gameObject.SetActive(false);
            else UnityEngine.Object.Destroy(nob.gameObject);
        }

        internal NetworkConnection ConnectionOf(int clientId)
        {
            if (clientId < 0) return null;
            if (clientId == Connection.ClientId) return Connection;
            if (IsHostClient && NetworkManager.ServerManager.Clients.TryGetValue(clientId, out NetworkConnection c)) return c;
            if (!Clients.TryGetValue(clientId, out c)) Clients[clientId] = c = new NetworkConnection(clientId) { IsActive = true, IsAuthenticated = true };
            return c;
        }

        internal void Receive(Inbound m)
        {
            if (!Started || m.Connection != Connection) return;
            if (m.Event == Wire.Event.Disconnected) { Debug.Log("[FishNet] The server closed the connection."); StopConnection(); return; }
            var r = new Reader(m.Data) { NetworkManager = NetworkManager };
            switch (r.ReadUInt8Unpacked())
            {
                case Wire.Welcome:
                    Connection.ClientId = r.ReadInt32();
                    Connection.IsAuthenticated = true;
                    OnAuthenticated?.Invoke();
                    break;
                case Wire.Broadcast:
                    _handlers.Dispatch(r, null);
                    break;
                case Wire.Spawn:
                    if (!TrySpawn(m.Data)) _pendingSpawns.Add(m.Data);
                    break;
                case Wire.Despawn:
                {
                    int id = r.ReadInt32();
                    _pendingSpawns.RemoveAll(d => BitConverter.ToInt32(d, 1) == id);
                    if (Objects.Spawned.TryGetValue(id, out NetworkObject nob)) Unspawn(nob, true);
                    break;
                }
                case Wire.SyncVar:
                {
                    int id = r.ReadInt32(), b = r.ReadUInt16(), s = r.ReadUInt16();
                    if (Objects.Spawned.TryGetValue(id, out NetworkObject nob)) ApplySync(nob, b, s, r.ReadBytesAndSizeAllocated());
                    break;
                }
                case Wire.Ownership:
                {
                    int id = r.ReadInt32(), owner = r.ReadInt32();
                    if (!Objects.Spawned.TryGetValue(id, out NetworkObject nob)) break;
                    NetworkConnection prev = nob.Owner;
                    nob.OwnerConnection = ConnectionOf(owner);
                    nob.Each(x => x.OnOwnershipClient(prev));
                    break;
                }
            }
        }

        /// <summary>Spawns queued until their prefab is registered or their scene object exists here.</summary>
        internal void RetryPendingSpawns()
        {
            if (_pendingSpawns.Count == 0) return;
            foreach (byte[] data in _pendingSpawns.ToArray())
                if (!Started || TrySpawn(data)) _pendingSpawns.Remove(data);
        }

        /// <summary>Instantiates this client's own registered prefab (or finds the scene object), applies SyncVars, runs OnStartClient.</summary>
        private bool TrySpawn(byte[] data)
        {
            var r = new Reader(data) { NetworkManager = NetworkManager };
            r.ReadUInt8Unpacked();
            int id = r.ReadInt32(), ownerId = r.ReadInt32();
            ushort collectionId = r.ReadUInt16(), prefabId = r.ReadUInt16();
            ulong sceneId = r.ReadUInt64();
            Vector3 position = r.ReadVector3();
            Quaternion rotation = r.ReadQuaternionUnpacked();
            if (Objects.Spawned.ContainsKey(id)) return true;
            NetworkObject nob;
            if (sceneId != 0)
            {
                nob = FindSceneObject(sceneId);
                if (nob == null) return Pending(id, $"no scene object with id {sceneId} here yet");
                if (!nob.gameObject.activeSelf) nob.gameObject.SetActive(true);
            }
            else
            {
                PrefabObjects collection = NetworkManager.GetPrefabObjects<PrefabObjects>(collectionId, false);
                if (collection == null || prefabId >= collection.GetObjectCount() || collection.GetObject(false, prefabId) == null)
                    return Pending(id, $"no prefab {prefabId} in spawnable collection {collectionId} here yet");
                nob = UnityEngine.Object.Instantiate(collection.GetObject(false, prefabId), position, rotation);
            }
            nob.SceneId = sceneId;
            nob.Initialize(NetworkManager, id, ConnectionOf(ownerId));
            Objects.Add(nob);
            for (int i = 0, n = r.ReadInt32(); i < n; i++) ApplySync(nob, r.ReadUInt16(), r.ReadUInt16(), r.ReadBytesAndSizeAllocated());
            nob.Each(b => b.OnStartNetwork());
            nob.Each(b => b.OnStartClient());
            if (ownerId >= 0) nob.Each(b => b.OnOwnershipClient(NetworkManager.EmptyConnection));
            return true;
        }

        private bool Pending(int id, string why)
        {
            if (_warned.Add(id)) Debug.LogWarning($"[FishNet] Object {id} from the server waits: {why}.");
            return false;
        }

        private static NetworkObject FindSceneObject(ulong sceneId)
        {
            foreach (NetworkObject nob in UnityEngine.Object.FindObjectsByType<NetworkObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (!nob.IsSpawned && nob.PrefabId == NetworkObject.UNSET_PREFABID_VALUE && Server.ServerManager.SceneIdOf(nob) == sceneId) return nob;
            return null;
        }

        private void ApplySync(NetworkObject nob, int behaviour, int index, byte[] value)
        {
            NetworkBehaviour[] behaviours = nob.NetworkBehaviours;
            if (behaviour >= behaviours.Length || behaviours[behaviour] == null || index >= behaviours[behaviour].SyncTypes.Length) return;
            try { behaviours[behaviour].SyncTypes[index]?.ReadValue(new Reader(value) { NetworkManager = NetworkManager }); }
            catch (Exception e) { Debug.LogError($"[FishNet] Reading a SyncVar of {nob.name} failed: {e.Message}"); }
        }

        // ---- broadcasts

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
            => _handlers.Add<T>(handler, false, (h, c, m, ch) => ((Action<T, Channel>)h)(m, ch));

        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast => _handlers.Remove<T>(handler);

        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started) { Debug.LogWarning($"[FishNet] Can't send {typeof(T).Name} to the server: the client isn't started."); return; }
            byte[] data = BroadcastHandlers.Encode(message, channel);
            if (IsHostClient) NetworkManager.Inbox.Enqueue(new Inbound { Connection = Connection, ToServer = true, Data = data });
            else Wire.Send(_stream, data);
        }
    }
}
