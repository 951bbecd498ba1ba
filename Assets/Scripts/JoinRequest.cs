using FishNet.Broadcast;

namespace DRAVOLIN
{
    /// <summary>A client asking the host for a place in the running match.</summary>
    public struct JoinRequest : IBroadcast
    {
        /// <summary>
        /// Both fields are single bytes, so values must lie within 0..255.
        /// </summary>
        public byte Team;
        public byte Role;
    }
}
