namespace DRAVOLIN.Core
{
    /// <summary>What the brain is shown every cycle; the host reads it out of the game.</summary>
    public struct AiPicture
    {
        /// <summary>
        /// As a struct, every assignment or by-value pass copies all fields.
        /// </summary>
        public bool MarshalsArrived;
        public int Gunmen;
        public int EnemyArmy;
        public int EnemyNearHome;
        public int OwnPoints;
        public int EnemyPoints;
        public int Humans;
        public bool WasHoldingBack;   // last cycle had us hold
    }
}
