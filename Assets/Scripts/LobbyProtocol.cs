using FishNet.Broadcast;
using DRAVOLIN.Core.Lobby;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>What a client says the instant it connects over the internet.</summary>
    public struct LobbyHello : IBroadcast
    {
        public int Protocol;
        public string Name;
        public string Token;
        public byte PreferredTeam;
        public bool WantsMarshal;
    }

    /// <summary>The host accepting a client, with the id it was given.</summary>
    public struct LobbyWelcome : IBroadcast
    {
        public int YourId;
    }

    /// <summary>The host turning a client away, with the reason and the host's protocol.</summary>
    public struct LobbyReject : IBroadcast
    {
        /// <summary>
        /// A byte, so it holds a value within 0..255.
        /// </summary>
        public byte Reason;
        /// <summary>
        /// Pairs with LobbyHello.Protocol, letting the client see which protocol the host runs.
        /// </summary>
        public int HostProtocol;
    }
}
