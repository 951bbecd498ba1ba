using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core.Lobby
{
    /// <summary>
    /// Decides what happens to every message the host receives, and holds the one roster
    /// they are written on.
    ///
    /// Engine-free and synchronous: the host's glue translates transport events into these
    /// calls, and the tests play a whole lobby straight into them.
    /// </summary>
    public sealed class LobbyHostLogic
    {
        readonly ILobbyHostOutbox _out;
        readonly Func<int, bool> _isLocalHost;
        readonly int _protocol;

        public LobbyRoster Roster { get; }

        /// <summary>The match was started; the host glue switches to the match scene.</summary>
        public event Action<LobbyRoster> MatchStartRequested;
        public event Action<LobbyMember> PlayerSeated;
        public event Action<int> PlayerLeft;
        public event Action<int> PlayerKicked;

        /// <summary>
        /// <paramref name="isLocalHost"/> answers "is this connection the machine that
        /// created the lobby" – exempt from the host's kick. Null means nobody is
        /// (useful for the tests and for a dedicated server).
        /// </summary>
        public LobbyHostLogic(ILobbyHostOutbox outbox, Func<int, bool> isLocalHost,
            int maxPlayers = 32, int maxPerTeam = 16, int protocol = Handshake.Current)
        {
            _out = outbox ?? throw new ArgumentNullException(nameof(outbox));
            // With no callback, every connection can be rejected and disconnected, the creator's
            // included.
            _isLocalHost = isLocalHost ?? (_ => false);
            _protocol = protocol;
            Roster = new LobbyRoster(maxPlayers, maxPerTeam);
            // Any roster change goes to every player at once; the single-player sends below cover
            // only answers that change nothing.
            Roster.Changed += () => _out.BroadcastView(LobbyView.From(Roster));
        }

        // ===== incoming messages =====

        public void OnHello(int connection, int protocol, string name, string token, Team preferred, bool wantsMarshal)
        {
            // The version is checked before the roster sees the name or token, so a mismatched
            // client never takes a seat.
            RejectReason handshakeReject = Handshake.Check(_protocol, protocol);
            if (handshakeReject != RejectReason.None) { Reject(connection, handshakeReject); return; }

            bool exempt = _isLocalHost(connection);
            RejectReason reason = Roster.TryJoin(connection, name, token, preferred, wantsMarshal, exempt, out LobbyMember seated);
            if (reason != RejectReason.None) { Reject(connection, reason); return; }

            // The connection number doubles as the player's id. Welcome goes before the view so
            // the peer knows its own id when it reads its first view.
            _out.SendWelcome(connection, connection);
            _out.SendView(connection, LobbyView.From(Roster));
            PlayerSeated?.Invoke(seated);
        }

        public void OnCommand(int connection, LobbyCommandKind kind, Team team, bool flag, int target)
        {
            // Commands from a connection without a seat are dropped silently, including ones
            // arriving after a kick.
            if (Roster.Find(connection) == null) return;

            switch (kind)
            {
                case LobbyCommandKind.SetTeam:
                    // A refused move changes nothing, so no broadcast follows; the view is sent
                    // back to this player alone so their screen falls back to the real state.
                    if (Roster.TrySetTeam(connection, team) != RejectReason.None) _out.SendView(connection, LobbyView.From(Roster));
                    break;
                case LobbyCommandKind.SetWantsMarshal:
                    Roster.SetWantsMarshal(connection, flag);
                    break;
                case LobbyCommandKind.SetSquad:
                    if (!Roster.TrySetSquad(connection, target)) _out.SendView(connection, LobbyView.From(Roster));
                    break;
                case LobbyCommandKind.StartMatch:
                    if (Roster.TryStart(connection)) MatchStartRequested?.Invoke(Roster);
                    break;
                case LobbyCommandKind.Kick:
                    // The kicked player is told why before being dropped; Reject skips the
                    // disconnect for the local host.
                    if (Roster.Kick(connection, target)) { Reject(target, RejectReason.Kicked); PlayerKicked?.Invoke(target); }
                    break;
            }
        }

        public void OnDisconnected(int connection)
        {
            // A connection that never got a seat, for example one rejected at the handshake,
            // raises no PlayerLeft.
            if (Roster.Find(connection) == null) return;
            Roster.Disconnect(connection);
            PlayerLeft?.Invoke(connection);
        }

        /// <summary>The Ready screen's Start. True when the match is cleared to begin.</summary>
        public bool StartMatch()
        {
            // The host's own Start button asks on the current leader's behalf, so it is refused
            // exactly when the leader's request would be.
            if (!Roster.TryStart(Roster.LeaderId)) return false;
            MatchStartRequested?.Invoke(Roster);
            return true;
        }

        public void EndMatch() => Roster.EndMatch();

        // ===== internals =====

        void Reject(int connection, RejectReason reason)
        {
            _out.SendReject(connection, reason, _protocol);
            // The lobby's creator receives the reject but is never cut off, since dropping it
            // would end the lobby itself.
            if (!_isLocalHost(connection)) _out.Disconnect(connection);
        }
    }

    /// <summary>
    /// What one player knows about the lobby, and the requests they may make.
    /// </summary>
    public sealed class LobbyPeer
    {
        readonly ILobbyPeerOutbox _out;
        readonly int _protocol;

        /// <summary>
        /// -1 until a welcome arrives; InLobby depends on this.
        /// </summary>
        public int MyId { get; private set; } = -1;
        public LobbyView View { get; private set; }
        public LocLine LastReject { get; private set; } = LocLine.None;
        public RejectReason LastRejectReason { get; private set; } = RejectReason.None;

        public event Action Changed;

        /// <summary>Whether this machine is in the lobby at all.</summary>
        public bool InLobby => MyId >= 0;
        public bool HasView => View != null;
        public bool IsLeader => InLobby && HasView && View.LeaderId == MyId;
        public bool MatchRunning => HasView && View.MatchRunning;

        public LobbyPeer(ILobbyPeerOutbox outbox, int protocol = Handshake.Current)
        {
            _out = outbox ?? throw new ArgumentNullException(nameof(outbox));
            _protocol = protocol;
        }

        public void SayHello(string name, string token, Team preferredTeam, bool wantsMarshal)
        {
            LastReject = LocLine.None;
            LastRejectReason = RejectReason.None;
            // Same fallback text as PlayerNames.Fallback; a null token is sent as empty.
            _out.SendHello(_protocol, string.IsNullOrEmpty(name) ? "Player" : name, token ?? string.Empty, preferredTeam, wantsMarshal);
        }

        // ===== incoming messages =====

        public void OnWelcome(int yourId)
        {
            MyId = yourId;
            Changed?.Invoke();
        }

        public void OnView(LobbyView view)
        {
            if (view == null) return;
            // Views that arrive out of order must not bring the lobby back to an earlier state.
            if (HasView && view.Revision < View.Revision) return;
            View = view;
            Changed?.Invoke();
        }

        public void OnReject(RejectReason reason, int hostProtocol)
        {
            LastRejectReason = reason;
            // The arguments go host version first, then ours, matching the {0} and {1} of the
            // version message. Other reasons' lines have no placeholders and ignore them.
            LastReject = new LocLine(Handshake.MessageKey(reason), new[] { hostProtocol.ToString(), _protocol.ToString() });
            Changed?.Invoke();
        }

        public void OnDisconnected()
        {
            // LastReject is kept, so the reason stays readable after the drop that follows a
            // reject.
            MyId = -1;
            View = null;
            Changed?.Invoke();
        }

        // ===== what the player asks for =====

        public void RequestTeam(Team team) { if (InLobby) _out.SendCommand(LobbyCommandKind.SetTeam, team, false, 0); }
        public void RequestWantsMarshal(bool wants) { if (InLobby) _out.SendCommand(LobbyCommandKind.SetWantsMarshal, Team.None, wants, 0); }
        public void RequestStart() { if (InLobby) _out.SendCommand(LobbyCommandKind.StartMatch, Team.None, false, 0); }
        public void RequestKick(int playerId) { if (InLobby) _out.SendCommand(LobbyCommandKind.Kick, Team.None, false, playerId); }
        public void RequestSquad(int squad) { if (InLobby) _out.SendCommand(LobbyCommandKind.SetSquad, Team.None, false, squad); }

        /// <summary>
        /// Counts from the last view received, so it can lag behind the host by one message.
        /// </summary>
        public int SquadCount(Team team, int squad)
        {
            int n = 0;
            if (HasView)
                foreach (var r in View.Rows)
                    if (r.Team == team && r.Squad == squad && r.Connected) n++; // a dropped player holds no seat
            return n;
        }

        public List<LobbyRow> RowsOf(Team team)
        {
            var rows = new List<LobbyRow>();
            if (!HasView) return rows;
            foreach (var r in View.Rows)
                if (r.Team == team) rows.Add(r);
            return rows;
        }

        public bool TryGetMe(out LobbyRow me)
        {
            me = default;
            if (!HasView) return false;
            foreach (var r in View.Rows)
                if (r.Id == MyId && r.Connected) { me = r; return true; }
            return false;
        }
    }
}
