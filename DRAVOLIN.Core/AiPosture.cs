namespace DRAVOLIN.Core
{
    /// <summary>What to do this cycle, as a whole (see AiTacticsOrders).</summary>
    public enum AiPosture : byte
    {
        /// <summary>
        /// Backed by a byte.
        /// </summary>
        Rush,
        Expand,
        Defend,
        Breakout,
        Hold,
        // Siege: every free man marches on the enemy's home.
        Siege,
    }
}
