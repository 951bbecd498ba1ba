/*
 * Bridges FishNet's server to the core lobby logic. Hello and command broadcasts from clients are
 * unpacked into a client id and plain values and handed to LobbyHostLogic. The logic answers
 * through the ILobbyHostOutbox methods, which look up the connection by id and send welcome,
 * reject or snapshot messages, or drop the client. Handlers are registered only while the server
 * runs: Start hooks the server state events, a Started state registers them and builds a fresh
 * logic, and Stopped unregisters them. The logic's match and player events are logged and raised
 * again on this component.
 */
using System;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using DRAVOLIN.Core;
using DRAVOLIN.Core.Lobby;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// Server end of the lobby. All judgement is in shared-core LobbyHostLogic; this class is the
    /// Unity wiring.
    /// </summary>
    public class LobbyServer : MonoBehaviour, ILobbyHostOutbox
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component, so
        /// destroying an older instance does not wipe a newer one.
        /// </summary>
        public static LobbyServer Instance { get; private set; }

        internal static void ResetStatics()
        {
            Instance = null;
        }

        /// <summary>
        /// Both limits are read when a logic is built, in Awake and in each Register, so a change
        /// takes effect at the next server start.
        /// </summary>
        [Tooltip("Seats in total (both teams).")]
        public int MaxPlayers = 32;
        [Tooltip("Seats per team.")]
        public int MaxPerTeam = 16;

        /// <summary>
        /// Each Register replaces the logic, so a roster reference kept across a server restart no
        /// longer reflects the lobby.
        /// </summary>
        public LobbyRoster Roster => _logic?.Roster;

        public event System.Action<LobbyRoster> MatchStartRequested;
        public event System.Action<LobbyMember> PlayerSeated;
        public event System.Action<int> PlayerLeft;
        public event System.Action<int> PlayerKicked;

        NetworkManager _nm;
        bool _registered;
        LobbyHostLogic _logic;

        void Awake()
        {
            Instance = this;
            CreateLogic();
        }

        void Start()
        {
            _nm = InstanceFinder.NetworkManager;
            if (_nm == null) return;

            _nm.ServerManager.OnServerConnectionState += OnServerState;
            _nm.ServerManager.OnRemoteConnectionState += OnRemoteState;

            // Already up (loaded over a live server — e.g. returning from a match): register now.
            if (_nm.ServerManager.Started)
                Register();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (_nm == null) return;
            _nm.ServerManager.OnServerConnectionState -= OnServerState;
            _nm.ServerManager.OnRemoteConnectionState -= OnRemoteState;
            Unregister();
        }

        void CreateLogic()
        {
            // IsLocalHost goes in as a delegate, so the logic can ask at any time whether a client
            // id is this process's own client.
            _logic = new LobbyHostLogic(this, IsLocalHost, MaxPlayers, MaxPerTeam, Handshake.Current);
            _logic.MatchStartRequested += r =>
            {
                Debug.Log($"[DRAVOLIN-LOBBY] Match started with {r.ConnectedCount} players.");
                MatchStartRequested?.Invoke(r);
            };
            _logic.PlayerSeated += m =>
            {
                Debug.Log($"[DRAVOLIN-LOBBY] {m.Name} (client {m.Id}) seated in {m.Team}, wants Marshal: {m.WantsMarshal}.");
                PlayerSeated?.Invoke(m);
            };
            _logic.PlayerLeft += id => PlayerLeft?.Invoke(id);
            _logic.PlayerKicked += id => PlayerKicked?.Invoke(id);
        }

        void OnServerState(ServerConnectionStateArgs args)
        {
            if (args.ConnectionState == LocalConnectionState.Started)
                Register();
            else if (args.ConnectionState == LocalConnectionState.Stopped)
                Unregister();
        }

        void Register()
        {
            // The flag stops a second FishNet registration of the same handlers when Register is
            // reached twice for one server session.
            if (_registered) return;
            _registered = true;
            // A new logic here starts each server session with an empty roster; the one built in
            // Awake only covers calls made before the server starts.
            CreateLogic();
            // The true argument makes FishNet accept these broadcasts only from authenticated
            // connections.
            _nm.ServerManager.RegisterBroadcast<LobbyHello>(OnHello, true);
            _nm.ServerManager.RegisterBroadcast<LobbyCommand>(OnCommand, true);
        }

        void Unregister()
        {
            if (!_registered) return;
            _registered = false;
            // The flag is cleared even without a manager, so a later Register is not blocked.
            if (_nm == null) return;
            _nm.ServerManager.UnregisterBroadcast<LobbyHello>(OnHello);
            _nm.ServerManager.UnregisterBroadcast<LobbyCommand>(OnCommand);
        }

        void OnRemoteState(NetworkConnection conn, RemoteConnectionStateArgs args)
        {
            // Disconnects reach the logic only while registered, the only time it holds seats for
            // this server session.
            if (args.ConnectionState == RemoteConnectionState.Stopped && _registered)
                _logic.OnDisconnected(conn.ClientId);
        }

        /// <summary>
        /// Always false on a dedicated server, since no client is started; true only for the id of
        /// the client running in this same host process.
        /// </summary>
        bool IsLocalHost(int clientId) => _nm != null && _nm.IsClientStarted && _nm.ClientManager.Connection != null && _nm.ClientManager.Connection.ClientId == clientId;

        void OnHello(NetworkConnection conn, LobbyHello msg, Channel channel)
        {
            // The wire carries raw numbers, which are cast to the core enums here and passed on
            // unchecked.
            _logic.OnHello(conn.ClientId, msg.Protocol, msg.Name, msg.Token, (Team)msg.PreferredTeam, msg.WantsMarshal);
        }

        void OnCommand(NetworkConnection conn, LobbyCommand msg, Channel channel)
        {
            _logic.OnCommand(conn.ClientId, (LobbyCommandKind)msg.Kind, (Team)msg.Team, msg.Flag, msg.Target);
        }

        /// <summary>Leaving the lobby: ask the logic to start the match with the seated players.
        /// Returns false if it can't start.</summary>
        public bool ServerStartMatch() => _registered && _logic.StartMatch();

        /// <summary>Returning from a match to this lobby: let the logic end the match and prepare
        /// the next round.</summary>
        public void ServerEndMatch()
        {
            if (_registered) _logic.EndMatch();
        }

        bool TryConn(int id, out NetworkConnection conn)
        {
            conn = null;
            // Fails when there is no manager, the server is down or the id is not among its
            // clients; the outbox methods then send nothing.
            return _nm != null && _nm.ServerManager.Started && _nm.ServerManager.Clients.TryGetValue(id, out conn);
        }

        void ILobbyHostOutbox.SendWelcome(int connection, int yourId)
        {
            if (TryConn(connection, out var conn))
                _nm.ServerManager.Broadcast(conn, new LobbyWelcome { YourId = yourId }, true);
        }

        void ILobbyHostOutbox.SendReject(int connection, RejectReason reason, int hostProtocol)
        {
            // Logged before the lookup, so a rejection shows in the log even when the client has
            // already gone.
            Debug.Log($"[DRAVOLIN-LOBBY] Rejecting client {connection}: {reason}.");
            if (TryConn(connection, out var conn))
                _nm.ServerManager.Broadcast(conn, new LobbyReject { Reason = (byte)reason, HostProtocol = hostProtocol }, true);
        }

        void ILobbyHostOutbox.SendView(int connection, LobbyView view)
        {
            if (TryConn(connection, out var conn))
                _nm.ServerManager.Broadcast(conn, LobbySnapshot.From(view), true);
        }

        void ILobbyHostOutbox.BroadcastView(LobbyView view)
        {
            // Sends one snapshot to every client, not per connection.
            if (_nm != null && _nm.ServerManager.Started)
                _nm.ServerManager.Broadcast(LobbySnapshot.From(view), true);
        }

        void ILobbyHostOutbox.Disconnect(int connection)
        {
            // The false argument asks FishNet to close the connection at the end of the tick
            // rather than at once, so a message queued just before can still go out.
            if (TryConn(connection, out var conn)) conn.Disconnect(false);
        }
    }
}
