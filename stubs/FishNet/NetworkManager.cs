// Stand-in for FishNet: NetworkManager (pumps received messages in its Update), InstanceFinder, TimeManager, prefab collections.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Object;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Object;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        /// <summary>The first live NetworkManager.</summary>
        public static NetworkManager NetworkManager
        {
            get
            {
                foreach (NetworkManager m in NetworkManager.Instances) if (m != null) return m;
                return null;
            }
        }
        public static ServerManager ServerManager => NetworkManager?.ServerManager;
        public static ClientManager ClientManager => NetworkManager?.ClientManager;
        public static TimeManager TimeManager => NetworkManager?.TimeManager;
        public static bool IsServerStarted => NetworkManager?.IsServerStarted ?? false;
        public static bool IsClientStarted => NetworkManager?.IsClientStarted ?? false;
        public static bool IsHostStarted => NetworkManager?.IsHostStarted ?? false;
    }
}

namespace FishNet.Managing
{
    /// <summary>
    /// Add it to a GameObject. Host: <c>ServerManager.StartConnection(port)</c> (port 0: no TCP listener), then
    /// <c>ClientManager.StartConnection()</c> for the host's own client. Another process joins with
    /// <c>ClientManager.StartConnection("127.0.0.1", port)</c>. Everything received is handled in Update.
    /// </summary>
    public sealed class NetworkManager : MonoBehaviour
    {
        private static readonly List<NetworkManager> _instances = new List<NetworkManager>();
        public static IReadOnlyList<NetworkManager> Instances => _instances;
        /// <summary>The owner of unowned objects: an inactive connection with ClientId -1.</summary>
        public static NetworkConnection EmptyConnection { get; } = new NetworkConnection(-1);

        private ServerManager _server;
        private ClientManager _client;
        private TimeManager _time;
        private PrefabObjects _spawnablePrefabs;
        private readonly Dictionary<ushort, PrefabObjects> _runtimePrefabs = new Dictionary<ushort, PrefabObjects>();
        internal readonly ConcurrentQueue<Inbound> Inbox = new ConcurrentQueue<Inbound>();

        /// <summary>
        /// In FishNet, ServerManager, ClientManager and TimeManager are components beside the
        /// NetworkManager; this stub creates plain objects on first access instead.
        /// </summary>
        public ServerManager ServerManager => _server ??= new ServerManager(this);
        public ClientManager ClientManager => _client ??= new ClientManager(this);
        public TimeManager TimeManager => _time ??= new TimeManager();
        public bool IsServerStarted => ServerManager.Started;
        public bool IsClientStarted => ClientManager.Started;
        public bool IsHostStarted => IsServerStarted && IsClientStarted;

        /// <summary>Collection 0, the game's own prefabs.</summary>
        public PrefabObjects SpawnablePrefabs
        {
            get => _spawnablePrefabs ??= ScriptableObject.CreateInstance<SinglePrefabObjects>();
            set { _spawnablePrefabs = value; value?.SetCollectionId(0); }
        }

        public T GetPrefabObjects<T>(ushort spawnableCollectionId, bool createIfMissing) where T : PrefabObjects
        {
            if (spawnableCollectionId == 0) return SpawnablePrefabs as T;
            if (_runtimePrefabs.TryGetValue(spawnableCollectionId, out PrefabObjects found)) return found as T;
            if (!createIfMissing) return null;
            T created = ScriptableObject.CreateInstance<T>();
            created.SetCollectionId(spawnableCollectionId);
            _runtimePrefabs[spawnableCollectionId] = created;
            return created;
        }

        private void Awake()
        {
            if (!_instances.Contains(this)) _instances.Add(this);
        }

        /// <summary>Handles what arrived since the last frame (messages queued meanwhile wait for the next one).</summary>
        private void Update()
        {
            if (!_instances.Contains(this)) _instances.Add(this);
            for (int n = Inbox.Count; n > 0 && Inbox.TryDequeue(out Inbound m); n--)
            {
                try
                {
                    if (m.ToServer) ServerManager.Receive(m);
                    else ClientManager.Receive(m);
                }
                catch (Exception e) { Debug.LogError($"[FishNet] Handling a message failed: {e}"); }
            }
            ClientManager.RetryPendingSpawns();
            // FishNet's TimeManager advances Tick at its configured tick rate; this stub adds one
            // per Update frame while a server or client runs.
            if (IsServerStarted || IsClientStarted) TimeManager.Tick++;
        }

        private void OnDestroy()
        {
            if (_client != null && _client.Started) _client.StopConnection();
            if (_server != null && _server.Started) _server.StopConnection(true);
            _instances.Remove(this);
        }
    }

    /// <summary>One received item: a frame of bytes, or a connection opening or closing.</summary>
    internal struct Inbound
    {
        public NetworkConnection Connection;
        public bool ToServer;
        public byte[] Data;
        public Wire.Event Event;
    }

    /// <summary>Length-prefixed frames over a stream; what a frame holds is written by Server/ClientManager.</summary>
    internal static class Wire
    {
        public enum Event : byte { Message, Connected, Disconnected }
        public const byte Welcome = 1, Broadcast = 2, Spawn = 3, Despawn = 4, SyncVar = 5, Ownership = 6;

        public static void Send(Stream stream, byte[] payload)
        {
            if (stream == null) return;
            try
            {
                lock (stream)
                {
                    stream.Write(BitConverter.GetBytes(payload.Length), 0, 4);
                    stream.Write(payload, 0, payload.Length);
                    stream.Flush();
                }
            }
            catch (Exception) { /* the reader thread reports the closed connection */ }
        }

        /// <summary>A background thread queueing every frame, then a Disconnected event when the stream ends.</summary>
        public static void StartReader(NetworkManager manager, Stream stream, NetworkConnection connection, bool toServer)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    var header = new byte[4];
                    while (ReadExactly(stream, header))
                    {
                        var data = new byte[BitConverter.ToInt32(header, 0)];
                        if (!ReadExactly(stream, data)) break;
                        manager.Inbox.Enqueue(new Inbound { Connection = connection, ToServer = toServer, Data = data });
                    }
                }
                catch (Exception) { }
                manager.Inbox.Enqueue(new Inbound { Connection = connection, ToServer = toServer, Event = Event.Disconnected });
            }) { IsBackground = true, Name = "FishNet stand-in reader" };
            thread.Start();
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            for (int read = 0; read < buffer.Length;)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }
    }
}

namespace FishNet.Managing.Timing
{
    public sealed class TimeManager
    {
        /// <summary>Advances once a frame while a server or client runs.</summary>
        public uint Tick { get; internal set; }
    }
}

namespace FishNet.Managing.Object
{
    public abstract class PrefabObjects : ScriptableObject
    {
        public ushort CollectionId { get; private set; }
        public void SetCollectionId(ushort id) => CollectionId = id;
        public abstract NetworkObject GetObject(bool asServer, int id);
        public abstract int GetObjectCount();
        public abstract void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true);
    }

    /// <summary>Prefab id = index in the list, given on adding.</summary>
    public class SinglePrefabObjects : PrefabObjects
    {
        private readonly List<NetworkObject> _prefabs = new List<NetworkObject>();
        public override int GetObjectCount() => _prefabs.Count;

        public override NetworkObject GetObject(bool asServer, int id)
        {
            if (id >= 0 && id < _prefabs.Count) return _prefabs[id];
            Debug.LogError($"[FishNet] PrefabId {id} is out of range in collection {CollectionId} ({_prefabs.Count} prefabs).");
            return null;
        }

        public override void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true)
        {
            if (networkObject == null || checkForDuplicates && _prefabs.Contains(networkObject)) return;
            _prefabs.Add(networkObject);
            if (!initializeAdded) return;
            networkObject.SpawnableCollectionId = CollectionId;
            networkObject.PrefabId = (ushort)(_prefabs.Count - 1);
        }
    }

    /// <summary>The objects spawned on one side, by ObjectId.</summary>
    public abstract class ManagedObjects
    {
        private readonly Dictionary<int, NetworkObject> _spawned = new Dictionary<int, NetworkObject>();
        public IReadOnlyDictionary<int, NetworkObject> Spawned => _spawned;
        internal void Add(NetworkObject nob) => _spawned[nob.ObjectId] = nob;
        internal void Remove(NetworkObject nob) { if (Holds(nob)) _spawned.Remove(nob.ObjectId); }
        internal bool Holds(NetworkObject nob) => _spawned.TryGetValue(nob.ObjectId, out NetworkObject o) && ReferenceEquals(o, nob);
        internal NetworkObject[] Snapshot() { var a = new NetworkObject[_spawned.Count]; _spawned.Values.CopyTo(a, 0); Array.Sort(a, (x, y) => x.ObjectId.CompareTo(y.ObjectId)); return a; }
        internal void ClearAll() => _spawned.Clear();
    }
}
