// Stand-in for FishNet's networked objects (FishNet.Object, .Object.Delegating): NetworkObject, NetworkBehaviour, RPC attributes and the generated-RPC plumbing.
using System;
using System.Collections.Generic;
using System.Reflection;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Object.Delegating;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Object.Delegating
{
    public delegate void ServerRpcDelegate(PooledReader reader, Channel channel, NetworkConnection sender);

    public delegate void ClientRpcDelegate(PooledReader reader, Channel channel);
}

namespace FishNet.Object
{
    /// <summary>
    /// Only Destroy is defined in this stub; FishNet's DespawnType also has Pool, which sends the
    /// object back to the object pool instead of destroying it.
    /// </summary>
    public enum DespawnType
    {
        Destroy = 0,
    }

    public enum DataOrderType
    {
        Default = 0,
    }

    /// <summary>In this process the marked method runs as a plain call; the attribute only records intent.</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
    public class ServerRpcAttribute : Attribute
    {
    }

    /// <summary>
    /// This stub's attribute carries only BufferLast and ExcludeOwner; FishNet's
    /// ObserversRpcAttribute also has options such as ExcludeServer and RunLocally, so code that
    /// sets those will not compile against this stub.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
    public class ObserversRpcAttribute : Attribute
    {
        public bool BufferLast;
        public bool ExcludeOwner;
    }

    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
    public class TargetRpcAttribute : Attribute
    {
    }

    /// <summary>The networked identity of a GameObject: id, owner, and whether the server and the local client have it.</summary>
    public class NetworkObject : MonoBehaviour
    {
        private int _objectId = -1;
        private NetworkConnection _owner;
        private List<NetworkBehaviour> _behaviours = new List<NetworkBehaviour>();

        internal NetworkManager Manager;
        internal ServerManager Server;
        internal ClientManager Client;
        internal bool ServerInitialized;
        internal bool ClientInitialized;
        internal bool SceneObject;
        // Bumped at every spawn so messages for an earlier life of the object are dropped.
        internal int Generation;
        private bool _stopping;

        public int ObjectId => _objectId;

        public NetworkConnection Owner => _owner ?? NetworkConnection.Invalid;

        public bool IsSpawned => ServerInitialized || ClientInitialized;

        public void Despawn(DespawnType? despawnType = null)
        {
            if (!ServerInitialized || Server == null)
            {
                Debug.LogWarning("Cannot despawn " + name + ": it is not spawned on the server.");
                return;
            }

            Server.Despawn(this, despawnType);
        }

        internal static NetworkObject Nearest(Component component)
        {
            for (Transform t = component.transform; t != null; t = t.parent)
            {
                NetworkObject nob = t.GetComponent<NetworkObject>();
                if (nob != null)
                {
                    return nob;
                }
            }

            return null;
        }

        /// <summary>Server side of a spawn: clients are told first, then OnStartNetwork/OnStartServer run.</summary>
        internal void StartOnServer(ServerManager server, int objectId, NetworkConnection owner, bool sceneObject)
        {
            CollectBehaviours();
            foreach (NetworkBehaviour b in _behaviours)
            {
                b.EnsureNetworkInitialized();
            }

            Server = server;
            Manager = server.NetworkManager;
            _objectId = objectId;
            _owner = owner;
            SceneObject = sceneObject;
            Generation++;
            ServerInitialized = true;
            server.Objects.Spawned[objectId] = this;

            // The spawn goes out before the start callbacks, so what they send arrives after it.
            foreach (NetworkConnection conn in new List<NetworkConnection>(server.Clients.Values))
            {
                if (conn.Authenticated)
                {
                    QueueSpawnFor(conn);
                }
            }

            if (!ClientInitialized)
            {
                Each(b => b.OnStartNetwork());
            }

            Each(b => b.OnStartServer());
        }

        /// <summary>Server side of a despawn; the local client loses the object at the same moment.</summary>
        internal void StopOnServer()
        {
            if (_stopping || !ServerInitialized)
            {
                return;
            }

            _stopping = true;
            try
            {
                Each(b => b.OnStopServer());
                ServerInitialized = false;
                if (Server != null && Server.Objects.Spawned.TryGetValue(_objectId, out NetworkObject listed) && ReferenceEquals(listed, this))
                {
                    Server.Objects.Spawned.Remove(_objectId);
                }

                foreach (NetworkBehaviour b in _behaviours)
                {
                    b.ClearBuffered();
                }

                if (ClientInitialized)
                {
                    StopOnClient();
                }
                else
                {
                    Each(b => b.OnStopNetwork());
                }
            }
            finally
            {
                _stopping = false;
            }
        }

        internal void QueueSpawnFor(NetworkConnection conn)
        {
            int generation = Generation;
            object[][] syncs = new object[_behaviours.Count][];
            List<KeyValuePair<uint, byte[]>>[] buffered = new List<KeyValuePair<uint, byte[]>>[_behaviours.Count];
            for (int i = 0; i < _behaviours.Count; i++)
            {
                syncs[i] = _behaviours[i].CaptureSyncs();
                buffered[i] = _behaviours[i].CaptureBuffered();
            }

            conn.ToClient.Enqueue(() =>
            {
                if (this == null || Generation != generation || !ServerInitialized || ClientInitialized || conn.Client == null)
                {
                    return;
                }

                StartOnClient(conn.Client, syncs, buffered);
            });
        }

        private void StartOnClient(ClientManager client, object[][] syncs, List<KeyValuePair<uint, byte[]>>[] buffered)
        {
            Client = client;
            ClientInitialized = true;
            client.Objects.Spawned[_objectId] = this;
            if (!ServerInitialized)
            {
                Each(b => b.OnStartNetwork());
            }

            for (int i = 0; i < _behaviours.Count; i++)
            {
                NetworkBehaviour b = _behaviours[i];
                Guard(b, () => b.StartSyncsForClient(syncs[i]));
            }

            Each(b => b.OnStartClient());
            for (int i = 0; i < _behaviours.Count; i++)
            {
                _behaviours[i].Replay(buffered[i]);
            }
        }

        internal void StopOnClient()
        {
            if (!ClientInitialized)
            {
                return;
            }

            Each(b => b.OnStopClient());
            ClientInitialized = false;
            if (Client != null && Client.Objects.Spawned.TryGetValue(_objectId, out NetworkObject listed) && ReferenceEquals(listed, this))
            {
                Client.Objects.Spawned.Remove(_objectId);
            }

            Client = null;
            if (!ServerInitialized)
            {
                Each(b => b.OnStopNetwork());
            }
        }

        private void CollectBehaviours()
        {
            _behaviours = new List<NetworkBehaviour>();
            Collect(transform);
        }

        // Behaviours under a nested NetworkObject belong to that one.
        private void Collect(Transform t)
        {
            NetworkObject here = t.GetComponent<NetworkObject>();
            if (here != null && !ReferenceEquals(here, this))
            {
                return;
            }

            _behaviours.AddRange(t.GetComponents<NetworkBehaviour>());
            for (int i = 0; i < t.childCount; i++)
            {
                Collect(t.GetChild(i));
            }
        }

        private void Each(Action<NetworkBehaviour> call)
        {
            foreach (NetworkBehaviour b in _behaviours.ToArray())
            {
                if (b != null)
                {
                    Guard(b, () => call(b));
                }
            }
        }

        // A throwing callback is logged like Unity logs it and does not stop the others.
        internal static void Guard(UnityEngine.Object context, Action call)
        {
            try
            {
                call();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex, context);
            }
        }

        private void OnDestroy()
        {
            // Destroying a spawned object despawns it, as FishNet does.
            if (ServerInitialized && Server != null)
            {
                Server.DespawnWithoutDestroy(this);
            }
            else if (ClientInitialized)
            {
                StopOnClient();
            }
        }
    }

    /// <summary>Base of every networked script: spawn state, ownership, callbacks, SyncVars and generated RPCs.</summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkObject _networkObject;
        private bool _networkInitialized;
        private readonly List<SyncBase> _syncs = new List<SyncBase>();
        private readonly Dictionary<uint, ServerRpcDelegate> _serverRpcs = new Dictionary<uint, ServerRpcDelegate>();
        private readonly Dictionary<uint, ClientRpcDelegate> _clientRpcs = new Dictionary<uint, ClientRpcDelegate>();
        private readonly Dictionary<uint, byte[]> _buffered = new Dictionary<uint, byte[]>();

        public NetworkObject NetworkObject
        {
            get
            {
                if (_networkObject == null)
                {
                    _networkObject = NetworkObject.Nearest(this);
                }

                return _networkObject;
            }
        }

        public int ObjectId => NetworkObject != null ? NetworkObject.ObjectId : -1;

        public NetworkConnection Owner => NetworkObject != null ? NetworkObject.Owner : NetworkConnection.Invalid;

        public bool IsServerInitialized => NetworkObject != null && NetworkObject.ServerInitialized;

        public bool IsClientInitialized => NetworkObject != null && NetworkObject.ClientInitialized;

        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

        /// <summary>True when the local client owns this object.</summary>
        public bool IsOwner
        {
            get
            {
                NetworkObject nob = NetworkObject;
                return nob != null && nob.ClientInitialized && nob.Client != null && nob.Owner.IsValid && nob.Owner == nob.Client.Connection;
            }
        }

        public NetworkManager NetworkManager
        {
            get
            {
                NetworkObject nob = NetworkObject;
                return nob != null && nob.Manager != null ? nob.Manager : InstanceFinder.NetworkManager;
            }
        }

        public ServerManager ServerManager => NetworkManager != null ? NetworkManager.ServerManager : null;

        public ClientManager ClientManager => NetworkManager != null ? NetworkManager.ClientManager : null;

        public TimeManager TimeManager => NetworkManager != null ? NetworkManager.TimeManager : null;

        public NetworkConnection LocalConnection => NetworkManager != null ? NetworkManager.ClientManager.Connection : NetworkConnection.Invalid;

        /// <summary>Runs the network initialisation the code generator would put into Awake.</summary>
        public virtual void Awake()
        {
            NetworkInitialize___Early();
            NetworkInitialize___Late();
        }

        public virtual void NetworkInitialize___Early()
        {
        }

        /// <summary>Initialises the SyncVars no generated code has initialised (plain scripts).</summary>
        public virtual void NetworkInitialize___Late()
        {
            uint index = (uint)_syncs.Count;
            for (Type t = GetType(); t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(SyncBase).IsAssignableFrom(field.FieldType))
                    {
                        continue;
                    }

                    SyncBase sync = field.GetValue(this) as SyncBase;
                    if (sync == null || sync.IsInitialized)
                    {
                        continue;
                    }

                    sync.InitializeEarly(this, index++, false);
                    sync.InitializeLate();
                }
            }

            _networkInitialized = true;
        }

        public virtual void NetworkInitializeIfDisabled()
        {
            NetworkInitialize___Early();
            NetworkInitialize___Late();
        }

        internal void EnsureNetworkInitialized()
        {
            if (!_networkInitialized)
            {
                NetworkInitializeIfDisabled();
            }
        }

        public virtual void OnStartNetwork()
        {
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStopServer()
        {
        }

        public virtual void OnStopClient()
        {
        }

        public virtual void OnStopNetwork()
        {
        }

        public void Despawn(DespawnType? despawnType = null)
        {
            if (NetworkObject == null)
            {
                Debug.LogWarning("Cannot despawn " + name + ": it has no NetworkObject.");
                return;
            }

            NetworkObject.Despawn(despawnType);
        }

        protected internal bool OwnerMatches(NetworkConnection connection) => Owner == connection;

        protected internal void RegisterServerRpc(uint hash, ServerRpcDelegate del)
        {
            _serverRpcs[hash] = del;
        }

        protected internal void RegisterTargetRpc(uint hash, ClientRpcDelegate del)
        {
            _clientRpcs[hash] = del;
        }

        protected internal void RegisterObserversRpc(uint hash, ClientRpcDelegate del)
        {
            _clientRpcs[hash] = del;
        }

        /// <summary>From the local client to the server; the handler gets the bytes and the sender's connection.</summary>
        protected internal void SendServerRpc(uint hash, PooledWriter methodWriter, Channel channel, DataOrderType orderType)
        {
            NetworkObject nob = NetworkObject;
            if (nob == null || !nob.ClientInitialized || nob.Client == null || !nob.Client.Connection.Active)
            {
                NetworkManager.LogWarning("Cannot send ServerRpc " + hash + " on " + GetType().Name + ": the client is not active.");
                return;
            }

            NetworkConnection conn = nob.Client.Connection;
            byte[] payload = methodWriter.ToArray();
            int generation = nob.Generation;
            conn.ToServer.Enqueue(() =>
            {
                if (this == null || nob == null || nob.Generation != generation || !nob.ServerInitialized)
                {
                    return;
                }

                if (!_serverRpcs.TryGetValue(hash, out ServerRpcDelegate del))
                {
                    NetworkManager.LogWarning("ServerRpc " + hash + " is not registered on " + GetType().Name + ".");
                    return;
                }

                del(new PooledReader(payload), channel, conn);
            });
        }

        /// <summary>From the server to one client.</summary>
        protected internal void SendTargetRpc(uint hash, PooledWriter methodWriter, Channel channel, DataOrderType orderType, NetworkConnection target, bool excludeServer, bool validateTarget = true)
        {
            if (!IsServerInitialized)
            {
                NetworkManager.LogWarning("Cannot send TargetRpc " + hash + " on " + GetType().Name + ": the server is not active.");
                return;
            }

            if (target == null || !target.IsValid || !target.Active)
            {
                if (validateTarget)
                {
                    NetworkManager.LogWarning("TargetRpc " + hash + " on " + GetType().Name + " has no valid target connection.");
                }

                return;
            }

            if (excludeServer && target.IsLocalClient)
            {
                return;
            }

            SendToClient(target, hash, methodWriter.ToArray(), channel);
        }

        /// <summary>From the server to every client observing the object.</summary>
        protected internal void SendObserversRpc(uint hash, PooledWriter methodWriter, Channel channel, DataOrderType orderType, bool bufferLast, bool excludeServer, bool excludeOwner)
        {
            if (!IsServerInitialized)
            {
                NetworkManager.LogWarning("Cannot send ObserversRpc " + hash + " on " + GetType().Name + ": the server is not active.");
                return;
            }

            byte[] payload = methodWriter.ToArray();
            if (bufferLast)
            {
                _buffered[hash] = payload;
            }

            NetworkObject nob = NetworkObject;
            // Every authenticated client counts as an observer in this stub, so ExcludeServer and
            // ExcludeOwner are the only filters; FishNet sends an ObserversRpc only to the
            // connections in the object's Observers set, which its observer conditions decide.
            foreach (NetworkConnection conn in new List<NetworkConnection>(nob.Server.Clients.Values))
            {
                if (!conn.Authenticated || (excludeServer && conn.IsLocalClient) || (excludeOwner && conn == nob.Owner))
                {
                    continue;
                }

                SendToClient(conn, hash, payload, channel);
            }
        }

        private void SendToClient(NetworkConnection conn, uint hash, byte[] payload, Channel channel)
        {
            NetworkObject nob = NetworkObject;
            int generation = nob.Generation;
            conn.ToClient.Enqueue(() =>
            {
                if (this == null || nob == null || nob.Generation != generation || !nob.ClientInitialized || nob.Client != conn.Client)
                {
                    return;
                }

                Deliver(hash, payload, channel);
            });
        }

        private void Deliver(uint hash, byte[] payload, Channel channel)
        {
            if (!_clientRpcs.TryGetValue(hash, out ClientRpcDelegate del))
            {
                NetworkManager.LogWarning("Client RPC " + hash + " is not registered on " + GetType().Name + ".");
                return;
            }

            del(new PooledReader(payload), channel);
        }

        internal void AddSync(SyncBase sync)
        {
            if (!_syncs.Contains(sync))
            {
                _syncs.Add(sync);
            }
        }

        internal object[] CaptureSyncs()
        {
            object[] values = new object[_syncs.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = _syncs[i].CaptureForClient();
            }

            return values;
        }

        internal void StartSyncsForClient(object[] values)
        {
            for (int i = 0; i < values.Length && i < _syncs.Count; i++)
            {
                SyncBase sync = _syncs[i];
                object value = values[i];
                NetworkObject.Guard(this, () => sync.StartForClient(value));
            }
        }

        /// <summary>Queues a SyncVar change to every client that has this object.</summary>
        internal void SendSync(Action applyOnClient)
        {
            NetworkObject nob = NetworkObject;
            if (nob == null || !nob.ServerInitialized || nob.Server == null)
            {
                return;
            }

            int generation = nob.Generation;
            // SyncVar changes likewise go to all authenticated clients here rather than only to
            // the object's observers as in FishNet, so a client that FishNet would keep out of
            // observation still receives every change.
            foreach (NetworkConnection conn in nob.Server.Clients.Values)
            {
                if (!conn.Authenticated)
                {
                    continue;
                }

                conn.ToClient.Enqueue(() =>
                {
                    if (this == null || nob == null || nob.Generation != generation || !nob.ClientInitialized || nob.Client != conn.Client)
                    {
                        return;
                    }

                    applyOnClient();
                });
            }
        }

        internal List<KeyValuePair<uint, byte[]>> CaptureBuffered() => new List<KeyValuePair<uint, byte[]>>(_buffered);

        internal void Replay(List<KeyValuePair<uint, byte[]>> buffered)
        {
            foreach (KeyValuePair<uint, byte[]> rpc in buffered)
            {
                NetworkObject.Guard(this, () => Deliver(rpc.Key, rpc.Value, Channel.Reliable));
            }
        }

        internal void ClearBuffered()
        {
            _buffered.Clear();
        }
    }
}
