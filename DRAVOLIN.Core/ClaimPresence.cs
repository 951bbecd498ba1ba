namespace DRAVOLIN.Core
{
    /// <summary>
    /// Who of the gunslingers is standing on a site: their counts only, soldiers do not stake
    /// claims. Counts let the two teams cancel each other out – no stake when both teams are
    /// there.
    /// </summary>
    public struct ClaimPresence
    {
        public int RedGunslingers;
        public int BlueGunslingers;

        /// <summary>
        /// Any team other than Red or Blue, None included, counts as nobody here.
        /// </summary>
        public int Of(Team t)
        {
            switch (t)
            {
                case Team.Blue: return BlueGunslingers;
                case Team.Red: return RedGunslingers;
                default: return 0;
            }
        }
    }
}
