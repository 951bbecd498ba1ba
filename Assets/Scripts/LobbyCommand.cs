using FishNet.Broadcast;

namespace DRAVOLIN
{
    /// <summary>One instruction, flattened into plain numbers.</summary>
    public struct LobbyCommand : IBroadcast
    {
        /// <summary>
        /// Kind and Team are bytes, limiting each to 0..255.
        /// </summary>
        public byte Kind;
        public byte Team;
        public bool Flag;
        public int Target;
    }
}
