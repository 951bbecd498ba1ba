namespace DRAVOLIN
{
    /// <summary>One wanted poster, carried the moment it goes up.</summary>
    public struct WantedSync
    {
        public int Id;
        public byte Team;
        /// <summary>
        /// A short, so the reward must stay within -32768..32767.
        /// </summary>
        public short Reward;
    }
}
