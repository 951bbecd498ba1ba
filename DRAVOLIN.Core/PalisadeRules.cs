namespace DRAVOLIN.Core
{
    /// <summary>The palisade: a fence built piece by piece.</summary>
    public static class PalisadeRules
    {
        /// <summary>
        /// A new cost on every read: four logs per fence piece and nothing else.
        /// </summary>
        public static Cost PieceCost => new Cost(Logs, 0, 0, 0);

        public const int Logs = 4;

        public const float Length = 2f;

        public const int Health = 100;
    }
}
