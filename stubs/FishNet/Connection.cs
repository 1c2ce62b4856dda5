// Stand-in for FishNet: NetworkConnection, channels, connection states and the broadcast marker.
using System.IO;

namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable = 0, Unreliable = 1 }
    public enum LocalConnectionState : byte { Stopped, Starting, Started, Stopping }
    public enum RemoteConnectionState : byte { Stopped, Started }

    public struct ServerConnectionStateArgs
    {
        public LocalConnectionState ConnectionState; public int TransportIndex;
        public ServerConnectionStateArgs(LocalConnectionState state, int transportIndex) { ConnectionState = state; TransportIndex = transportIndex; }
    }

    public struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState; public int TransportIndex;
        public ClientConnectionStateArgs(LocalConnectionState state, int transportIndex) { ConnectionState = state; TransportIndex = transportIndex; }
    }

    public struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState; public int ConnectionId; public int TransportIndex;
        public RemoteConnectionStateArgs(RemoteConnectionState state, int connectionId, int transportIndex) { ConnectionState = state; ConnectionId = connectionId; TransportIndex = transportIndex; }
    }
}

namespace FishNet.Connection
{
    /// <summary>
    /// One client as the server (or that client itself) sees it. On the host, the server's entry for the
    /// host's own client and ClientManager.Connection are the same object.
    /// </summary>
    public class NetworkConnection
    {
        public int ClientId { get; internal set; } = -1;
        public bool IsActive { get; internal set; }
        public bool IsAuthenticated { get; internal set; }
        /// <summary>This process's own client.</summary>
        public bool IsLocalClient { get; internal set; }
        public bool IsValid => ClientId >= 0;

        internal NetworkConnection(int clientId) { ClientId = clientId; }

        /// <summary>Server side of a remote client: its socket stream (null for the host's own client).</summary>
        internal Stream Stream;

        public override string ToString() => $"Id [{ClientId}]";
    }
}
