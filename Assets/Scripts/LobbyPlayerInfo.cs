/*
 * One lobby row: a player's id, name, team and squad, plus flags for marshal wish, connection and
 * hosting.
 */
using FishNet.Broadcast;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// <summary>One line of the lobby list.</summary>
    public struct LobbyPlayerInfo
    {
        public int Id;
        public string Name;
        public byte Team;
        public bool WantsMarshal;
        public bool Connected;
        public bool IsHost;
        public byte Squad;
    }
}
