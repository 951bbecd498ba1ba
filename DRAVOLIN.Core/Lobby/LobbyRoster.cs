using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core.Lobby
{
    /// <summary>Who is in the lobby: the host leads if present, otherwise the earliest joiner.
    ///
    /// While a match runs, members who drop their connection are kept (connected == false),
    /// so a reconnect with the same token resumes the same slot. They do not count towards
    /// MaxPlayers.</summary>
    public sealed class LobbyRoster
    {
        public const int DefaultMaxPlayers = 32;
        public const int DefaultMaxPerTeam = 16;

        public int MaxPlayers { get; }
        public int MaxPerTeam { get; }
        public bool MatchRunning { get; private set; }
        public int Revision { get; private set; }
        /// <summary>Fired after every change (join/leave/name/team).</summary>
        public event Action Changed;

        readonly List<LobbyMember> _members = new List<LobbyMember>();
        /// <summary>
        /// Only incremented, so JoinOrder is unique and the first joiner gets 1; rejoins keep
        /// theirs.
        /// </summary>
        int _joinCounter;

        /// <summary>
        /// Zero or negative limits throw ArgumentOutOfRangeException.
        /// </summary>
        public LobbyRoster(int maxPlayers = DefaultMaxPlayers, int maxPerTeam = DefaultMaxPerTeam)
        {
            if (maxPlayers <= 0) throw new ArgumentOutOfRangeException(nameof(maxPlayers));
            if (maxPerTeam <= 0) throw new ArgumentOutOfRangeException(nameof(maxPerTeam));
            MaxPlayers = maxPlayers;
            MaxPerTeam = maxPerTeam;
        }

        public IReadOnlyList<LobbyMember> Members => _members;

        /// <summary>
        /// Only connected members match; a dropped slot is reachable by token alone.
        /// </summary>
        public LobbyMember Find(int id)
        {
            foreach (var member in _members)
                if (member.Connected && member.Id == id) return member;
            return null;
        }

        /// <summary>
        /// Matches dropped and connected members; a null or empty token never matches, so
        /// token-less players cannot resume.
        /// </summary>
        public LobbyMember FindByToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            foreach (var member in _members)
                if (member.Token == token) return member;
            return null;
        }

        public int ConnectedCount
        {
            get
            {
                int count = 0;
                foreach (var member in _members) if (member.Connected) count++;
                return count;
            }
        }

        /// <summary>
        /// While a match runs, dropped members still count, keeping their team seat for a rejoin.
        /// </summary>
        public int Count(Team team)
        {
            int count = 0;
            foreach (var member in _members)
                if (member.Team == team && (member.Connected || MatchRunning)) count++;
            return count;
        }

        /// <summary>Host if still around, otherwise the earliest connected joiner. -1 if empty.</summary>
        public int LeaderId
        {
            get
            {
                LobbyMember first = null;
                foreach (var member in _members)
                {
                    if (!member.Connected) continue;
                    if (member.IsHost) return member.Id;
                    // Rejoined members keep their old JoinOrder, so they can regain the lead.
                    if (first == null || member.JoinOrder < first.JoinOrder) first = member;
                }
                return first != null ? first.Id : -1;
            }
        }

        public RejectReason TryJoin(int id, string name, string token, Team preferred,
            bool wantsMarshal, bool isHost, out LobbyMember member)
        {
            member = null;
            // A repeat join from a connected id returns the existing member unchanged.
            if (Find(id) != null) { member = Find(id); return RejectReason.None; }

            // Checked before the MatchRunning test, so a dropped player can resume mid-match.
            var returning = FindByToken(token);
            if (returning != null && !returning.Connected)
            {
                // Resume the same slot and keep the original team.
                returning.Id = id;
                returning.Connected = true;
                returning.IsHost = isHost;
                // The name is de-duplicated against members connected at this moment.
                returning.Name = UniqueName(PlayerNames.Sanitize(name), returning);
                member = returning;
                Touch();
                return RejectReason.None;
            }

            if (returning != null) token = string.Empty; // a token already in use is not identity

            if (MatchRunning) return RejectReason.MatchRunning;
            if (ConnectedCount >= MaxPlayers) return RejectReason.LobbyFull;

            var team = ChooseTeam(preferred);
            // No side with room is reported as LobbyFull, not TeamFull.
            if (team == Team.None) return RejectReason.LobbyFull;

            member = new LobbyMember { Id = id, Token = token ?? string.Empty, Team = team,
                WantsMarshal = wantsMarshal, Connected = true, IsHost = isHost,
                JoinOrder = ++_joinCounter };
            member.Name = UniqueName(PlayerNames.Sanitize(name), member);
            _members.Add(member);
            Touch();
            return RejectReason.None;
        }

        public void Disconnect(int id)
        {
            var member = Find(id);
            if (member == null) return;
            if (MatchRunning) member.Connected = false; // kept for a possible rejoin
            else _members.Remove(member);
            Touch();
        }

        /// <summary>Leader only; the leader cannot kick itself. Returns true when the target
        /// was removed.</summary>
        public bool Kick(int requesterId, int targetId)
        {
            // The target must be connected; removal is immediate, so the slot cannot be resumed by
            // token.
            if (requesterId != LeaderId || requesterId == targetId) return false;
            var member = Find(targetId);
            if (member == null) return false;
            _members.Remove(member);
            Touch();
            return true;
        }

        /// <summary>Explicit Red/Blue choice, refused while a match runs.
        /// Returns RejectReason.None when accepted or no-op.</summary>
        public RejectReason TrySetTeam(int id, Team team)
        {
            var member = Find(id);
            if (member == null) return RejectReason.None;
            if (MatchRunning) return RejectReason.MatchRunning;
            if (team != Team.Red && team != Team.Blue) return RejectReason.TeamFull;
            // Same team returns None without Touch, so Revision does not change.
            if (member.Team == team) return RejectReason.None;
            // The member counts only on its current side, so it never blocks its own move.
            if (Count(team) >= MaxPerTeam) return RejectReason.TeamFull;
            member.Team = team;
            // Squads are per-team: moving sides drops the old squad.
            member.Squad = 255;
            Touch();
            return RejectReason.None;
        }

        /// <summary>How many members share that squad on that team (optionally not counting
        /// one member).</summary>
        public int SquadCount(Team team, int squad, LobbyMember except = null)
        {
            int count = 0;
            foreach (var other in _members)
                if (!ReferenceEquals(other, except) && other.Team == team && other.Squad == squad
                    && (other.Connected || MatchRunning)) count++;
            return count;
        }

        /// <summary>Seat one member in a squad, or clear it (255). Not allowed while a match runs.
        /// False = refused: squad full, bad index, or unknown member.</summary>
        public bool TrySetSquad(int id, int squad)
        {
            var member = Find(id);
            if (member == null || MatchRunning) return false;
            // 255 skips IsSquad because it is the no-squad value.
            if (squad != 255 && !SquadRules.IsSquad(squad)) return false;
            if (member.Squad == squad) return true;
            // Five per squad per team, not counting the member itself: four others seated still
            // admits it.
            if (squad != 255 && SquadCount(member.Team, squad, member) >= 5) return false;
            member.Squad = (byte)squad;
            Touch();
            return true;
        }

        /// <summary>Registers the wish to be marshal. Returns false when nothing changed.</summary>
        public bool SetWantsMarshal(int id, bool wants)
        {
            var member = Find(id);
            if (member == null || member.WantsMarshal == wants) return false;
            member.WantsMarshal = wants;
            Touch();
            return true;
        }

        /// <summary>
        /// requesterId &gt;= 0 keeps -1 from matching the LeaderId of an empty roster.
        /// </summary>
        public bool CanStart(int requesterId) => !MatchRunning && requesterId >= 0
            && requesterId == LeaderId;

        /// <summary>Leader presses Start: the roster locks and the run begins.</summary>
        public bool TryStart(int requesterId)
        {
            if (!CanStart(requesterId)) return false;
            MatchRunning = true;
            Touch();
            return true;
        }

        public void EndMatch()
        {
            if (!MatchRunning) return;
            MatchRunning = false;
            // Dropped slots last only for the match; a later returning token starts a fresh slot.
            _members.RemoveAll(m => !m.Connected);
            Touch();
        }

        /// <summary>Connected members of that team who asked for the marshal's seat, in roster order.</summary>
        public List<int> MarshalCandidates(Team team)
        {
            var result = new List<int>();
            foreach (var member in _members)
                if (member.Connected && member.Team == team && member.WantsMarshal)
                    result.Add(member.Id);
            return result;
        }

        /// <summary>Join/balance rule: the chosen side if it has room; otherwise the side picked
        /// by the match rules; if that is full, the other side. None means no room at all.</summary>
        public Team ChooseTeam(Team preferred)
        {
            int red = Count(Team.Red), blue = Count(Team.Blue);
            // A preferred side with room wins over balance; None or Bandits fall through to the
            // match rules.
            if (preferred == Team.Red && red < MaxPerTeam) return Team.Red;
            if (preferred == Team.Blue && blue < MaxPerTeam) return Team.Blue;
            var team = MatchRules.PickTeam(red, blue);
            if (Count(team) < MaxPerTeam) return team;
            // With MaxPerTeam 16, red 16 and blue 16 ends in Team.None.
            var other = Factions.Enemy(team);
            return Count(other) < MaxPerTeam ? other : Team.None;
        }

        string UniqueName(string name, LobbyMember self)
        {
            // "Ann" taken twice gives "Ann (2)", then "Ann (3)"; case is ignored, dropped members
            // are not.
            string candidate = name;
            int suffix = 2;
            while (NameTaken(candidate, self))
            {
                candidate = name + " (" + suffix + ")";
                suffix++;
            }
            return candidate;
        }

        bool NameTaken(string name, LobbyMember self)
        {
            foreach (var member in _members)
                if (!ReferenceEquals(member, self) && member.Connected
                    && string.Equals(member.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        void Touch()
        {
            // Revision rises before Changed fires, so handlers see the new value.
            Revision++;
            Changed?.Invoke();
        }
    }
}
