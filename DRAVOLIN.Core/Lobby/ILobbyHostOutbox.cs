namespace DRAVOLIN.Core.Lobby
{
    /// <summary>Host adapter contract for lobby membership messages.</summary>
    public interface ILobbyHostOutbox
    {
        /// <summary>
        /// Each Send goes to one connection; BroadcastView covers every client at once.
        /// </summary>
        void SendWelcome(int connection, int yourId);
        void SendReject(int connection, RejectReason reason, int hostProtocol);
        void SendView(int connection, LobbyView view);
        void BroadcastView(LobbyView view);
        void Disconnect(int connection);
    }

    /// <summary>Peer adapter contract for lobby intent messages.</summary>
    public interface ILobbyPeerOutbox
    {
        void SendHello(int protocol, string name, string token, Team preferredTeam, bool wantsMarshal);
        /// <summary>
        /// One message shape serves every LobbyCommandKind; fields a kind ignores are still sent.
        /// </summary>
        void SendCommand(LobbyCommandKind kind, Team team, bool flag, int target);
    }
}
