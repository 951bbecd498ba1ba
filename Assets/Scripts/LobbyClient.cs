/*
 * Links FishNet client broadcasts to a LobbyPeer that holds the lobby's state and rules. Incoming
 * welcome, reject and snapshot messages are passed to the peer; the peer's outgoing hello and
 * commands come back through ILobbyPeerOutbox and are broadcast only while the client is started.
 * Every peer change rebuilds Snapshot, which the view queries read. Broadcast handlers are
 * registered when the client starts or authenticates and removed when it stops, and the hello,
 * carrying the remembered team and marshal choice, goes out on authentication.
 */
using System;
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using DRAVOLIN.Core;
using DRAVOLIN.Core.Lobby;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// Wire payload: the whole lobby in one message, sent again after every
    /// change. Whole-state sends cannot drift out of order.
    /// </summary>
    public struct LobbySnapshot : IBroadcast
    {
        public int Revision;
        public bool MatchRunning;
        public int LeaderId;
        public LobbyPlayerInfo[] Players;

        /// <summary>
        /// Copies each row into the wire form, narrowing Team to a byte; ToView below widens it
        /// back.
        /// </summary>
        public static LobbySnapshot From(LobbyView v)
        {
            var rows = new LobbyPlayerInfo[v.Rows.Count];
            for (int i = 0; i < rows.Length; i++)
            {
                var r = v.Rows[i];
                rows[i] = new LobbyPlayerInfo
                {
                    Id = r.Id, Name = r.Name, Team = (byte)r.Team,
                    WantsMarshal = r.WantsMarshal, Connected = r.Connected,
                    IsHost = r.IsHost, Squad = r.Squad,
                };
            }
            return new LobbySnapshot
            {
                Revision = v.Revision, MatchRunning = v.MatchRunning,
                LeaderId = v.LeaderId, Players = rows,
            };
        }

        public LobbyView ToView()
        {
            var v = new LobbyView { Revision = Revision, MatchRunning = MatchRunning, LeaderId = LeaderId };
            // A snapshot with no Players array gives a view with no rows.
            if (Players != null)
                foreach (var p in Players)
                    v.Rows.Add(new LobbyRow
                    {
                        Id = p.Id, Name = p.Name, Team = (Team)p.Team,
                        WantsMarshal = p.WantsMarshal, Connected = p.Connected,
                        IsHost = p.IsHost, Squad = p.Squad,
                    });
            return v;
        }
    }

    /// <summary>
    /// Client face of the online lobby. The seat table and the rules live in
    /// <see cref="LobbyPeer"/>; this class only speaks FishNet broadcasts. The
    /// team choice is also kept here across sessions so a reconnect can take
    /// the same seat without asking the player again.
    /// </summary>
    public class LobbyClient : MonoBehaviour, ILobbyPeerOutbox
    {
        public static LobbyClient Instance { get; private set; }

        /// <summary>Remembered across sessions so a reconnect keeps the seat.</summary>
        public static Team PreferredTeam = Team.None;
        /// <summary>The marshal choice, remembered alongside the team.</summary>
        public static bool WantsMarshal = true;

        /// <summary>Clear the static handle and static session flags for the next play session.</summary>
        internal static void ResetStatics()
        {
            Instance = null;
            PreferredTeam = Team.None;
            WantsMarshal = true;
        }

        /// <summary>The rules of the lobby, for tests to drive without a network.</summary>
        public LobbyPeer Peer => _peer;

        public bool InLobby => _peer.InLobby;
        public int MyId => _peer.MyId;
        public LobbySnapshot Snapshot { get; private set; }
        public bool HasSnapshot => _peer.HasView;
        public bool IsLeader => _peer.IsLeader;
        public bool MatchRunning => _peer.MatchRunning;
        public LocLine LastReject => _peer.LastReject;
        public event Action Changed;

        LobbyPeer _peer;

        NetworkManager _nm;
        bool _registered;

        /// <summary>
        /// The peer is created in Awake, with this component as its outbox, so Peer and the
        /// forwarding properties work before Start.
        /// </summary>
        void Awake() { Instance = this; _peer = new LobbyPeer(this, 2); _peer.Changed += OnPeerChanged; }

        void Start()
        {
            _nm = InstanceFinder.NetworkManager;
            if (_nm == null) return;
            _nm.ClientManager.OnClientConnectionState += OnClientState;
            _nm.ClientManager.OnAuthenticated += OnAuthenticated;
            // When the client started before this Start ran, its Started event was missed, so
            // registration happens here.
            if (_nm.ClientManager.Started) Register();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (_peer != null) _peer.Changed -= OnPeerChanged;
            if (_nm == null) return;
            _nm.ClientManager.OnClientConnectionState -= OnClientState;
            _nm.ClientManager.OnAuthenticated -= OnAuthenticated;
            Unregister();
        }

        void OnPeerChanged()
        {
            // With no view, Snapshot becomes default with a null Players array, which PlayersOf
            // and TryGetMe check for.
            Snapshot = _peer.HasView ? LobbySnapshot.From(_peer.View) : default;
            if (Changed != null) Changed();
        }

        void OnClientState(ClientConnectionStateArgs args)
        {
            if (args.ConnectionState == LocalConnectionState.Started) { Register(); return; }
            if (args.ConnectionState == LocalConnectionState.Stopped)
            {
                Unregister();
                // Handlers are removed before the peer hears of the disconnect, so no message can
                // arrive after OnDisconnected.
                _peer.OnDisconnected();
            }
        }

        void Register()
        {
            // Register is reached from Start, from the Started event and from OnAuthenticated; the
            // flag keeps the handlers from being registered twice.
            if (_registered) return;
            _registered = true;
            _nm.ClientManager.RegisterBroadcast<LobbyWelcome>(OnWelcome);
            _nm.ClientManager.RegisterBroadcast<LobbyReject>(OnReject);
            _nm.ClientManager.RegisterBroadcast<LobbySnapshot>(OnSnapshot);
        }

        void Unregister()
        {
            if (!_registered) return;
            _registered = false;
            // The flag is cleared even without a NetworkManager, so a later Register can run
            // again.
            if (_nm == null) return;
            _nm.ClientManager.UnregisterBroadcast<LobbyWelcome>(OnWelcome);
            _nm.ClientManager.UnregisterBroadcast<LobbyReject>(OnReject);
            _nm.ClientManager.UnregisterBroadcast<LobbySnapshot>(OnSnapshot);
        }

        void OnAuthenticated()
        {
            Register();
            // The hello carries the player's identity and the remembered team and marshal choice,
            // so a reconnect can ask for the same seat.
            _peer.SayHello(PlayerIdentity.Name, PlayerIdentity.Token, PreferredTeam, WantsMarshal);
        }

        void OnWelcome(LobbyWelcome msg, Channel channel)
        {
            _peer.OnWelcome(msg.YourId);
        }

        void OnSnapshot(LobbySnapshot msg, Channel channel)
        {
            _peer.OnView(msg.ToView());
        }

        void OnReject(LobbyReject msg, Channel channel)
        {
            // The wire reason goes through int into RejectReason. Passing LastReject to
            // DirectOnlineService makes the following client stop show this reason instead of a
            // generic connection message.
            _peer.OnReject((RejectReason)(int)msg.Reason, msg.HostProtocol);
            DirectOnlineService.Instance?.SetDisconnectReason(_peer.LastReject);
            Debug.Log($"[KK-LOBBY] Rejected: {_peer.LastReject}");
        }

        // --- actions -----------------------------------------------------

        public void RequestTeam(Team team)
        {
            // The preference is stored before the request, so it is kept for the next session even
            // if no message goes out.
            PreferredTeam = team;
            _peer.RequestTeam(team);
        }

        public void RequestWantsMarshal(bool wants)
        {
            WantsMarshal = wants;
            _peer.RequestWantsMarshal(wants);
        }

        public void RequestStart()
        {
            _peer.RequestStart();
        }

        public void RequestKick(int playerId)
        {
            _peer.RequestKick(playerId);
        }

        public void RequestSquad(int squad)
        {
            _peer.RequestSquad(squad);
        }

        // --- ILobbyPeerOutbox -----------------------------------------------

        void ILobbyPeerOutbox.SendHello(int protocol, string name, string token, Team preferredTeam, bool wantsMarshal)
        {
            // Sends are dropped while there is no started client.
            if (_nm == null || !_nm.ClientManager.Started) return;
            _nm.ClientManager.Broadcast(new LobbyHello
            {
                Protocol = protocol, Name = name, Token = token,
                PreferredTeam = (byte)preferredTeam, WantsMarshal = wantsMarshal,
            });
        }

        void ILobbyPeerOutbox.SendCommand(LobbyCommandKind kind, Team team, bool flag, int target)
        {
            if (_nm == null || !_nm.ClientManager.Started) return;
            _nm.ClientManager.Broadcast(new LobbyCommand
            {
                Kind = (byte)kind, Team = (byte)team, Flag = flag, Target = target,
            });
        }

        // --- view-model queries --------------------------------------------

        public LobbyPlayerInfo[] PlayersOf(Team team)
        {
            // Returns an empty array rather than null when there is no snapshot.
            if (!HasSnapshot || Snapshot.Players == null) return new LobbyPlayerInfo[0];
            return Array.FindAll(Snapshot.Players, p => p.Team == (byte)team);
        }

        /// <summary>Our own row, when we hold a seat.</summary>
        public bool TryGetMe(out LobbyPlayerInfo me)
        {
            me = default;
            if (!HasSnapshot || Snapshot.Players == null) return false;
            foreach (var p in Snapshot.Players)
                if (p.Id == MyId && p.Connected) { me = p; return true; }
            return false;
        }
    }
}
