// Stand-in for FishNet's managers (FishNet, FishNet.Managing.*): InstanceFinder, NetworkManager, ServerManager, ClientManager, TimeManager, TransportManager; host mode in one process.
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Object;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;
using FishNet.Object;
using FishNet.Transporting;
using FishNet.Transporting.UTP;
using UnityEngine;

namespace FishNet
{
    /// <summary>Finds the NetworkManager: the first one that woke, else any in the scene.</summary>
    public static class InstanceFinder
    {
        private static NetworkManager _networkManager;

        public static NetworkManager NetworkManager
        {
            get
            {
                if (_networkManager == null)
                {
                    _networkManager = UnityEngine.Object.FindAnyObjectByType<NetworkManager>();
                }

                return _networkManager;
            }
        }

        public static bool IsServerStarted => NetworkManager != null && NetworkManager.IsServerStarted;

        public static ClientManager ClientManager => NetworkManager != null ? NetworkManager.ClientManager : null;

        public static TimeManager TimeManager => NetworkManager != null ? NetworkManager.TimeManager : null;

        internal static void Register(NetworkManager manager)
        {
            if (_networkManager == null)
            {
                _networkManager = manager;
            }
        }

        internal static void Unregister(NetworkManager manager)
        {
            if (ReferenceEquals(_networkManager, manager))
            {
                _networkManager = null;
            }
        }
    }
}

namespace FishNet.Managing
{
    /// <summary>Owns the server, the local client, time and transport; moves their messages once per frame.</summary>
    [DefaultExecutionOrder(-1000)]
    public class NetworkManager : MonoBehaviour
    {
        private ServerManager _serverManager;
        private ClientManager _clientManager;
        private TimeManager _timeManager;
        private TransportManager _transportManager;

        public ServerManager ServerManager
        {
            get
            {
                EnsureManagers();
                return _serverManager;
            }
        }

        public ClientManager ClientManager
        {
            get
            {
                EnsureManagers();
                return _clientManager;
            }
        }

        public TimeManager TimeManager
        {
            get
            {
                EnsureManagers();
                return _timeManager;
            }
        }

        public TransportManager TransportManager
        {
            get
            {
                EnsureManagers();
                return _transportManager;
            }
        }

        public bool IsServerStarted => ServerManager.Started;

        public bool IsClientStarted => ClientManager.Started;

        private void EnsureManagers()
        {
            if (_serverManager != null)
            {
                return;
            }

            _transportManager = new TransportManager(this);
            _timeManager = new TimeManager(this);
            _serverManager = new ServerManager(this);
            _clientManager = new ClientManager(this);
        }

        private void Awake()
        {
            EnsureManagers();
            InstanceFinder.Register(this);
        }

        private void Update()
        {
            ServerManager.Iterate();
            ClientManager.Iterate();
            TimeManager.Iterate(Time.unscaledDeltaTime);
        }

        private void OnDestroy()
        {
            if (_serverManager != null)
            {
                _clientManager.StopConnection();
                _serverManager.StopConnection(true);
            }

            InstanceFinder.Unregister(this);
        }

        // Each handler of an event runs on its own, so one throwing handler does not stop the rest.
        internal void Raise(Action handlers)
        {
            foreach (Action handler in Handlers(handlers))
            {
                Run(handler);
            }
        }

        internal void Raise<T>(Action<T> handlers, T arg)
        {
            foreach (Action<T> handler in Handlers(handlers))
            {
                Run(() => handler(arg));
            }
        }

        internal void Raise<T1, T2>(Action<T1, T2> handlers, T1 arg1, T2 arg2)
        {
            foreach (Action<T1, T2> handler in Handlers(handlers))
            {
                Run(() => handler(arg1, arg2));
            }
        }

        private static IEnumerable<TDelegate> Handlers<TDelegate>(TDelegate handlers) where TDelegate : Delegate
        {
            if (handlers == null)
            {
                yield break;
            }

            foreach (Delegate handler in handlers.GetInvocationList())
            {
                yield return (TDelegate)handler;
            }
        }

        internal void Run(Action message)
        {
            NetworkObject.Guard(this, message);
        }
    }

    public static class NetworkManagerExtensions
    {
        public static void LogWarning(this NetworkManager manager, string message)
        {
            // Every warning is written through Debug.LogWarning, unlike FishNet, where the
            // manager's logging settings can hold a warning back.
            Debug.LogWarning(message);
        }
    }
}

namespace FishNet.Managing.Object
{
    public class ManagedObjects
    {
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();
    }
}

namespace FishNet.Managing.Timing
{
    public class EstimatedTick
    {
        public uint LastRemoteTick { get; internal set; }
    }

    /// <summary>Counts network ticks from frame time while the server or the client runs.</summary>
    public sealed class TimeManager
    {
        // FishNet's default tick rate.
        private const int TickRate = 30;
        private double _accumulated;

        internal TimeManager(NetworkManager networkManager)
        {
            NetworkManager = networkManager;
        }

        public NetworkManager NetworkManager { get; }

        public uint Tick { get; private set; }

        /// <summary>The server's tick as the client last heard it.</summary>
        public EstimatedTick LastPacketTick { get; } = new EstimatedTick();

        public event Action OnPostTick;

        internal void Iterate(float deltaTime)
        {
            if (!NetworkManager.ServerManager.Started && !NetworkManager.ClientManager.Started)
            {
                _accumulated = 0d;
                return;
            }

            _accumulated += deltaTime;
            const double step = 1d / TickRate;
            while (_accumulated >= step)
            {
                _accumulated -= step;
                Tick++;
                NetworkManager.Raise(OnPostTick);
            }
        }
    }
}

namespace FishNet.Managing.Transporting
{
    public sealed class TransportManager
    {
        private readonly NetworkManager _networkManager;
        private Transport _transport;

        internal TransportManager(NetworkManager networkManager)
        {
            _networkManager = networkManager;
        }

        /// <summary>The Transport on the NetworkManager's GameObject; a UnityTransport is added when there is none.</summary>
        public Transport Transport
        {
            get
            {
                if (_transport == null)
                {
                    _transport = _networkManager.GetComponent<Transport>();
                    if (_transport == null)
                    {
                        // With no Transport on the object this stub adds a UnityTransport, whereas
                        // FishNet's TransportManager falls back to adding a Tugboat.
                        _transport = _networkManager.gameObject.AddComponent<UnityTransport>();
                    }
                }

                return _transport;
            }
        }
    }
}

namespace FishNet.Managing.Server
{
    /// <summary>The server: listening, connections, spawned objects and broadcasts.</summary>
    public sealed class ServerManager
    {
        private readonly Dictionary<Type, List<KeyValuePair<Delegate, bool>>> _handlers = new Dictionary<Type, List<KeyValuePair<Delegate, bool>>>();
        private LocalConnectionState _state = LocalConnectionState.Stopped;
        private int _nextClientId;
        private int _nextObjectId;

        internal ServerManager(NetworkManager networkManager)
        {
            NetworkManager = networkManager;
        }

        internal NetworkManager NetworkManager { get; }

        public bool Started => _state == LocalConnectionState.Started;

        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();

        public ManagedObjects Objects { get; } = new ManagedObjects();

        public event Action<ServerConnectionStateArgs> OnServerConnectionState;

        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        /// <summary>Starts listening on the transport's port (or relay allocation); Started follows on the next frame.</summary>
        public bool StartConnection()
        {
            if (_state != LocalConnectionState.Stopped)
            {
                return false;
            }

            Transport transport = NetworkManager.TransportManager.Transport;
            if (!Wire.Listen(this, transport))
            {
                Debug.LogError("Server failed to start: port " + transport.GetPort() + " is already in use.");
                return false;
            }

            _nextClientId = 0;
            _nextObjectId = 0;
            SetState(LocalConnectionState.Starting);
            return true;
        }

        public bool StopConnection(bool sendDisconnectMessage)
        {
            // sendDisconnectMessage is ignored here. Each client is dropped the same way whatever
            // its value, while in FishNet it decides whether clients are told of the shutdown
            // first.
            if (_state == LocalConnectionState.Stopped || _state == LocalConnectionState.Stopping)
            {
                return false;
            }

            SetState(LocalConnectionState.Stopping);
            foreach (NetworkConnection conn in new List<NetworkConnection>(Clients.Values))
            {
                DropConnection(conn);
            }

            foreach (NetworkObject nob in new List<NetworkObject>(Objects.Spawned.Values))
            {
                if (nob == null)
                {
                    continue;
                }

                nob.StopOnServer();
                if (!nob.SceneObject)
                {
                    UnityEngine.Object.Destroy(nob.gameObject);
                }
            }

            Objects.Spawned.Clear();
            Wire.Close(this);
            SetState(LocalConnectionState.Stopped);
            return true;
        }

        /// <summary>Spawns a GameObject that carries a NetworkObject, optionally owned by a client.</summary>
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            if (go == null)
            {
                NetworkManager.LogWarning("Cannot spawn a null GameObject.");
                return;
            }

            if (!Started)
            {
                NetworkManager.LogWarning("Cannot spawn " + go.name + ": the server is not active.");
                return;
            }

            if (EngineLoop.IsTemplate(go))
            {
                Debug.LogError(go.name + " is a prefab: instantiate it first, then spawn the instance.");
                return;
            }

            NetworkObject nob = go.GetComponent<NetworkObject>();
            if (nob == null)
            {
                Debug.LogError(go.name + " cannot be spawned: it has no NetworkObject component.");
                return;
            }

            if (nob.ServerInitialized)
            {
                NetworkManager.LogWarning(go.name + " is already spawned.");
                return;
            }

            bool ownerValid = ownerConnection != null && ownerConnection.IsValid && ownerConnection.Active && ownerConnection.Server == this;
            nob.StartOnServer(this, _nextObjectId++, ownerValid ? ownerConnection : NetworkConnection.Invalid, false);
        }

        /// <summary>Despawns for everyone and destroys the GameObject (scene objects are disabled instead).</summary>
        public void Despawn(NetworkObject networkObject, DespawnType? despawnType = null)
        {
            if (networkObject == null || !networkObject.ServerInitialized || networkObject.Server != this)
            {
                NetworkManager.LogWarning("Cannot despawn an object that is not spawned on this server.");
                return;
            }

            // despawnType is ignored. A scene object is always disabled and any other object is
            // always destroyed, while in FishNet DespawnType.Pool returns the object to the pool
            // instead of destroying it.
            networkObject.StopOnServer();
            if (networkObject.SceneObject)
            {
                networkObject.gameObject.SetActive(false);
            }
            else
            {
                UnityEngine.Object.Destroy(networkObject.gameObject);
            }
        }

        internal void DespawnWithoutDestroy(NetworkObject networkObject)
        {
            networkObject.StopOnServer();
        }

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast
        {
            List<KeyValuePair<Delegate, bool>> list = HandlersOf(typeof(T));
            if (list.FindIndex(h => Equals(h.Key, handler)) < 0)
            {
                list.Add(new KeyValuePair<Delegate, bool>(handler, requireAuthentication));
            }
        }

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast
        {
            HandlersOf(typeof(T)).RemoveAll(h => Equals(h.Key, handler));
        }

        /// <summary>Sends to one client.</summary>
        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started)
            {
                NetworkManager.LogWarning("Cannot send broadcast " + typeof(T).Name + ": the server is not active.");
                return;
            }

            if (connection == null || !connection.Active || connection.Server != this)
            {
                NetworkManager.LogWarning("Cannot send broadcast " + typeof(T).Name + ": the connection is not active.");
                return;
            }

            SendTo(connection, message, requireAuthenticated, channel);
        }

        /// <summary>Sends to every client.</summary>
        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started)
            {
                NetworkManager.LogWarning("Cannot send broadcast " + typeof(T).Name + ": the server is not active.");
                return;
            }

            foreach (NetworkConnection conn in Clients.Values)
            {
                SendTo(conn, message, requireAuthenticated, channel);
            }
        }

        private void SendTo<T>(NetworkConnection conn, T message, bool requireAuthenticated, Channel channel) where T : struct, IBroadcast
        {
            if (requireAuthenticated && !conn.Authenticated)
            {
                return;
            }

            conn.ToClient.Enqueue(() =>
            {
                if (conn.Client != null)
                {
                    conn.Client.ReceiveBroadcast(conn, message, channel);
                }
            });
        }

        internal void ReceiveBroadcast<T>(NetworkConnection conn, T message, Channel channel)
        {
            foreach (KeyValuePair<Delegate, bool> handler in HandlersOf(typeof(T)).ToArray())
            {
                // An unauthenticated sender is not heard by handlers that require authentication.
                if (handler.Value && !conn.Authenticated)
                {
                    continue;
                }

                Action<NetworkConnection, T, Channel> call = (Action<NetworkConnection, T, Channel>)handler.Key;
                NetworkManager.Run(() => call(conn, message, channel));
            }
        }

        private List<KeyValuePair<Delegate, bool>> HandlersOf(Type type)
        {
            if (!_handlers.TryGetValue(type, out List<KeyValuePair<Delegate, bool>> list))
            {
                list = new List<KeyValuePair<Delegate, bool>>();
                _handlers[type] = list;
            }

            return list;
        }

        /// <summary>Per frame: finish starting, then handle what clients sent.</summary>
        internal void Iterate()
        {
            if (_state == LocalConnectionState.Starting)
            {
                _state = LocalConnectionState.Started;
                SpawnSceneObjects();
                NetworkManager.Raise(OnServerConnectionState, new ServerConnectionStateArgs(LocalConnectionState.Started));
            }

            if (_state != LocalConnectionState.Started)
            {
                return;
            }

            foreach (NetworkConnection conn in new List<NetworkConnection>(Clients.Values))
            {
                int pending = conn.ToServer.Count;
                while (pending-- > 0 && conn.Active && conn.ToServer.Count > 0)
                {
                    NetworkManager.Run(conn.ToServer.Dequeue());
                }
            }
        }

        // NetworkObjects already in the scene when the server starts are spawned by it, unowned.
        private void SpawnSceneObjects()
        {
            foreach (NetworkObject nob in UnityEngine.Object.FindObjectsByType<NetworkObject>(FindObjectsSortMode.None))
            {
                if (nob != null && !nob.ServerInitialized)
                {
                    nob.StartOnServer(this, _nextObjectId++, NetworkConnection.Invalid, true);
                }
            }
        }

        /// <summary>A client that reached this server: connection, remote Started, client Started, authentication, then the world.</summary>
        internal void AcceptClient(ClientManager client)
        {
            NetworkConnection conn = new NetworkConnection(_nextClientId++, this, client);
            Clients[conn.ClientId] = conn;
            NetworkManager.Raise(OnRemoteConnectionState, conn, new RemoteConnectionStateArgs(RemoteConnectionState.Started));
            if (!conn.Active)
            {
                return;
            }

            client.Connected(conn);
            if (!conn.Active)
            {
                return;
            }

            // Each accepted client is marked authenticated at once, because this stub has no
            // authenticator step. FishNet waits for its Authenticator's result when one is
            // assigned.
            conn.Authenticated = true;
            foreach (NetworkObject nob in new List<NetworkObject>(Objects.Spawned.Values))
            {
                if (nob != null)
                {
                    nob.QueueSpawnFor(conn);
                }
            }

            client.Authenticated();
        }

        /// <summary>Ends a client's connection: its client stops, the server hears Stopped, its objects are despawned.</summary>
        internal void DropConnection(NetworkConnection conn)
        {
            if (!conn.Active || !Clients.Remove(conn.ClientId))
            {
                return;
            }

            conn.Active = false;
            conn.ToServer.Clear();
            conn.ToClient.Clear();
            if (conn.Client != null && ReferenceEquals(conn.Client.Connection, conn))
            {
                conn.Client.Dropped();
            }

            NetworkManager.Raise(OnRemoteConnectionState, conn, new RemoteConnectionStateArgs(RemoteConnectionState.Stopped));
            foreach (NetworkObject nob in new List<NetworkObject>(Objects.Spawned.Values))
            {
                if (nob != null && nob.ServerInitialized && nob.Owner == conn)
                {
                    Despawn(nob);
                }
            }
        }

        private void SetState(LocalConnectionState state)
        {
            _state = state;
            NetworkManager.Raise(OnServerConnectionState, new ServerConnectionStateArgs(state));
        }
    }
}

namespace FishNet.Managing.Client
{
    /// <summary>The local client: connecting by port or relay, its connection, the objects it sees and broadcasts.</summary>
    public sealed class ClientManager
    {
        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();
        private LocalConnectionState _state = LocalConnectionState.Stopped;
        private float _connectStartedAt;

        internal ClientManager(NetworkManager networkManager)
        {
            NetworkManager = networkManager;
        }

        internal NetworkManager NetworkManager { get; }

        public bool Started => _state == LocalConnectionState.Started;

        /// <summary>This client's connection; an invalid one while not connected.</summary>
        public NetworkConnection Connection { get; private set; } = NetworkConnection.Invalid;

        public ManagedObjects Objects { get; } = new ManagedObjects();

        public event Action<ClientConnectionStateArgs> OnClientConnectionState;

        public event Action OnAuthenticated;

        /// <summary>Connects to the transport's address and port (or its relay allocation); gives up after a timeout.</summary>
        public bool StartConnection()
        {
            if (_state != LocalConnectionState.Stopped)
            {
                return false;
            }

            _connectStartedAt = Time.unscaledTime;
            SetState(LocalConnectionState.Starting);
            return true;
        }

        public bool StartConnection(string address, ushort port)
        {
            Transport transport = NetworkManager.TransportManager.Transport;
            transport.ClientAddress = address;
            transport.SetPort(port);
            return StartConnection();
        }

        public bool StopConnection()
        {
            if (_state == LocalConnectionState.Stopped || _state == LocalConnectionState.Stopping)
            {
                return false;
            }

            bool connected = _state == LocalConnectionState.Started;
            SetState(LocalConnectionState.Stopping);
            if (connected)
            {
                StopObjects();
                NetworkConnection conn = Connection;
                Connection = NetworkConnection.Invalid;
                if (conn.Server != null)
                {
                    conn.Server.DropConnection(conn);
                }
            }

            SetState(LocalConnectionState.Stopped);
            return true;
        }

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            List<Delegate> list = HandlersOf(typeof(T));
            if (!list.Contains(handler))
            {
                list.Add(handler);
            }
        }

        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            HandlersOf(typeof(T)).Remove(handler);
        }

        /// <summary>Sends to the server.</summary>
        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started || !Connection.Active)
            {
                NetworkManager.LogWarning("Cannot send broadcast " + typeof(T).Name + ": the client is not active.");
                return;
            }

            NetworkConnection conn = Connection;
            conn.ToServer.Enqueue(() => conn.Server.ReceiveBroadcast(conn, message, channel));
        }

        internal void ReceiveBroadcast<T>(NetworkConnection conn, T message, Channel channel)
        {
            if (!ReferenceEquals(Connection, conn))
            {
                return;
            }

            foreach (Delegate handler in HandlersOf(typeof(T)).ToArray())
            {
                Action<T, Channel> call = (Action<T, Channel>)handler;
                NetworkManager.Run(() => call(message, channel));
            }
        }

        private List<Delegate> HandlersOf(Type type)
        {
            if (!_handlers.TryGetValue(type, out List<Delegate> list))
            {
                list = new List<Delegate>();
                _handlers[type] = list;
            }

            return list;
        }

        /// <summary>Per frame: try to reach the server while connecting, then handle what the server sent.</summary>
        internal void Iterate()
        {
            if (_state == LocalConnectionState.Starting)
            {
                ServerManager server = Wire.Find(NetworkManager.TransportManager.Transport);
                if (server != null && server.Started)
                {
                    server.AcceptClient(this);
                }
                else if (Time.unscaledTime - _connectStartedAt >= Wire.ConnectTimeout)
                {
                    SetState(LocalConnectionState.Stopped);
                }

                return;
            }

            if (_state != LocalConnectionState.Started)
            {
                return;
            }

            NetworkConnection conn = Connection;
            NetworkManager.TimeManager.LastPacketTick.LastRemoteTick = conn.Server.NetworkManager.TimeManager.Tick;
            int pending = conn.ToClient.Count;
            while (pending-- > 0 && conn.Active && ReferenceEquals(Connection, conn) && conn.ToClient.Count > 0)
            {
                NetworkManager.Run(conn.ToClient.Dequeue());
            }
        }

        internal void Connected(NetworkConnection conn)
        {
            Connection = conn;
            SetState(LocalConnectionState.Started);
        }

        internal void Authenticated()
        {
            NetworkManager.Raise(OnAuthenticated);
        }

        // The server ended this connection.
        internal void Dropped()
        {
            SetState(LocalConnectionState.Stopping);
            StopObjects();
            Connection = NetworkConnection.Invalid;
            SetState(LocalConnectionState.Stopped);
        }

        private void StopObjects()
        {
            foreach (NetworkObject nob in new List<NetworkObject>(Objects.Spawned.Values))
            {
                if (nob != null)
                {
                    nob.StopOnClient();
                }
            }

            Objects.Spawned.Clear();
        }

        private void SetState(LocalConnectionState state)
        {
            _state = state;
            NetworkManager.Raise(OnClientConnectionState, new ClientConnectionStateArgs(state));
        }
    }
}
