namespace DRAVOLIN.Core.Lobby
{
    /// <summary>
    /// One player on the host's own roster.
    /// </summary>
    public sealed class LobbyMember
    {
        /// <summary>
        /// The setters are internal, so only this assembly changes a roster entry.
        /// </summary>
        public int Id { get; internal set; }
        public string Name { get; internal set; }
        public string Token { get; internal set; }
        public Team Team { get; internal set; }
        public bool WantsMarshal { get; internal set; }
        public bool Connected { get; internal set; }
        public bool IsHost { get; internal set; }
        /// <summary>
        /// 255 equals SquadRules.None. Any value outside 0..3 fails SquadRules.IsSquad.
        /// </summary>
        public byte Squad { get; internal set; } = 255; // no squad until the player picks one
        public int JoinOrder { get; internal set; }

        /// <summary>The marshal's role when the player asked for it, a soldier's otherwise.</summary>
        public Role RequestedRole => WantsMarshal ? Role.Marshal : Role.Gunslinger;
    }
}
