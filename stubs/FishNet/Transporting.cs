// Stand-in for FishNet's transport layer (FishNet.Transporting, .Transporting.UTP), NetworkConnection, IBroadcast and ObserverCondition: an in-process wire, no sockets.
using System;
using System.Collections.Generic;
using System.Net;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Object;
using Unity.Services.Relay.Models;
using UnityEngine;

namespace FishNet.Transporting
{
    public enum Channel
    {
        Reliable = 0,
    }

    public enum LocalConnectionState
    {
        Stopped = 0,
        Starting = 1,
        Started = 2,
        Stopping = 3,
    }

    public enum RemoteConnectionState
    {
        Stopped = 0,
        Started = 2,
    }

    public enum IPAddressType
    {
        IPv4 = 0,
    }

    public struct ServerConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;

        public ServerConnectionStateArgs(LocalConnectionState connectionState)
        {
            ConnectionState = connectionState;
        }
    }

    public struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;

        public ClientConnectionStateArgs(LocalConnectionState connectionState)
        {
            ConnectionState = connectionState;
        }
    }

    public struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;

        public RemoteConnectionStateArgs(RemoteConnectionState connectionState)
        {
            ConnectionState = connectionState;
        }
    }

    /// <summary>Base of a transport component: the port, the bind address and the client's target address.</summary>
    public abstract class Transport : MonoBehaviour
    {
        private ushort _port = 7770;
        private string _serverBindAddress = "0.0.0.0";
        private string _clientAddress = "localhost";

        public ushort GetPort() => _port;

        public void SetPort(ushort port)
        {
            _port = port;
        }

        public void SetServerBindAddress(string address, IPAddressType addressType)
        {
            _serverBindAddress = address;
        }

        internal string ServerBindAddress => _serverBindAddress;

        internal string ClientAddress
        {
            get => _clientAddress;
            set => _clientAddress = value;
        }

        // A relay route replaces address and port when set (UTP's relay protocol).
        internal virtual Guid? RelayHost => null;
    }

    /// <summary>The process-wide table of "listening" servers that stands in for sockets.</summary>
    internal static class Wire
    {
        private static readonly Dictionary<ushort, ServerManager> _ports = new Dictionary<ushort, ServerManager>();
        private static readonly Dictionary<Guid, ServerManager> _relays = new Dictionary<Guid, ServerManager>();

        // Seconds a client keeps trying before it gives up, as a real connect attempt would.
        internal const float ConnectTimeout = 8f;

        internal static bool Listen(ServerManager server, Transport transport)
        {
            Guid? relay = transport.RelayHost;
            if (relay.HasValue)
            {
                if (_relays.TryGetValue(relay.Value, out ServerManager other) && other != server)
                {
                    return false;
                }

                _relays[relay.Value] = server;
                return true;
            }

            ushort port = transport.GetPort();
            if (_ports.TryGetValue(port, out ServerManager taken) && taken != server)
            {
                return false;
            }

            _ports[port] = server;
            return true;
        }

        internal static void Close(ServerManager server)
        {
            foreach (KeyValuePair<ushort, ServerManager> pair in new List<KeyValuePair<ushort, ServerManager>>(_ports))
            {
                if (pair.Value == server)
                {
                    _ports.Remove(pair.Key);
                }
            }

            foreach (KeyValuePair<Guid, ServerManager> pair in new List<KeyValuePair<Guid, ServerManager>>(_relays))
            {
                if (pair.Value == server)
                {
                    _relays.Remove(pair.Key);
                }
            }
        }

        /// <summary>The server a client with this transport would reach now, or null when nothing answers.</summary>
        internal static ServerManager Find(Transport transport)
        {
            Guid? relay = transport.RelayHost;
            if (relay.HasValue)
            {
                return _relays.TryGetValue(relay.Value, out ServerManager viaRelay) ? viaRelay : null;
            }

            if (!_ports.TryGetValue(transport.GetPort(), out ServerManager server))
            {
                return null;
            }

            Transport serverTransport = server.NetworkManager.TransportManager.Transport;
            return Accepts(serverTransport.ServerBindAddress, transport.ClientAddress) ? server : null;
        }

        // A server bound to all interfaces answers on every address of this machine; a bound one only on its own.
        private static bool Accepts(string bindAddress, string address)
        {
            if (!IsOwnAddress(address))
            {
                return false;
            }

            if (string.IsNullOrEmpty(bindAddress) || bindAddress == "0.0.0.0" || bindAddress == "::")
            {
                return true;
            }

            if (IsLoopback(bindAddress))
            {
                return IsLoopback(address);
            }

            return SameHost(bindAddress, address);
        }

        private static bool IsLoopback(string address)
        {
            if (string.Equals(address, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return IPAddress.TryParse(address, out IPAddress ip) && IPAddress.IsLoopback(ip);
        }

        private static bool IsOwnAddress(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return false;
            }

            if (IsLoopback(address))
            {
                return true;
            }

            try
            {
                string host = Dns.GetHostName();
                if (string.Equals(address, host, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (!IPAddress.TryParse(address, out IPAddress wanted))
                {
                    return false;
                }

                foreach (IPAddress own in Dns.GetHostAddresses(host))
                {
                    if (own.Equals(wanted))
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // No name service: only loopback counts as this machine.
            }

            return false;
        }

        private static bool SameHost(string a, string b)
        {
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return IPAddress.TryParse(a, out IPAddress ia) && IPAddress.TryParse(b, out IPAddress ib) && ia.Equals(ib);
        }
    }
}

namespace FishNet.Transporting.UTP
{
    /// <summary>Unity Transport: direct address/port, or a Relay allocation that leads to its host's server.</summary>
    public class UnityTransport : Transport
    {
        private bool _useRelay;
        private RelayServerData _relayData;

        public void SetConnectionData(string address, ushort port, string listenAddress = null)
        {
            _useRelay = false;
            ClientAddress = address;
            SetPort(port);
            if (!string.IsNullOrEmpty(listenAddress))
            {
                SetServerBindAddress(listenAddress, IPAddressType.IPv4);
            }
        }

        public void SetRelayServerData(RelayServerData serverData)
        {
            _useRelay = true;
            _relayData = serverData;
        }

        internal override Guid? RelayHost => _useRelay ? _relayData.HostAllocationId : (Guid?)null;
    }
}

namespace FishNet.Connection
{
    using FishNet.Transporting;

    /// <summary>One client as the server sees it; in this process the same object is the client's own connection.</summary>
    public class NetworkConnection
    {
        // The connection FishNet hands out where there is none (unowned objects, a stopped client).
        internal static readonly NetworkConnection Invalid = new NetworkConnection(-1, null, null);

        // Messages in flight, in send order: reliable and ordered like FishNet's reliable channel.
        internal readonly Queue<Action> ToServer = new Queue<Action>();
        internal readonly Queue<Action> ToClient = new Queue<Action>();

        internal NetworkConnection(int clientId, ServerManager server, ClientManager client)
        {
            ClientId = clientId;
            Server = server;
            Client = client;
            Active = server != null;
        }

        public int ClientId { get; }

        public bool IsValid => ClientId >= 0;

        /// <summary>True for the host's own client (the client of the NetworkManager that runs the server).</summary>
        public bool IsLocalClient => Client != null && Server != null && Client.NetworkManager == Server.NetworkManager;

        internal ServerManager Server { get; }
        internal ClientManager Client { get; }
        internal bool Active { get; set; }
        internal bool Authenticated { get; set; }

        /// <summary>Ends this client's connection; without immediately, what was already sent arrives first.</summary>
        public void Disconnect(bool immediately)
        {
            if (!Active || Server == null)
            {
                return;
            }

            if (immediately)
            {
                Server.DropConnection(this);
                return;
            }

            ToClient.Enqueue(() => Server.DropConnection(this));
        }

        public static bool operator ==(NetworkConnection a, NetworkConnection b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (a is null || b is null)
            {
                return false;
            }

            return a.ClientId == b.ClientId && (a.Server == b.Server || !a.IsValid);
        }

        public static bool operator !=(NetworkConnection a, NetworkConnection b) => !(a == b);

        public override bool Equals(object obj) => obj is NetworkConnection other && this == other;

        public override int GetHashCode() => ClientId;

        public override string ToString() => "Id [" + ClientId + "]";
    }
}

namespace FishNet.Broadcast
{
    /// <summary>Marks a struct that may be sent as a broadcast.</summary>
    public interface IBroadcast
    {
    }
}

namespace FishNet.Observing
{
    using FishNet.Connection;

    public enum ObserverConditionType
    {
        Timed = 1,
    }

    /// <summary>A rule deciding whether a connection observes an object; in host mode everything is observed.</summary>
    public abstract class ObserverCondition : ScriptableObject
    {
        private NetworkObject _networkObject;

        public virtual void Initialize(NetworkObject networkObject)
        {
            _networkObject = networkObject;
        }

        public abstract bool ConditionMet(NetworkConnection connection, bool currentlyAdded, out bool notProcessed);

        public abstract ObserverConditionType GetConditionType();
    }
}

namespace GameKit.Dependencies.Utilities
{
    // The scripts import this namespace of FishNet's utilities without calling into it.
    internal static class NamespaceMarker
    {
    }
}
