using FishNet.Broadcast;

namespace DRAVOLIN
{
    /// <summary>What the host rolled for one animal.</summary>
    public struct AnimalLootResult : IBroadcast
    {
        public byte Kind;
        /// <summary>
        /// Both amounts are shorts, so each must stay within -32768..32767.
        /// </summary>
        public short Food;
        public short Dollars;
    }
}
