// Stand-in for FishNet: NetworkObject, NetworkBehaviour (spawn/ownership state and callbacks) and SyncVar<T>.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using UnityEngine;

namespace FishNet.Object
{
    public sealed class NetworkObject : MonoBehaviour
    {
        public const ushort UNSET_PREFABID_VALUE = ushort.MaxValue;

        [SerializeField] private ushort _spawnableCollectionId;
        [SerializeField] private ushort _prefabId = UNSET_PREFABID_VALUE;
        [SerializeField] private ulong _assetPathHash;

        public ushort SpawnableCollectionId { get => _spawnableCollectionId; internal set => _spawnableCollectionId = value; }
        public ushort PrefabId { get => _prefabId; internal set => _prefabId = value; }
        public ulong AssetPathHash => _assetPathHash;
        private void SetAssetPathHash(ulong value) => _assetPathHash = value;

        /// <summary>Set when spawned as a scene object (an object of the world, not of a prefab): a hash of its scene path.</summary>
        public ulong SceneId { get; internal set; }
        public bool IsSceneObject => SceneId != 0;

        public int ObjectId { get; internal set; } = -1;
        public bool IsDeinitializing { get; internal set; }

        // Runtime state. The Instantiate copy carries these over too, so "spawned" is checked against the managers.
        internal NetworkManager Manager;
        internal NetworkConnection OwnerConnection;
        private NetworkBehaviour[] _behaviours;

        public NetworkBehaviour[] NetworkBehaviours => _behaviours ??= GetComponentsInChildren<NetworkBehaviour>(true);
        public NetworkManager NetworkManager => Manager != null ? Manager : InstanceFinder.NetworkManager;
        public ServerManager ServerManager => NetworkManager?.ServerManager;
        public ClientManager ClientManager => NetworkManager?.ClientManager;

        public bool IsServerInitialized => Manager != null && Manager.ServerManager.Objects.Holds(this);
        public bool IsClientInitialized => Manager != null && Manager.ClientManager.Objects.Holds(this);
        public bool IsHostInitialized => IsServerInitialized && IsClientInitialized;
        public bool IsSpawned => IsServerInitialized || IsClientInitialized;

        public NetworkConnection Owner => IsSpawned && OwnerConnection != null ? OwnerConnection : NetworkManager.EmptyConnection;
        public int OwnerId => Owner.ClientId;
        public bool IsOwner => IsClientInitialized && Owner.IsLocalClient;

        public void Despawn() => (IsServerInitialized ? Manager.ServerManager : InstanceFinder.ServerManager)?.Despawn(this);
        public void GiveOwnership(NetworkConnection newOwner)
        {
            if (!IsServerInitialized) { Debug.LogWarning($"[FishNet] Can't give ownership of {name}: it isn't spawned on a server."); return; }
            Manager.ServerManager.SetOwner(this, newOwner);
        }
        public void RemoveOwnership() => GiveOwnership(null);

        /// <summary>Binds the behaviours and their SyncVars; run on each spawn (server or client side).</summary>
        internal void Initialize(NetworkManager manager, int objectId, NetworkConnection owner)
        {
            Manager = manager; ObjectId = objectId; OwnerConnection = owner; IsDeinitializing = false;
            _behaviours = GetComponentsInChildren<NetworkBehaviour>(true);
            foreach (NetworkBehaviour b in _behaviours) b.Bind(this);
        }

        internal void Each(Action<NetworkBehaviour> call)
        {
            foreach (NetworkBehaviour b in NetworkBehaviours)
                if (b != null)
                    try { call(b); }
                    catch (Exception e) { Debug.LogError($"[FishNet] {b.GetType().Name} on {name} threw: {e}"); }
        }

        /// <summary>FishNet despawns an object destroyed while spawned.</summary>
        private void OnDestroy()
        {
            if (Manager == null) return;
            if (IsServerInitialized) Manager.ServerManager.DespawnCore(this, false);
            else if (IsClientInitialized) Manager.ClientManager.Unspawn(this, false);
        }

        /// <summary>A world object that a server start missed spawns when it first runs.</summary>
        private void Start()
        {
            NetworkManager m = InstanceFinder.NetworkManager;
            if (m != null && m.ServerManager.Started && ServerManager.IsSceneCandidate(this)) m.ServerManager.SpawnSceneObject(this);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkObject _networkObject;
        private SyncBase[] _syncTypes = new SyncBase[0];
        private static readonly Dictionary<Type, FieldInfo[]> SyncFields = new Dictionary<Type, FieldInfo[]>();

        public NetworkObject NetworkObject
        {
            get
            {
                if (_networkObject == null) _networkObject = GetComponent<NetworkObject>() ?? GetComponentInParent<NetworkObject>(true);
                return _networkObject;
            }
        }

        private NetworkObject Nob => NetworkObject;
        public NetworkManager NetworkManager => Nob != null ? Nob.NetworkManager : InstanceFinder.NetworkManager;
        public ServerManager ServerManager => NetworkManager?.ServerManager;
        public ClientManager ClientManager => NetworkManager?.ClientManager;
        public TimeManager TimeManager => NetworkManager?.TimeManager;
        public int ObjectId => Nob != null ? Nob.ObjectId : -1;
        public bool IsSpawned => Nob != null && Nob.IsSpawned;
        public bool IsServerInitialized => Nob != null && Nob.IsServerInitialized;
        public bool IsClientInitialized => Nob != null && Nob.IsClientInitialized;
        public bool IsHostInitialized => Nob != null && Nob.IsHostInitialized;
        public bool IsServerStarted => NetworkManager?.IsServerStarted ?? false;
        public bool IsClientStarted => NetworkManager?.IsClientStarted ?? false;
        public bool IsDeinitializing => Nob != null && Nob.IsDeinitializing;
        public bool IsOwner => Nob != null && Nob.IsOwner;
        public NetworkConnection Owner => Nob != null ? Nob.Owner : NetworkManager.EmptyConnection;
        public int OwnerId => Owner.ClientId;
        public NetworkConnection LocalConnection => ClientManager?.Connection ?? NetworkManager.EmptyConnection;

        public void Despawn() => Nob?.Despawn();
        public void GiveOwnership(NetworkConnection newOwner) => Nob?.GiveOwnership(newOwner);
        public void RemoveOwnership() => Nob?.RemoveOwnership();

        public virtual void OnStartNetwork() { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopNetwork() { }
        public virtual void OnStopServer() { }
        public virtual void OnStopClient() { }
        public virtual void OnOwnershipServer(NetworkConnection prevOwner) { }
        public virtual void OnOwnershipClient(NetworkConnection prevOwner) { }

        internal SyncBase[] SyncTypes => _syncTypes;

        /// <summary>Finds this behaviour's SyncVar fields (base class first, in declaration order) and binds them.</summary>
        internal void Bind(NetworkObject nob)
        {
            _networkObject = nob;
            Type type = GetType();
            if (!SyncFields.TryGetValue(type, out FieldInfo[] fields))
            {
                var list = new List<FieldInfo>();
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType) chain.Insert(0, t);
                foreach (Type t in chain)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => typeof(SyncBase).IsAssignableFrom(f.FieldType)).OrderBy(f => f.MetadataToken));
                SyncFields[type] = fields = list.ToArray();
            }
            _syncTypes = new SyncBase[fields.Length];
            for (int i = 0; i < fields.Length; i++)
                if (fields[i].GetValue(this) is SyncBase s) { s.Behaviour = this; s.Index = i; _syncTypes[i] = s; }
        }
    }
}

namespace FishNet.Object.Synchronizing
{
    /// <summary>A value the server replicates to clients: with the spawn and on every change.</summary>
    [Serializable]
    public abstract class SyncBase
    {
        internal NetworkBehaviour Behaviour;
        internal int Index;
        internal abstract void WriteValue(Writer writer);
        internal abstract void ReadValue(Reader reader);
    }

    [Serializable]
    public class SyncVar<T> : SyncBase
    {
        public delegate void OnChanged(T prev, T next, bool asServer);
        /// <summary>On the server (asServer true), on the host's client and on remote clients (asServer false).</summary>
        public event OnChanged OnChange;

        private T _value;
        public SyncVar() { }
        public SyncVar(T initialValue) { _value = initialValue; }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                T prev = _value;
                _value = value;
                bool server = Behaviour != null && Behaviour.IsServerInitialized, client = Behaviour != null && Behaviour.IsClientInitialized;
                if (server || !client) OnChange?.Invoke(prev, value, true);
                if (client) OnChange?.Invoke(prev, value, false);
                // FishNet marks changed SyncVars dirty and sends them on a later tick; this stub
                // sends each change to clients as soon as it is set.
                if (server) Behaviour.NetworkObject.Manager.ServerManager.SendSyncVar(this);
            }
        }

        public void SetInitialValues(T value) => _value = value;

        internal override void WriteValue(Writer writer) => writer.Write(_value);

        internal override void ReadValue(Reader reader)
        {
            T next = reader.Read<T>();
            if (EqualityComparer<T>.Default.Equals(_value, next)) return;
            T prev = _value;
            _value = next;
            OnChange?.Invoke(prev, next, false);
        }

        public override string ToString() => _value?.ToString() ?? "null";
    }
}
