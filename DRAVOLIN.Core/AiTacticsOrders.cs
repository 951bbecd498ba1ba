namespace DRAVOLIN.Core
{
    /// <summary>What the brain decides for the battle this cycle.</summary>
    public struct AiTacticsOrders
    {
        /// <summary>
        /// A struct, so orders handed over are copied, not shared.
        /// </summary>
        public AiPosture Posture;
        public int Guard;
        public int Raiders;
        public int BlobGo;
        public bool WarEconomy;
        public bool StrikeBase;
        public bool HoldBack;
    }
}
