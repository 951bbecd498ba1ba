namespace DRAVOLIN.Core.Lobby
{
    /// <summary>Why the host refuses a join or a lobby change.</summary>
    public enum RejectReason : byte
    {
        /// <summary>
        /// The roster returns None both for success and for requests that change nothing.
        /// </summary>
        None,
        VersionMismatch,
        LobbyFull,
        MatchRunning,
        TeamFull,   // the chosen side has no room
        Kicked,
    }

    /// <summary>A live lobby edit, sent peer → host.</summary>
    public enum LobbyCommandKind : byte { SetTeam, SetWantsMarshal, StartMatch, Kick, SetSquad }

    /// <summary>One row the host broadcasts to every client.</summary>
    public struct LobbyRow
    {
        /// <summary>
        /// A rejoin by token replaces Id with the new one, so ids are not stable.
        /// </summary>
        public int Id;
        public string Name;
        public Team Team;
        public bool WantsMarshal;
        public bool Connected;
        public bool IsHost;
        public byte Squad;
    }
}
